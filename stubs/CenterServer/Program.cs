// Stand-in for Sytetro's Center server, the host that the Center API callers reach at the address in
// Pref "/app/CommunityCode/AgentService", port 80. It serves the files under a root folder over plain HTTP
// on 127.0.0.1, e.g. the update package that Updater downloads (<root>/Service/Update/Center.zip), answers the
// API pages in Pages (each in a file of its own), and runs the peer server (PeerServer.cs) on a UDP port.
// Usage: dotnet CenterServer.dll <root folder> [port, default 80] [peer port, default 7380]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace CenterServer
{
    static class Program
    {
        // The API pages: path -> the answer to a request's form fields.
        static readonly Dictionary<string, Func<NameValueCollection, byte[]>> Pages = new Dictionary<string, Func<NameValueCollection, byte[]>>(StringComparer.OrdinalIgnoreCase)
        {
            { "/Service/API/Center/Message.aspx", MessagePage.Answer },
            { "/Service/API/Center/Notification.aspx", NotificationPage.Answer },
            { "/Service/API/Center/License.aspx", License.Answer },
        };

        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 80;
            PeerServer.Start(args.Length > 2 ? int.Parse(args[2]) : 7380);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Center server stand-in: serving " + root + " on 127.0.0.1:" + port);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    string file = Path.Combine(root, path.TrimStart('/'));
                    bool page = Pages.ContainsKey(path);
                    bool found = page || File.Exists(file);
                    byte[] body = page ? Pages[path](Form(context.Request)) : found ? File.ReadAllBytes(file) : new byte[0];
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Response.StatusCode);
                }
                catch (Exception ex)
                {
                    // a page that fails answers 500 at once; a response already under way is cut off
                    Console.WriteLine(ex.Message);
                    try
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                }
            }
        }

        /// <summary>The request's form fields (a POST's urlencoded body, else the query string).</summary>
        static NameValueCollection Form(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
            {
                return request.QueryString;
            }
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        /// <summary>An API answer in the shape the callers' ApiClientAsync reads: {"Result": .., "Content": ..}.</summary>
        public static byte[] Reply(bool result, object content)
        {
            return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { { "Result", result }, { "Content", content } });
        }
    }
}
