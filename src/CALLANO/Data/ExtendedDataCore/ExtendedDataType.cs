/*
 * Names the ValueType strings under which ExtendedData rows are stored and looked up, grouped by
 * feature: social links, mail and package handling, guest records, gas meters, work logs, billing,
 * signing and finance settings. Every member is a public const string, so the compiler copies each
 * value into any assembly that uses it, and a changed value only takes effect there after that
 * assembly is rebuilt. What matches a row is the string value, not the identifier, and several
 * identifiers differ from their values.
 */
using CALLANO.DBStructure;


namespace CALLANO.Data.ExtendedDataCore
{
    /// <summary>
    /// No instance is needed, because every member is const and is read through the type name.
    /// </summary>
    public class ExtendedDataType
    {
        /// <summary>
        /// Values of these types are found with GetTypeValue, which returns every entry of the type
        /// ordered by OrderNO position in the list.
        /// </summary>
        public const string SocialLink_FB = "SocialLink_FB";
        public const string SocialLink_Line = "SocialLink_Line";

        // 遞送物作業
        public const string MailAccept = "MailAccept";
        public const string MailReceive = "MailReceive";
        public const string MailTurnback = "MailTurnback";
        public const string MailNotify = "MailNotify";

        // 訪客記錄
        public const string GuestRegister = "GuestRegister";
        public const string GuestUnregister = "GuestUnregister";

        // 瓦斯表
        public const string GasRegister = "GasRegister";

        // 工作日誌
        public const string WorkLogNote = "WorkLogNote";

        // 戶政登入
        public const string NeedGuestName = "NeedGuestName";
        public const string NeedGuestPhone = "NeedGuestPhone";
        public const string NeedGuestIDNumber = "NeedGuestIDNumber";
        public const string NeedGuestCarNumber = "NeedGuestCarNumber";
        public const string NeedRecentGuest = "NeedRecentGuest";

         // 郵件
        public const string NeedMailSenderName = "NeedPostSenderName"; // 投遞人（線上登記寄送郵件是否說明欄）
        /// <summary>
        /// The stored value is NeedPostPrintNotice, not the identifier's spelling.
        /// </summary>
        public const string NeedMailPrintNotice = "NeedPostPrintNotice"; // 是否顯示郵件催領列印選項
        public const string PostNoticeObject = "PostNoticeObject"; // 郵件催領對象
        public const string MailNumUseApartmentCode = "MailNumUseApartmentCode"; // 郵件編號使用戶號
        public const string PostAcceptPlace = "PostAcceptPlace"; // 郵件收件地點
        public const string PostNoticeUnit = "PostNoticeUnit"; // 郵件催領單位
        public const string NeedSignListPagingByBuilding = "NeedSignListPagingByBuilding"; // 是否要郵件簽收清單分棟分頁

        // 郵件日數
        public const string PostPrimaryNotifyDays = "PostPrimaryNotifyDays"; // 郵件通知首次日數
        /// <summary>
        /// The name is only a key, and ExtendedData keeps every value as a string, so callers must
        /// parse any day count themselves.
        /// </summary>
        public const string PostOverdueDays = "PostOverdueDays";  // 郵件逾時未領日數（改天數）
        // 包裹
        public const string PackageExpireHours = "PackageExpireHours"; // 包裹未領時數
        public const string NeedPackagePrintNotice = "NeedPackagePrintNotice"; // 是否顯示包裹催領列印選項
        public const string NeedSignPackageListPagingByBuilding = "NeedSignPackageListPagingByBuilding"; // 是否要包裹簽收清單分棟分頁

        // 瓦斯表
        public const string GasRegisterPeriod = "GasRegisterPeriod"; // 瓦斯表登記週期
        public const string GasRegisterBeginDay = "GasRegisterBeginDay"; // 瓦斯表登記起始日
        public const string GasRegisterEndDay = "GasRegisterEndDay"; // 瓦斯表登記截止日
        public const string GasOddEvenMonth = "GasOddEvenMonth"; // 瓦斯表隔單數月來源
        // 繳費相關
        public const string BillMonth = "BillMonth"; // 繳費月份
        public const string TokenMonth = "TokenMonth";
        public const string BillDeadline = "BillDeadline"; // 繳費截止日
        public const string ChargeExpired1 = "ChargeExpired1"; // 催繳單1，戶數
        public const string ChargeExpiredContent1 = "ChargeExpiredContent1"; // 催繳單1，通知類型
        public const string LegalLetterText = "LegalLetterText"; // 律師函
        public const string LegalLetterText_Personal = "LegalLetterText_Personal"; // 個人用律師函
        public const string PlaintText = "PlaintText"; // 訴狀
        public const string PlaintText_Personal = "PlaintText_Personal"; // 個人用訴狀
        public const string ChargeExpired2 = "ChargeExpired2"; // 催繳單2，戶數
        public const string ChargeExpiredContent2 = "ChargeExpiredContent2"; // 催繳單2，通知類型
        public const string NeedTemporaryFee = "NeedTemporaryFee"; // 是否要繳費單
        public const string TodoServiceEnables = "TodoServiceEnables"; // 自動排程執行項目啟用
        /// <summary>
        /// Uppercase constants from here on store PascalCase strings, for example BILL_BANK_CODE
        /// stores BillBankCode.
        /// </summary>
        public const string BILL_BANK_CODE = "BillBankCode";
        public const string BILL_PAYMENT_ITEM_CODE = "BillPaymentItemCode";
        public const string BILL_BANK_BRANCH_CODE = "BillBankBranchCode";
        public const string BILL_STORE_CODE = "BillStoreCode";
        public const string BILL_BARCODE_TYPE = "BillBarcodeType";
        public const string BILL_PAYWAY_TEXT = "BillPaywayText";
        public const string NEED_WITHHOLDING_SETTING = "NeedWithHoldingSetting";
        public const string IS_BILL_INCLUDE_PAST = "IsBillIncludePast";//繳費單含歷史繳費
        public const string BILL_BANK_FTP = "BillBankFTP";//繳費單列印登記銀行FTP

        //簽名模組
        public const string SIGN_NAMES = "SignNames";
        public const string SIGN_APPLICATION_LIST = "SignApplicationList";
        /// <summary>
        /// The stored value is SignCiationList, and it has to match existing rows exactly.
        /// </summary>
        public const string SIGN_CITATION_LIST = "SignCiationList";
        public const string SIGN_REPORT_LIST = "SignReportList";
        public const string SIGN_MOVABLE_INCOME_LIST = "SignMovableIncomeList";

        //財務分析起始月
        public const string FINANCE_START_DATE = "FinaceStartDate";
        public const string FINANCE_REPORT_LIABEXPENSE = "FinanceReportLiabExpense";
        public const string FINANCE_REPORT_LITE = "FinanceReportLite";
        public const string APARTMENT_ID_LENGTH = "ApartmentIDLength";
        /// <summary>
        /// The stored value is CardNumbericType, matching the identifier's spelling.
        /// </summary>
        public const string CARD_NUMBERIC_TYPE = "CardNumbericType";
        public const string DEADLINE = "Deadline";
        public const string SERVICE_CENTER_TITLE = "ServiceCenterTitle";
        public const string CapstoneMacSno = "CapstoneMacSno";

        // 停管
        public const string SuspensionNotice_Post = "SuspensionNotice_Post";
    }
}
