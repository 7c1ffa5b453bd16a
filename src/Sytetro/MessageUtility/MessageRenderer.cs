/*
 * Turns a MessageResponse and a TemplateItem into finished text for APN and GCM push, SMS and HTML
 * mail. Every path fills a template with MessageTemplate.RenderMessage, then rewrites layout
 * tokens such as {B}, {T}, {I} and {N} through chained string replacement. For push and SMS the
 * tokens are stripped or turned into plain punctuation; for mail they become inline-styled HTML.
 * RenderMail sends five application kinds to dedicated builders that compose the body in code and
 * ignore the passed template. Every mail path wraps its body in a framework template fetched per
 * community and replaces {C} and {SC} once more, while a private check decides whether generic
 * mail gets an appended app promotion block.
 */
using static Sytetro.MessageUtility.MessageQueue2;
using MessageTemplate;
using System;
using System.Net;

namespace Sytetro.MessageUtility
{
    /// <summary>
    /// Every member is static and the only field is a read-only constant, so no state carries over
    /// between calls and the renderers can be called in any order.
    /// </summary>
    public class MessageRenderer
    {
        /// <summary>
        /// Sent as the size query value of each attachment image URL that getImageUrl builds, so
        /// every inline mail image is requested at this one size.
        /// </summary>
        private static readonly int IMAGE_ATTACH_SIZE = 320;

        /// <summary>
        /// 建構一個 MessageResponse, 不會檢查參數是否正確
        /// </summary>
        /// <param name="application"></param>
        /// <param name="fromName"></param>
        /// <param name="fromAddress"></param>
        /// <param name="fromHandler"></param>
        /// <param name="to"></param>
        /// <param name="priority"></param>
        /// <param name="sendTime"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static MessageResponse ParamToMessageResponse(MessageApplication application, string fromName, string fromAddress, string fromHandler, string to, int priority, DateTime sendTime, string[] param, string attachGuid, string sourceGuid)
        {
            // Copies each argument into a new response without validation. The caller must make
            // sure, for instance, that Params holds as many entries as the chosen renderer
            // indexes: the share mails read Params[0], and the invitation can read up to
            // Params[7].
            MessageResponse r = new MessageResponse();
            r.FromName = fromName;
            r.FromAddress = fromAddress;
            r.FromHandler = fromHandler;
            r.To = to;
            r.Proirity = priority;
            r.SendTime = sendTime;
            r.Application = application;
            r.Params = param;
            r.AttachGuid = attachGuid;
            r.SourceGuid = sourceGuid;
            return r;
        }

        /// <summary>
        /// 建構一個 TemplateItem
        /// </summary>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static TemplateItem ParamToTemplateItem(string title, string content)
        {
            return new TemplateItem(title, content);
        }

        public static string RenderAPNNotification(MessageResponse response, TemplateItem item, string communityName, string communityServiceCenterName)
        {
            // RenderMessage first fills the template's data placeholders from the response; the
            // replacements that follow only see tokens still present after that step. {/I}{I} must
            // be handled before {I} and {/I} are stripped, otherwise adjacent list items would run
            // together: "{I}A{/I}{I}B{/I}" becomes "A、B".
            string ret = MessageTemplate.MessageTemplate.RenderMessage(item.Content, response);

            //最後刪除所有特殊字碼
            ret = (ret.Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{P}", string.IsNullOrEmpty(response.FromHandler) ? "" : response.FromHandler).Replace("{N}", "，")
                .Replace("{H}", "")
                .Replace("{/H}", "")
                .Replace("{B}", "")
                .Replace("{B:H}", "")
                .Replace("{/B}", "")
                .Replace("{T}", "")
                .Replace("{/T}", "")
                .Replace("{/I}{I}", "、")
                .Replace("{I}", "")
                .Replace("{/I}", "")
                .Replace(@"^", ""));
            // The result is single-line plain text: {N} became a full-width comma, every layout
            // token was removed, and a literal caret was deleted as well.
            return ret;
        }

        /// <summary>
        /// Follows RenderAPNNotification token for token, except that a caret in the text is left
        /// in place.
        /// </summary>
        public static string RenderGCMNotification(MessageResponse response, TemplateItem item, string communityName, string communityServiceCenterName)
        {
            

            // {P} becomes the handler name, or nothing when FromHandler is null or empty, so a
            // missing handler never leaves the raw token behind.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(item.Content, response);

            //最後刪除所有特殊字碼
            ret = (ret.Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{P}", string.IsNullOrEmpty(response.FromHandler) ? "" : response.FromHandler).Replace("{N}", "，")
                .Replace("{H}", "")
                .Replace("{/H}", "")
                .Replace("{B}", "")
                .Replace("{B:H}", "")
                .Replace("{/B}", "")
                .Replace("{T}", "")
                .Replace("{/T}", "")
                .Replace("{/I}{I}", "、")
                .Replace("{I}", "")
                .Replace("{/I}", ""));
            return ret;
        }

        /// <summary>
        /// 取得訊息模板，並「代入」回應訊息內容，產生訊息的「主體」
        /// </summary>
        /// <param name="response">回應訊息</param>
        /// <param name="item">訊息模板</param>
        public static string RenderSMS(MessageResponse response, TemplateItem item, string communityName, string communityServiceCenterName)
        {
            //將訊息中的佔位符號「代入」所得到的結果，就是訊息的「主體」
            string ret = MessageTemplate.MessageTemplate.RenderMessage(item.Content, response);

            //最後刪除所有特殊字碼
            ret = (ret.Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{P}", string.IsNullOrEmpty(response.FromHandler) ? "" : response.FromHandler).Replace("{N}", "")
                .Replace("{H}", "")
                .Replace("{/H}", "")
                .Replace("{B}", "")
                .Replace("{B:H}", "")
                .Replace("{/B}", "")
                .Replace("{T}", "")
                .Replace("{/T}", "")
                .Replace("{/I}{I}", "、")
                .Replace("{I}", "")
                .Replace("{/I}", "")
                .Replace(" ", ""));

            // For SMS, {N} is dropped instead of becoming a comma. The last pass deletes every
            // ASCII space, including spaces inside the substituted community, service center and
            // handler names and inside filled-in data, so "A B{N}C" ends as "ABC". Full-width
            // spaces are not touched.
            return ret;
        }

        /// <summary>
        /// 以特製郵件範本，輸出郵件內容
        /// </summary>
        public static string RenderMail(MessageResponse response, TemplateItem item, string communityName, string communityServiceCenterName, string userName, string mailAddress, string[] ext_name, out string title, Boolean IsHomeGo = false)
        {


            // title is an out parameter, so it must be assigned before any branch; each dispatch
            // below overwrites it through its own out argument.
            title = "";

            // The five application kinds checked from here on get bodies built in code by
            // dedicated methods. For them, item, IsHomeGo and the promotion block play no part.
            if (response.Application == MessageApplication.SHARE_COPARTNER)
                return RenderShareCopartnerByMail(response, communityName, communityServiceCenterName, userName, mailAddress, ext_name, out title);

            if (response.Application == MessageApplication.SHARE_TOPIC)
                return RenderShareTopicByMail(response, communityName, communityServiceCenterName, userName, mailAddress, ext_name, out title);

            if (response.Application == MessageApplication.NOTICE_START)
                return RenderNotifyTopicByMail(response, communityName, communityServiceCenterName, userName, mailAddress, ext_name, out title);

            if (response.Application == MessageApplication.WELNETIAPLUS_INVITE)
                return RenderInviteByMail(response, communityName, communityServiceCenterName, userName, mailAddress, ext_name, out title);
            

            // Any other application falls through to the generic path. In that path only {C} is
            // replaced in the title, so an {SC} token in a title template stays as written.
            if (response.Application == MessageApplication.WELNETIAPLUS_CONVERT)            
                return RenderConvertByMail(response, communityName, communityServiceCenterName, userName, mailAddress, ext_name, out title);

            //1. 將回應訊息代入訊息模板，並取得「標題」與「主體」
            title = MessageTemplate.MessageTemplate.RenderMessage(item.Title, response).Replace("{C}", communityName);

            //將訊息中的佔位符號「代入」所得到的結果，就是訊息的「主體」
            string content = MessageTemplate.MessageTemplate.RenderMessage(item.Content, response)
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{R}", WebUtility.HtmlEncode(userName)).Replace("{P}",
                string.IsNullOrEmpty(response.FromHandler) ? "" : "<br/>" + response.FromHandler).Replace("{N}", "<br/>")
                .Replace("{H}", "<div style='width:100%; font-weight:bold; margin-bottom:24px; border-bottom:1px dashed #AAA;'>")
                .Replace("{/H}", "</div>")
                .Replace("{B}", "<div style='width:95%; background:#FFF; margin:8px 0; padding-left:5%;'>")
                .Replace("{B:H}", "<div style='width:95%; background:#FFC; border-radius:8px; margin:8px 0; padding-left:5%;'>")
                .Replace("{/B}", "</div>")
                .Replace("{/T}", "</div>")
                .Replace("{I}", "<li>")
                .Replace("{/I}", "</li>")
                .Replace("{T}", "<div style='width:95%; font-weight:bold; color:#888; padding-left:5%; margin-top:24px;'>");
            // The generic body reaching this point already has its layout tokens turned into
            // styled div and li elements. {R} holds the HTML-encoded userName, and {P} holds a
            // line break plus the handler. An {ATTACH} token then becomes a centered image of the
            // attachment when AttachGuid is set and is deleted otherwise, so the raw token never
            // reaches the recipient.
            if (content.IndexOf("{ATTACH}") >= 0)
            {
                string strUrl = null;
                if (!string.IsNullOrEmpty(response.AttachGuid))
                {
                    // The image URL combines the response's community with the attachment id.
                    strUrl = getImageUrl(response.CommunityGuid, response.AttachGuid);
                }
                // getImageUrl always returns a string, so strUrl stays null only when AttachGuid
                // is null or empty.
                if(strUrl!=null)
                    content = content.Replace("{ATTACH}", "<img style='display: block; margin: 8px auto;' src='" + strUrl + "' alt='attachment'>");
                else
                    content = content.Replace("{ATTACH}", "");
            }
            // The decision rests on the To address alone. The block is appended after the body, so
            // it follows any attachment image and ends up inside the framework applied below.
            if (isShowAd(response.To))
            {
                //加入廣告
                string url = "https://portal.example";
                string image_play = url + "/Center/img/welnetiaplusicon_l.png";
                string image_mobile = url + "/Center/img/icon_mobilephone.png";
                string image_welnetia = url + "/Center/img/welnetiaplusicon_l.png";
                string image_appstore = url + "/Center/img/appstore_l.png";
                string url_appstore = "https://itunes.apple.com/us/app/i-living+/id796360187?mt=8";
                string image_googleplay = url + "/Center/img/googleplay_l.png";
                string url_googleplay = "https://play.google.com/store/apps/details?id=com.sytetro.welnetia.mobile";

                // In this interpolated verbatim string, {{N}}, {{IMG}} and {{/IMG}} yield literal
                // tokens. The chained replacements then turn {N} into a line break and wrap the
                // icon URL found between {IMG} and {/IMG} into a 21-pixel inline span that uses it
                // as background image. The block must be finished HTML before it is appended,
                // because content has already been through its own replacements.
                string ad = ($@"{{N}}<div style='border-top: 1px solid #AAA;'>" + "<table style='margin-left: auto; margin-right: auto;'>" +
                                $@"<tr ><td><img src='{image_mobile}' /></td><td style='color:#707070; font-size:0.6rem'><B>手機也能享有住戶通知服務：{{IMG}}{image_welnetia}{{/IMG}} <span style='color:#548235; font-size:1rem'>i-Living<sup>+</sup></span></B></td><td style='width:17px'></td></tr>" +
                                $@"<tr ><td></td><td  style='font-size:0.6rem; color:#707070'>彙整住戶訊息、即時掌握社區動態與家庭服務</td><td style='width:17px'></td></tr>" +
                                $@"<tr><td></td><td style='padding-top:3%;'><a target='_blank' title='點此連結至applestore的下載頁面' href='{url_appstore}'><img style='margin:0 10px 0 0; width:115px' src='{image_appstore}' /></a><a target='_blank' title='點此連結至googleplay的下載頁面' href='{url_googleplay}'><img style='width:115px' src='{image_googleplay}' /></a></td><td style='width:17px'></td></tr>" +
                                "</table></div>")
                    .Replace("{L}", "<hr noshade style='border:none; height:1px; color:#707070'/>")
                    .Replace("{N}", "<br/>")
                    .Replace("{B}", "<div style='width:95%; background:#FFF; margin:8px 0;'>")
                    .Replace("{/B}", "</div>")
                    .Replace("{IMG}", "<span style='margin:0 0 3px 0;display:inline-block; vertical-align:middle;background-image:url(")
                    .Replace("{/IMG}", ");width:21px;height:21px' ></span>");
                content += ad;
            }
            // With IsHomeGo, the framework template is looked up under the fixed key "HomeGo"
            // instead of the response's community, so all such mails share one frame.
            string communityGuid = IsHomeGo ? "HomeGo" : response.CommunityGuid;
            //2. 依郵件格式範本，輸出郵件內容
            TemplateItem mail = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.MESSAGE_FRAMEWORK, communityGuid, MessageTarget.EMAIL);
            // The finished body is passed to RenderMessage as the only element of the parameter
            // array. {C} and {SC} are replaced again so that tokens written in the framework text
            // itself are filled too.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(mail.Content, new string[] { content })
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName);

            return ret;
        }

        /// <summary>
        /// 通訊錄郵件
        /// </summary>
        public static string RenderShareCopartnerByMail(MessageResponse response, string communityName, string communityServiceCenterName, string userName, string mailAddress, string[] ext_names, out string title)
        {

            //1. 產生郵件主體
            title = "通訊錄分享-" + communityName;
            // The body is assembled in code: a greeting with the HTML-encoded Params[0], then each
            // entry of ext_names HTML-encoded and joined with {/I}{I}, so that every name becomes
            // its own <li>. For {"a.csv","b.csv"} the middle reads "{I}a.csv{/I}{I}b.csv{/I}"; an
            // empty array still yields one empty <li>. A null ext_names makes Array.ConvertAll
            // throw, and an empty Params makes the Params[0] read throw.
            string content = ("{T}親愛的 " + WebUtility.HtmlEncode(response.Params[0]) + " 您好{/T}{B}您索取的通訊錄：{B:H}{I}" +
                    string.Join("{/I}{I}", Array.ConvertAll(ext_names, WebUtility.HtmlEncode))
                    + "{/I}{/B}已載於附件，敬請查收{/B}{T}{C}{SC}敬上{/T}")
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{P}",
                    string.IsNullOrEmpty(response.FromHandler) ? "" : "<br/>" + response.FromHandler).Replace("{N}", "<br/>")
                .Replace("{H}", "<div style='width:100%; font-weight:bold; margin-bottom:24px; border-bottom:1px dashed #AAA;'>")
                .Replace("{/H}", "</div>")
                .Replace("{B}", "<div style='width:95%; background:#FFF; margin:8px 0; padding-left:5%;'>")
                .Replace("{B:H}", "<div style='width:95%; background:#FFC; border-radius:8px; margin:8px 0; padding-left:5%;'>")
                .Replace("{/B}", "</div>")
                .Replace("{T}", "<div style='width:95%; font-weight:bold; color:#888; padding-left:5%; margin-top:24px;'>")
                .Replace("{/T}", "</div>")
                .Replace("{I}", "<li>")
                .Replace("{/I}", "</li>");

            //2. 依郵件格式範本，代入主體內容
            TemplateItem mail = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.MESSAGE_FRAMEWORK, response.CommunityGuid, MessageTarget.EMAIL);
            // This path always looks up the frame under the response's own community, because
            // IsHomeGo is not passed here.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(mail.Content, new string[] { content })
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName);

            // The returned HTML is the framework with the body inserted; title was set above from
            // communityName alone.
            return ret;
        }

        /// <summary>
        /// 行事曆郵件
        /// </summary>
        public static string RenderShareTopicByMail(MessageResponse response, string communityName, string communityServiceCenterName, string userName, string mailAddress, string[] ext_names, out string title)
        {

            //1. 產生郵件主體
            title = "行事曆分享-" + communityName;
            // Matches RenderShareCopartnerByMail except for the title and the line that introduces
            // the list. Keep the two in step if the styling changes, because each carries its own
            // copy of the token table.
            string content = ("{T}親愛的 " + WebUtility.HtmlEncode(response.Params[0]) + " 您好{/T}{B}您索取的行事曆：{B:H}{I}" +
                    string.Join("{/I}{I}", Array.ConvertAll(ext_names, WebUtility.HtmlEncode))
                    + "{/I}{/B}已載於附件，敬請查收{/B}{T}{C}{SC}敬上{/T}")
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{P}",
                    string.IsNullOrEmpty(response.FromHandler) ? "" : "<br/>" + response.FromHandler).Replace("{N}", "<br/>")
                .Replace("{H}", "<div style='width:100%; font-weight:bold; margin-bottom:24px; border-bottom:1px dashed #AAA;'>")
                .Replace("{/H}", "</div>")
                .Replace("{B}", "<div style='width:95%; background:#FFF; margin:8px 0; padding-left:5%;'>")
                .Replace("{B:H}", "<div style='width:95%; background:#FFC; border-radius:8px; margin:8px 0; padding-left:5%;'>")
                .Replace("{/B}", "</div>")
                .Replace("{T}", "<div style='width:95%; font-weight:bold; color:#888; padding-left:5%; margin-top:24px;'>")
                .Replace("{/T}", "</div>")
                .Replace("{I}", "<li>")
                .Replace("{/I}", "</li>");

            //2. 依郵件格式範本，代入主體內容
            TemplateItem mail = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.MESSAGE_FRAMEWORK, response.CommunityGuid, MessageTarget.EMAIL);
            // {C} and {SC} in the body were replaced above; this pass covers the same tokens
            // written in the framework text.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(mail.Content, new string[] { content })
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName);

            return ret;
        }


        /// <summary>
        /// Unlike the generic path, both title and body come from the NOTICE_START email template
        /// of the response's community rather than from the item given to RenderMail. {R}, {ATTACH}
        /// and the promotion block are not handled here.
        /// </summary>
        public static string RenderNotifyTopicByMail(MessageResponse response, string communityName, string communityServiceCenterName, string userName, string mailAddress, string[] ext_names, out string title)
        {
            //1. 取得郵件主體內文
            TemplateItem notify = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.NOTICE_START, response.CommunityGuid, MessageTarget.EMAIL);
            // The title gets the data placeholders only, so {C} or {SC} in a notice title stay as
            // written.
            title = MessageTemplate.MessageTemplate.RenderMessage(notify.Title, response); ;

            //將訊息中的佔位符號「代入」所得到的結果，就是訊息的「主體」
            string content = MessageTemplate.MessageTemplate.RenderMessage(notify.Content, response)
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{P}",
                string.IsNullOrEmpty(response.FromHandler) ? "" : "<br/>" + response.FromHandler).Replace("{N}", "<br/>")
                .Replace("{H}", "<div style='width:100%; font-weight:bold; margin-bottom:24px; border-bottom:1px dashed #AAA;'>")
                .Replace("{/H}", "</div>")
                .Replace("{B}", "<div style='width:95%; background:#FFF; margin:8px 0; padding-left:5%;'>")
                .Replace("{B:H}", "<div style='width:95%; background:#FFC; border-radius:8px; margin:8px 0; padding-left:5%;'>")
                .Replace("{/B}", "</div>")
                .Replace("{T}", "<div style='width:95%; font-weight:bold; color:#888; padding-left:5%; margin-top:24px;'>")
                .Replace("{/T}", "</div>")
                .Replace("{I}", "<li>")
                .Replace("{/I}", "</li>");

            //2. 依郵件格式範本，輸出郵件內容
            TemplateItem mail = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.MESSAGE_FRAMEWORK, response.CommunityGuid, MessageTarget.EMAIL);
            // The same frame lookup and final {C}/{SC} pass as the generic mail, without the
            // HomeGo key.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(mail.Content, new string[] { content })
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName);

            return ret;
        }


        /// <summary>
        /// Params is read by position: [1] recipient name, [2] activation code, [3] creation time,
        /// [4] role, compared with the administrator label, [6] name shown before the role, and [7]
        /// expiry when present. The code also feeds the reject link, and every value taken from
        /// Params is HTML-encoded before it enters the body.
        /// </summary>
        public static string RenderInviteByMail(MessageQueue2.MessageResponse response, string communityName, string communityServiceCenterName, string userName, string mailAddress, string[] ext_names, out string title)
        {
            string url = "https://portal.example";
            title = "[" + communityName + "] 歡迎使用 i-Living+ 智慧生活服務";
            string welnetiaImage = url + "/Center/img/welnetiaplusicon_l.png";
            string mailActiveTitleImage = url + "/Center/img/mail_text.png";
            string cardBackImageU = url + "/Center/img/card_u.png";
            string cardBackImageM = url + "/Center/img/card_m.png";
            string cardBackImageB = url + "/Center/img/card_b.png";
            string cardBackImageK = url + "/Center/img/card_k.png";
            string cardBackImageBack = url + "/Center/img/card_back.png";
            string imageAppstore = url + "/Center/img/appstore_l.png";
            string urlAppstore = "https://itunes.apple.com/us/app/i-living+/id796360187?mt=8";
            string imageGoogleplay = url + "/Center/img/googleplay_l.png";
            string urlGoogleplay = "https://play.google.com/store/apps/details?id=com.sytetro.welnetia.mobile";
            // The reject link carries the activation code and the recipient address as escaped
            // query values. A null in either becomes an empty value rather than an exception.
            string rejectUrl = url + "/Center/_mobileapp/UserDeny_Service.aspx?act=reject&requestkey=" + Uri.EscapeDataString(response.Params[2] ?? "") + "&email=" + Uri.EscapeDataString(mailAddress ?? "");

            string periodOfValidity = "";
            // Exactly seven parameters means no expiry is given, and the line stays empty. Any
            // other length reads Params[7], so a shorter array throws IndexOutOfRangeException
            // here.
            if (response.Params.Length == 7)
            {
                periodOfValidity = "";
            }
            else
            {
                // The expiry text is HTML-encoded and later wrapped in its own {B} block, which
                // stays as an empty block when there is no expiry.
                periodOfValidity = "(驗證碼將於 " + WebUtility.HtmlEncode(response.Params[7]) + " 到期)";
            }

            string commString = "";
            string signatureHead = "敬上";
            // save manager or mananger, service center, signature
            if (response.Params[4].Equals("(系統管理員)"))
            {
                // For the administrator label, the signature shows only the community and the
                // service center, with no personal line.
                commString = communityName + "{SC}";
                // PadLeft fills with full-width spaces up to the given total length, pushing the
                // two-character closing toward the right of the signature. The length is taken
                // before {SC} is replaced, so its four placeholder characters count: a
                // four-character community name gives 8, and six full-width spaces precede the
                // closing.
                signatureHead = signatureHead.PadLeft(commString.Length, '　');
            }
            else
            {
                // The personal line joins Params[6] and the role with a full-width space.
                string managerString = response.Params[6] + "　" + response.Params[4];
                commString = communityName + "{SC}<br/>" + WebUtility.HtmlEncode(managerString);
                // Here the padding follows the personal line, measured before HTML encoding: for a
                // five-character managerString, the closing gets three full-width spaces before
                // it.
                signatureHead = signatureHead.PadLeft(managerString.Length, '　');
            }

            // Tokens are expanded only after the whole body is built, and the invitation uses its
            // own style table: black 1rem text, and {I}…{/I} wraps an image URL into an inline
            // icon span instead of a list item. {SD} and {M} fill the two cells of the signature
            // row. The activation code sits in a fixed 431 by 286 pixel box over a card background
            // image.
            string content = ("{T}親愛的 " + WebUtility.HtmlEncode(response.Params[1]) + " 您好：{/T}" +
                    "{B}<B>" + communityName + "管理人員</B>已將您的電子郵件資料，登記至{N} i-Living 社區服務整合平台。{/B}" +
                    "{B3}歡迎您使用本社區的 i-Living 智慧生活通知服務。{/B3}" +
                    "{L}" +
                    "{B}本社區使用的 <B>i-Living</B> 社區服務整合平台，有提供專屬您的 <B>i-Living<sup>+</sup> App</B>服務，可主動提供您住戶訊息、即時掌握社區動態與家庭資訊。{/B}" +
                    "{L}" +
                    "{B}<span style='display:inline-block; vertical-align:middle'>歡迎您透過以下管道，下載</span><wbr />" +
                        "{I}" + welnetiaImage + "{/I} <span style='display:inline-block; vertical-align:middle'><B>i-Living<sup>+</sup></B></span>{/B}" +
                        "{B}<a target='_blank' title='點此連結至applestore的下載頁面' href='" + urlAppstore + "'><img style='margin:0 10px' src='" + imageAppstore + "' /></a>" +
                        "<a target='_blank' title='點此連結至googleplay的下載頁面' href='" + urlGoogleplay + "'><img style='margin:0 10px' src='" + imageGoogleplay + "' /></a>" +
                        "{/B}" +
                        "<div style='height:286px; width: 431px;" +
                        "background-repeat: no-repeat;" +
                        "background-image:url(\"" + cardBackImageBack + "\");'" +
                        " title='執行 i-Living+ 填入以下啟用碼'><span style='padding: 213px 0 0 90px;" +
                        "width:70%;" +
                        "font-weight: bold;" +
                        "font-size: 1.4rem;" +
                        "color: rgb(170, 170, 170);" +
                        "display: block; word-wrap: break-word; word-break: break-all;'><div  style='background-color:rgb(96,29,34)'>"
                        + WebUtility.HtmlEncode(response.Params[2]) +
                        "</div></span></div>" +
                        "{B}" + periodOfValidity + "{/B}" +
                        "{B}產生時間：" + WebUtility.HtmlEncode(response.Params[3]) + "{/B}" +
                        "{B}※ 若您先前有收到不同的啟用碼，請以產生時間最新的為準{/B}" +

                    "{L}" +
                    "{B2}備註：{N}<table><tr><td style='vertical-align:top'>1. </td><td>如果這不是您本人，您可以按此<a href='" + rejectUrl + "'>清除資料</a>{N}若對此有相關疑問，還請您向社區管理人員反應，謝謝您。</td></tr>" +
                                       "<tr><td style='vertical-align:top'>2. </td><td>本郵件為系統發出信件，請勿直接回覆。{N}如有任何問題或需求，請洽社區{SC}以獲得協助。</td></tr></table>{/B2}" +
                    "{L}" +
                    "<table width='95%' align='center'><tr>" +
                        "{SD}" + commString + "<br/>" + signatureHead + "{/SD}" +
                        "{M}</tr></table>").Replace("{B2}", "<div style='width:100%; color:#707070; background:#FFF; line-height:1.2rem; font-size:0.6rem'>").Replace("{/B2}", "</div>")
                .Replace("{B3}", "<div style='width:95%; color:#707070; font-weight:bold; background:#FFF; margin:8px 0; padding-left:5%;font-size:1rem'>").Replace("{/B3}", "</div>")
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{N}", "<br/>")
                .Replace("{L}", "<hr noshade style='border: none;height:1px;color:#707070'/>")
                .Replace("{B}", "<div style='width:95%; color:#000; background:#FFF; margin:8px 0; padding-left:5%;font-size:1rem'>").Replace("{/B}", "</div>")
                .Replace("{T}", "<div style='width:98%; color:#707070; font-weight:bold; color:#000; padding-left:1%;padding-right:1%; padding-top:1%;font-size:1rem'>").Replace("{/T}", "</div>")
                .Replace("{I}", "<span style='margin:0 3px;display:inline-block; vertical-align:middle;background-image:url(").Replace("{/I}", ");width:21px;height:21px' ></span>")
                .Replace("{SD}", "<td style='width:60%; color:#000; background:#FFF; margin:8px 0; padding-left:5%;font-size:1rem' >").Replace("{/SD}", "</td>")
                .Replace("{M}", "<td><table align='right'><tr><td align='right'><a href='mailto:customer@support.example'>" +
                    "<img alt='點此寄信給 i-Living+' title='寄信給 i-Living+' border='0' style='width:100%;vertical-align: bottom' src='" + mailActiveTitleImage + "' />" +
                    "</a></td></tr><tr><td align='right' style='font-size:0.8rem'><b>©2019 Sytetro</b></td></tr></table></td>")
                .Replace("{S}", "<span style='width:100%;height:100%;background-image:url(").Replace("{/S}", ")' />");

            //郵件「格式」
            TemplateItem mail = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.INVITATION_FRAMEWORK, response.CommunityGuid, MessageTarget.EMAIL);
            // Invitations use the INVITATION_FRAMEWORK template of the community instead of the
            // general message frame.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(mail.Content, new string[] { content })
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName);

            return ret;
        }

        /// <summary>
        /// Reads Params[1] as the recipient name, [2] as the request key for both links, [3] as the
        /// creation time, and [4] and [6] for the signature line.
        /// </summary>
        public static string RenderConvertByMail(MessageResponse response, string communityName, string communityServiceCenterName, string userName, string mailAddress, string[] ext_names, out string title)
        {
            string url = "https://portal.example";

            title = "[" + communityName + "] 確認電子信箱";
            string mailActiveTitleImage = url + "/Center/img/mail_text.png";
            // The two links carry the same escaped request key and address; they differ only in
            // the target page and the act value. A null key or address becomes an empty value.
            string convertUrl = url + "/Center/_mobileapp/UserConvert_Service.aspx?act=convert&requestkey=" + Uri.EscapeDataString(response.Params[2] ?? "") + "&email=" + Uri.EscapeDataString(mailAddress ?? "");
            string cancelUrl = url + "/Center/_mobileapp/UserDeny_Service.aspx?act=cancel&requestkey=" + Uri.EscapeDataString(response.Params[2] ?? "") + "&email=" + Uri.EscapeDataString(mailAddress ?? "");

            string content = "";

            // Encoded before the administrator check. For the administrator label the whole line
            // is then blanked, so the mail is signed by the community and service center alone.
            string signatureHead = WebUtility.HtmlEncode(response.Params[6] + "　" + response.Params[4]);
                if (response.Params[4].Equals("(系統管理員)"))
                {
                    signatureHead = "";
                }

                // Each link appears twice inside a {BC} block, the centered style: once as an
                // anchor with a short caption, once as its own full address text. {L} becomes a
                // horizontal rule, {N} a line break, and {T} gets a 1.5rem header style distinct
                // from the invitation's.
                content= ("{T}親愛的 " + WebUtility.HtmlEncode(response.Params[1]) + " 您好：{/T}" +
                        "{B}最近您的電子郵件信箱於 <B>" + communityName + "</B> 中被登記為住戶。{N}欲確認您擁有此電子信箱，並與您目前的 i-Living<sup>+</sup> 帳號整合，請點選下面的連結，並登入您的 i-Living<sup>+</sup> 帳號即可。{/B}" +
                        "{BC}<a target='_blank' title='整合帳號' href='" + convertUrl + "'>確認 整合使用</a>{N}或複製以下網址至瀏覽器{N}" +
                        "<a target='_blank' title='整合帳號' href='" + convertUrl + "'>" + convertUrl + "</a>{/BC}" +
                        "{L}" +
                        "{B}如果您並未居住於 <B>" + communityName + "</B>，請點擊下面的連結，我們會通知該社區管理人員修正此電子郵件信箱。{/B}" +
                        "{BC}<a target='_blank' title='通知我們' href='" + cancelUrl + "'>通知我們</a>{N}或複製以下網址至瀏覽器{N}" +
                        "<a target='_blank' title='通知我們' href='" + cancelUrl + "'>" + cancelUrl + "</a>{/BC}" +
                        "{L}" +
                        "{B}產生時間：" + WebUtility.HtmlEncode(response.Params[3]) + "{/B}" +
                        "{B}※ 若您先前有收到不同的合併信件，請以產生時間最新的為準。{/B}" +
                        "{L}" +
                    "<table style='text-align:right; color:#000; background:#fff; font-size:1rem'>" +
                    "<tr><td width='45%'>" + communityName + "{SC}</td><td></td>" +
                    "<td width='35%'><a href='mailto:customer@support.example'>" +
                        "<img alt='點此寄信給 i-Living+' title='寄信給 i-Living+' border='0' style='width:100%;vertical-align: bottom' src='" + mailActiveTitleImage + "' />" +
                        "</a></td></tr>" +
                    "<tr><td>" + signatureHead + "</td><td></td><td></td></tr>" +
                    "<tr><td>敬上</td><td></td><td>" +
                        "©2019 示範公司" +
                        "</td></tr></table>").Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName).Replace("{N}", "<br/>")
                    .Replace("{L}", "<hr noshade style='border: none;height:1px;color:#707070'/>")
                    .Replace("{B}", "<div style='width:95%; color:#000; background:#FFF; margin:8px 0; padding-left:5%;font-size:1rem'>").Replace("{/B}", "</div>")
                    .Replace("{BC}", "<div style='width:95%; color:#000; background:#fff; text-align:center; margin:8px 8px 8px 0; padding-left:5%;font-size:1rem'>").Replace("{/BC}", "</div>")
                    .Replace("{T}", "<div style='width:98%; color:#707070; font-weight:bold; color:#888; padding-left:1%;padding-right:1%; margin-top:24px;font-size:1.5rem'>").Replace("{/T}", "</div>");

            //郵件「格式」
            TemplateItem mail = MessageTemplate.MessageTemplate.QueryMessageTemplate(MessageApplication.INVITATION_FRAMEWORK, response.CommunityGuid, MessageTarget.EMAIL);
            // Shares the invitation frame with RenderInviteByMail, and {C} and {SC} in that frame
            // are filled the same way.
            string ret = MessageTemplate.MessageTemplate.RenderMessage(mail.Content, new string[] { content })
                .Replace("{C}", communityName).Replace("{SC}", communityServiceCenterName);

            return ret;
        }

        /// <summary>
        /// Expects To as a kind letter, a colon, then an identity, such as "m:abc" or "u:x,y".
        /// Returns true only when the identity matches no user in the central database. A malformed
        /// address, an unknown kind or any database exception gives false. A null to throws at the
        /// Length check, which sits outside the try blocks.
        /// </summary>
        private static bool isShowAd(string to)
        {
            string identity;
            bool isShow;
            // Two characters or fewer leave no identity after the kind and colon: "m:" alone is
            // rejected here, while "m:a" passes.
            if (to.Length <= 2)
                isShow = false;
            else if (to[1] != ':')
                isShow = false;
            else
            {
                // Everything after the colon; the 'u' case splits it, and the 'm' case uses the
                // same text again.
                identity = to.Substring(2);
                switch (to[0])
                {
                    case 'm':
                        try
                        {
                            string mobileString = to.Substring(2);
                            Sytetro.Database.DbSession centralDb = Sytetro.Database.DbProvider.CentralDB.NewSession();
                            // The whole remainder is matched against the UserID column, and the
                            // returned value is treated as a count of matches.
                            int count = centralDb.QueryScaleData("User", new string[] { "UserID" }, new object[] { mobileString });
                            // A count of zero means no registered user has this identity, which is
                            // the case that shows the promotion.
                            isShow = (count == 0);
                        }catch(Exception)
                        {
                            isShow = false;
                        }
                        break;
                    case 'u':
                        try
                        {
                        // RemoveEmptyEntries drops empty pieces, so "u:x,,y" also splits into two.
                        // Exactly two pieces are required, and the second is matched against the
                        // UserGUID column.
                        string[] Identities = identity.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Identities.Length == 2)
                        {
                            string userGuid = Identities[1];
                            Sytetro.Database.DbSession centralDb = Sytetro.Database.DbProvider.CentralDB.NewSession();
                            int count = centralDb.QueryScaleData("User", new string[] { "UserGUID" }, new object[] { userGuid});
                            isShow = (count == 0);
                        }
                        else
                        {
                            // One piece, or three or more, counts as malformed and shows nothing.
                            isShow = false;
                        }
                        }catch(Exception)
                        {
                            isShow = false;
                        }
                        break;
                    // Any other kind letter, including upper-case 'M' or 'U', shows nothing.
                    default:
                        isShow = false;
                        break;
                }
            }
            return isShow;
        }

        private static string getImageUrl(string communityGuid, string attachGuid)
        {
            // Concatenates the portal base address with the fixed size, the community and the
            // attachment id. For community c1 and attachment a1, the query ends in
            // size=320&comm=c1&guid=a1.
            string url = "https://portal.example/Service/API/Attachment.aspx?size=" + IMAGE_ATTACH_SIZE.ToString() + "&comm=" + communityGuid + "&guid=" + attachGuid;
            return url;
        }
    }
}
