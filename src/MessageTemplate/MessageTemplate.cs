/*
 * Loads message templates from the message database and fills in their placeholders.
 * QueryMessageTemplate looks up a template by application, community and target, falling back to
 * the default row whose CommunityGUID is "". RenderMessage then replaces {0}, {1} and so on with
 * the message parameters.
 */
using System.Data;
using Sytetro.Database;
using Sytetro.Database.DbProvider;
using Sytetro.MessageUtility;
using static Sytetro.MessageUtility.MessageQueue2;

namespace MessageTemplate
{
    /// <summary>
    /// 訊息的發送管道
    /// </summary>
    public enum MessageTarget
    {
        /// <summary>
        /// These numbers are stored in the Target column through an int cast, so existing values
        /// must not be renumbered.
        /// </summary>
        EMAIL = 0,
        SMS = 1,
        APP = 2
    }

    /// <summary>
    /// 訊息模板：標題與內容，內容中以 {0}, {1}... 標示參數的位置
    /// </summary>
    public class TemplateItem
    {
        public string Title { get; private set; }
        public string Content { get; private set; }

        public TemplateItem(string title, string content)
        {
            this.Title = title;
            this.Content = content;
        }
    }

    /// <summary>
    /// 訊息模板(MessageDB)：社區自訂的模板優先，否則使用預設模板(CommunityGUID為"")
    /// </summary>
    public class MessageTemplate
    {
        public static readonly string TABLE_NAME = "MessageTemplate";
        public static readonly string COL_0_APPLICATION = "Application";
        public static readonly string COL_1_COMMUNITYGUID = "CommunityGUID";
        public static readonly string COL_2_TARGET = "Target";
        public static readonly string COL_3_TITLE = "Title";
        public static readonly string COL_4_CONTENT = "Content";

        /// <summary>
        /// 取得訊息模板，沒有則回傳null
        /// </summary>
        public static TemplateItem QueryMessageTemplate(MessageApplication application, string communityGuid, MessageTarget target)
        {
            DbSession dbSession = MessageDB.NewSession();
            string[] selectColumns = new string[] { COL_3_TITLE, COL_4_CONTENT };
            string[] whereColumns = new string[] { COL_0_APPLICATION, COL_1_COMMUNITYGUID, COL_2_TARGET };
            DataRow row = null;
            // A null or empty community guid skips the community lookup and goes straight to the
            // default template.
            if (!string.IsNullOrEmpty(communityGuid))
            {
                row = dbSession.QuerySingleDataRow(TABLE_NAME, selectColumns, whereColumns, new object[] { (int)application, communityGuid, (int)target });
            }
            if (row == null)
            {
                // The fallback query is the default row, whose CommunityGUID is "".
                row = dbSession.QuerySingleDataRow(TABLE_NAME, selectColumns, whereColumns, new object[] { (int)application, "", (int)target });
            }
            if (row == null)
            {
                return null;
            }
            // A DBNull title or content becomes "", since DBNull.ToString() returns an empty
            // string.
            return new TemplateItem(row[COL_3_TITLE].ToString(), row[COL_4_CONTENT].ToString());
        }

        /// <summary>
        /// 以訊息的參數代入模板
        /// </summary>
        public static string RenderMessage(string template, MessageResponse response)
        {
            return RenderMessage(template, response.Params);
        }

        /// <summary>
        /// 將模板中的 {i} 代換為 args[i]
        /// </summary>
        public static string RenderMessage(string template, string[] args)
        {
            // A null template comes back as null, and null args leave the template unchanged.
            if (template == null || args == null)
            {
                return template;
            }
            for (int i = 0; i < args.Length; i++)
            {
                // Replacements run in index order on the growing result. For example, "{0}繳費{1}"
                // with ["A", "100"] gives "A繳費100". "{1}" never matches inside "{10}" because the
                // braces are part of the search. Placeholders past args.Length stay as written,
                // and an argument that itself contains "{1}" is replaced again on the next pass.
                template = template.Replace("{" + i.ToString() + "}", args[i] ?? "");
            }
            return template;
        }
    }
}
