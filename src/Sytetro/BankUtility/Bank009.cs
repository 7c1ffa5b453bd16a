/*
 * Builds only a bank-counter code, and only for payment codes that start with "*"; the store
 * segments stay unset. The store code's first digit decides how many digits vid gets. A weighted
 * check digit, taken over the code plus the charge, replaces a "*" placeholder. Every rejected
 * input gets a TitleB naming the problem and leaves CodeB unset.
 */
using System;

namespace Sytetro.BankUtility
{
    public static class Bank009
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

            if (paymentCode.StartsWith("*"))
            {
                if (storeCode.StartsWith("8"))
                {
                    if (storeCode.Length != 4)
                    {
                        barcodeInfo.TitleB = "無效的企業代收代號 (" + storeCode + ")";
                    }
                    else
                    {
                        barcodeInfo.TitleB = "彰化商業銀行萬用帳號 (" + paymentCode.Substring(1) + ")";
                        // A 4-digit store code and a 9-digit vid give 13 digits, then a "*" at
                        // index 13 where the check digit goes; the "9" branch reaches the same 13
                        // with a 5-digit code and an 8-digit vid.
                        barcodeInfo.CodeB = storeCode + vid.ToString().PadLeft(9, '0') + "*";
                        // Padding the charge to 8 makes the checksum input 14 + 8 = 22 characters,
                        // one for each weight digit.
                        var charge2 = charge.ToString().PadLeft(8, '0');
                        var checkSum2 = checkSum(barcodeInfo.CodeB + charge2, "7317317317317131731731");
                        barcodeInfo.CodeB = barcodeInfo.CodeB.Replace("*", checkSum2.ToString());
                    }
                }
                else if (storeCode.StartsWith("9"))
                {
                    if (storeCode.Length != 5)
                    {
                        barcodeInfo.TitleB = "無效的企業代收代號 (" + storeCode + ")";
                    }
                    else
                    {
                        barcodeInfo.TitleB = "彰化商業銀行萬用帳號 (" + paymentCode.Substring(1) + ")";
                        barcodeInfo.CodeB = storeCode + vid.ToString().PadLeft(8, '0') + "*";
                        var charge2 = charge.ToString().PadLeft(8, '0');
                        var checkSum2 = checkSum(barcodeInfo.CodeB + charge2, "7317317317317131731731");
                        barcodeInfo.CodeB = barcodeInfo.CodeB.Replace("*", checkSum2.ToString());
                    }
                }
                else
                {
                    barcodeInfo.TitleB = "無效的企業代收代號 (" + storeCode + ")";
                }
            }
            else
            {
                barcodeInfo.TitleB = "僅支援萬用帳號";
            }

            // Decode drops the four leading characters of CodeB, and is empty when no CodeB was
            // built.
            barcodeInfo.Decode = string.IsNullOrEmpty(barcodeInfo.CodeB) ? "" : barcodeInfo.CodeB.Substring(4);
            return barcodeInfo;
        }

        private static int checkSum(string code2Content, string weightContent)
        {
            var intCode2 = new int[22];
            var intCodeWeight = new int[22];

            var i = 0;
            foreach (var c in code2Content)
            {
                // Index 13 holds the "*" placeholder, whose character value minus 48 would be
                // negative, so it counts as zero.
                if (i == 13)
                    intCode2[13] = 0;
                else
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
            for (var j = 0; j <= 21; j++)
            {
                // Each digit-times-weight product is reduced mod 10 before summing; the final step
                // gives what rounds the sum up to a multiple of 10, so a total of 37 gives 3 and
                // 40 gives 0.
                checkSum += (intCode2[j] * intCodeWeight[j]) % 10;
            }
            checkSum = (10 - (checkSum % 10)) % 10;

            return checkSum;
        }
    }
}
