/*
 * Turns a bank code and billing inputs into a BarcodeInfo by dispatching to a per-bank builder. It
 * also supplies the shared pieces those builders call: the day-before-deadline date string, the
 * first store segment, and the third segment with its two-character check code.
 * GenerateCollectBarcode validates and normalises its input first, and turns any exception, from
 * itself or a builder, into an error title. The check code covers all three segments, so
 * BuildCvsCode3 needs the finished first and second segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sytetro.BankUtility
{
    public class BankBarcode
    {
        // 架在3碼起始日期處理上有些為YYMM有些為MMDD
        public const int TYPE_CVS_CODE3_YYMM = 0;
        /// <summary>
        /// Any value other than 0, including 1, makes the third segment start with month and day.
        /// </summary>
        public const int TYPE_CVS_CODE3_MMDD = 1;
        public const string TITLE_CVS = "超商(7-11、全家、萊爾富、OK)繳款專用";

        /// <summary>
        /// An empty bankCode returns an empty BarcodeInfo with no error title. A missing
        /// paymentCode or storeCode comes back as an error title with empty store segments.
        /// </summary>
        public static BarcodeInfo GenerateCollectBarcode(
            string bankCode,
            string bankBranchCode,
            string paymentCode, //繳款代號
            string storeCode, //客戶代碼
            int vid, //交易ID
            int charge,
            DateTime begin,
            DateTime deadline)
        {
            try
            {
                if (string.IsNullOrEmpty(bankCode))
                {
                    return new BarcodeInfo();
                }

                if (string.IsNullOrEmpty(paymentCode))
                {
                    throw new Exception("未提供代收項目");
                }
                if (string.IsNullOrEmpty(storeCode))
                {
                    throw new Exception("未提供客戶代碼");
                }
                // Only the text before the first space is used, so "008 something" is dispatched
                // as "008".
                bankCode = bankCode.Split(' ')[0];
                if (charge < 0)
                {
                    // Negative charges are clamped to 0, so the 9-digit charge field holds no
                    // minus sign.
                    charge = 0;
                }
                BarcodeInfo codes;

#pragma warning disable CS0162 // 偵測到無法連線的程式碼
                switch (bankCode)
                {
                    case "008":
                        codes = Bank008.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "009":
                        codes = Bank009.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "011":
                        codes = Bank011.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "013":
                        codes = Bank013.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "017":
                        codes = Bank017.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "103":
                        codes = Bank103.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "803":
                        codes = Bank803.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "807":
                        codes = Bank807.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "808":
                        codes = Bank808.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, deadline);
                        break;
                    case "812":
                        codes = Bank812.Build(paymentCode, storeCode, vid, charge, begin, deadline);
                        break;
                    case "814":
                        codes = Bank814.Build(bankCode, bankBranchCode, paymentCode, storeCode, vid, charge, begin, deadline);
                        break;
                    default:
                        codes = new BarcodeInfo();
                        codes.TitleA = "不支援的銀行代碼(" + bankCode + ")";
                        break;
                }
#pragma warning restore CS0162 // 偵測到無法連線的程式碼

                return codes;
            }
            catch (Exception ex)
            {
                // Any exception from validation or from a builder lands here, for example a
                // Substring past a short store code. TitleB and CodeB stay at their defaults.
                var errCodes = new BarcodeInfo();
                errCodes.TitleA = "錯誤(" + ex.Message + ")";
                errCodes.CodeA1 = "";
                errCodes.CodeA2 = "";
                errCodes.CodeA3 = "";
                return errCodes;
            }
        }

        public static string BuildCvsYYYMMDD(DateTime deadline)
        {
            // Gregorian year minus 1911, formatted to at least three digits with only the last
            // three kept, then MMdd: seven digits in all.
            var d2 = deadline.AddDays(-1); // 註:代收截止日期前一日
            var twyear = (d2.Year - 1911).ToString("000");
            return twyear.Substring(twyear.Length - 3) + d2.ToString("MMdd");
        }

        public static string BuildCvsCode1(string deadlineYYYMMDD, string paymentCode)
        {
            // Substring(1, 6) drops the first year digit, leaving two year digits, month and day
            // before the payment code.
            return deadlineYYYMMDD.Substring(1, 6) + paymentCode;
        }

        public static string BuildCvsCode3(string code1, string code2, int typeCode3, string deadlineYYYMMDD, int charge)
        {
            string section3;
            switch (typeCode3)
            {
                case TYPE_CVS_CODE3_YYMM:
                    // Characters 1 to 4 are two-digit year and month; the other branch takes the
                    // last four, month and day. "**" marks where the check code goes, and a charge
                    // of 500 becomes 000000500.
                    section3 = deadlineYYYMMDD.Substring(1, 4) + "**" + charge.ToString("000000000");
                    break;
                case TYPE_CVS_CODE3_MMDD:
                default:
                    section3 = deadlineYYYMMDD.Substring(deadlineYYYMMDD.Length - 4) + "**" + charge.ToString("000000000");
                    break;
            }

            // The check code is computed with "**" still in place, and computeCvsChecksum skips
            // "*", so the placeholder adds nothing to its own value.
            return section3.Replace("**", computeCvsChecksum(code1, code2, section3));
        }

        private static string computeCvsChecksum(string section1, string section2, string section3)
        {
            var sections = new[] { section1, section2, section3 };
            int odd = 0, even = 0;
            foreach (var sec in sections)
            {
                // Position parity restarts at 0 in every section, so "odd" collects the 0-based
                // even positions of each section.
                for (var i = 0; i < sec.Length; i++)
                {
                    var c = sec[i];
                    var ch = System.Convert.ToInt32(c);
                    if (c == '*')
                    {
                        // do nothing
                    }
                    else
                    {
                        var tmp = 0;
                        if (ch >= 48 && ch <= 57)
                        {
                            tmp = System.Convert.ToInt32(c.ToString());
                        }
                        else if (_ccMap.ContainsKey(c))
                        {
                            tmp = _ccMap[c];
                        }
                        else
                        {
                            // A character that is neither a digit nor in _ccMap, such as a
                            // lowercase letter, makes the whole check code "??".
                            return "??";
                        }

                        if (i % 2 == 0)
                            odd += tmp;
                        else
                            even += tmp;
                    }
                }
            }

            var result = "";
            // Each sum is taken mod 11, and the remainders 0 and 10 become letters: an odd sum of
            // 22 gives "A", an even sum of 21 gives "Y", and a remainder of 7 stays "7".
            var r_odd = odd % 11;
            var r_even = even % 11;

            if (r_odd == 0)
                result += "A"; // 10
            else if (r_odd == 10)
                result += "B"; // 11
            else
                result += r_odd.ToString();


            if (r_even == 0)
                result += "X";
            else if (r_even == 10)
                result += "Y"; // 11
            else
                result += r_even.ToString();

            return result;
        }

        //檢查碼表
        private static string[] _ccMapSource =
        {
            "A:1", "B:2", "C:3", "D:4", "E:5", "F:6", "G:7", "H:8", "I:9",
            "J:1", "K:2", "L:3", "M:4", "N:5", "O:6", "P:7", "Q:8", "R:9",
            "S:2", "T:3", "U:4", "V:5", "W:6", "X:7", "Y:8", "Z:9",
            "/:0", "+:1", "%:2", "-:6", ".:7", "$:9"
        };

        /// <summary>
        /// Static field initializers run in textual order, so _ccMapSource must stay above this
        /// field. Each entry is split at ':' into a key character and a value, and a duplicate key
        /// would make ToDictionary throw during type initialization.
        /// </summary>
        private static Dictionary<char, int> _ccMap = _ccMapSource.ToDictionary(k => k.Split(':')[0][0],
            v => Convert.ToInt32(v.Split(':')[1]));
    }
}
