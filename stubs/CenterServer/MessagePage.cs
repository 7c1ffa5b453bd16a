// The Center's message queue page (/Service/API/Center/Message.aspx) that 033 MessageQueueAPI posts to. It keeps the
// messages it is sent, each as the caller's 11 fields [FromName, FromAddress, FromHandler, To, Proirity, SendTime,
// Deadline, Application, Params (JSON), AttachGuid, SourceGuid]; act=list (e.g. a GET) answers what it holds.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.Json;

namespace CenterServer
{
    static class MessagePage
    {
        const int APPLICATION = 7, SOURCE = 10;
        static readonly List<string[]> Messages = new List<string[]>();

        public static byte[] Answer(NameValueCollection form)
        {
            string message = form["message"];
            switch (form["act"])
            {
                case "add":
                    Messages.Add(JsonSerializer.Deserialize<string[]>(message));
                    return Program.Reply(true, Messages.Count);
                case "addBatch":
                    foreach (string each in JsonSerializer.Deserialize<string[]>(message))
                    {
                        Messages.Add(JsonSerializer.Deserialize<string[]>(each));
                    }
                    return Program.Reply(true, Messages.Count);
                case "delete":
                    string[] args = JsonSerializer.Deserialize<string[]>(message);
                    return Program.Reply(true, Delete(args[0], args[1]));
                case "deleteBatch":
                    int removed = 0;
                    foreach (KeyValuePair<string, string> each in JsonSerializer.Deserialize<Dictionary<string, string>>(message))
                    {
                        removed += Delete(each.Key, each.Value);
                    }
                    return Program.Reply(true, removed);
                case "list":
                    return Program.Reply(true, Messages);
            }
            return Program.Reply(false, "unknown act");
        }

        /// <summary>Removes the messages of a source guid, of one application unless it is "".</summary>
        static int Delete(string sourceGuid, string application)
        {
            return Messages.RemoveAll(m => m[SOURCE] == sourceGuid && (string.IsNullOrEmpty(application) || m[APPLICATION] == application));
        }
    }
}
