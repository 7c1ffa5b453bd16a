/*
 * Reads and saves goods rows in the Goods2 table through a DbSession, grouped into named menus per
 * category. The query methods read rows ordered by serial and group them into GoodsMenu2 lists in
 * the order each menu name first appears. With singlePrice they can split one row into a cash-only
 * item and a token-only item. QueryMenus also flags items that own FileResource rows. UpdateMenus
 * writes an edited menu list back in one transaction: it renumbers serials, inserts, updates and
 * deletes rows (and their resources) to match. GoodsItem2 holds one row's values and formats its
 * price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Sytetro.Database;
using Sytetro.GuidUtility;
using CALLANO.Data.FileResourceCore;

namespace CALLANO.Data.GoodsCore
{
    public class Goods2
    {
        public static readonly string LOCKED_PREFIX = "LOCKED_ITEM_";
        public static readonly string TABLE_NAME = "Goods2";

        /// <summary>
        /// The suffixes 0 to A follow the column order that UpdateMenus uses when it inserts a row.
        /// </summary>
        public static readonly string COL_0_GUID = "guid";
        public static readonly string COL_1_CATEGORY = "category";
        public static readonly string COL_2_NAME = "name";
        public static readonly string COL_3_CHARGE = "charge";
        public static readonly string COL_4_TOKEN = "token";
        public static readonly string COL_5_TOKENALIVE = "tokenalive";
        public static readonly string COL_6_MENU = "menu";
        public static readonly string COL_7_SERIAL = "serial";
        public static readonly string COL_8_CREATETIME = "createtime";
        public static readonly string COL_9_UPDATETIME = "updatetime";
        public static readonly string COL_A_RESIDENTONLY = "residentonly";


        /// <summary>
        /// Returns true only when the scalar that QueryScaleData gives for rows of this category is
        /// positive.
        /// </summary>
        public static bool HasMenus(DbSession dbSession, int category)
        {
            int sum = dbSession.QueryScaleData(TABLE_NAME, new string[] { COL_1_CATEGORY }, new object[] { category });
            return sum > 0;
        }

        /// <summary>
        /// Rows come back ordered by serial, so items inside a menu keep serial order and menus
        /// appear in the order of their lowest serial. Each item's hasImg is set when its guid owns
        /// at least one FileResource row.
        /// </summary>
        public static List<GoodsMenu2> QueryMenus(DbSession dbSession, int category, bool singlePrice = false)
        {

            DataTable table = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_1_CATEGORY }, new object[] { category }, new string[] { COL_7_SERIAL });
            Dictionary<string, GoodsMenu2> menuDict = new Dictionary<string, GoodsMenu2>();
            List<GoodsMenu2> menus = new List<GoodsMenu2>();
            List<string> itemGuids = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                string menuName = row[COL_6_MENU].ToString();
                GoodsMenu2 menu;
                if (menuDict.ContainsKey(menuName))
                {
                    menu = menuDict[menuName];
                }
                else
                {
                    menu = new GoodsMenu2();
                    menu.Name = menuName;
                    menu.Items = new List<GoodsItem2>();
                    menuDict.Add(menuName, menu);
                    menus.Add(menu);
                }
                // Single-price mode gives each output item only one kind of price. Charge 100 with
                // token 50 becomes two items, 100/0 and 0/50, which share one Guid. A row with
                // charge 0 and token 0 produces no item at all.
                if (singlePrice)
                {
                    int charge = Convert.ToInt32(row[COL_3_CHARGE]);
                    int token = Convert.ToInt32(row[COL_4_TOKEN]);
                    if (charge != 0)
                    {
                        GoodsItem2 newItem = new GoodsItem2(row);
                        itemGuids.Add(newItem.Guid);
                        // A negative token is an add-on to the cash price and stays on the cash
                        // item. For example, charge 100 with token -20 shows as "100 元(+20點)"
                        // through PriceText.
                        if (token < 0)
                        {
                            newItem.Token = token;
                            newItem.ResidentOnly = true;
                        }
                        else
                        {
                            // A zero or positive token is cleared from the cash item, along with
                            // its TokenAlive, because the token price is carried by the separate
                            // item below.
                            newItem.Token = 0;
                            newItem.TokenAlive = 0;
                        }
                        menu.Items.Add(newItem);
                    }
                    // The token-only copy has its charge set to 0 and is marked ResidentOnly.
                    if (token > 0)
                    {
                        GoodsItem2 newItem = new GoodsItem2(row);
                        newItem.Charge = 0;
                        newItem.Token = token;
                        newItem.ResidentOnly = true;
                        menu.Items.Add(newItem);
                        itemGuids.Add(newItem.Guid);
                    }
                }
                else
                {
                    GoodsItem2 newItem = new GoodsItem2(row);
                    menu.Items.Add(newItem);
                    itemGuids.Add(newItem.Guid);
                }
            }

            // The item guids are quoted, with any apostrophes doubled, and joined into an IN list.
            // DISTINCT leaves one row per owner, which ToDictionary needs, since it throws on
            // duplicate keys. A split pair adds the same guid twice, but the IN list does not
            // mind.
            DataTable ownerTable = dbSession.QueryDataTable("select DISTINCT ResOwner from FileResource where ResOwner in ('" + string.Join("','", itemGuids.Select(id => id.Replace("'", "''"))) + "')");
            if (ownerTable.Rows.Count > 0)
            {
                // The dictionary only serves as a set of owner guids; its values are not read.
                var dict = ownerTable.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>("ResOwner"), row => row.Field<string>("ResOwner"));
                foreach (GoodsMenu2 menu in menus)
                {
                    foreach (GoodsItem2 item in menu.Items)
                    {
                        if (dict.ContainsKey(item.Guid))
                        {
                            item.hasImg = true;
                        }
                    }
                }
            }
            return menus;

        }

        /// <summary>
        /// Returns every row of every category unordered. There is no menu grouping, no
        /// single-price split and no hasImg lookup.
        /// </summary>
        public static List<GoodsItem2> QueryGoodsItem2(DbSession dbSession)
        {
            DataTable table = dbSession.QueryDataTable("select * from " + TABLE_NAME);
            List<GoodsItem2> items = new List<GoodsItem2>();
            foreach (DataRow row in table.Rows)
            {
                GoodsItem2 item = new GoodsItem2(row);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Like QueryMenus, but only returns rows whose updatetime is later than updatedTime, with
        /// the time sent as text to microsecond precision. It does not set hasImg. Menus with no
        /// changed rows are left out.
        /// </summary>
        public static List<GoodsMenu2> QueryUpdatedMenus(DbSession dbSession, int category, DateTime updatedTime, bool singlePrice = false)
        {

            DataTable table = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_1_CATEGORY, COL_9_UPDATETIME }, new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.GT }, new object[] { category, updatedTime.ToString("yyyy/MM/dd HH:mm:ss.ffffff") }, new string[] { COL_7_SERIAL });
            Dictionary<string, GoodsMenu2> menuDict = new Dictionary<string, GoodsMenu2>();
            List<GoodsMenu2> menus = new List<GoodsMenu2>();
            foreach (DataRow row in table.Rows)
            {
                string menuName = row[COL_6_MENU].ToString();
                GoodsMenu2 menu;
                if (menuDict.ContainsKey(menuName))
                {
                    menu = menuDict[menuName];
                }
                else
                {
                    menu = new GoodsMenu2();
                    menu.Name = menuName;
                    menu.Items = new List<GoodsItem2>();
                    menuDict.Add(menuName, menu);
                    menus.Add(menu);
                }
                if (singlePrice)
                {
                    int charge = Convert.ToInt32(row[COL_3_CHARGE]);
                    int token = Convert.ToInt32(row[COL_4_TOKEN]);
                    // In this method the cash item keeps the row's TokenAlive even when its token
                    // is cleared, unlike in QueryMenus.
                    int tokenAlive = Convert.ToInt32(row[COL_5_TOKENALIVE]);
                    if (charge != 0)
                    {
                        GoodsItem2 newItem = new GoodsItem2(row);
                        if (token < 0)
                        {
                            newItem.Token = token;
                            newItem.TokenAlive = tokenAlive;
                            newItem.ResidentOnly = true;
                        }
                        else
                        {
                            newItem.Token = 0;
                        }
                        menu.Items.Add(newItem);
                    }
                    if (token > 0)
                    {
                        GoodsItem2 newItem = new GoodsItem2(row);
                        newItem.Charge = 0;
                        newItem.Token = token;
                        newItem.TokenAlive = tokenAlive;
                        newItem.ResidentOnly = true;
                        menu.Items.Add(newItem);
                    }
                }
                else
                {
                    menu.Items.Add(new GoodsItem2(row));
                }
            }
            return menus;
        }

        /// <summary>
        /// Makes the stored rows of a category match the given menus, inside one transaction. Any
        /// exception rolls the transaction back and is thrown again. Each guid may appear only once
        /// across all menus, because a second occurrence throws at usedDict.Add. A non-empty guid
        /// that is not a row of this category throws when dict looks it up.
        /// </summary>
        public static void UpdateMenus(DbSession dbSession, int category, List<GoodsMenu2> menus)
        {
            try
            {
                dbSession.TransactionBegin();
                Dictionary<string, DataRow> dict = new Dictionary<string, DataRow>();
                DataTable curTable = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_1_CATEGORY }, new object[] { category });
                foreach (DataRow row in curTable.Rows)
                {
                    string guid = row[COL_0_GUID].ToString();
                    dict.Add(guid, row);
                }
                Dictionary<string, GoodsItem2> usedDict = new Dictionary<string, GoodsItem2>();
                // One counter runs across all menus, so serials are unique within the category.
                // For example, menu A with two items and menu B with one item get serials 0, 1 and
                // 2.
                int serial = 0;
                #region insert or update
                foreach (GoodsMenu2 menu in menus)
                {
                    string menuName = menu.Name;
                    foreach (GoodsItem2 item in menu.Items)
                    {
                        item.Serial = serial;
                        if (string.IsNullOrEmpty(item.Guid))
                        {
                            // The new guid is written back onto the caller's item, so the caller
                            // can see the stored identity after the save.
                            item.Guid = GuidString.New();
                            dbSession.Insert(TABLE_NAME, new string[] { COL_0_GUID, COL_1_CATEGORY, COL_2_NAME, COL_3_CHARGE, COL_4_TOKEN, COL_5_TOKENALIVE, COL_6_MENU, COL_7_SERIAL, COL_8_CREATETIME, COL_9_UPDATETIME, COL_A_RESIDENTONLY }
                    , new object[] { item.Guid, category, item.Name, item.Charge, item.Token, item.TokenAlive, menuName, serial, DbDateTime.SERVER_NOW, DbDateTime.SERVER_NOW, item.ResidentOnly});
                        }
                        else
                        {
                            DataRow curDataRow = dict[item.Guid];
                            // Equals here compares a typed value with a boxed column value. It is
                            // true only when the column value has the same type and value, for
                            // example a boxed int for Charge, so a type mismatch counts as a
                            // change.
                            bool needUpdate = !(item.Name.Equals(curDataRow[COL_2_NAME]) && item.Charge.Equals(curDataRow[COL_3_CHARGE]) && item.Token.Equals(curDataRow[COL_4_TOKEN]) && item.TokenAlive.Equals(curDataRow[COL_5_TOKENALIVE]) && menuName.Equals(curDataRow[COL_6_MENU])) || !item.ResidentOnly.Equals(curDataRow[COL_A_RESIDENTONLY]);
                            // An item that only moved position gets just its serial and updatetime
                            // rewritten. Updatetime changes in both cases, so QueryUpdatedMenus
                            // also reports items that were only reordered.
                            if (needUpdate || !serial.Equals(curDataRow[COL_7_SERIAL]))
                            {
                                if (needUpdate)
                                {
                                    dbSession.Update(TABLE_NAME, new string[] { COL_2_NAME, COL_3_CHARGE, COL_4_TOKEN, COL_5_TOKENALIVE, COL_6_MENU, COL_7_SERIAL, COL_9_UPDATETIME, COL_A_RESIDENTONLY }
                                        , new object[] { item.Name, item.Charge, item.Token, item.TokenAlive, menuName, serial, DbDateTime.SERVER_NOW, item.ResidentOnly }
                                        , new string[] { COL_0_GUID }, new object[] { item.Guid });
                                }
                                else
                                {
                                    dbSession.Update(TABLE_NAME, new string[] { COL_7_SERIAL, COL_9_UPDATETIME }
                                        , new object[] { serial, DbDateTime.SERVER_NOW }
                                        , new string[] { COL_0_GUID }, new object[] { item.Guid });
                                }

                            }
                        }
                        usedDict.Add(item.Guid, item);
                        serial++;
                    }
                }
                #endregion
                #region delete
                // Rows of this category that are missing from the list are deleted, along with the
                // file resources they own, inside the same transaction.
                foreach (string guid in dict.Keys)
                {
                    if (!usedDict.ContainsKey(guid))
                    {
                        dbSession.Delete(TABLE_NAME, new string[] { COL_0_GUID }, new object[] { guid });
                        FileResource.DeleteResourceByOwner(dbSession, guid);
                    }
                }
                #endregion
                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                throw ex;
            }
        }

    }

    /// <summary>
    /// A named group of items, built by the query methods and read back by UpdateMenus.
    /// </summary>
    public class GoodsMenu2
    {
        public string Name;
        public List<GoodsItem2> Items;
    }

    /// <summary>
    /// One goods row. Menu and Category are filled only by the DataRow constructor. UpdateMenus
    /// instead takes the menu name and category from its arguments.
    /// </summary>
    public class GoodsItem2
    {
        public string Guid;
        public string Menu;
        public int Category;
        public int Serial;
        public string Name;
        public int Charge;
        public int Token;
        public int TokenAlive;
        public bool ResidentOnly;

        /// <summary>
        /// Set only by QueryMenus, when the item's guid owns a FileResource row.
        /// </summary>
        public bool hasImg = false;

        public GoodsItem2() { }

        /// <summary>
        /// Copies one Goods2 row. The numeric and boolean columns pass through Convert, which
        /// throws on values it cannot convert.
        /// </summary>
        public GoodsItem2(DataRow row)
        {
            Guid = row[Goods2.COL_0_GUID].ToString();
            Category = Convert.ToInt32(row[Goods2.COL_1_CATEGORY]);
            Name = row[Goods2.COL_2_NAME].ToString();
            Charge = Convert.ToInt32(row[Goods2.COL_3_CHARGE]);
            Token = Convert.ToInt32(row[Goods2.COL_4_TOKEN]);
            TokenAlive = Convert.ToInt32(row[Goods2.COL_5_TOKENALIVE]);
            Menu = row[Goods2.COL_6_MENU].ToString();
            Serial = Convert.ToInt32(row[Goods2.COL_7_SERIAL]);
            ResidentOnly = Convert.ToBoolean(row[Goods2.COL_A_RESIDENTONLY]);
        }

        /// <summary>
        /// A negative Token is shown as an add-on after the cash price. For example, Charge 100
        /// with Token -20 gives "100 元(+20點)", while Charge 0 with Token 50 gives "50 點".
        /// </summary>
        public string PriceText
        {
            get
            {
                if (Token < 0)
                {
                    return ToPriceText(Charge, 0, " / ") + "(+" + (-Token).ToString() + "點)";
                }
                else
                {
                    return ToPriceText(Charge, Token, " / ");
                }

            }
        }

        /// <summary>
        /// Picks one of four texts by which prices are zero. Both zero gives the fixed "免費" text.
        /// Otherwise the non-zero amounts are formatted with N0 grouping under the current culture,
        /// so charge 1200 with token 30 and a comma-grouping culture gives "1,200 元 / 30 點".
        /// </summary>
        public static string ToPriceText(int charge, int token, string splitter)
        {
            if (charge == 0)
            {
                if (token == 0)
                {
                    return "免費";
                }
                else
                {
                    return token.ToString("N0") + " 點";
                }
            }
            else
            {
                if (token == 0)
                {
                    return charge.ToString("N0") + " 元";
                }
                else
                {
                    return charge.ToString("N0") + " 元" + splitter + token.ToString("N0") + " 點";
                }
            }
        }

        /// <summary>
        /// Combines Guid with both prices, so the two items that single-price mode splits from one
        /// row still get different keys. For example, guid g gives "g;100;0" and "g;0;50".
        /// </summary>
        public string Key
        {
            get
            {
                return Guid + ";" + Charge.ToString() + ";" + Token.ToString();
            }
        }

    }
    
}
