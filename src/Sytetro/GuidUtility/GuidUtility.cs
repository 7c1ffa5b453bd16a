/*
 * Provides string helpers: compact URL-safe GUID text, MD5 and SHA-256 digests as hex, byte-to-hex
 * formatting, and spelling decimal numbers in Chinese numerals. HashString hands its digests to
 * HexString for formatting, and GuidString relies on a hex lookup table that its static
 * constructor builds before any member is used. NumberString splits a number into integer and
 * fraction parts and renders the integer part in four-digit groups, each followed by a large-unit
 * word.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace Sytetro.GuidUtility{
    public static class GuidString{

        /// <summary>
        /// Runs once before first use, so ConvertToNew always sees a filled hexMap.
        /// </summary>
        static GuidString(){
            OpenDate = new DateTime(2017, 6, 1);

            // Lookup from an ASCII code to its hex digit value, covering both letter cases; every
            // other code stays 0, so a non-hex character decodes as a zero nibble.
            hexMap = new byte[256];
            for(var i = 0; i < 256; i++){
                hexMap[i] = 0;
            }
            for(var c = '0'; c <= '9'; c++){
                hexMap[c] = (byte)(c - '0');
            }

            for(var c = 'A'; c <= 'F'; c++){
                hexMap[c] = (byte)((byte)c - (byte)'A' + 10);
            }

            for(var c = 'a'; c <= 'f'; c++){
                hexMap[c] = (byte)((byte)c - (byte)'a' + 10);
            }
        }
        public static DateTime OpenDate;
        private static readonly byte[] hexMap;
        public static string New(){
            // The 16 GUID bytes give 24 Base64 characters ending in "=="; dropping the padding and
            // swapping '+' and '/' leaves 22 URL-safe characters.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("+", "-").Replace("/", "_");
        }
        /// <summary>
        /// Turns 32-digit hex GUID text, with or without dashes, into the same 22-character form
        /// that New produces.
        /// </summary>
        public static string ConvertToNew(string oldGuidString){
            if(oldGuidString.Contains("-")){
                oldGuidString = oldGuidString.Replace("-", "");
            }
            // Input of any other length comes back unchanged, though with its dashes already
            // removed.
            if(oldGuidString.Length != 32){
                return oldGuidString;
            }
            var bytes = new byte[16];
            for(var i = 0; i < 16; i++){
                // Each pair of characters becomes one byte, high nibble first, in the order the
                // pairs appear in the text.
                bytes[i] = (byte)((hexMap[oldGuidString[i * 2]] << 4) | hexMap[oldGuidString[i * 2 + 1]]);
            }
            return Convert.ToBase64String(bytes).Replace("=", "").Replace("+", "-").Replace("/", "_");
        }
    }
    public static class HashString{
        public static string ToMD5String(string text, bool upper = false){
            return ToMD5String(Encoding.UTF8.GetBytes(text), upper);
        }
        /// <summary>
        /// Returns 32 hex characters with no separator.
        /// </summary>
        public static string ToMD5String(byte[] data, bool upper = false){
            var md5 = MD5.Create();
            var bytes = md5.ComputeHash(data);
            return HexString.ToHexString(bytes, "", upper);
        }
        public static string ToMD5String(byte[] data, int offset, int count, bool upper = false){
            var md5 = MD5.Create();
            var bytes = md5.ComputeHash(data, offset, count);
            return HexString.ToHexString(bytes, "", upper);
        }
        public static string ToSHAString(string text, bool upper = false){
            return ToSHAString(Encoding.UTF8.GetBytes(text), upper);
        }
        /// <summary>
        /// Returns 64 hex characters with no separator.
        /// </summary>
        public static string ToSHAString(byte[] data, bool upper = false){
            var sha = SHA256.Create();
            var bytes = sha.ComputeHash(data);
            return HexString.ToHexString(bytes, "", upper);
        }
        public static string ToSHAString(byte[] data, int offset, int count, bool upper = false){
            var sha = SHA256.Create();
            var bytes = sha.ComputeHash(data, offset, count);
            return HexString.ToHexString(bytes, "", upper);
        }
    }
    public static class HexString{
        public static string ToHexString(byte[] data, string spliter, bool upper = false){
            return ToHexString(data, 0, data.Length, spliter, upper);
        }
        /// <summary>
        /// Formats each byte as two digits and joins them with the separator, e.g. {0x0A, 0xFF}
        /// with ":" gives "0a:ff".
        /// </summary>
        public static string ToHexString(byte[] data, int offset, int count, string spliter, bool upper = false){
            var list = new List<string>();
            if(upper){
                for(var i = 0; i < count; i++){
                    list.Add(data[offset + i].ToString("X2"));
                }
            }else{
                for(var i = 0; i < count; i++){
                    list.Add(data[offset + i].ToString("x2"));
                }
            }
            return string.Join(spliter, list.ToArray());
        }
    }
    public class NumberString{
        public static string ToChinese(decimal dec, bool upper){
            return ToChinese(dec.ToString(), upper);
        }
        /// <summary>
        /// A leading '-' becomes the 負 prefix and the rest is converted recursively.
        /// </summary>
        public static string ToChinese(string dec, bool upper){
            if(dec.StartsWith("-")){
                return "負" + ToChinese(dec.Substring(1), upper);
            }
            var parts = dec.Split('.');
            var left = parts[0];
            var right = parts.Length > 1 ? parts[1] : "";
            int shift1, shift2;
            // The uppercase form uses the second half of NUMS and of SHIFT, which hold the formal
            // digit and place characters.
            if(upper){
                shift1 = 10;
                shift2 = 4;
            }else{
                shift1 = 0;
                shift2 = 0;
            }
            return leftToChinese(left, shift1, shift2) + rightToChinese(right, shift1);
        }
        /// <summary>
        /// Consumes the digits in groups of four from the right, and shiftL counts groups for the
        /// large unit. Example "100000001": groups "0001", "0000" and "0001" build "零一億", "零" and
        /// "零一". Joining these, collapsing 零零 and dropping the leading 零 gives 一億零一.
        /// </summary>
        private static string leftToChinese(string number, int shift1, int shift2){
            var list = new List<string>();
            var zero = NUMS[shift1];
            var shiftL = 0;
            var hadZero = false;
            while(number.Length > 0){
                string part;
                int left = number.Length;
                if(left > 4){
                    part = number.Substring(left - 4);
                    number = number.Substring(0, left - 4);
                }else{
                    part = number.PadLeft(4, '0');
                    number = "";
                }
                // An all-zero group adds no unit word and only leaves one 零 before the next
                // nonzero group.
                if(part.Equals("0000")){
                    hadZero = true;
                }else{
                    if(hadZero){
                        list.Insert(0, zero);
                        hadZero = false;
                    }
                    list.Insert(0, leftToChinese10000(part, shift1, shift2, shiftL));
                }
                shiftL++;
            }
            // Input of only zeros ends here with a single 零, and the trimming below keeps it, so
            // "0" gives 零. Empty input gives an empty string.
            if(hadZero){
                list.Insert(0, zero);
                hadZero = false;
            }
            var result = string.Join("", list.ToArray());
            result = result.Replace(zero + zero, zero);
            if(result.Length > zero.Length && result.StartsWith(zero)){
                result = result.Substring(zero.Length);
            }
            while(result.Length > 1 && result.EndsWith(zero)){
                result = result.Substring(0, result.Length - 1);
            }
            return result;
        }
        /// <summary>
        /// Spells one four-digit group. Runs of zeros inside it become a single 零, and a trailing
        /// zero run adds a 零 after the unit. For example, "1020" gives 一千零二十 plus the unit, then 零.
        /// </summary>
        private static string leftToChinese10000(string number, int shift1, int shift2, int shift10000){
            var hadZero = false;
            var list = new List<string>();
            for(var i = 0; i < 4; i++){
                var n = number[i] - '0';
                if(n == 0){
                    hadZero = true;
                    continue;
                }
                if(hadZero){
                    list.Add(NUMS[shift1]);
                    hadZero = false;
                }
                list.Add(NUMS[n + shift1] + SHIFT[i + shift2]);
            }
            if(shift10000 < LEFT10000.Length){
                list.Add(LEFT10000[shift10000]);
            }else{
                shift10000 -= LEFT10000.Length;
                var max = LEFT10000.Length - 1;
                list.Add(LEFT10000[(shift10000 % max) + 1]);
                var c = shift10000 / max;
                for(var i = 0; i <= c; i++){
                    list.Add(LEFT10000[max]);
                }
            }
            if(hadZero){
                list.Add(NUMS[shift1]);
                hadZero = false;
            }
            return string.Join("", list.ToArray());
        }
        /// <summary>
        /// Each fraction digit is followed by its place name for as many places as RIGHT10 has
        /// entries, and the part starts with 又. For example, "25" gives 又二分五厘.
        /// </summary>
        private static string rightToChinese(string number, int shift){
            if(string.IsNullOrEmpty(number)){
                return "";
            }
            var list = new List<string>();
            var i = 0;
            foreach(var c in number){
                list.Add(NUMS[c - '0' + shift]);
                if(i < RIGHT10.Length){
                    list.Add(RIGHT10[i]);
                }
                i++;
            }
            return "又" + string.Join("", list.ToArray());
        }

        private static string[] NUMS = new string[]{"零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "零", "壹", "貳", "參", "肆", "伍", "陸", "柒", "捌", "玖"};
        private static string[] SHIFT = new string[]{"千", "百", "十", "", "仟", "佰", "拾", ""};
        private static string[] LEFT10000 = new string[]{"", "萬", "億", "兆", "京", "垓", "秭", "穰", "溝", "澗", "正", "載", "極", "恆河沙", "阿僧祇", "那由他", "不可思議", "無量大數"};
        private static string[] RIGHT10 = new string[]{"分", "厘", "毫", "絲", "忽", "微", "纖", "沙", "塵", "埃", "渺", "漠", "模糊", "逡巡", "須臾", "瞬息", "彈指", "剎那", "六德", "虛空", "清靜"};
    }
}
