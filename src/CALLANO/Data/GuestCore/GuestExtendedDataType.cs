namespace CALLANO.Data.GuestCore
{
    /// <summary>
    /// Kind of extra guest data; None is value 0, the default.
    /// </summary>
    public enum GuestExtendedDataType
    {
        /// <summary>
        /// 無
        /// </summary>
        None,
        /// <summary>
        /// 車馬費
        /// </summary>
        ParkingFee,
    }
}
