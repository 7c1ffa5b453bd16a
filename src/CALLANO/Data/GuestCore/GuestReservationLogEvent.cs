using System;
using System.ComponentModel;

namespace CALLANO.Data.GuestCore
{
    /// <summary>
    /// 訪客狀態，保存訪客的目前的狀態與狀態修改歷史
    /// </summary>
    [Flags]
    public enum GuestReservationLogEvent
    {
        /// <summary>
        /// 訪客狀態：預約
        /// </summary>
        [Description("預約")]
        Reservation = 0,
        /// <summary>
        /// 訪客狀態：抵達
        /// </summary>
        [Description("預約抵達")]
        Arrival = 2,
        /// <summary>
        /// 訪客狀態：取消預約
        /// </summary>
        [Description("預約取消")]
        Cancel = 4,
        /// <summary>
        /// 訪客狀態：離去
        /// </summary>
        [Description("預約訪客已離開")]
        Leave = 8
    }
}
