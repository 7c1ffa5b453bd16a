/*
 * Defines category codes for income, expense and other ledger entries, pricing kinds, accounting
 * subject kinds and the IChargeable contract. An IChargeable exposes its category and GUID and
 * resolves charge configs and relations for a database session and a time. Its per-config members
 * turn one ChargeConfig into title text, feature and method text, a charge amount and a token
 * amount.
 */
using System;
using System.Web.Script.Serialization;
using System.Web;
using Sytetro.Database;
using Sytetro.welneTiaCore.PeriodCycleUtility;
using CALLANO.Data.FinanceCore;
using CALLANO.Data.GoodsCore;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// Codes are grouped by range: income below 100, expense from 100 to 199, and other entries
    /// from 200 up. PETTYCASH_EXCHANGE is declared last, yet its value 249 falls inside the other
    /// range, just below OTHER_TAX at 250.
    /// </summary>
    public enum LiabilityCategory
    {
        INCOME_MANAGEMENT = 0,
        INCOME_CLEANING = 1,
        INCOME_MAINTAIN = 2,
        INCOME_FRUCTUS = 20,
        INCOME_FEEDBACK = 30,
        INCOME_SPONSOR = 40,
        INCOME_USAGE = 50,
        INCOME_RENT = 60,
        INCOME_GRANTS = 70,
        INCOME_TOKEN = 80,
        INCOME_OTHERS = 90,
        INCOME_BAR = 91,
        INCOME_OVERCHARGE = 99,
        EXPENSE_PUBLIC = 100,
        EXPENSE_SERVICE = 101,
        EXPENSE_MAINTAIN = 102,
        EXPENSE_REPAIR = 103,
        EXPENSE_SUPPLY = 104,
        EXPENSE_DEVICE = 105,
        EXPENSE_OFFICE = 106,
        EXPENSE_NECESSARY = 107,
        EXPENSE_STATIONERY = 108,
        EXPENSE_CLEANING = 109,
        EXPENSE_ADMIN = 110,
        EXPENSE_POSTAGE = 111,
        EXPENSE_TRAFFIC = 112,
        EXPENSE_RENT = 113,
        EXPENSE_INSURANCE = 114,
        EXPENSE_LAWSUIT = 115,
        EXPENSE_ACTIVITY = 116,
        EXPENSE_PAPER = 117,
        EXPENSE_ATTENDANCE = 118,
        EXPENSE_LABOR = 119,
        EXPENSE_DECORATE = 120,
        EXPENSE_AWARD = 121,
        EXPENSE_BACK = 180,
        EXPENSE_HANDLING = 190,
        EXPENSE_OTHERS = 199,
        OTHER_NONE = 200,
        OTHER_BAR = 210,
        OTHER_PREPAY = 220,
        OTHER_TAX = 250,                   // 營業稅
        OTHER_DEPOSIT_IN_TRANSIT = 251,     // 在途存款
        OTHER_CHECK = 252,                  // 支票或本票
        OTHER_DISCOUNT = 253,               // 保證金
        OTHER_TEMPORARY = 254,              // 暫收項目
        /// <summary>
        /// 匯兌損益設定
        /// </summary>
        EXCHANGE = 255,
        /// <summary>
        /// 零用金補現設定
        /// </summary>
        PETTYCASH_EXCHANGE = 249
    }

    /// <summary>
    /// NOTSET is zero, so a default PriceType value reads as no price set.
    /// </summary>
    public enum PriceType
    {
        NOTSET = 0,
        SET = 1,
        PERCOUNT = 2,
        PERCOUNT_AC = 3,
        PERCOUNT_DEC = 4
    }

    /// <summary>
    /// Members that take a ChargeConfig work from a single config, such as one from the array that
    /// GetChargeConfig returns for a session and time.
    /// </summary>
    public interface IChargeable
    {
        LiabilityCategory ChargeCategory { get; }

        String ChargeGUID { get;  }

        /// <summary>
        /// Unlike ChargeTitle, this also takes a database session and a time, so the subject text
        /// can depend on both.
        /// </summary>
        string SubjectTitle(DbSession dbSession, ChargeConfig config, DateTime time);

        String ChargeTitle(ChargeConfig config);

        string ChargeFeature(ChargeConfig config);

        ChargeRelation2 GetChargeRelation(DbSession dbSession, DateTime time);

        String GetChargeFeature(DbSession dbSession, DateTime time);

        ChargeConfig[] GetChargeConfig(DbSession dbSession, DateTime time);

        String ChargeMethod(ChargeConfig config);

        int Charge(ChargeConfig config);

        int Token(ChargeConfig config);
    }

    /// <summary>
    /// Zero is Other, so a default SubjectCategory falls into Other rather than Income or Expense.
    /// </summary>
    public enum SubjectCategory
    {
        Other = 0,
        Income = 1,
        Expense = 2,
        AssetCheck = 3,
        AssetCash = 4,
        AssetDeposit = 5,
        AssetTimeDeposit = 6,
        AssetCenter = 7
    }
}
