// The Center server's licence page, /Service/API/Center/License.aspx, as 023 CommunityLicense posts to it
// (act=cert for one machine and community code, act=certs for all of a machine's communities).
// This stand-in grants no licence: it refuses every machine and every code ({"Result":false}).
using System;
using System.Collections.Specialized;

namespace CenterServer
{
    static class License
    {
        public static byte[] Answer(NameValueCollection form)
        {
            Console.WriteLine("License.aspx " + form["act"] + " refused");
            return Program.Reply(false, null);
        }
    }
}
