/*
 * Lists message purposes. Only NONE has an explicit value, so each later member is the previous
 * one plus one, with comments grouping them into manage fee, mail and package, guest, facility,
 * resident feedback and system. These numbers are what gets stored and compared; MessageTemplate,
 * for example, casts them to int for its Application column. Inserting or reordering members
 * therefore shifts every value after the change.
 */
namespace Sytetro.MessageUtility
{
    /// <summary>
    /// 訊息的用途(存入MessageQueue2.MsgApplication，並送往訊息伺服器)。
    /// 依MessageServiceUserSetting.GetApplicationDictionary的分類排列：管理費、郵件包裹、訪客、公設、住戶反映、系統。
    /// </summary>
    public enum MessageApplication
    {
        NONE = 0,

        //管理費
        MANAGEFEE_BILL_NOTIFY,
        MANAGEFEE_BILL_NOTIFY2,
        MANAGEFEE_PAST_NOTIFY,
        MANAGEFEE_PAST_NOTIFY2,
        MANAGEFEE_PAST_NOTIFY3,
        BILL_RECEIPT_NOTIFY,
        BILL_CHECK_NOTIFY,
        BILL_MERGE_NOTIFY,
        /// <summary>
        /// Counting from NONE = 0 and MANAGEFEE_BILL_NOTIFY = 1, this member's value is 9.
        /// </summary>
        BILL_INVALID_NOTIFY,
        TOKEN_FREEZE,
        TOKEN_UNFREEZE,

        //郵件包裹
        MAIL_ACCEPT_NOTIFY,
        MAIL_RECEIVE_NOTIFY,
        MAIL_NEED_ACCEPT_NOTIFY,
        MAIL_TURNBACK_NOTIFY,
        MAIL_CHANGE_NOTIFY,
        PACKAGE_RECEIVE,
        PACKAGE_READY,
        PACKAGE_COMPLETED,
        PACKAGE_CANCEL,
        MOVABLELOAN_ADDNEWMOVABLELOAN,
        MOVABLELOAN_REVERTMOVABLELOAN,
        MOVABLELOAN_REVERTMOVABLELOANREMIND,

        //訪客
        GUEST_ENTER_NOTIFY,
        GUEST_LEAVE_NOTIFY,
        GUEST_RESERVATION_NOTIFY,
        GUEST_RESERVATION_ENTER_NOTIFY,
        GUEST_RESERVATION_CANCEL_NOTIFY,
        GUEST_CHANGE_NOTIFY,

        //公設
        PUBLICFACILITY_REMIND,
        PUBLICFACILITY_CANCEL,
        PUBLICFACILITY_REGISTRATION,

        //住戶反映
        REPAIR_REGISTE,
        REPAIR_COMPLETE,

        //系統
        FINANCE_REPORT,
        COMMUNITY_REPORT,
        TODOTHREAD_FEEDBACK,
        REPAIR_NOTIFICATION,
        TODO_COMPLETE,
        MESSAGE_FRAMEWORK,
        IDENTIFICATION_EMAIL_FROM,
        IDENTIFICATION_EMAIL_TO,
        CHANGE_MAIL,
        MONITOR_ALARM,
        MONITOR_CONFIRM,
        MONITOR_RECOVERY,
        MONITOR_OFFLINE,
        WELNETIAPLUS_INVITE,
        INVITATION_FRAMEWORK,
        WELNETIAPLUS_CONVERT,
        SHARE_COPARTNER,
        SHARE_TOPIC,
        CHAT_NEW,
        GAS_NOTIFY,
        GAS_NOTIFY2,
        NOTICE_START,
        NOTICE_START_ATTACH,

        //支票兌現後移除的通知(未列入分類，屬系統)
        LowerCost
    }
}
