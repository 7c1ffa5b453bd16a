/*
 * Builds store barcode segments and a bank-counter code. The second store segment is "00", the
 * store code, a 6-digit vid and one check digit from a weighted sum.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank011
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
            // checkSum skips the second character of t, so storeCode "12345" with vid 7 gives t
            // "12345000007" and the digits "1345000007" are weighted; unused trailing slots stay
            // zero.
            barcodeInfo.CodeA2 = "00" + t + checkSum(t, "123987614321").ToString();
            barcodeInfo.CodeA3 = BankBarcode.BuildCvsCode3(
                barcodeInfo.CodeA1,
                barcodeInfo.CodeA2,
                BankBarcode.TYPE_CVS_CODE3_YYMM,
                deadlineYYYMMDD,
                charge);

            barcodeInfo.TitleB = "上海商業銀行繳款專用";
            // The counter code pads vid so that store code plus vid come to 14 characters, and it
            // carries no check digit.
            barcodeInfo.CodeB = storeCode + vid.ToString().PadLeft(14 - storeCode.Length, '0');

            barcodeInfo.Decode = barcodeInfo.CodeA2;
            return barcodeInfo;
            
        }

        private static int checkSum(string code2Content, string weightContent)
        {
            var intCode2 = new int[12];
            var intCodeWeight = new int[12];

            var i = 0;
            var j = 0;
            foreach (var c in code2Content)
            {
                j++;
                if (j == 2)
                    continue;
                intCode2[i] = c - 48;
                i++;
            }

            i = 0;
            foreach (var c in weightContent)
            {
                intCodeWeight[i] = c - 48;
                i++;
            }

            var checkSum = 0;
            for (var k = 0; k <= 11; k++)
            {
                // Products are taken mod 10 before summing, and (10 - sum % 10) % 10 turns a sum
                // of 23 into 7 and a sum of 30 into 0.
                checkSum += (intCode2[k] * intCodeWeight[k]) % 10;
            }
            checkSum = (10 - (checkSum % 10)) % 10;

            return checkSum;
        }
    }
}
