/*
 * Holds one line of points, with its title, type, method text, deadline and signed amount, and
 * formats that line for display. Static helpers reduce lists of these lines. ComputeTotalToken
 * adds up points that were deducted or adjusted. ComputeFeedToken groups positive earnings by
 * method text and merges in positive DiscountResult token amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALLANO.Data.FinanceCore
{
    public class TokenResult
    {
        /// <summary>
        /// Codes for Type; the helpers below only test TYPE_ADJ.
        /// </summary>
        public const int TYPE_USE = 1;
        public const int TYPE_FEED = 2;
        public const int TYPE_ADJ = 3;

        public string Title;            // 點數抬頭

        public int Type;                // 點數類別

        public string Method;           // 方式

        public string Deadline;         // 回饋使用期效

        /// <summary>
        /// Signed: a positive value gives points and a negative value deducts them, which is how
        /// AmountText and both helpers read it.
        /// </summary>
        public int Amount;

        public bool AutoCheck;

        public String AmountText()
        {
            // With no Method, the sign picks the wording and the digits are grouped (-1500 gives 扣
            // 1,500 點 in a culture that groups with commas). With a Method, the sign is dropped
            // and Method prefixes the absolute value. Zero returns an empty string in both cases.
            if (String.IsNullOrEmpty(Method))
            {
                if (Amount > 0)
                    return "回饋 " + Amount.ToString("N0") + " 點";
                else if (Amount < 0)
                    return "扣 " + (-Amount).ToString("N0") + " 點";
                else
                    return "";
            }
            else
            {
                if(Amount != 0)
                    return Method + " " + Math.Abs(Amount).ToString("N0") + " 點";
                else
                    return "";
            }
        }

        public static int ComputeTotalToken(List<TokenResult> tokens)
        {
            int total = 0;
            foreach (TokenResult r in tokens)
            {
                // Subtracting turns a deduction into a positive count, so Amount -30 adds 30. A
                // positive TYPE_ADJ amount lowers the total, and positive entries of other types
                // are skipped.
                if (r.Type == TYPE_ADJ || r.Amount < 0)
                    total -= r.Amount;
            }
            return total;
        }

        public static string ComputeFeedToken(List<TokenResult> tokens, List<DiscountResult> discounts)
        {
            Dictionary<string, int> summarize = new Dictionary<string, int>();

            foreach (TokenResult token in tokens)
            {
                // Adjustments are left out of this summary whatever their sign, and only positive
                // amounts are counted below.
                if (token.Type == TokenResult.TYPE_ADJ)
                    continue;

                if (token.Amount > 0)
                {
                    // Entries with no Method share the 回饋 key, and discount tokens are added to
                    // that same key below.
                    if (String.IsNullOrEmpty(token.Method))
                    {
                        if (summarize.ContainsKey("回饋"))
                            summarize["回饋"] = summarize["回饋"] + token.Amount;
                        else
                            summarize.Add("回饋", token.Amount);
                    }
                    else
                    {
                        if (summarize.ContainsKey(token.Method))
                            summarize[token.Method] = summarize[token.Method] + token.Amount;
                        else
                            summarize.Add(token.Method, token.Amount);
                    }
                }
            }
            if (discounts != null)
            {
                foreach (DiscountResult discount in discounts)
                {
                    if (discount.Token <= 0)
                        continue;

                    if (summarize.ContainsKey("回饋"))
                        summarize["回饋"] += discount.Token;
                    else
                        summarize.Add("回饋", discount.Token);
                }
            }

            List<String> tt = new List<String>();
            foreach (String key in summarize.Keys)
            {
                // The number is written without N0 grouping, so 1500 shows as 1500, unlike in
                // AmountText.
                tt.Add(key + " " + Math.Abs(summarize[key]).ToString() + " 點");
            }
            // Parts are joined with a full-width comma, and an empty summary gives an empty
            // string.
            return String.Join("，", tt);
        }
    }
}
