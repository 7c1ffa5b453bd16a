/*
 * Builds store barcode segments and a bank-counter code. The second store segment is the store
 * code, a 6-digit vid and a check digit taken from the digit sum. The counter code pads vid to 14
 * characters in total and has no check digit.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank103
    {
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

            var t = storeCode + vid.ToString("000000");
            barcodeInfo.CodeA2 = t + checkSum(t).ToString();
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_YYMM,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.TitleB = "新光商業銀行繳款專用";
            barcodeInfo.CodeB = storeCode + vid.ToString().PadLeft(14 - storeCode.Length, '0');

            barcodeInfo.Decode = barcodeInfo.CodeA2;
            return barcodeInfo;
        }

        private static int checkSum(string code2Content)
        {
            var checkSum = 0;
            foreach (var c in code2Content)
            {
                checkSum += c - 48;
            }

            // The digit sum is multiplied by 13 and taken mod 11, with 10 mapped to 0: a digit sum
            // of 20 gives 260 % 11 = 7.
            checkSum = (checkSum * 13) % 11;
            return checkSum == 10 ? 0 : checkSum;
        }
    }
}
