/*
 * Builds store barcode segments and a bank-counter code from the store code and vid alone, with no
 * check digit. The second store segment pads vid so the whole is 16 characters, the counter code
 * pads it to 14, and the third segment uses year and month.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank807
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
            // storeCode "1234" with vid 5 gives "1234000000000005".
            barcodeInfo.CodeA2 = storeCode + vid.ToString().PadLeft(16 - storeCode.Length, '0');
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_YYMM,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.TitleB = "永豐商業銀行繳款專用";
            barcodeInfo.CodeB = storeCode + vid.ToString().PadLeft(14 - storeCode.Length, '0');

            barcodeInfo.Decode = barcodeInfo.CodeA2;
            return barcodeInfo;
        }
    }
}
