/*
 * Seeds two email frames for the mail-framework application, a default one with an empty community
 * and one for a single community, then queues a mail-receive notice for a user of that community
 * and an outbox row pointing at it. NextMessage2 hands that row out once. RenderMail then fills
 * the title and content templates from the queued parameters and wraps the content in the
 * community's frame, while a message with no community falls back to the default frame.
 */
using System;
using MessageTemplate;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Sytetro.MessageUtility;
using Xunit;

namespace CALLANO.Tests.Data
{
    // MessageOutbox takes a queued message (MessageQueue2) and MessageRenderer renders it in its community's mail frame
    // (MessageTemplate, database MessageCentral), else in the default one.
    public class MessageTemplateTests
    {
        [Fact]
        public void NextMessageRenderedInFrame()
        {
            // source is stored as MsgGuid; it locates the queued row and must come back as the
            // response's SourceGuid.
            string community = Db.New(), source = Db.New();
            string[] cols = { "Application", "CommunityGUID", "Target", "Title", "Content" };
            using (DbSession db = MessageDB.NewSession())
            {
                // {0} receives the rendered content, as the default-frame result checked at the
                // end shows.
                db.Insert("MessageTemplate", cols, new object[] { (int)MessageApplication.MESSAGE_FRAMEWORK, "", (int)MessageTarget.EMAIL, "", "<p>{0}</p>" });
                // {C} ends up as the community name passed to RenderMail, as the EndsWith check
                // shows.
                db.Insert("MessageTemplate", cols, new object[] { (int)MessageApplication.MESSAGE_FRAMEWORK, community, (int)MessageTarget.EMAIL, "", "<div>{0}</div>{C}" });
                db.Insert(MessageQueue2.TABLE_NAME, new[] { "MsgFromName", "MsgFromAddr", "MsgTo", "Proirity", "SendTime", "MsgApplication", "MsgParams", "MsgAttach", "MsgGuid" },
                    new object[] { "管理中心", "sender@notify.example", MessageQueue2.MessageRequest.ToUser(community, Db.New()), 7, DateTime.Now,
                        (int)MessageApplication.MAIL_RECEIVE_NOTIFY, "[\"王小明\",\"3\"]", "", source });
                // MessageID is assigned on insert, so it is read back by MsgGuid before the outbox
                // row can reference it.
                int id = Convert.ToInt32(db.QuerySingleDataRow(MessageQueue2.TABLE_NAME, new[] { "MsgGuid" }, new object[] { source })["MessageID"]);
                db.Insert(MessageOutbox.TABLE_NAME, new[] { "MessageID", "Mail", "Name", "Proirity", "SendTime", "IsSent" },
                    new object[] { id, "wang@example.com", "王小明", 7, DateTime.Now, 0 });

                MessageOutbox.MessageResponse2 next = MessageOutbox.NextMessage2(db, false);
                Assert.Equal(new object[] { id, MessageApplication.MAIL_RECEIVE_NOTIFY, community, source },
                    new object[] { next.Response.ID, next.Response.Application, next.Response.CommunityGuid, next.Response.SourceGuid });
                Assert.Null(MessageOutbox.NextMessage2(db, false));

                // {0} and {1} take the queued MsgParams in order, so the parameters name and "3"
                // give "… 有 3 件郵件".
                TemplateItem item = new TemplateItem("{0} 您好", "{0} 有 {1} 件郵件");
                string body = MessageRenderer.RenderMail(next.Response, item, "幸福社區", "服務中心", "王小明", next.Mail, null, out string title);
                Assert.Equal("王小明 您好", title);
                Assert.StartsWith("<div>王小明 有 3 件郵件", body);
                Assert.EndsWith("</div>幸福社區", body);

                // Built from parameters, addressed with ToMail and with an empty community, so it
                // renders in the default <p> frame.
                MessageQueue2.MessageResponse toMail = MessageRenderer.ParamToMessageResponse(MessageApplication.MAIL_RECEIVE_NOTIFY, "", "", "",
                    MessageQueue2.MessageRequest.ToMail("lee@example.com"), 7, DateTime.Now, new[] { "李四", "1" }, "", "");
                Assert.Equal("<p>李四 有 1 件郵件</p>", MessageRenderer.RenderMail(toMail, item, "幸福社區", "服務中心", "李四", "lee@example.com", null, out title));
                // No SMS template was seeded, so the lookup gives null.
                Assert.Null(MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.MAIL_RECEIVE_NOTIFY, community, MessageTarget.SMS));
            }
        }
    }
}
