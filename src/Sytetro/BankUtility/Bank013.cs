/*
 * Builds store barcode segments whose second segment depends on the store code's first digit; the
 * third segment uses month and day. Only store codes that do not start with "2" also get a
 * bank-counter code.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank013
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
            if (storeCode.StartsWith("2"))
            {
                // Store code, the seven-digit deadline string and a 5-digit vid; TitleB and CodeB
                // stay unset on this path.
                barcodeInfo.CodeA2 = storeCode + deadlineYYYMMDD + vid.ToString("00000");
            }
            else
            {
                // A "00" prefix, the store code and a 10-digit vid; CodeB is the same string
                // without the prefix.
                barcodeInfo.CodeA2 = "00" + storeCode + vid.ToString("0000000000");
                barcodeInfo.TitleB = "國泰世華商業銀行繳款專用";
                barcodeInfo.CodeB = storeCode + vid.ToString("0000000000");
            }
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_MMDD,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.Decode = barcodeInfo.CodeA2;
            return barcodeInfo;
        }
    }
}
