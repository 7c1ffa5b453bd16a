/*
 * Bundles a bank's code, two names and an int array into one object nested in BankName; the
 * constructor sets all four, and private setters block later reassignment.
 */
namespace Sytetro.BankUtility
{
    public static partial class BankName
    {
        /// <summary>
        /// Bankの情報アイテム
        /// </summary>
        public class Item
        {
            public Item(string code, string name1, string name2, int[] accounts)
            {
                this.Code = code;
                this.Name1 = name1;
                this.Name2 = name2;
                // The array is stored as passed, not copied, so the caller's later element changes
                // appear through Accounts.
                this.Accounts = accounts;
            }

            /// <summary>
            /// 銀行コード
            /// </summary>
            public string Code { get; private set; }

            /// <summary>
            /// 銀行名
            /// </summary>
            public string Name1 { get; private set; }

            /// <summary>
            /// 口座名
            /// </summary>
            public string Name2 { get; private set; }

            /// <summary>
            /// 口座作成可能な口座人数
            /// </summary>
            public int[] Accounts { get; private set; }
        }
    }
}
