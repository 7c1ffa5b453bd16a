/*
 * Builds store barcode segments and a bank-counter code from the store code, the start month and
 * vid, with no bank or branch argument. t is the 2-digit month of begin plus a 5-digit vid, so
 * month 3 and vid 42 give "0300042"; it is padded to fill 14 characters after the store code.
 */
using System;

namespace Sytetro.BankUtility
{
    public class Bank812
    {
        public static BarcodeInfo Build(
            string paymentCode,
            string storeCode,
            int vid,
            int charge,
            DateTime begin,
            DateTime deadline)
        {
            var barcodeInfo = new BarcodeInfo();

            var deadlineYYYMMDD = BankBarcode.BuildCvsYYYMMDD(deadline);
            var t = begin.Month.ToString("D02") + vid.ToString("D05");

            barcodeInfo.TitleA = "超商(7-11、全家、萊爾富、OK)繳款專用";
            barcodeInfo.CodeA1 = BankBarcode.BuildCvsCode1(deadlineYYYMMDD, paymentCode);
            // The "00" prefix brings the store segment to 16 characters; CodeB and Decode leave it
            // out.
            barcodeInfo.CodeA2 = "00" + storeCode + t.PadLeft(14 - storeCode.Length, '0');
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_MMDD,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.TitleB = "台新銀行繳款專用";
            barcodeInfo.CodeB = storeCode + t.PadLeft(14 - storeCode.Length, '0');

            barcodeInfo.Decode = barcodeInfo.CodeB;
            return barcodeInfo;
        }
    }
}
