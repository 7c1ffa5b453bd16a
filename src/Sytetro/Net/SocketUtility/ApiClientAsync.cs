/*
 * Turns the callback-based HttpGetter into a blocking request/response call. GetResponse posts
 * form fields, then waits on a semaphore. The OnCompleted or OnFailed callback releases it after
 * storing either a JSON-decoded Response or an exception in instance fields, so one instance
 * serves one call at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sytetro.Net.SocketUtility;
using Newtonsoft.Json;
using System.Threading;

namespace Sytetro.Net.SocketUtility
{
    public class ApiClientAsync : HttpGetter.HttpGetterListener
    {
        public class Response
        {
            public bool Result;
            public object Content;
        }

        private HttpGetter _getter;
        private Semaphore _semaphore;
        private Response _response;
        private Exception _exception;

        public ApiClientAsync(string address, int port, string path)
        {
            _getter = new HttpGetter(this, address, port, path);
        }

        public Response GetResponse(int timeout, string act, Dictionary<string, string> args = null)
        {
            // "act" is added first, so a key "act" in args makes Dictionary.Add throw
            // ArgumentException before anything is sent.
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("act", act);
            if (args != null)
            {
                foreach (string key in args.Keys)
                {
                    parameters.Add(key, args[key]);
                }
            }

            _semaphore = new Semaphore(0, 1);
            _getter.Post(parameters, timeout);
            // The wait has no limit of its own. It ends through HttpGetter's watchdog when timeout
            // is non-zero, and otherwise only when a completion or failure callback arrives.
            _semaphore.WaitOne();
            _semaphore.Close();
            if (_response == null)
                throw _exception;

            return _response;
        }

        void HttpGetter.HttpGetterListener.OnReady(HttpGetter getter, string[] headers, int size)
        {
        }
        void HttpGetter.HttpGetterListener.OnLoading(HttpGetter getter, int pos)
        {
        }

        void HttpGetter.HttpGetterListener.OnCompleted(HttpGetter getter, byte[] data)
        {
            try
            {
                // A zero-length body arrives as null, which GetString rejects, so it lands in the
                // catch and GetResponse throws that exception.
                string s = Encoding.UTF8.GetString(data);
                _response = JsonConvert.DeserializeObject<Response>(s);
                _exception = null;
            }
            catch (Exception ex)
            {
                _response = null;
                _exception = ex;
            }
            _semaphore.Release();
        }
        void HttpGetter.HttpGetterListener.OnFailed(HttpGetter getter, string message)
        {
            _response = null;
            _exception = new Exception(message);
            _semaphore.Release();
        }
    }
}
