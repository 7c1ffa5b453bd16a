/*
 * Exercises the message service in four areas: queuing and cancelling messages on the Center, read
 * back through its list endpoint; per-community and per-user channel settings with their cache;
 * the outbox's delivery order, result recording and clearing; and rendering of templates for each
 * channel. Held and To turn the Center's list into compact strings, so a single assertion can
 * compare recipients and applications. Some rows go straight into MessageDB tables, so each test
 * controls exactly what the code under test reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MessageTemplate;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Sytetro.MessageUtility;
using Xunit;
using static Sytetro.MessageUtility.MessageServiceUserSetting;

namespace CALLANO.Tests.Data
{
    // 033: messages queued on the Center (stubs/CenterServer, the host of Pref /app/CommunityCode/AgentService), the
    // channel preferences, the outbox and the renderer (database MessageCentral on the SQL Server stand-in).
    public class MessageQueueTests
    {
        /// <summary>What the Center's Message.aspx holds: each message's 11 fields.</summary>
        static List<string[]> Held()
        {
            // The list is fetched afresh on each call, so every check sees the Center's current
            // queue; its Content is an array of string arrays.
            using (WebClient web = new WebClient())
            {
                return JObject.Parse(web.DownloadString("http://127.0.0.1/Service/API/Center/Message.aspx?act=list"))["Content"].ToObject<List<string[]>>();
            }
        }

        static string[] To(params string[] sources)
        {
            List<string[]> held = Held();
            // For each source, joins its messages' recipient (field 3) and application (field 7)
            // as to/app with |, or gives "" when none remain; field 10 holds the source GUID.
            return sources.Select(s => string.Join("|", held.Where(m => m[10] == s).Select(m => m[3] + "/" + m[7]))).ToArray();
        }

        [Fact]
        public void MessagesQueuedAndCancelledOnTheCenter()
        {
            string comm = Db.New(), user = Db.New();
            // Eight fresh source GUIDs keep this test's messages apart from anything else on the
            // Center.
            string[] s = Enumerable.Range(0, 8).Select(i => Db.New()).ToArray();
            int app = (int)MessageApplication.MAIL_RECEIVE_NOTIFY, other = (int)MessageApplication.PACKAGE_RECEIVE;
            MessageQueueAPI.AddMessageToMail(null, "管理中心", "c@notify.example", null, "wang@example.com", 3, MessageApplication.MAIL_RECEIVE_NOTIFY, new[] { "王小明", "2" }, "", s[0]);
            MessageQueueAPI.AddMessageToMobile(null, "管理中心", "c@notify.example", null, "0912345678", 3, MessageApplication.MAIL_RECEIVE_NOTIFY, new string[0], "", s[1]);
            MessageQueueAPI.AddMessageToUser(null, "管理中心", "c@notify.example", null, user, 3, MessageApplication.MAIL_RECEIVE_NOTIFY, new string[0], "", s[2]);
            // This overload also fills field 2 with a sender label and field 5 with the given send
            // time, formatted with six-digit fractions.
            MessageQueueAPI.AddMessageToUser(null, "管理中心", "c@notify.example", "警衛", comm, user, 3, MessageApplication.MAIL_RECEIVE_NOTIFY, new string[0], "", s[2], new DateTime(2030, 1, 2, 3, 4, 5));
            // s[2] now gathers three recipients across two applications, so the cancellations
            // below can remove only part of it.
            MessageQueueAPI.AddMessageToApartment(null, "管理中心", "c@notify.example", null, comm, "A1", 3, MessageApplication.PACKAGE_RECEIVE, new string[0], "", s[2]);
            MessageQueueAPI.AddMessageToCommunity(null, "管理中心", "c@notify.example", null, comm, 2, 3, MessageApplication.MAIL_RECEIVE_NOTIFY, new string[0], "", s[3]);
            MessageQueueAPI.AddMessageToCommunityManager(null, "管理中心", "c@notify.example", null, comm, 3, MessageApplication.MAIL_RECEIVE_NOTIFY, new string[0], "", s[4]);
            // An empty from address with application NONE is refused with a plain Exception;
            // Assert.Throws requires exactly that type.
            Assert.Throws<Exception>(() => MessageQueueAPI.AddMessageToMail(null, "管理中心", "", null, "wang@example.com", 3, MessageApplication.NONE, new string[0], "", s[0]));

            string[] held = Held().First(m => m[10] == s[0]);
            // The first five fields are the sender name, the sender address, a null field 2, the
            // prefixed recipient and the priority as text.
            Assert.Equal(new[] { "管理中心", "c@notify.example", null, "e:wang@example.com", "3" }, held.Take(5));
            Assert.Equal(new object[] { app.ToString(), "[\"王小明\",\"2\"]" }, new object[] { held[7], held[8] });
            Assert.Equal("2030/01/02 03:04:05.000000", Held().First(m => m[10] == s[2] && m[2] == "警衛")[5]);
            // Each kind of recipient has its own prefix: e mail, m mobile, u user (comm,user
            // inside a community), a apartment (comm,apartment), c community with its second
            // argument, p community manager.
            Assert.Equal(new[] { "e:wang@example.com/" + app, "m:0912345678/" + app, $"u:{user}/{app}|u:{comm},{user}/{app}|a:{comm},A1/{other}",
                $"c:{comm},2/{app}", $"p:{comm}/{app}" }, To(s[0], s[1], s[2], s[3], s[4]));

            // A batch of 9 goes as two posts (8 at most each).
            MessageQueueAPI.AddMessagesToBatch(null, Enumerable.Range(0, 9).Select(i => new MessageQueue2.MessageRequest
            {
                FromAddress = "c@notify.example", To = MessageQueue2.MessageRequest.ToMobile("09" + i), SourceGuid = i < 5 ? s[5] : s[6],
                Application = MessageApplication.PACKAGE_RECEIVE
            }).ToList());
            // With i < 5, s[5] gets requests 0 to 4 and s[6] gets 5 to 8, so 5 and 4; all 9 arrive
            // although they are sent in two posts.
            Assert.Equal(new[] { 5, 4 }, new[] { Held().Count(m => m[10] == s[5]), Held().Count(m => m[10] == s[6]) });

            // Cancel by source, of one application or of all; a batch by source, or by source and application.
            MessageQueueAPI.DeleteMessages(null, MessageApplication.PACKAGE_RECEIVE, s[2]);
            // Only the apartment message of s[2] was PACKAGE_RECEIVE, so the two user messages
            // remain.
            Assert.Equal($"u:{user}/{app}|u:{comm},{user}/{app}", To(s[2])[0]);
            // Without an application, every message of s[2] goes.
            MessageQueueAPI.DeleteMessages(null, s[2]);
            MessageQueueAPI.DeleteMessagesToBatch(null, new List<string> { s[0], s[1] });
            MessageQueueAPI.DeleteMessagesToBatch(null, new Dictionary<string, string> { { s[5], other.ToString() }, { s[6], app.ToString() } });
            // All of s[5]'s messages are PACKAGE_RECEIVE and go; s[6] is paired with
            // MAIL_RECEIVE_NOTIFY, which none of its messages has, so its four mobiles stay.
            Assert.Equal(new[] { "", "", "", "", "m:095/" + other + "|m:096/" + other + "|m:097/" + other + "|m:098/" + other },
                To(s[0], s[1], s[2], s[5], s[6]));
        }

        /// <summary>
        /// Builds a setting whose target lists, separated by semicolons, the channels the receiver
        /// allows.
        /// </summary>
        static UserSettingItem Item(string receiver, string comm, ApplicationCategory category, string allowed)
        {
            return new UserSettingItem { receiverGuid = receiver, communityGuid = comm, appCategory = (int)category, target = allowed };
        }

        [Fact]
        public void ChannelsBlockedByCommunityAndUser()
        {
            string comm = Db.New(), comm2 = Db.New(), user = Db.New(), other = Db.New();
            int bill = (int)MessageApplication.MANAGEFEE_BILL_NOTIFY, guest = (int)MessageApplication.GUEST_ENTER_NOTIFY;
            using (DbSession db = MessageDB.NewSession())
            {
                // The community blocks SMS for bills, the user also APP; the table keeps the blocked channels.
                SetUserSetting(new List<UserSettingItem> { Item(comm, comm, ApplicationCategory.BILL_CATEGORY, "EMAIL;APP;OTHER"),
                    Item(user, comm, ApplicationCategory.BILL_CATEGORY, "EMAIL;SMS;OTHER") }, db);
                // The allowed list EMAIL;APP;OTHER is stored as its complement, SMS, the one
                // blocked channel.
                Assert.Equal("SMS", db.QuerySingleDataRow(TABLE_NAME, new[] { COL_0_RECEIVERGUID }, new object[] { comm })[COL_3_TARGET]);
                // Adds by hand a row with "@"-prefixed ids, application 0, no target and an update
                // time a day ahead; after it QueryActivateSetting is false for comm and true for
                // comm2, which has no rows.
                db.Insert(TABLE_NAME, new[] { COL_0_RECEIVERGUID, COL_1_COMMUNITYGUID, COL_2_APPLICATION, COL_3_TARGET, COL_4_UPDATETIME },
                    new object[] { "@" + comm, "@" + comm, 0, "", DateTime.Now.AddDays(1) });

                // The cache, rebuilt: the user's own entry has the community's block too.
                UserItem bills = CacheSetting(user, comm, true).Single(i => i.index == 0);
                Assert.Equal(new[] { true, false, false }, new[] { bills.email, bills.sms, bills.app });
                Assert.False(QueryActivateSetting(comm));
                Assert.True(QueryActivateSetting(comm2));

                // The other user in comm inherits only the community's SMS block, and a user of
                // comm2 with no rows may use every channel.
                Assert.Equal(new[] { true, false, false, true, false, true },
                    new[] { QueryUserSettingUnderCommunity(user, comm, bill, USE_EMAIL), QueryUserSettingUnderCommunity(user, comm, bill, USE_SMS),
                        QueryUserSettingUnderCommunity(user, comm, bill, USE_APP), QueryUserSettingUnderCommunity(other, comm, bill, USE_APP),
                        QueryUserSettingUnderCommunity(other, comm, bill, USE_SMS), QueryUserSettingUnderCommunity(Db.New(), comm2, bill, USE_SMS) });
                // The allowed lists of both levels meet: the user's EMAIL;SMS;OTHER and the
                // community's EMAIL;APP;OTHER leave OTHER;EMAIL. The guest application has no rows
                // and gives the default EMAIL;APP;SMS.
                Assert.Equal("OTHER;EMAIL", QueryUserSetting_category(user, comm, 0));
                Assert.Equal("EMAIL;APP;SMS", QueryUserSetting_application(user, comm, guest));

                // The same user in a second community: each community's settings apart.
                SetUserSetting(new List<UserSettingItem> { Item(user, comm2, ApplicationCategory.BILL_CATEGORY, "APP") }, db);
                Assert.True(QueryUserSettingUnderCommunity(user, comm2, bill, USE_APP));
                Assert.Equal("APP", QueryUserSetting_category(user, comm2, 0));
                Assert.Equal(new[] { "OTHER", "EMAIL" }, QuerySettingFromDB(user, comm, 0));
                // Keyed by receiver, with "" for the default: the default, the community's own
                // allowed list and the user's combined one.
                Dictionary<string, List<string>> all = QuerySettingFromDB(bill, comm);
                Assert.Equal(new[] { "EMAIL;APP;SMS", "OTHER;EMAIL;APP", "OTHER;EMAIL" },
                    new[] { "", comm, user }.Select(k => string.Join(";", all[k])));
                Assert.Contains(QueryAllSettings(), i => i.receiverGuid == user && i.communityGuid == comm2 && i.target == "APP");

                // Allowing every channel removes the row; a changed setting drops the user's cache entry.
                SetUserSetting(new List<UserSettingItem> { Item(user, comm2, ApplicationCategory.BILL_CATEGORY, "OTHER;EMAIL;SMS;APP"),
                    Item(user, comm, ApplicationCategory.BILL_CATEGORY, "APP") }, db);
                // Allowing all four channels leaves nothing blocked, so the row is removed.
                Assert.DoesNotContain(QueryAllSettings(), i => i.receiverGuid == user && i.communityGuid == comm2);
                // APP now reads true, so the changed setting replaced the user's cached
                // OTHER;EMAIL entry.
                Assert.True(QueryUserSettingUnderCommunity(user, comm, bill, USE_APP));

                // The community lifts its block: its users' cache entries go with its own.
                db.Update(TABLE_NAME, new[] { COL_3_TARGET }, new object[] { "" }, new[] { COL_0_RECEIVERGUID }, new object[] { comm });
                // The direct update bypasses the cache, so the other user still sees SMS blocked
                // until RemoveCommunityCacheSetting drops the community's entries.
                Assert.False(QueryUserSettingUnderCommunity(other, comm, bill, USE_SMS));
                RemoveCommunityCacheSetting(comm);
                Assert.True(QueryUserSettingUnderCommunity(other, comm, bill, USE_SMS));
            }
        }

        /// <summary>
        /// Inserts a queue row straight into MessageQueue2 with the source in MsgGuid; the test
        /// then reads its MessageID back from the database.
        /// </summary>
        static void Queue(DbSession db, string source, int proirity)
        {
            db.Insert(MessageQueue2.TABLE_NAME, new[] { "MsgFromName", "MsgFromAddr", "MsgTo", "Proirity", "SendTime", "MsgApplication", "MsgParams", "MsgAttach", "MsgGuid" },
                new object[] { "管理中心", "c@notify.example", "e:x@example.com", proirity, DateTime.Now, (int)MessageApplication.BILL_RECEIPT_NOTIFY, "[]", "", source });
        }

        static void Outbox(DbSession db, int id, string mail, int proirity, DateTime sendTime)
        {
            db.Insert(MessageOutbox.TABLE_NAME, new[] { "MessageID", "Mail", "Name", "Proirity", "SendTime", "IsSent" }, new object[] { id, mail, mail, proirity, sendTime, 0 });
        }

        /// <summary>
        /// Reads one column of the row for an id and mail, or null once the row is gone.
        /// </summary>
        static object Outbox(DbSession db, string table, int id, string mail, string column)
        {
            return db.QuerySingleDataRow(table, new[] { "MessageID", "Mail" }, new object[] { id, mail })?[column];
        }

        [Fact]
        public void OutboxByPriorityThenSendTime()
        {
            string source = Db.New();
            using (DbSession db = MessageDB.NewSession())
            {
                Queue(db, source, 5);
                int id = Convert.ToInt32(db.QuerySingleDataRow(MessageQueue2.TABLE_NAME, new[] { "MsgGuid" }, new object[] { source })["MessageID"]);
                // The negated id has no queue row, which makes an outbox entry whose message is
                // lost.
                int lost = -id;
                DateTime now = DateTime.Now;
                Outbox(db, id, "a@example.com", 1, now.AddHours(-2));
                Outbox(db, id, "b@example.com", 5, now);
                Outbox(db, id, "c@example.com", 5, now.AddHours(-1));
                Outbox(db, lost, "d@example.com", 9, now);

                // The lost message (no queue row) is marked failed on the way.
                List<string> order = new List<string>();
                // NextMessage2 returns null once no entry is left to hand out, which ends the
                // loop.
                for (MessageOutbox.MessageResponse2 next; (next = MessageOutbox.NextMessage2(db, false)) != null;)
                {
                    order.Add(next.Mail);
                    Assert.Equal(source, next.Response.SourceGuid);
                }
                // Higher Proirity goes first, and equal ones by earlier SendTime: c (5, an hour
                // ago), b (5, now), then a (1). d's 9 would lead, but its lost message is marked
                // failed and skipped.
                Assert.Equal(new[] { "c@example.com", "b@example.com", "a@example.com" }, order);
                Assert.Equal((int)MessageQueue2.MessageSentResult.Fail, Convert.ToInt32(Outbox(db, MessageOutbox.TABLE_NAME, lost, "d@example.com", "IsSent")));
                Assert.Equal("訊息已遺失 (ID = " + lost + ")", Outbox(db, MessageOutbox.TABLE_NAME, lost, "d@example.com", "Error"));
                // Handing out an entry marks it Sent.
                Assert.Equal((int)MessageQueue2.MessageSentResult.Sent, Convert.ToInt32(Outbox(db, MessageOutbox.TABLE_NAME, id, "a@example.com", "IsSent")));

                MessageOutbox.SetResult(db, id, "a@example.com", MessageQueue2.MessageSentResult.Confirm, "", false);
                // This overload records into the backup table: after Fail and then Confirm it
                // holds one row for the id, set to Confirm, and reports "id,mail OK".
                MessageOutbox.SetResult(db, id, "b@example.com", "B", MessageQueue2.MessageSentResult.Fail, "bounced", out string backup);
                MessageOutbox.SetResult(db, id, "b@example.com", "B", MessageQueue2.MessageSentResult.Confirm, "", out backup);
                Assert.Equal(id + ",b@example.com OK", backup);
                Assert.Equal(1, db.QueryScaleData(MessageOutboxBackup.TABLE_NAME, new[] { "MessageID" }, new object[] { id }));
                Assert.Equal((int)MessageQueue2.MessageSentResult.Confirm, Convert.ToInt32(Outbox(db, MessageOutboxBackup.TABLE_NAME, id, "b@example.com", "IsSent")));

                // The day's clearing removes the confirmed ones.
                MessageOutbox.ClearMessage(db, false);
                Assert.Equal(new object[] { null, null, "c@example.com" },
                    new[] { "a@example.com", "b@example.com", "c@example.com" }.Select(m => Outbox(db, MessageOutbox.TABLE_NAME, id, m, "Mail")));
            }
        }

        [Fact]
        public void RenderedForEachChannel()
        {
            string comm = Db.New();
            // Built for a user in comm, with one parameter and the sender label that ends each
            // rendering below.
            MessageQueue2.MessageResponse response = MessageRenderer.ParamToMessageResponse(MessageApplication.MAIL_RECEIVE_NOTIFY, "管理中心", "c@notify.example", "警衛",
                MessageQueue2.MessageRequest.ToUser(comm, Db.New()), 3, DateTime.Now, new[] { "王小明" }, "", "");
            TemplateItem item = MessageRenderer.ParamToTemplateItem("{C}", "{B}{0} 有郵件{/B}{N}{I}信{/I}{I}包裹{/I}{P}^");
            // The same template renders three ways: APN drops the trailing ^, GCM keeps it, and
            // SMS also drops the space and the full-width comma that {N} produces; {I} items join
            // with 、 and {P} gives the sender label.
            Assert.Equal(new[] { "王小明 有郵件，信、包裹警衛", "王小明 有郵件，信、包裹警衛^", "王小明有郵件信、包裹警衛^" },
                new[] { MessageRenderer.RenderAPNNotification(response, item, "幸福社區", "服務中心"), MessageRenderer.RenderGCMNotification(response, item, "幸福社區", "服務中心"),
                    MessageRenderer.RenderSMS(response, item, "幸福社區", "服務中心") });

            // Mails: the shared address book and the notice in the message frame, the invitation in its own.
            string[] cols = { "Application", "CommunityGUID", "Target", "Title", "Content" };
            using (DbSession db = MessageDB.NewSession())
            {
                // Templates are keyed by community, application and channel; these frame and
                // notice rows belong to comm only.
                db.Insert("MessageTemplate", cols, new object[] { (int)MessageApplication.MESSAGE_FRAMEWORK, comm, (int)MessageTarget.EMAIL, "", "<main>{0}</main>" });
                db.Insert("MessageTemplate", cols, new object[] { (int)MessageApplication.INVITATION_FRAMEWORK, comm, (int)MessageTarget.EMAIL, "", "<invite>{0}</invite>" });
                db.Insert("MessageTemplate", cols, new object[] { (int)MessageApplication.NOTICE_START, comm, (int)MessageTarget.EMAIL, "公告：{0}", "{1}{N}{SC}" });
            }
            // The response is reused, with Application and Params changed before each RenderMail
            // call.
            response.Application = MessageApplication.SHARE_COPARTNER;
            string body = MessageRenderer.RenderMail(response, item, "幸福社區", "服務中心", "王小明", "wang@example.com", new[] { "A1", "B&C" }, out string title);
            Assert.Equal("通訊錄分享-幸福社區", title);
            Assert.StartsWith("<main>", body);
            // The list argument becomes HTML-encoded li items, so & turns into &amp;, and the body
            // sits inside the message frame.
            Assert.Contains("<li>A1</li><li>B&amp;C</li>", body);

            response.Application = MessageApplication.NOTICE_START;
            response.Params = new[] { "停水", "明天停水" };
            // The notice title takes the first parameter; the content puts the second, a <br/> for
            // {N} and the service centre's name for {SC} inside the frame.
            Assert.Equal("<main>明天停水<br/>服務中心</main>", MessageRenderer.RenderMail(response, item, "幸福社區", "服務中心", "王小明", "w@example.com", null, out title));
            Assert.Equal("公告：停水", title);

            response.Application = MessageApplication.WELNETIAPLUS_INVITE;
            response.Params = new[] { "", "王小明", "KEY 1", "2030/01/02", "(系統管理員)", "", "" };
            body = MessageRenderer.RenderMail(response, item, "幸福社區", "服務中心", "王小明", "w@example.com", null, out title);
            Assert.Equal("[幸福社區] 歡迎使用 i-Living+ 智慧生活服務", title);
            // The invitation uses its own frame, not the message frame.
            Assert.StartsWith("<invite>", body);
            // The key and the address in the rejection query are URL-encoded: a space as %20 and @
            // as %40.
            Assert.Contains("UserDeny_Service.aspx?act=reject&requestkey=KEY%201&email=w%40example.com", body);
        }
    }
}
