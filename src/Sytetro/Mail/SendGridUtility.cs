/*
 * Sends a MailMessage through an SMTP relay whose host, port, user and key come from preferences,
 * defaulting to smtp.sendgrid.net, port 587 and user "apikey". Any exception from building the
 * client or sending becomes a false result with its message in error.
 */
using System;
using System.Net;
using System.Net.Mail;

using CALDERIX.Utility;

namespace Sytetro.Mail
{
    /// <summary>
    /// 經由 SendGrid 的 SMTP 轉送站寄信。
    /// 轉送站的主機、埠、帳號與金鑰是 _resources/preference.xml 的 /app/SendGrid/Host、Port、User、Key。
    /// </summary>
    public static class SendGridUtility
    {
        /// <summary>
        /// 寄出郵件
        /// </summary>
        /// <param name="mail">郵件（內文、副本、附件）</param>
        /// <param name="error">失敗時的錯誤訊息</param>
        /// <returns>成功寄出傳回 true</returns>
        public static bool SendMail(MailMessage mail, out string error)
        {
            try
            {
                // A new client is created and disposed on every call, and the preferences are read
                // each time, so a changed setting takes effect on the next send.
                using (SmtpClient client = new SmtpClient(Pref.GetString("/app/SendGrid/Host", "smtp.sendgrid.net"),
                                                          Pref.GetInteger("/app/SendGrid/Port", 587)))
                {
                    client.Credentials = new NetworkCredential(Pref.GetString("/app/SendGrid/User", "apikey"),
                                                               Pref.GetString("/app/SendGrid/Key", ""));
                    client.Send(mail);
                }

                // On success error is "", so callers never get null in either case.
                error = "";
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }
    }
}
