/*
 * Holds one cheque record for web display, and derives a bank name with the leading code removed.
 */
using System;

using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// 專供 Web 顯示支票記錄使用，由此查到的值無法在本機更改
    /// </summary>
    public class CheckLiabilityItem
    {
        public string Guid { get; set; }
        public string Number { get; set; }
        public string DrawerName { get; set; }
        public string DrawerAccount { get; set; }
        public string Bank { get; set; }

        public string BankWithoutCode
        {
            get
            {
                // Splits on spaces. For example, "012 Name" gives "Name", while a value without a
                // space comes back whole. For "012 A B" only "A" is returned.
                string[] codes = Bank.Split(' ');
                if (codes.Length > 1)
                {
                    return codes[1];
                }
                else
                {
                    return codes[0];
                }
            }
        }
    }
}
