// Stand-in for Sytetro's Center server, the host that the Center API callers reach at the address in
// Pref "/app/CommunityCode/AgentService", port 80. It serves the files under a root folder over plain HTTP
// on 127.0.0.1, e.g. the update package that Updater downloads (<root>/Service/Update/Center.zip).
// Usage: dotnet CenterServer.dll <root folder> [port, default 80]
using System;
using System.IO;
using System.Net;

namespace CenterServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 80;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Center server stand-in: serving " + root + " on 127.0.0.1:" + port);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (License.Answer(context)) continue;
                try
                {
                    string file = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    bool found = File.Exists(file);
                    byte[] body = found ? File.ReadAllBytes(file) : new byte[0];
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Response.StatusCode);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
