/*
 * Declares integer-backed enums for how checks and deposits in transit are processed, plus a
 * marker for accounts with a special purpose; the second pair of process enums splits collection
 * into cashed and uncashed cases.
 */
using System.Data.SqlClient;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public enum CheckProcessType
    {
        Unprocess = 0,
        Collection = 1,
        Keep = 2
    }

    public enum DepositInTransitProcessType
    {
        Unprocess = 0,
        Collection = 1
    }

    /// <summary>
    /// Zero still means unprocessed here, matching the zero value of CheckProcessType.
    /// </summary>
    public enum CheckProcessType2
    {
        Unprocess = 0,
        CollectionCashed = 1,
        CollectionUncashed = 2,
        KeepBack = 3,
        KeepCollect = 4
    }

    public enum DepositInTransitProcessType2
    {
        Unprocess = 0,
        CollectionCashed = 1,
        CollectionUncashed = 2
    }

    /// <summary>
    /// 設定專門的科目
    /// </summary>
    public enum AccountPurpose
    {
        /// <summary>
        /// 未設定
        /// </summary>
        None = 0,

        // 管委會基金
        ManagerFund = 1,

        // 社區開辦費    
        PublicFund = 2



    }
}
