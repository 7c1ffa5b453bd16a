/*
 * Holds the fields of one discount result and sums the Charge values of a list of them.
 */
using System;
using System.Collections.Generic;

namespace CALLANO.Data.FinanceCore
{
    public class DiscountResult
    {
        /// <summary>
        /// 優惠代號
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// 優惠類別
        /// </summary>
        public String Group { get; set; }

        /// <summary>
        /// 優惠名稱
        /// </summary>
        public String ChargeName { get; set; }

        /// <summary>
        /// 優惠金額
        /// </summary>
        public Int32 Charge { get; set; }

        /// <summary>
        /// 剩餘Token
        /// </summary>
        public Int32 Token { get; set; }

        /// <summary>
        /// 截止日期
        /// </summary>
        public DateTime TokenDeadline { get; set; }

        /// <summary>
        /// 優惠自動設定
        /// </summary>
        public Boolean AutoCheck { get; set; }

        /// <summary>
        /// Adds each entry's Charge in list order, so negative charges lower the total. A null or
        /// empty list gives 0, and a null entry throws NullReferenceException.
        /// </summary>
        public static Int32 ComputeTotalCharge(List<DiscountResult> discounts)
        {
            Int32 total = 0;
            if (discounts != null)
            {
                foreach (DiscountResult discount in discounts)
                {
                    total += discount.Charge;
                }
            }
            return total;
        }
    }
}
