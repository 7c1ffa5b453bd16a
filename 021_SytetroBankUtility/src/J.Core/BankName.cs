using System;
using System.Collections.Generic;

namespace Sytetro.BankUtility
{
    public static partial class BankName
    {
        static Dictionary<string, Item> _bankMap = null;
        static object _bankMapLock = new object();
        static Item[] _banks = new Item[]
        {
            // 條碼服務的銀行 (Bank0xx)
            new Item("008", "華南商業銀行", "", new int[] { }),
            new Item("009", "彰化商業銀行", "", new int[] { }),
            new Item("011", "上海商業儲蓄銀行", "", new int[] { }),
            new Item("013", "國泰世華商業銀行", "", new int[] { }),
            new Item("017", "兆豐國際商業銀行", "", new int[] { }),
            new Item("103", "臺灣新光商業銀行", "", new int[] { }),
            new Item("803", "聯邦商業銀行", "", new int[] { }),
            new Item("807", "永豐商業銀行", "", new int[] { }),
            new Item("808", "玉山商業銀行", "", new int[] { }),
            new Item("812", "台新國際商業銀行", "", new int[] { }),
            new Item("814", "大眾商業銀行", "", new int[] { }),
        };
        public static Item QueryBankNames(string code)
        {
            code = code.Split(' ')[0];// 只取第一段的銀行代碼。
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
            if (_bankMap.ContainsKey(code))
            {
                return _bankMap[code];
            }
            else
            {
                foreach (Item b1 in _banks)
                {
                    if (b1.Code.StartsWith(code)) 
                    {
                        return new Item(code, b1.Name1, "", b1.Accounts);
                    }
                }
                return new Item(code, "", "", new int[]{});
            }
        }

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
