/*
 * Tests the bank collection-barcode generator and the bank-name lookup. Each test calls the static
 * BankBarcode or BankName entry points with fixed inputs and compares the returned codes and
 * titles exactly. Every barcode call passes the same deadline for both date arguments, so the date
 * parts of the expected codes stay fixed.
 */
using System;
using Sytetro.BankUtility;
using Xunit;

namespace CALLANO.Tests
{
    public class BankUtilityTests
    {
        static readonly DateTime Deadline = new DateTime(2024, 3, 15);

        [Fact]
        public void ConvenienceStoreBarcodeCarriesRocDateStoreCodeAndChecksum()
        {
            var codes = BankBarcode.GenerateCollectBarcode("008 華南", "", "6V1", "1234567", 42, 1500, Deadline, Deadline);

            Assert.Equal(BankBarcode.TITLE_CVS, codes.TitleA);
            Assert.Equal("1303146V1", codes.CodeA1);          // 113/03/14: the day before the deadline
            // The second code is the account 1234567 followed by the number 42 zero-padded to nine
            // digits (000000042). Decode is expected to equal this code.
            Assert.Equal("1234567000000042", codes.CodeA2);
            // The third code ends with the charge 1500 zero-padded to nine digits.
            Assert.Equal("130323000001500", codes.CodeA3);
            Assert.Equal(codes.CodeA2, codes.Decode);
        }

        [Fact]
        public void Bank011CheckDigitIsOneDigit()
        {
            var codes = BankBarcode.GenerateCollectBarcode("011", "", "6V1", "123456", 4, 1500, Deadline, Deadline);

            // A six-digit account and a one-digit check character give a code of exactly fifteen
            // characters.
            Assert.Equal("001234560000040", codes.CodeA2);
        }

        [Fact]
        public void VirtualAccountOfBank017PicksThePaymentCodeByCharge()
        {
            var codes = BankBarcode.GenerateCollectBarcode("017", "", "6V1;6V2;6V3", "1234567", 42, 50000, Deadline, Deadline);

            Assert.Equal("兆豐國際商業銀行繳款專用 (代碼123456)", codes.TitleB);
            Assert.Equal("123456711300042", codes.CodeB);
            // With a charge of 50000, the third of the three semicolon-separated payment codes is
            // chosen for the store barcode.
            Assert.Equal("1303146V3", codes.CodeA1);
            // CodeB does not depend on the payment-code list: with only two codes, the same
            // virtual account comes back.
            Assert.Equal("123456711300042", BankBarcode.GenerateCollectBarcode("017", "", "6V1;6V2", "1234567", 42, 50000, Deadline, Deadline).CodeB);
        }

        [Fact]
        public void Bank009ReportsWhatItDoesNotSupport()
        {
            var account = BankBarcode.GenerateCollectBarcode("009", "", "*123", "8123", 42, 1500, Deadline, Deadline);
            var plain = BankBarcode.GenerateCollectBarcode("009", "", "123", "8123", 42, 1500, Deadline, Deadline);

            // A star before the payment code selects the virtual account: 8123, then 42 padded to
            // nine digits, then one more digit.
            Assert.Equal("81230000000424", account.CodeB);
            Assert.Equal("僅支援萬用帳號", plain.TitleB);
        }

        [Fact]
        public void UnsupportedBankAndMissingInputAreTitled()
        {
            // An unknown bank code and an empty payment-code list are both reported in TitleA
            // rather than thrown.
            Assert.Equal("不支援的銀行代碼(999)", BankBarcode.GenerateCollectBarcode("999", "", "6V1", "1", 1, 1, Deadline, Deadline).TitleA);
            Assert.Equal("錯誤(未提供代收項目)", BankBarcode.GenerateCollectBarcode("008", "", "", "1", 1, 1, Deadline, Deadline).TitleA);
        }

        [Fact]
        public void BankNamesByCodeAndPrefix()
        {
            Assert.Equal("兆豐國際商業銀行", BankName.QueryBankNames("017 兆豐").Name1);
            Assert.Equal("上海商業儲蓄銀行", BankName.QueryBankNames("01").Name1);
            // An unknown code gives an empty name, not null.
            Assert.Equal("", BankName.QueryBankNames("555").Name1);
        }
    }
}
