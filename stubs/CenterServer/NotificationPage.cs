// The Center's notification page (/Service/API/Center/Notification.aspx) that 035 NotificationAPI posts to (form field
// arg = JSON string[]). add [comm, serial, event, args ';'-joined, create, release, source] keeps a notification, marks
// it read by its creator, answers its new guid and pushes "CENTER/EVENT;args" to the community's peer clients;
// query [comm, serial, after, hours] answers the community's notifications released in [after, after + hours), without
// those the serial deleted, IsNew where it has not read them; read / delete [guid, comm, serial] keep a read log mark.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace CenterServer
{
    static class NotificationPage
    {
        public class Notification
        {
            public string NotificationGUID { get; set; }
            public string CommunityGUID { get; set; }
            public string EventCode { get; set; }
            public string[] Arguments { get; set; }
            public DateTime CreateTime { get; set; }
            public DateTime ReleaseTime { get; set; }
            public string SourceGUID { get; set; }
            public bool IsNew { get; set; }
        }

        const int READ = 1, DELETE = 2;
        static readonly List<Notification> Notifications = new List<Notification>();
        // (notification guid, serial number) -> READ or DELETE
        static readonly Dictionary<(string, string), int> ReadLog = new Dictionary<(string, string), int>();

        public static byte[] Answer(NameValueCollection form)
        {
            string[] args = JsonSerializer.Deserialize<string[]>(form["arg"]);
            switch (form["act"])
            {
                case "add":
                    Notification added = new Notification
                    {
                        NotificationGUID = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("+", "-").Replace("/", "_"),
                        CommunityGUID = args[0],
                        EventCode = args[2],
                        Arguments = args[3].Split(';'),
                        CreateTime = Time(args[4]),
                        ReleaseTime = Time(args[5]),
                        SourceGUID = args[6],
                    };
                    Notifications.Add(added);
                    ReadLog[(added.NotificationGUID, args[1])] = READ;
                    PeerServer.Push(args[0], args[2] + (args[3].Length > 0 ? ";" + args[3] : ""));
                    return Program.Reply(true, added.NotificationGUID);
                case "query":
                    DateTime after = Time(args[2]), before = after.AddHours(int.Parse(args[3]));
                    List<Notification> found = Notifications
                        .Where(n => n.CommunityGUID == args[0] && n.ReleaseTime >= after && n.ReleaseTime < before)
                        .Where(n => Mark(n, args[1]) != DELETE)
                        .OrderBy(n => n.ReleaseTime).ToList();
                    found.ForEach(n => n.IsNew = Mark(n, args[1]) == 0);
                    return Program.Reply(true, found);
                case "read":
                case "delete":
                    ReadLog[(args[0], args[2])] = form["act"] == "read" ? READ : DELETE;
                    return Program.Reply(true, "");
            }
            return Program.Reply(false, "unknown act");
        }

        static int Mark(Notification n, string serial)
        {
            return ReadLog.TryGetValue((n.NotificationGUID, serial), out int status) ? status : 0;
        }

        static DateTime Time(string text)
        {
            return DateTime.ParseExact(text, "yyyy/MM/dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        }
    }
}
