/*
 * Builds a bank-counter code from the store code, the Taiwan-calendar year of the deadline and
 * vid. The seven-argument Build reuses that code, left-padded to 16, as the second store segment,
 * and picks one of up to three ";"-separated payment codes by charge. The five-argument Build
 * produces only the counter code and sets the store fields to empty strings.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Sytetro.BankUtility
{
    public class Bank017
    {
        private const string Weights = "9876543223456";

        public static BarcodeInfo Build(
            string bankCode,
            string bankBranchCode,
            string paymentCode,
            string storeCode,
            int vid,
            int charge,
            DateTime deadline)
        {
            var paymentCodes = paymentCode.Split(';');
            string[] list = new string[paymentCodes.Length];

            int pc_index = 0;
            // With two codes, charges from 20001 to 40000 use the second; with three, charges from
            // 40001 to 60000 use the third; every other case, including a single code, uses the
            // first.
            if (paymentCodes.Length > 1)
            {
                if (Enumerable.Range(20001, 20000).Contains(charge))
                {
                    pc_index = 1;
                }
                else if (paymentCodes.Length > 2 && Enumerable.Range(40001, 20000).Contains(charge))
                {
                    pc_index = 2;
                }
            }

            var paymentCode2 = paymentCodes[pc_index];

            var barcodeInfo = new BarcodeInfo();
            var chineseCalendar = new TaiwanCalendar();
            // GetYear returns an int, so + concatenates: year 113 and vid 42 give "11300042". The
            // year comes from the deadline itself, while BuildCvsYYYMMDD uses the day before, so
            // the two can differ on the first day of a year.
            var code = chineseCalendar.GetYear(deadline) + vid.ToString("D05"); // 虛擬帳號=繳款日期民國年+vid
            var combinedBarcode = storeCode + code.PadLeft(14 - storeCode.Length, '0');
            // Substring(0, 6) throws for store codes shorter than six characters;
            // GenerateCollectBarcode turns that into an error title.
            barcodeInfo.TitleB = "兆豐國際商業銀行繳款專用 (代碼" + storeCode.Substring(0, 6) + ")";
            barcodeInfo.CodeB = combinedBarcode;
            barcodeInfo.Decode = combinedBarcode;

            var deadlineYYYMMDD = BankBarcode.BuildCvsYYYMMDD(deadline);
            barcodeInfo.TitleA = "超商(7-11、全家、萊爾富、OK)繳款專用";
            barcodeInfo.CodeA1 = BankBarcode.BuildCvsCode1(deadlineYYYMMDD, paymentCode2);

            var code2 = combinedBarcode;
            barcodeInfo.CodeA2 = combinedBarcode.PadLeft(16, '0');
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_MMDD,
                deadlineYYYMMDD,
                charge);

            return barcodeInfo;
        }

        public static BarcodeInfo Build(
            string paymentCode,
            string storeCode,
            int vid,
            int charge,
            DateTime deadline)
        {
            var barcodeInfo = new BarcodeInfo();
            var chineseCalendar = new TaiwanCalendar();
            var code = chineseCalendar.GetYear(deadline) + vid.ToString("D05"); // 虛擬帳號=繳款日期民國年+vid
            var combinedBarcode = storeCode + code.PadLeft(14 - storeCode.Length, '0');
            barcodeInfo.TitleB = "兆豐國際商業銀行繳款專用 (代碼" + storeCode.Substring(0, 6) + ")";
            barcodeInfo.CodeB = combinedBarcode;
            barcodeInfo.Decode = combinedBarcode;

            var deadlineYYYMMDD = BankBarcode.BuildCvsYYYMMDD(deadline);
            barcodeInfo.TitleA = "";
            barcodeInfo.CodeA1 = "";

            var code2 = storeCode + vid.ToString("00000000");
            barcodeInfo.CodeA2 = "";
            barcodeInfo.CodeA3 = "";

            return barcodeInfo;
        }

        private static int checkSum(string code2Content, int charge)
        {
            var strCode = code2Content;
            var strPaid = charge.ToString().PadLeft(strCode.Length, '0');
            var checkSum = 0;
            for (var i = 0; i < strCode.Length; i++)
            {
                // The charge is left-padded to the code's length. Each code digit is XORed with
                // the charge digit at the same position and multiplied by the matching Weights
                // digit; only the last digit of the total is returned.
                var check1 = (strCode[i] - 48) ^ (strPaid[i] - 48);
                checkSum += check1 * System.Convert.ToByte(Weights[i] - 48);
            }
            return checkSum % 10;
        }

        private static int computeChksum(string code, string weight)
        {
            var intCode = new int[13];
            var intCodeWeight = new int[13];
            var index = 0;
            foreach (var c in code)
            {
                intCode[index] = c - 48;
                index++;
            }
            index = 0;
            foreach (var c in weight)
            {
                intCodeWeight[index] = c - 48;
                index++;
            }

            var checkSum = 0;
            for (var i = 0; i <= 12; i++)
            {
                // Whole products are summed without being reduced mod 10, and (10 - sum % 10) % 10
                // gives the digit that completes a multiple of 10.
                checkSum += intCode[i] * intCodeWeight[i];
            }

            return (10 - (checkSum % 10)) % 10;
        }
    }
}
