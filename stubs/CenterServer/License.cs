// The Center server's licence page, /Service/API/Center/License.aspx, as 023 CommunityLicense posts to it
// (act=cert for one machine and community code, act=certs for all of a machine's communities).
// This stand-in grants no licence: it refuses every machine and every code ({"Result":false}).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CenterServer
{
    static class License
    {
        const string PATH = "/Service/API/Center/License.aspx";

        /// <summary>Answers the request if it asks for the licence page; false if it asks for something else.</summary>
        public static bool Answer(HttpListenerContext context)
        {
            if (!string.Equals(context.Request.Url.AbsolutePath, PATH, StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                string form = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] body = Encoding.UTF8.GetBytes("{\"Result\":false,\"Content\":null}");
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                Console.WriteLine(context.Request.HttpMethod + " " + PATH + " " + form + " refused");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return true;
        }
    }
}
