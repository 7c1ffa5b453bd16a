/*
 * Builds store barcode segments and a bank-counter code around one string t, the store code plus
 * an 8-digit vid, whose check digit also depends on the charge. The second store segment puts
 * bankBranchCode in front. CodeB and Decode are t plus the check digit alone.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank803
    {
        /// <summary>
        /// There is one weight for each position of t, so t can hold at most 13 digits.
        /// </summary>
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
            var barcodeInfo = new BarcodeInfo();

            var deadlineYYYMMDD = BankBarcode.BuildCvsYYYMMDD(deadline);

            barcodeInfo.TitleA = "超商(7-11、全家、萊爾富、OK)繳款專用";
            barcodeInfo.CodeA1 = BankBarcode.BuildCvsCode1(deadlineYYYMMDD, paymentCode);

            var t = storeCode + vid.ToString("00000000");
            barcodeInfo.CodeA2 = bankBranchCode + t + checkSum(t, charge).ToString();
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_MMDD,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.TitleB = "聯邦商業銀行繳款專用";
            barcodeInfo.CodeB = t + checkSum(t, charge);

            barcodeInfo.Decode = t + checkSum(t, charge);
            return barcodeInfo;
        }

        private static int checkSum(string code2Content, int charge)
        {
            var strCode = code2Content;
            var strPaid = charge.ToString().PadLeft(strCode.Length, '0');
            var checkSum = 0;
            for (var i = 0; i < strCode.Length; i++)
            {
                // The charge is left-padded to the length of t. A code digit 5 against a charge
                // digit 3 gives 5 XOR 3 = 6, which is then multiplied by that position's weight;
                // the check digit is the total mod 10.
                var check1 = (strCode[i] - 48) ^ (strPaid[i] - 48);
                checkSum += check1 * System.Convert.ToByte(Weights[i] - 48);
            }
            return checkSum % 10;
        }

        /// <summary>
        /// 商戶端檢查碼1碼
        /// </summary>
        private static int checkSum(string code2Content)
        {
            var checkSum = 0;
            foreach (var c in code2Content)
            {
                checkSum += c - 48;
            }
            return checkSum % 10;
        }
    }
}
