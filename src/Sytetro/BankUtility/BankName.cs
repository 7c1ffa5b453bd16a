/*
 * Maps Taiwanese financial institution codes to records from a fixed in-memory table, and shortens
 * institution names. QueryBankNames builds a code-keyed dictionary from the table on its first
 * call, under a lock. Later calls read that dictionary. If there is no exact match, the lookup
 * falls back to a prefix scan of the table. CovertToSimpleName is independent of the table and
 * only rewrites strings.
 */
using System;
using System.Collections.Generic;

namespace Sytetro.BankUtility
{
    public static partial class BankName
    {
        /// <summary>
        /// Stays null until the first QueryBankNames call fills it from _banks; the shown code
        /// never changes it after that.
        /// </summary>
        static Dictionary<string, Item> _bankMap = null;
        static object _bankMapLock = new object();
        /// <summary>
        /// Each entry has a three-digit code string and a full name, with an empty third field and
        /// an empty int array. The codes must be unique, because building the dictionary calls Add,
        /// which throws on a duplicate key. Array order matters: the prefix fallback returns the
        /// first entry that matches.
        /// </summary>
        static Item[] _banks = new Item[]
        {
            // 金融機構代號 (總機構): 中央銀行、銀行、信用合作社、中華郵政
            new Item("000", "中央銀行", "", new int[] { }),
            new Item("004", "台灣銀行", "", new int[] { }),
            new Item("005", "台灣土地銀行", "", new int[] { }),
            new Item("006", "合作金庫商業銀行", "", new int[] { }),
            new Item("007", "第一商業銀行", "", new int[] { }),
            new Item("008", "華南商業銀行", "", new int[] { }),
            new Item("009", "彰化商業銀行", "", new int[] { }),
            new Item("011", "上海商業儲蓄銀行", "", new int[] { }),
            new Item("012", "台北富邦商業銀行", "", new int[] { }),
            new Item("013", "國泰世華商業銀行", "", new int[] { }),
            new Item("015", "中國輸出入銀行", "", new int[] { }),
            new Item("016", "高雄銀行", "", new int[] { }),
            new Item("017", "兆豐國際商業銀行", "", new int[] { }),
            new Item("018", "全國農業金庫", "", new int[] { }),
            new Item("020", "日商瑞穗銀行", "", new int[] { }),
            new Item("021", "花旗(台灣)商業銀行", "", new int[] { }),
            new Item("022", "美商美國銀行", "", new int[] { }),
            new Item("023", "泰國盤谷銀行", "", new int[] { }),
            new Item("025", "菲商菲律賓首都銀行", "", new int[] { }),
            new Item("028", "美商美國紐約梅隆銀行", "", new int[] { }),
            new Item("029", "新加坡商大華銀行", "", new int[] { }),
            new Item("030", "美商道富銀行", "", new int[] { }),
            new Item("037", "法商法國興業銀行", "", new int[] { }),
            new Item("039", "澳商澳盛銀行", "", new int[] { }),
            new Item("048", "王道商業銀行", "", new int[] { }),
            new Item("050", "臺灣中小企業銀行", "", new int[] { }),
            new Item("052", "渣打國際商業銀行", "", new int[] { }),
            new Item("053", "台中商業銀行", "", new int[] { }),
            new Item("054", "京城商業銀行", "", new int[] { }),
            new Item("072", "德商德意志銀行", "", new int[] { }),
            new Item("075", "香港商東亞銀行", "", new int[] { }),
            new Item("076", "美商摩根大通銀行", "", new int[] { }),
            new Item("081", "匯豐(台灣)商業銀行", "", new int[] { }),
            new Item("082", "法商法國巴黎銀行", "", new int[] { }),
            new Item("085", "新加坡商新加坡華僑銀行", "", new int[] { }),
            new Item("086", "法商東方匯理銀行", "", new int[] { }),
            new Item("092", "瑞士商瑞士銀行", "", new int[] { }),
            new Item("093", "荷商安智銀行", "", new int[] { }),
            new Item("097", "美商富國銀行", "", new int[] { }),
            new Item("098", "日商三菱日聯銀行", "", new int[] { }),
            new Item("101", "瑞興商業銀行", "", new int[] { }),
            new Item("102", "華泰商業銀行", "", new int[] { }),
            new Item("103", "臺灣新光商業銀行", "", new int[] { }),
            new Item("104", "台北市第五信用合作社", "", new int[] { }),
            new Item("106", "台北市第九信用合作社", "", new int[] { }),
            new Item("108", "陽信商業銀行", "", new int[] { }),
            new Item("114", "基隆第一信用合作社", "", new int[] { }),
            new Item("115", "基隆市第二信用合作社", "", new int[] { }),
            new Item("118", "板信商業銀行", "", new int[] { }),
            new Item("119", "淡水第一信用合作社", "", new int[] { }),
            new Item("120", "新北市淡水信用合作社", "", new int[] { }),
            new Item("124", "宜蘭信用合作社", "", new int[] { }),
            new Item("127", "桃園信用合作社", "", new int[] { }),
            new Item("130", "新竹第一信用合作社", "", new int[] { }),
            new Item("132", "新竹第三信用合作社", "", new int[] { }),
            new Item("146", "台中市第二信用合作社", "", new int[] { }),
            new Item("147", "三信商業銀行", "", new int[] { }),
            new Item("158", "彰化第一信用合作社", "", new int[] { }),
            new Item("161", "彰化第五信用合作社", "", new int[] { }),
            new Item("162", "彰化第六信用合作社", "", new int[] { }),
            new Item("163", "彰化第十信用合作社", "", new int[] { }),
            new Item("165", "彰化縣鹿港信用合作社", "", new int[] { }),
            new Item("178", "嘉義市第三信用合作社", "", new int[] { }),
            new Item("188", "台南第三信用合作社", "", new int[] { }),
            new Item("204", "高雄市第三信用合作社", "", new int[] { }),
            new Item("215", "花蓮第一信用合作社", "", new int[] { }),
            new Item("216", "花蓮第二信用合作社", "", new int[] { }),
            new Item("222", "澎湖第一信用合作社", "", new int[] { }),
            new Item("223", "澎湖第二信用合作社", "", new int[] { }),
            new Item("224", "金門縣信用合作社", "", new int[] { }),
            new Item("700", "中華郵政", "", new int[] { }),
            new Item("803", "聯邦商業銀行", "", new int[] { }),
            new Item("805", "遠東國際商業銀行", "", new int[] { }),
            new Item("806", "元大商業銀行", "", new int[] { }),
            new Item("807", "永豐商業銀行", "", new int[] { }),
            new Item("808", "玉山商業銀行", "", new int[] { }),
            new Item("809", "凱基商業銀行", "", new int[] { }),
            new Item("810", "星展(台灣)商業銀行", "", new int[] { }),
            new Item("812", "台新國際商業銀行", "", new int[] { }),
            new Item("814", "大眾商業銀行", "", new int[] { }),
            new Item("815", "日盛國際商業銀行", "", new int[] { }),
            new Item("816", "安泰商業銀行", "", new int[] { }),
            new Item("822", "中國信託商業銀行", "", new int[] { }),
            new Item("823", "將來商業銀行", "", new int[] { }),
            new Item("824", "連線商業銀行", "", new int[] { }),
            new Item("826", "樂天國際商業銀行", "", new int[] { }),
        };
        /// <summary>
        /// Returns the table's own Item on an exact code match. Otherwise it returns a new Item
        /// carrying the caller's code. A null code throws at the Split call.
        /// </summary>
        public static Item QueryBankNames(string code)
        {
            // Keeps only the text before the first space, so "004 台灣銀行" becomes "004" and a code
            // followed by a name still resolves.
            code = code.Split(' ')[0];// 只取第一段的銀行代碼。
            // The lock makes only one thread build and fill the dictionary. The null check inside
            // it keeps a second caller from rebuilding the dictionary.
            lock (_bankMapLock)
            {
                if (_bankMap == null)
                {
                    _bankMap = new Dictionary<string, Item>();
                    foreach (Item b in _banks)
                    {
                        _bankMap.Add(b.Code, b);
                    }
                }
            }
            // The dictionary is read outside the lock; this holds only because nothing shown
            // modifies it once it is built.
            if (_bankMap.ContainsKey(code))
            {
                return _bankMap[code];
            }
            else
            {
                // Partial codes take the first table entry whose code starts with the input. For
                // example, "81" first reaches "810" and yields 星展(台灣)商業銀行. The returned Item keeps
                // the input "81" as its code, not "810".
                foreach (Item b1 in _banks)
                {
                    if (b1.Code.StartsWith(code)) 
                    {
                        return new Item(code, b1.Name1, "", b1.Accounts);
                    }
                }
                // An unknown code returns an Item with that code, an empty name and an empty array
                // instead of null, so callers need no null check.
                return new Item(code, "", "", new int[]{});
            }
        }

        /// <summary>
        /// The replacements run in sequence, so order matters. The whole-name abbreviations come
        /// before the generic "銀行" rewrite; otherwise 台灣土地銀行 would already be 台灣土地銀 and would not
        /// become 土銀. For example, 兆豐國際商業銀行 becomes 兆豐國際商銀行 and then 兆豐國際商銀, and 彰化第十信用合作社 becomes
        /// 彰化十信. A null name throws.
        /// </summary>
        public static string CovertToSimpleName(string bankName)
        {
            return bankName.Replace("中央銀行", "央行")
                .Replace("台灣銀行", "台銀")
                .Replace("台灣土地銀行", "土銀")
                .Replace("商業", "商")
                .Replace("工業", "工")
                .Replace("銀行", "銀")
                .Replace("第", "")
                .Replace("信用合作社", "信")
                ;
        }
    }
}
