/*
 * Plain data holder for one receivable item of a tenant; every field, the deadline included, is a
 * string with no checks or behavior.
 */
using System;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    // 承租戶應收項目內容
    public class IncomeLiabilityItem
    {
        public string Guid { get; set; }
        public string Title { get; set; }
        public string ChargeMethod { get; set; }
        public string TokenMethod { get; set; }
        public string TokenDeadline { get; set; }
        public string Spec { get; set; } // 備註
    }
}
