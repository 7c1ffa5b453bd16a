/*
 * Represents an access card stored in the Card table and linked to its holder through Hierarchy
 * parent links, and converts hex card codes to decimal. Rows are loaded by reflection over the
 * public fields, and the holder and apartment are looked up lazily and cached. Static finders
 * match cards by code, by uid with an atr fallback, by name, by type, or by owning users.
 * MakeCopies duplicates cards with byte-reversed codes inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using CALLANO.Data.ElementStructure;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using System.Text;
using System.Numerics;

namespace CALLANO.Data.CardCore
{
    public class Card : AElement
    {
        /// <summary>
        /// Cache for CardApartment, filled on first read. The setter keeps it in step with
        /// ApartmentGUID.
        /// </summary>
        private Apartment _apartment;
        private string _CardName = "";
        /// <summary>
        /// Cache for CardUser. It stays null until a parent User is found, so a card without one
        /// queries again on every read.
        /// </summary>
        private User _CardUser = null;
        /// <summary>
        /// Public instance fields like this one are filled by name in SetDR(DataRow), so any new
        /// public field needs a same-named column in each row passed to it.
        /// </summary>
        public string ApartmentGUID = "";
        public DateTime BuildTime = DateTime.Now;

        public string CardCode;
        public string CardType = "";
        public string RegisterUserGUID = "";

        #region Constructor

        public Card(IDBExe dbexe) : base(dbexe)
        {
        }

        public Card(DataRow DR, IDBExe dbexe) : base(DR, dbexe)
        {
        }

        public Card(string CardGUID, IDBExe dbexe) : base(CardGUID, dbexe)
        {
        }

        #endregion

        #region Property

        #region Static

        /// <summary>
        /// Selectors for CardCode10 and ShowCardCode. Only CODE_DECBE and CODE_DECLE convert; any
        /// other value, including CODE_HEX and CODE_Weigand26, returns the code unchanged.
        /// </summary>
        public const int CODE_HEX = 0;
        public const int CODE_DECBE = 1;
        public const int CODE_DECLE = 2;
        public const int CODE_Weigand26 = 3;

        #endregion

        /// <summary>
        ///     CardGUID, substitute ElementGUID
        /// </summary>
        public string CardGUID
        {
            get => ElementGUID;
            set => ElementGUID = value;
        }

        /// <summary>
        ///     依照指定的類型取得卡號十進位
        /// </summary>
        /// <param name="type">類型：0=十六進位、1=大端序、2=小端序</param>
        /// <returns>十進位卡號</returns>
        public string CardCode10(int type)
        {
            // Falls through to the stored hex string for every type except the two decimal ones.
            switch (type)
            {
                case CODE_DECBE:
                    return code10BE(CardCode);
                case CODE_DECLE:
                    return code10LE(CardCode);
            }
            return CardCode;
        }

        /// <summary>
        ///     依照指定的類型將十六進位轉為十進位
        /// </summary>
        /// <param name="type">類型：0=十六進位、1=大端序、2=小端序</param>
        /// <param name="uid">uid</param>
        /// <param name="atr">atr</param>
        /// <returns></returns>
        public static string ShowCardCode(int type, string uid, string atr)
        {
            // A non-empty uid wins; atr is used only when uid is null or empty.
            string cardcode;
            if (string.IsNullOrEmpty(uid))
            {
                cardcode = atr;
            }
            else
            {
                cardcode = uid;
            }
            switch (type)
            {
                case CODE_DECBE:
                    return code10BE(cardcode);
                case CODE_DECLE:
                    return code10LE(cardcode);
            }
            return cardcode;
        }

        /// <summary>
        /// Reads the hex string as a big-endian number. Padding always gives an even length with a
        /// leading 00 byte, so after reversing to little-endian the BigInteger is never negative.
        /// Example: "1A2B" becomes "001A2B", bytes 00,1A,2B reversed to 2B,1A,00, which gives
        /// 0x1A2B = 6699. Odd "ABC" becomes "000ABC", which gives 0x0ABC = 2748.
        /// </summary>
        private static string code10BE(string code)
        {
            try
            {
                var n = code.Length;
                string code2;
                if (n%2 != 0)
                {
                    code2 = "000" + code;
                    n = n + 3;
                }
                else
                {
                    code2 = "00" + code;
                    n = n + 2;
                }
                var li = new List<byte>();
                for (var i = 0; i < n; i = i + 2)
                {
                    li.Add(Convert.ToByte(code2.Substring(i, 2), 16));
                }
                li.Reverse();
                var bi = new BigInteger(li.ToArray());
                return bi.ToString();
            }
            catch (Exception ex)
            {
                return code;
            }
        }

        /// <summary>
        /// Reads the hex string as little-endian bytes, with a trailing 00 as the sign-safe top
        /// byte. Example: "1A2B" becomes "1A2B00", bytes 1A,2B,00, which gives 0x2B1A = 11034. Odd
        /// "ABC" becomes "ABC000", bytes AB,C0,00, which gives 0xC0AB = 49323, so odd input shifts
        /// the last nibble.
        /// </summary>
        private static string code10LE(string code)
        {
            try
            {
                var n = code.Length;
                string code2;
                if (n%2 != 0)
                {
                    code2 = code + "000";
                    n = n + 3;
                }
                else
                {
                    code2 = code + "00";
                    n = n + 2;
                }
                var li = new List<byte>();
                for (var i = 0; i < n; i = i + 2)
                {
                    li.Add(Convert.ToByte(code2.Substring(i, 2), 16));
                }
                var bi = new BigInteger(li.ToArray());
                return bi.ToString();
            }
            catch (Exception ex)
            {
                return code;
            }
        }

        /// <summary>
        ///     CardName
        /// </summary>
        public string CardName
        {
            // Names are stored upper-cased, and assigning null throws at ToUpper.
            set => _CardName = value.ToUpper();
            get => _CardName;
        }

        /// <summary>
        ///     本卡的刷卡人
        /// </summary>
        public User CardUser
        {
            get
            {
                if (_CardUser == null)
                {
                    // Only the first User parent is taken if several exist.
                    var ies = GetParents(typeof (User));
                    if (ies != null && ies.Length != 0)
                    {
                        _CardUser = (User) ies[0];
                    }
                }
                return _CardUser;
            }
            set => _CardUser = value;
        }

        /// <summary>
        ///     本卡的所屬戶別
        /// </summary>
        public Apartment CardApartment
        {
            get
            {
                if (_apartment == null)
                {
                    //優先以卡片記錄的戶別GUID為主
                    if (!string.IsNullOrEmpty(ApartmentGUID))
                    {
                        // A stored ApartmentGUID takes priority over anything derived from the
                        // user.
                        _apartment = new Apartment(ApartmentGUID, DBexe);
                    }
                    else
                    {
                        if (CardUser != null)
                        {
                            //找到上層戶別
                            var apartmentAry = Apartment.GetApartmentByUser(CardUser, DBexe);
                            //必須要有戶別才做下面的ˋ
                            if (apartmentAry.Length > 0)
                            {
                                //將其依照時間排序

                                _apartment =
                                    apartmentAry.OrderBy(A => A.CreateTime)
                                        .First();
                            }
                        }
                    }
                }
                return _apartment;
            }
            set
            {
                _apartment = value;
                // Setting null clears ApartmentGUID to "", so the lazy getter will fall back to
                // the user lookup next time.
                if (_apartment != null)
                {
                    ApartmentGUID = _apartment.ApartmentGUID;
                }
                else
                {
                    ApartmentGUID = "";
                }
            }
        }

        public override string ElementTitle => ElementGUID;

        public override string ElementType => typeof (Card).ToString();

        public override string TableName => "Card";

        /// <summary>
        /// Paired by index with Values; both arrays must keep the same order and length.
        /// </summary>
        protected override string[] ColumnNames => new[]
        {
            "CardGUID", "CardCode", "CardName", "CardType",
            "RegisterUserGUID", "ApartmentGUID", "BuildTime", "CreateTime", "IsLive"
        };

        /// <summary>
        /// CreateTime is written as a formatted string and IsLive as "True"/"False" text.
        /// </summary>
        protected override object[] Values => new object[]
        {
            ElementGUID, CardCode, CardName, CardType,
            RegisterUserGUID, ApartmentGUID, BuildTime, CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), IsLive.ToString()
        };

        #endregion

        #region Method

        public override void SetDR(DataRow dr)
        {
            // Copies every public instance field visible on Card from the column of the same name;
            // a missing column throws.
            var fieldInfos = typeof (Card).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var item in fieldInfos) item.SetValue(this, dr[item.Name]);
            // CardName is a property, so it is not covered by the field loop and is set here,
            // upper-cased by its setter.
            CardName = dr["CardName"].ToString();
            IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
            // Called last so the pooled element already holds all loaded values.
            AddToPool();
        }

        public override void SetDR(IElement ie)
        {
            // Throws InvalidCastException if the element is not a Card.
            var c1 = (Card) ie;
            var fields = c1.GetType().GetFields();
            foreach (var fieldInfo in fields)
            {
                // Copies each public field value from the source card by reflection.
                fieldInfo.SetValue(this, fieldInfo.GetValue(c1));
            }
            CardName = c1.CardName;
        }

        /// <summary>
        ///     製造所有卡號的複本。
        ///     複本卡號的GUID在頭前面會多一個「*」
        ///     複本卡號可以被刪除，但將無法被修改
        /// </summary>
        /// <param name="dbSession">dbSession</param>
        /// <returns>新增了幾張複本</returns>
        public static int MakeCopies(DbSession dbSession)
        {
            var i = 0;
            try
            {
                dbSession.TransactionBegin();
                // Selects live originals (GUID not starting with '*') that have no live copy yet.
                // SUBSTRING from position 2 strips the '*' from copy GUIDs, so running this again
                // skips cards already copied.
                var dt1 =
                    dbSession.QuerySQL(
                        "SELECT * FROM Card WHERE IsLive=1 AND CardGUID NOT LIKE '*%' AND CardGUID NOT IN(SELECT SUBSTRING(CardGUID, 2, 38) FROM Card WHERE IsLive=1 AND CardGUID LIKE '*%')");
                foreach (DataRow dr in dt1.Rows)
                {
                    var cardGUID = dr["CardGUID"].ToString();
                    var cardCode = dr["CardCode"].ToString();
                    // Only 8-character codes get a copy; all other lengths are skipped and not
                    // counted.
                    if (cardCode.Length != 8)
                    {
                    }
                    else
                    {
                        var cardCodeCopy = ReverseCardCode(cardCode);
                        // The copy keeps every column but gets a '*'-prefixed GUID and the
                        // byte-reversed code, for example "12345678" becomes "78563412".
                        dbSession.Insert("Card",
                            new[] {"CardGUID", "CardCode", "CardName", "CardType", "RegisterUserGUID", "ApartmentGUID", "BuildTime", "CreateTime", "IsLive"},
                            new[]
                            {
                                "*" + cardGUID, cardCodeCopy, dr["CardName"], dr["CardType"], dr["RegisterUserGUID"],
                                dr["ApartmentGUID"], dr["BuildTime"], dr["CreateTime"], dr["IsLive"]
                            });
                        // Duplicates each Hierarchy link of the original so the copy has the same
                        // parents, with OrderNo fixed at 99.
                        var dt2 = dbSession.QueryDataTable("Hierarchy", new[] {"ElementGUID"},
                            new object[] {cardGUID});
                        foreach (DataRow dr2 in dt2.Rows)
                        {
                            dbSession.Insert("Hierarchy",
                                new[] {"ElementGUID", "ElementType", "ParentGUID", "ParentType", "OrderNo", "CreateTime", "UpdateTime", "IsLive"},
                                new[]
                                {
                                    "*" + cardGUID, dr2["ElementType"], dr2["ParentGUID"], dr2["ParentType"], 99,
                                    dr2["CreateTime"], dr2["UpdateTime"], dr2["IsLive"]
                                });
                        }
                        i = i + 1;
                    }
                }
                dbSession.TransactionCommit();
                return i;
            }
            catch (Exception ex)
            {
                // Any failure undoes every insert made in this call before the exception
                // propagates, so the count is all or nothing.
                dbSession.TransactionRollback();
                throw ex;
            }
        }

        #endregion

        #region 刷卡

        public void SetCardUser(User NewCardUser)
        {
            try
            {
                //刷卡時間
                BuildTime = DateTime.Now;
                //update
                UpdateToDB();

                //清掉舊有的關聯
                RemoveCardUser();

                //建立新的關聯
                NewCardUser.AddChild(this);
                // Sets the cache directly, so no lookup is needed after relinking.
                _CardUser = NewCardUser;
            }
            catch (Exception ex)
            {
                // Errors are handed to ExceptionProcess and not rethrown, so callers cannot tell
                // from the return whether the link changed.
                ExceptionProcess(ex, this);
            }
        }

        public void RemoveCardUser()
        {
            try
            {
                // Reading CardUser may query the parent first when the cache is empty.
                if (CardUser != null)
                {
                    CardUser.DeleteHierarchy(this);
                    _CardUser = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionProcess(ex, this);
            }
        }

        #endregion

        #region Static

        public static Card GetCard(string cardCode, IDBExe dbexe)
        {
            // A null cardCode throws here. Whitespace-only returns null, but a non-blank code is
            // queried untrimmed.
            if (string.IsNullOrEmpty(cardCode.Trim()))
                return null;

            var card = dbexe.GetDataTable(new Card(dbexe).TableName,
                new[] {"CardCode", "IsLive"},
                new object[] {cardCode, "1"});
            if (card.Rows.Count > 0)
            {
                // Only the first live match is returned when several cards share a code.
                return new Card(card.Rows[0], dbexe);
            }
            return null;
        }

        public static Card GetCard(string uid, string atr, IDBExe dbexe)
        {
            if (!string.IsNullOrEmpty(uid))
            {
                uid = uid.Trim();
            }
            if (!string.IsNullOrEmpty(atr))
            {
                atr = atr.Trim();
            }
            //先找uid
            DataRow card;

            // When uid is empty but atr is present, card stays null so the atr lookup below runs.
            if (string.IsNullOrEmpty(uid))
            {
                if (string.IsNullOrEmpty(atr))
                {
                    //uid 和 atr 都是null,這是不合理的
                    return null;
                }
                card = null;
            }
            else
            {
                card = dbexe.QuerySingleDataRow("Card", new[] {"CardCode", "IsLive"}, new object[] {uid, true});
            }


            if (card != null)
            {
                return new Card(card, dbexe);
            }

            //uid 找不到，改找 atr
            var card2 = dbexe.QuerySingleDataRow("Card",
                new[] {"CardCode", "IsLive"},
                new object[] {atr, true});
            if (card2 != null)
            {
                var dbcard = new Card(card2, dbexe);
                //觸發查緝當下需要更新卡號(拔除刷讀機)
                if (!string.IsNullOrEmpty(uid))
                {
                    dbcard.CardCode = uid;
                    dbcard.UpdateToDB();
                }

                return dbcard;
            }

            //找不到對應的卡
            return null;
        }

        /// <summary>
        /// A null cardName throws at Trim. Matching uses cardName as given, while stored names are
        /// upper-cased by the CardName setter.
        /// </summary>
        public static Card GetCardByCardName(string cardName, string cardType, IDBExe dbexe)
        {
            if (string.IsNullOrEmpty(cardName.Trim()))
                return null;

            var card = dbexe.GetDataTable(new Card(dbexe).TableName,
                new[] {"CardName", "CardType", "IsLive"},
                new object[] {cardName, cardType, "1"});
            if (card.Rows.Count > 0)
            {
                return new Card(card.Rows[0], dbexe);
            }
            return null;
        }

        public static Card[] GetCardsByUser(User user)
        {
            var li = new List<Card>();

            // Returns all Card children of the user, whatever their CardType.
            foreach (Card card in user.GetChildren(typeof (Card)))
            {
                li.Add(card);
            }
            return li.ToArray();
        }

        /// <summary>
        ///     取得cardType為指定參數的卡號陣列，
        ///     如果指定參數為空值，則回傳空陣列。此方法不會回傳通用卡(card.CardType=="")
        /// </summary>
        /// <param name="userGUIDs">卡號的父元件</param>
        /// <param name="cardType">指定卡號類型</param>
        /// <param name="dbexe">dbexe</param>
        /// <returns>卡號陣列</returns>
        public static Card[] GetCardsByUsers(string[] userGUIDs, string cardType, IDBExe dbexe)
        {
            // Single quotes in each GUID are doubled and nulls become '' before joining into the
            // IN list. An empty array yields IN (''), which matches only empty parent GUIDs.
            var sqlCard = "SELECT ElementGUID FROM Hierarchy WHERE (IsLive = 1) " +
                          "AND (ElementType = '" + typeof (Card) + "') " +
                          "AND (ParentType = '" + typeof (User) + "') " +
                          "AND (ParentGUID IN ('" + string.Join("','", userGUIDs.Select(g => (g ?? "").Replace("'", "''"))) + "'))";

            var dataTable = dbexe.GetDataTable(sqlCard);
            var cardGUIDs = new List<string>();
            foreach (DataRow dr in dataTable.Rows)
            {
                try
                {
                    cardGUIDs.Add(dr["ElementGUID"].ToString());
                }
                catch
                {
                }
            }
            var li = GetAll<Card>(dbexe, cardGUIDs.ToArray());
            // Exact CardType match on the loaded cards.
            var li2 = li.Where(C => C.CardType == cardType).ToArray();
            return li2;
        }

        public static Card[] GetCardsByUsers(string[] userGUIDs, IDBExe dbexe)
        {
            var sqlCard = "SELECT ElementGUID , ParentGUID FROM Hierarchy WHERE (IsLive = 1) " +
                          "AND (ElementType = '" + typeof (Card) + "') " +
                          "AND (ParentType = '" + typeof (User) + "') " +
                          "AND (ParentGUID IN ('" + string.Join("','", userGUIDs.Select(g => (g ?? "").Replace("'", "''"))) + "'))";
            var dataTable = dbexe.GetDataTable(sqlCard);

            // Loads the users once so each card can be given its holder without a per-card query.
            var users = GetAll<User>(dbexe, userGUIDs);
            var usersD = users.ToDictionary(o => o.UserGUID);
            var cardGuidUser = new Dictionary<string, User>();

            foreach (DataRow dr in dataTable.Rows)
            {
                try
                {
                    // A card linked to two of these users keeps the first (duplicate Add throws
                    // and is swallowed). A parent missing from usersD skips the row, and that card
                    // is not loaded.
                    cardGuidUser.Add(dr["ElementGUID"].ToString(), usersD[dr["ParentGUID"].ToString()]);
                }
                catch
                {
                }
            }
            var li = GetAll<Card>(dbexe, cardGuidUser.Keys.ToArray());
            foreach (var card in li)
            {
                if (cardGuidUser.ContainsKey(card.CardGUID))
                {
                    // Presetting CardUser fills the cache, so later reads skip the GetParents
                    // query.
                    card.CardUser = cardGuidUser[card.CardGUID];
                }
            }
            var li2 = li.ToArray();
            return li2;
        }

        /// <summary>
        ///     取得cardType為指定參數的卡號陣列，
        ///     如果指定參數為""空字串，則此方法也會回傳通用卡(card.CardType=="")
        /// </summary>
        /// <param name="user">卡號的父元件</param>
        /// <param name="cardType">指定卡號類型</param>
        /// <returns>卡號陣列</returns>
        public static Card[] GetCardsByUser(User user, string cardType)
        {
            var li = new List<Card>();

            foreach (Card card in user.GetChildren(typeof (Card)))
            {
                // Generic cards with an empty CardType are always included next to the requested
                // type.
                if ((card.CardType == cardType) || (card.CardType == ""))
                {
                    li.Add(card);
                }
            }

            return li.ToArray();
        }

        /// <summary>
        ///     取得指定類型的卡號陣列
        /// </summary>
        /// <param name="cardType">卡號類型</param>
        /// <param name="dbexe">dbexe</param>
        /// <returns></returns>
        public static Card[] GetCardsByType(string cardType, IDBExe dbexe)
        {
            // Returns every live card of the type, or an empty array when none match.
            var dr2 = dbexe.GetDataTable(new Card(dbexe).TableName,
                new[] {"CardType", "IsLive"},
                new object[] {cardType, "1"});
            var li = new List<Card>();
            foreach (DataRow drt in dr2.Rows)
            {
                li.Add(new Card(drt, dbexe));
            }
            return li.ToArray();
        }

        /// <summary>
        ///     將卡號反相
        /// </summary>
        /// <param name="cardCode">8碼卡號</param>
        /// <returns>反相卡號</returns>
        public static string ReverseCardCode(string cardCode)
        {
            // Reverses the order of two-character byte pairs. An odd trailing character is
            // dropped, for example "ABC" gives "AB".
            var n1 = cardCode.Length;
            var n2 = n1/2;
            var card2 = new StringBuilder();
            for (var i = 0; i < n2; i++)
            {
                var j = n2 - i - 1;
                card2.Append(cardCode.Substring(j*2, 2));
            }
            return card2.ToString();
        }

        /// <summary>
        ///     轉換卡號
        /// </summary>
        /// <param name="dbExe">dbExe</param>
        /// <param name="cardCode">原始8碼卡號</param>
        /// <returns>
        ///     如果在轉換表中有發現原始卡號，則回傳轉換卡號
        ///     否則回傳原始卡號
        /// </returns>
        public static string CardCodeTransform(IDBExe dbExe, string cardCode)
        {
            // Looks up the row whose source equals cardCode and returns its dest. With no row, the
            // code is returned unchanged.
            var row = dbExe.QuerySingleDataRow("CardCodeTransform", new[] {"dest"}, new[] {"source"}, new object[] {cardCode});
            if (row != null)
            {
                return row["dest"].ToString();
            }
            return cardCode;
        }

        #endregion
    }
}
