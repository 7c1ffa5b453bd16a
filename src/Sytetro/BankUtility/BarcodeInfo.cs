/*
 * Holds barcode strings in group A (three codes) and group B (one code), plus Decode; every field
 * starts empty, not null.
 */
namespace Sytetro.BankUtility
{
    public class BarcodeInfo
    {
        public string TitleA = "";
        public string CodeA1 = "";
        public string CodeA2 = "";
        public string CodeA3 = "";

        public string TitleB = "";
        public string CodeB = "";

        public string Decode = "";
    }
}
