/*
 * Builds store barcode segments and a bank-counter code from one 14-character string of store code
 * and padded vid. The counter code and Decode are that string, and the third segment uses month
 * and day.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank808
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

            var t = storeCode + vid.ToString().PadLeft(14 - storeCode.Length, '0');
            // The trailing "00" brings the store segment to 16 characters.
            barcodeInfo.CodeA2 = t + "00";
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_MMDD,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.TitleB = "玉山銀行繳款專用";
            barcodeInfo.CodeB = t;

            barcodeInfo.Decode = t;
            return barcodeInfo;
        }
    }
}
