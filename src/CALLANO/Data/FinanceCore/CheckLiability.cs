/*
 * Models one check received as payment (a check liability) and tracks its handling through two
 * stages, stored as one '^'-separated process string in the liability table. A nested class parses
 * and rebuilds that string: a first stage that is either bank collection or keeping, then an
 * optional second stage that completes it. The outer class builds a new check from a bill or from
 * raw values, loads one from a data row, and inserts it through the parallel column and value
 * arrays. Static operations cash, bounce, return, or move a check from keeping to collection. Each
 * one runs in a transaction, re-reads the receipt column, writes a follow-up record, and updates
 * the receipt and process columns together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Globalization;

using Sytetro.Database;
using Sytetro.MessageUtility;
using Sytetro.GuidUtility;
using Sytetro.welneTiaCore.PeriodCycleUtility;
using CALLANO.Data.GoodsCore;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// 支票欠款
    /// </summary>
    public class CheckLiability : ILiability
    {
        /// <summary>
        /// 保留支票看板流程
        /// </summary>
        public class ProcessInformation{
            /// <summary>
            /// First-stage state: which branch was taken, who did it and when. Every getter below
            /// checks this before returning branch fields.
            /// </summary>
            private CheckProcessType _type;
            private String _processorGuid;
            private DateTime _processTime;

            /// <summary>
            /// Second-stage state. The Complete methods only set it after a matching first stage.
            /// </summary>
            private CheckProcessType2 _type2;
            private String _processorGuid2;
            private DateTime _processTime2;

            //Collection
            private String _collectBankGuid;
            /// <summary>
            /// Filled only for the Collection branch; the cashed and uncashed fields hold the
            /// reference written by the second stage.
            /// </summary>
            private String _collectBankName;
            private String _collectCashedExchange;
            private String _collectUncashedLiability;

            //Keep
            private String _keeperName;
            /// <summary>
            /// Filled only for the Keep branch; the keep-to-collect fields point at the new
            /// collection check that ResetCheck creates.
            /// </summary>
            private String _keepBackLiability;
            private string _keepToCheckCitation;
            private string _keepToCheckGuid;
            private string _keepToBankName;
            
            /// <summary>
            /// An empty or null text gives an unprocessed state, which is how new checks start.
            /// </summary>
            public ProcessInformation(String processText = "")
            {
                LoadFromText(processText);
            }

            /// <summary>
            /// Expects type^processor^hexTime^branch fields, optionally followed by
            /// type2^processor2^hexTime2^extra fields. Collection takes bank guid and Base64 bank
            /// name (second stage starts at index 5); Keep takes Base64 keeper name (second stage
            /// starts at index 4).
            /// </summary>
            public void LoadFromText(String processText)
            {
                // Reset first so a reused instance keeps no fields from an earlier load.
                initialize();
                if (String.IsNullOrEmpty(processText))
                {
                    return;
                }
                // Empty entries are dropped, so every stored field must be non-empty or the
                // indices below shift.
                var items = processText.Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    int next2;
                    // Example: "1^P^H^G^N" gives Collection with processor P, time from hex H,
                    // bank guid G, bank name decoded from N. With no sixth item it returns before
                    // reading a second stage.
                    switch (items[0])
                    {
                        case "0":
                            return;
                        case "1":
                            _type = CheckProcessType.Collection;
                            _collectBankGuid = items[3];
                            _collectBankName = Encoding.UTF8.GetString(Convert.FromBase64String(items[4]));
                            // next2 is the index of the second-stage type code. Its processor,
                            // time and extra fields follow at next2+1, +2, +3 and onward.
                            next2 = 5;
                            break;
                        case "2":
                            _type = CheckProcessType.Keep;
                            _keeperName = Encoding.UTF8.GetString(Convert.FromBase64String(items[3]));
                            next2 = 4;
                            break;
                        default:
                            throw new Exception("Unknown CheckProcessType");
                    }
                    _processorGuid = items[1];
                    // Processor and time come after the branch switch because both branches store
                    // them at indices 1 and 2.
                    _processTime = ConvertHexToDateTime(items[2]);
                    // A first stage without a second stage ends here and leaves Type2 unprocessed.
                    if (items.Length <= next2)
                        return;

                    // Second-stage codes 1 to 4 each read one extra field at next2+3. KeepCollect
                    // also reads a guid and a Base64 bank name at next2+4 and next2+5.
                    switch (items[next2])
                    {
                        case "0":
                            return;
                        case "1":
                            _type2 = CheckProcessType2.CollectionCashed;
                            // The stored citation lacks its first character, and "轉" is put back
                            // here. SaveToText drops the first character again, so a value
                            // round-trips only if it starts with one prefix character.
                            _collectCashedExchange = "轉" + items[next2 + 3];
                            break;
                        case "2":
                            _type2 = CheckProcessType2.CollectionUncashed;
                            _collectUncashedLiability = items[next2 + 3];
                            break;
                        case "3":
                            _type2 = CheckProcessType2.KeepBack;
                            _keepBackLiability = items[next2 + 3];
                            break;
                        case "4":
                            _type2 = CheckProcessType2.KeepCollect;
                            _keepToCheckCitation = "轉" + items[next2 + 3];
                            _keepToCheckGuid = items[next2 + 4];
                            _keepToBankName = Encoding.UTF8.GetString(Convert.FromBase64String(items[next2 + 5]));
                            break;
                        default:
                            throw new Exception("Unknown CheckProcessType2");
                    }
                    // With Keep (next2 = 4), the second-stage processor is items[5] and its time
                    // is items[6].
                    _processorGuid2 = items[next2 + 1];
                    _processTime2 = ConvertHexToDateTime(items[next2 + 2]);
                }
                catch (Exception)
                {
                    // Any failure, including a missing index or bad Base64, is reported as this
                    // single exception, and the original detail is lost.
                    throw new Exception("Unknown CheckProcessInformation");
                }
            }

            /// <summary>
            /// Rebuilds the text in the field order that LoadFromText reads. The enum values are
            /// written as integers, so Collection and Keep must cast to 1 and 2, and the
            /// second-stage types to 1 through 4, or the text won't parse back.
            /// </summary>
            public String SaveToText()
            {
                var list = new List<string>();
                // A first-stage type with numeric value 0 gives an empty string. This omits the
                // "0" code that LoadFromText also accepts.
                if ((int)_type != 0)
                {
                    list.Add(((int)_type).ToString());
                    list.Add(_processorGuid);
                    list.Add(ConvertDateTimeToHex(_processTime));

                    if (_type == CheckProcessType.Collection)
                    {
                        list.Add(_collectBankGuid);
                        list.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(_collectBankName)));
                    }
                    else
                    {
                        list.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(_keeperName)));
                    }
                    // The second stage is written only after a first stage, matching the parse
                    // order.
                    if ((int)_type2 != 0)
                    {
                        list.Add(((int)_type2).ToString());
                        list.Add(_processorGuid2);
                        list.Add(ConvertDateTimeToHex(_processTime2));

                        switch (_type2)
                        {
                            case CheckProcessType2.CollectionCashed:
                                // Strips the one-character prefix that LoadFromText adds back.
                                list.Add(_collectCashedExchange.Substring(1));
                                break;
                            case CheckProcessType2.CollectionUncashed:
                                list.Add(_collectUncashedLiability);
                                break;
                            case CheckProcessType2.KeepBack:
                                list.Add(_keepBackLiability);
                                break;
                            case CheckProcessType2.KeepCollect:
                                list.Add(_keepToCheckCitation.Substring(1));
                                list.Add(_keepToCheckGuid);
                                list.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(_keepToBankName)));
                                break;
                        }
                    }
                }
                // Names and citations are Base64 or plain values that don't contain '^', so the
                // join separates fields without ambiguity.
                return String.Join("^", list);
            }

            /// <summary>
            /// Starts the Collection branch and clears any earlier stage, including a second stage.
            /// The time comes from the local clock, not the database server.
            /// </summary>
            public void SetCollect(string processorGuid, string bankGuid, string bankName)
            {
                initialize();
                _type = CheckProcessType.Collection;
                _processTime = DateTime.Now;
                _processorGuid = processorGuid;
                _collectBankGuid = bankGuid;
                _collectBankName = bankName;
            }

            /// <summary>
            /// Starts the Keep branch the same way as SetCollect: it clears any earlier stage and
            /// uses the local clock.
            /// </summary>
            public void SetKeep(string processorGuid, string keeperName)
            {
                initialize();
                _type = CheckProcessType.Keep;
                _processTime = DateTime.Now;
                _processorGuid = processorGuid;
                _keeperName = keeperName;
            }

            /// <summary>
            /// Completes a Collection with the exchange citation. Calling it again overwrites the
            /// earlier second stage.
            /// </summary>
            public void CompleteCollectCashed(string processorGuid2, string cashedExchange)
            {
                if (_type != CheckProcessType.Collection) throw new Exception("Invalid operation");
                _type2 = CheckProcessType2.CollectionCashed;
                _processorGuid2 = processorGuid2;
                _processTime2 = DateTime.Now;
                _collectCashedExchange = cashedExchange;
            }

            /// <summary>
            /// Completes a Collection as bounced and stores the guid of the liability created for
            /// the bounce.
            /// </summary>
            public void CompleteCollectUncashed(string processorGuid2, string uncashedLiability)
            {
                if (_type != CheckProcessType.Collection) throw new Exception("Invalid operation");
                _type2 = CheckProcessType2.CollectionUncashed;
                _processorGuid2 = processorGuid2;
                _processTime2 = DateTime.Now;
                _collectUncashedLiability = uncashedLiability;
            }

            /// <summary>
            /// Completes a Keep as returned and stores the guid of the return liability.
            /// </summary>
            public void CompleteKeepBack(string processorGuid2, string backLiability)
            {
                if (_type != CheckProcessType.Keep) throw new Exception("Invalid operation");
                _type2 = CheckProcessType2.KeepBack;
                _processorGuid2 = processorGuid2;
                _processTime2 = DateTime.Now;
                _keepBackLiability = backLiability;
            }

            /// <summary>
            /// Completes a Keep by moving it to collection, recording the citation, the new check's
            /// guid and that check's bank name.
            /// </summary>
            public void CompleteKeepToCollect(string processorGuid2, string keepExchangeCitation, string toCheckGuid, string toBankName)
            {
                if (_type != CheckProcessType.Keep) throw new Exception("Invalid operation");
                _type2 = CheckProcessType2.KeepCollect;
                _processorGuid2 = processorGuid2;
                _processTime2 = DateTime.Now;
                _keepToCheckCitation = keepExchangeCitation;
                _keepToCheckGuid = toCheckGuid;
                _keepToBankName = toBankName;
            }

            public CheckProcessType Type { get { return _type; } }
            public String ProcessorGuid
            {
                get
                {
                    // Getters throw instead of returning defaults, so a caller can't read a field
                    // from a stage or branch that was never set.
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    return _processorGuid;
                }
            }
            public DateTime ProcessTime
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    return _processTime;
                }
            }

            /// <summary>
            /// Type2 can be read in any state; the second-stage getters require both stages to be
            /// set.
            /// </summary>
            public CheckProcessType2 Type2 { get { return _type2; } }
            public String ProcessorGuid2
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type2 == CheckProcessType2.Unprocess) throw new Exception("支票尚未處理完成");
                    return _processorGuid2;
                }
            }
            public DateTime ProcessTime2
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type2 == CheckProcessType2.Unprocess) throw new Exception("支票尚未處理完成");
                    return _processTime2;
                }
            }

            public String CollectBankGuid
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    // Bank fields exist only on the Collection branch; a Keep check throws here.
                    if (_type != CheckProcessType.Collection) throw new Exception("非托收支票");
                    return _collectBankGuid;
                }
            }
            public String CollectBankName
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Collection) throw new Exception("非托收支票");
                    return _collectBankName;
                }
            }
            public String CollectCashedExchange
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Collection) throw new Exception("非托收支票");
                    if (_type2 != CheckProcessType2.CollectionCashed) throw new Exception("非兌現支票");
                    return _collectCashedExchange;
                }
            }
            public String CollectUncashedLiability
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Collection) throw new Exception("非托收支票");
                    if (_type2 != CheckProcessType2.CollectionUncashed) throw new Exception("非被退票支票");
                    return _collectUncashedLiability;
                }
            }

            /// <summary>
            /// Keeper name is readable on any Keep check, with or without a second stage.
            /// </summary>
            public String KeeperName
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Keep) throw new Exception("非保管支票");
                    return _keeperName;
                }
            }
            public String KeepBackLiability
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Keep) throw new Exception("非保管支票");
                    if (_type2 != CheckProcessType2.KeepBack) throw new Exception("非歸還支票");
                    return _keepBackLiability;
                }
            }
            public string KeepToCheckCitation
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Keep) throw new Exception("非保管支票");
                    if (_type2 != CheckProcessType2.KeepCollect) throw new Exception("非轉托收支票");
                    return _keepToCheckCitation;
                }
            }
            public string KeepToCheckGuid
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Keep) throw new Exception("非保管支票");
                    if (_type2 != CheckProcessType2.KeepCollect) throw new Exception("非轉托收支票");
                    return _keepToCheckGuid;
                }
            }
            public string KeepToBankName
            {
                get
                {
                    if (_type == CheckProcessType.Unprocess) throw new Exception("支票尚未入帳");
                    if (_type != CheckProcessType.Keep) throw new Exception("非保管支票");
                    if (_type2 != CheckProcessType2.KeepCollect) throw new Exception("非轉托收支票");
                    return _keepToBankName;
                }
            }

            /// <summary>
            /// Puts both stages back to unprocessed with empty times from DbDateTime. The
            /// cashed-exchange, uncashed and keep-back fields are not cleared, but the getters
            /// block reading them until the matching second stage is set.
            /// </summary>
            private void initialize()
            {
                _type = CheckProcessType.Unprocess;
                _processorGuid = null;
                _processTime = DbDateTime.EMPTY_TIME;

                _type2 = CheckProcessType2.Unprocess;
                _processorGuid2 = null;
                _processTime2 = DbDateTime.EMPTY_TIME;

                _collectBankGuid = null;
                _collectBankName = null;

                _keeperName = null;
                _keepToCheckCitation = null;
                _keepToCheckGuid = null;
                _keepToBankName = null;
            }

            /// <summary>
            /// Writes the 64-bit ToBinary value, which also carries the DateTime kind, as 16 hex
            /// digits with the most significant byte first on any platform.
            /// </summary>
            public static string ConvertDateTimeToHex(DateTime time)
            {
                // GetBytes follows machine byte order, so on little-endian machines the bytes are
                // reversed to get big-endian order.
                var bytes = BitConverter.GetBytes(time.ToBinary());
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);
                return BitConverter.ToString(bytes).Replace("-", "");
            }

            /// <summary>
            /// Int64.Parse with HexNumber reads the digits most significant first, which matches
            /// the text that ConvertDateTimeToHex writes on little-endian machines.
            /// </summary>
            public static DateTime ConvertHexToDateTime(string hex)
            {
                if (!BitConverter.IsLittleEndian)
                {
                    var reversedHex = new StringBuilder();
                    int len = hex.Length / 2;
                    for (int i = 0; i < len; ++i)
                    {
                        int src = (len - i) * 2;
                        reversedHex.Append(hex[src]);
                        reversedHex.Append(hex[src + 1]);
                    }
                    hex = reversedHex.ToString();
                }
                // FromBinary restores both the ticks and the kind that ToBinary encoded.
                return DateTime.FromBinary(Int64.Parse(hex, System.Globalization.NumberStyles.HexNumber));
            }
        }

        /// <summary>
        /// Caches the bill loaded by Receipt. Every operation that changes ReceiptGUID sets this
        /// back to null.
        /// </summary>
        private IncomeBill _receipt = null;
        private CheckLiabilityItem _liabilityItem = null;
        /// <summary>
        /// Encoded form of the check item, written to the items column and used for prefix searches
        /// by bill guid.
        /// </summary>
        private String _liabilityItemArg = "";
        /// <summary>
        /// 支票欠款
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="creatorGuid"></param>
        /// <param name="bill"></param>
        /// <param name="cycle"></param>
        /// <param name="item"></param>
        /// <param name="charge"></param>
        /// <param name="begin"></param>
        /// <param name="end"></param>
        /// <param name="keepable"></param>
        public CheckLiability(DbSession dbSession, string creatorGuid, IncomeBill bill, MonthCycle cycle, CheckLiabilityItem item, int charge, DateTime begin, DateTime end, bool keepable)
        {
            //初始化動作
            LiabilityGUID = GuidString.New();
            // A leading "*" in the title marks the check as keepable; IsKeepable and ShowTitle
            // both rely on that marker.
            if (keepable)
            {
                this.Title = "*" + bill.GetBillTitle(dbSession, cycle);
            }
            else
            {
                this.Title = bill.GetBillTitle(dbSession, cycle);
            }
            this.DateBegin = begin;
            this.DateEnd = end;
            this.CreateTime = dbSession.ServerTime;
            this.CreatorGuid = creatorGuid;
            this.ReceiptGUID = "";
            this.ApartmentGUID = bill.ApartmentGuid(dbSession);
            // Only the first owner returned by the bill is recorded.
            this.OwnerGUID = bill.OwnerGuids(dbSession)[0];
            // New checks start unprocessed; a stage is added later through Process.
            this.Process = new ProcessInformation("");

            _receipt = null;

            _liabilityItem = item;
            // The encoded text is built once here, so changing Item afterwards doesn't change what
            // AddToDB writes.
            _liabilityItemArg = EncodeLiabilityItemArg(_liabilityItem);
            this.Charge = charge;
        }

        /// <summary>
        /// Same as the bill-based constructor, except that title, apartment, owner and creation
        /// time are given directly instead of read through the session.
        /// </summary>
        public CheckLiability(String creatorGuid, String title, String apartmentGUID, String owner, DateTime receiptTime, CheckLiabilityItem item, int charge, DateTime begin, DateTime end, bool keepable)
        {
            //初始化動作
            LiabilityGUID = GuidString.New();
            if (keepable)
            {
                this.Title = "*" + title;
            }
            else
            {
                this.Title = title;
            }
            this.DateBegin = begin;
            this.DateEnd = end;
            this.CreateTime = receiptTime;
            this.CreatorGuid = creatorGuid;
            this.ReceiptGUID = "";
            this.ApartmentGUID = apartmentGUID;
            this.OwnerGUID = owner;
            this.Process = new ProcessInformation("");

            _receipt = null;

            _liabilityItem = item;
            _liabilityItemArg = EncodeLiabilityItemArg(_liabilityItem);
            this.Charge = charge;
        }

        /// <summary>
        /// Loads one row by liability guid. The row is passed to setDataRow without a null check.
        /// </summary>
        public CheckLiability(DbSession dbSession, string liabilityGuid)
        {
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_0_GUID }, new object[] { liabilityGuid });
            setDataRow(row);
        }

        /// <summary>
        /// A null row leaves every property at its default, including a null Process.
        /// </summary>
        public CheckLiability(DataRow row)
        {
            if (row != null)
            {
                setDataRow(row);
            }
        }

        /// <summary>
        /// Inserts the row in its own transaction. The financial-close check on DateBegin runs
        /// before the insert; any failure rolls back and is rethrown.
        /// </summary>
        public void AddToDB(DbSession dbSession)
        {
            dbSession.TransactionBegin();
            try
            {
                FinanceClosed.TestTime(dbSession, DateBegin);
                dbSession.Insert(Liability.TABLE_NAME, columnNames, values);
                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                throw ex;
            }
        }

        /// <summary>
        /// Reads the same columns that columnNames lists. The process string is stored in the
        /// discounts column.
        /// </summary>
        private void setDataRow(DataRow row)
        {
            LiabilityGUID = row[Liability.COL_0_GUID].ToString();
            Title = row[Liability.COL_2_TITLE].ToString();
            DateBegin = Convert.ToDateTime(row[Liability.COL_3_DATEBEGIN]);
            DateEnd = Convert.ToDateTime(row[Liability.COL_4_DATEEND]);
            CreatorGuid = row[Liability.COL_5_CREATOR].ToString();
            ApartmentGUID = row[Liability.COL_6_APARTMENT].ToString();
            // The owners column may hold several ';'-separated guids; only the first non-empty one
            // is kept, to match what the constructors store.
            string ownersString = row[Liability.COL_7_OWNERS].ToString();
            ReceiptGUID = row[Liability.COL_8_RECEIPT].ToString();

            _liabilityItemArg = row[Liability.COL_9_ITEMS].ToString();
            _liabilityItem = DecodeLiabilityItemArg(_liabilityItemArg);

            Charge = Convert.ToInt32(row[Liability.COL_A_CHARGE]);
            Process = new ProcessInformation(row[Liability.COL_C_DISCOUNTS].ToString());
            CreateTime = Convert.ToDateTime(row[Liability.COL_D_CREATETIME]);

            // An empty or missing owners value leaves OwnerGUID as an empty string rather than
            // null.
            OwnerGUID = "";
            if (!String.IsNullOrEmpty(ownersString))
            {
                foreach (string owner in ownersString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    OwnerGUID = owner;
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a fresh array on each call, so callers can change the result freely. Its order
        /// must match values, index by index.
        /// </summary>
        private string[] columnNames
        {
            get
            {
                return new[]
                {
                    Liability.COL_0_GUID,
                    Liability.COL_1_CATEGORY,
                    Liability.COL_2_TITLE,
                    Liability.COL_3_DATEBEGIN,
                    Liability.COL_4_DATEEND,
                    Liability.COL_5_CREATOR,
                    Liability.COL_6_APARTMENT,
                    Liability.COL_7_OWNERS,
                    Liability.COL_8_RECEIPT,
                    Liability.COL_9_ITEMS,
                    Liability.COL_A_CHARGE,
                    Liability.COL_B_CASHTOKEN,
                    Liability.COL_C_DISCOUNTS,
                    Liability.COL_D_CREATETIME,
                    Liability.COL_E_ISLIVE
                };
            }
        }

        /// <summary>
        /// Positions are fixed: 0 guid, 5 creator, 12 process text, 13 creation time. ResetCheck
        /// overwrites those indices to clone a check. The cash-token slot is always 0 and the live
        /// flag is always true.
        /// </summary>
        private object[] values
        {
            get
            {
                return new object[]
                {
                    LiabilityGUID,
                    (int)Category,
                    this.Title,
                    this.DateBegin,
                    this.DateEnd,
                    this.CreatorGuid,
                    this.ApartmentGUID,
                    this.OwnerGUID,
                    this.ReceiptGUID,
                    _liabilityItemArg,
                    this.Charge,
                    0,
                    this.Process.SaveToText(),
                    this.CreateTime,
                    true,
                };
            }
        }

        /// <summary>
        /// 欠款GUID
        /// </summary>
        public string LiabilityGUID { get; private set; }

        /// <summary>
        /// 欠款類別
        /// </summary>
        public LiabilityCategory Category
        {
            // Every check liability is stored under this one category, which the query methods
            // also filter on.
            get { return LiabilityCategory.OTHER_CHECK; }
        }

        /// <summary>
        /// 科目GUID
        /// </summary>
        public string SubjectGuid
        {
            get
            {
                return Liability.CategorySubjectGUID(LiabilityCategory.OTHER_CHECK);
            }
        }

        /// <summary>
        /// 欠款標題。
        /// </summary>
        public string Title { get; private set; }
        /// <summary>
        /// Title without the keepable "*" marker; it is used as the label in the records that the
        /// static operations create.
        /// </summary>
        public string ShowTitle 
        { 
            get 
            {
                if (this.Title.StartsWith("*"))
                {
                    return this.Title.Substring(1);
                }
                else
                {
                    return this.Title;
                }
            }
        }

        /// <summary>
        /// 欠款起時間。
        /// </summary>
        public DateTime DateBegin { get; private set; }

        /// <summary>
        /// 欠款迄時間。
        /// 通常記帳所記的何處時間。
        /// </summary>
        public DateTime DateEnd { get; private set; }

        /// <summary>
        /// 欠款開立時間
        /// 審核的時間
        /// </summary>
        public DateTime CreateTime { get; private set; }

        /// <summary>
        /// 欠款生成者
        /// </summary>
        public string CreatorGuid { get; private set; }

        /// <summary>
        /// 欠款住戶GUID
        /// </summary>
        public string ApartmentGUID { get; set; }

        /// <summary>
        /// 欠款對象GUID
        /// </summary>
        public string OwnerGUID { get; set; }

        /// <summary>
        /// 欠款金額
        /// </summary>
        public int Charge { get; private set; }

        /// <summary>
        /// 欠款已清償的領據號碼
        /// </summary>
        public string ReceiptGUID { get; private set; }

        /// <summary>
        /// 欠款作業流程
        /// </summary>
        public ProcessInformation Process { get; set; }

        /// <summary>
        /// 欠款可帳戶保留
        /// </summary>
        public bool IsKeepable { get { return this.Title.StartsWith("*"); } }
        /// <summary>
        /// 欠款正在帳戶保留
        /// </summary>
        public bool IsKeeping { get { return Process.Type == CheckProcessType.Keep; } }

        /// <summary>
        /// 取得欠款之對應收款通知單
        /// </summary>
        /// <param name="dbSession"></param>
        /// <returns></returns>
        public IncomeBill Receipt(DbSession dbSession)
        {
            // Returns null when the check is not settled, or when it was settled by a bounce or a
            // return. In those cases ReceiptGUID holds the CHECK_PROCESS prefix plus a liability
            // guid, not a bill.
            if (String.IsNullOrEmpty(this.ReceiptGUID))
            {
                return null;
            }
            else
            {
                if(_receipt == null)
                {
                    if (ReceiptGUID.StartsWith(AssetFlow.CHECK_PROCESS))
                        return null;
                    // Loads the bill once and reuses the cached copy until ReceiptGUID changes.
                    _receipt = new IncomeBill(dbSession, this.ReceiptGUID);
                }
                return _receipt;
            }
        }

        /// <summary>
        /// 該欠款已有對應的收款通知單
        /// </summary>
        /// <returns></returns>
        public bool IsReceipt
        {
            get
            {
                return !String.IsNullOrEmpty(this.ReceiptGUID);
            }
        }

        public CheckLiabilityItem Item
        {
            get
            {
                return _liabilityItem;
            }
        }

        /// <summary>
        /// Base64-encodes each field, so the '^' and ':' separators can't appear inside a value.
        /// The drawer name and account share the third '^' field, split by ':'. The item guid comes
        /// first so that QueryCheckByIncomeBill can match on a prefix.
        /// </summary>
        public static String EncodeLiabilityItemArg(CheckLiabilityItem item)
        {
            return
                Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Guid)) + "^" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Number)) + "^" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(item.DrawerName)) + ":" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(item.DrawerAccount)) + "^" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Bank));
        }

        /// <summary>
        /// Returns null for empty text or fewer than three '^' fields. The bank is read from the
        /// fourth field.
        /// </summary>
        public static CheckLiabilityItem DecodeLiabilityItemArg(string arg)
        {
            if (String.IsNullOrEmpty(arg))
            {
                return null;
            }
            else
            {
                string[] items = arg.Split(new char[] { '^' });
                if (items.Length < 3)
                {
                    return null;
                }
                else
                {
                    var out_item = new CheckLiabilityItem();
                    out_item.Guid = Encoding.UTF8.GetString(Convert.FromBase64String(items[0]));
                    out_item.Number = Encoding.UTF8.GetString(Convert.FromBase64String(items[1]));
                    string drawertext = items[2];
                    string[] drawerItems = drawertext.Split(new char[] { ':' });
                    // With no ':' the third field is read as the drawer name alone, and the
                    // account is set to an empty string.
                    if (drawerItems.Length == 2)
                    {
                        out_item.DrawerName = Encoding.UTF8.GetString(Convert.FromBase64String(drawerItems[0]));
                        out_item.DrawerAccount = Encoding.UTF8.GetString(Convert.FromBase64String(drawerItems[1]));
                    }
                    else//for older format
                    {
                        out_item.DrawerName = Encoding.UTF8.GetString(Convert.FromBase64String(drawertext));
                        out_item.DrawerAccount = "";
                    }
                    out_item.Bank = Encoding.UTF8.GetString(Convert.FromBase64String(items[3]));
                    return out_item;
                }
            }
        }

        /// <summary>
        /// Finds the check whose item guid equals the bill guid by matching the items column
        /// against the Base64 of that guid followed by '^'.
        /// </summary>
        public static CheckLiability QueryCheckByIncomeBill(DbSession dbSession, string billGuid)
        {
            // This fixed label is never looked up and gives null directly.
            if (billGuid.Equals("(開帳設定)"))
                return null;

            // Example: a guid encoded as X matches item text "X^..." but not text where X appears
            // only later, because the pattern is "X^%".
            string billGuidBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(billGuid));
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                new String[] {Liability.COL_1_CATEGORY, Liability.COL_9_ITEMS },
                new[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LIKE },
                new object[] { LiabilityCategory.OTHER_CHECK, billGuidBase64 + "^%" });
            if (row == null)
                return null;

            return new CheckLiability(row);
        }

        /// <summary>
        /// Finds a check by the process number that CashedCheck or ResetCheck stored in its receipt
        /// column.
        /// </summary>
        public static CheckLiability QueryCheckByProcessNumber(DbSession dbSession, string number)
        {
            DataRow row = dbSession.QuerySingleDataRow(Liability.TABLE_NAME,
                             new[] { Liability.COL_1_CATEGORY, Liability.COL_8_RECEIPT },
                             new object[] { LiabilityCategory.OTHER_CHECK, number });
            if (row == null)
                return null;

            return new CheckLiability(row);
        }

        /// <summary>
        /// Cashes a collected check. It records an exchange for the charge, marks the check settled
        /// with a cashed process number, and returns the exchange citation. The optional cashDate
        /// replaces DateEnd as the booking time.
        /// </summary>
        public static String CashedCheck(DbSession dbSession, string communityGuid, string communityName, string apartmentName, CheckLiability check, string receipterGuid, DateTime? cashDate = null)
        {
            // Checked before the transaction starts, so the wrong kind of check fails without
            // touching the database.
            if (check.Process.Type != CheckProcessType.Collection)
                throw new Exception("非托收支票無法兌現");

            string citation = null;
            try
            {
                dbSession.TransactionBegin();

                string bank = check.Process.CollectBankGuid;
                // Re-reads the receipt column inside the transaction, so a check already settled
                // elsewhere is rejected even if this object is stale.
                DataRow checkRow = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT }, new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
                if (checkRow == null)
                    throw new InvalidOperationException("無效的支票資料");

                // The object is updated from the database before the test. A non-empty value means
                // another operation already completed the check.
                check.ReceiptGUID = checkRow[Liability.COL_8_RECEIPT].ToString();
                check._receipt = null;
                if (!String.IsNullOrEmpty(check.ReceiptGUID))
                    throw new Exception("該支票已完成銷帳");

                // Booking time is DateEnd unless cashDate is given. The same time is used for the
                // process number and the exchange.
                DateTime receiptTime = check.DateEnd;
                if (cashDate.HasValue)
                {
                    receiptTime = cashDate.Value;
                }
                // Gets the process number for cashed checks at the booking time; it becomes the
                // check's receipt value.
                string toCheckNumber = Liability.QueryLastestCheckProcessNumber(dbSession, AssetFlow.CHECK_PROCESS_CASHED, receiptTime);

                // The exchange is booked to the collecting bank for the full charge, labelled with
                // the bank and check number.
                ExchangeLiability exchange = new ExchangeLiability(
                            receipterGuid,
                            check.ShowTitle + "支票兌現",
                            "LIABSUB-252",
                            bank,
                            check.Charge,
                            new[] { check.Item.BankWithoutCode + " " + check.Item.Number },
                            receiptTime, DbDateTime.INFINITE_TIME);
                exchange.AddToDB(dbSession);
                // Exchange returns the citation that is stored in the process text and returned to
                // the caller.
                citation = exchange.Exchange(dbSession, receipterGuid, receiptTime);

                //更新支票狀態
                check.ReceiptGUID = toCheckNumber;
                // The receipt and process columns are written in one update, so the stored state
                // never shows a settled check without its completed stage.
                check._receipt = null;
                // Throws if the first stage is not Collection, which was already checked above.
                check.Process.CompleteCollectCashed(receipterGuid, citation);

                dbSession.Update(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT, Liability.COL_C_DISCOUNTS }, new object[] { toCheckNumber, check.Process.SaveToText() },
                    new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });

                dbSession.TransactionCommit();

                //移除通知
                try
                {
                    // Message removal runs after commit and any error is ignored, so a failure
                    // there doesn't undo the cashing.
                    MessageQueueAPI.DeleteMessages(null, MessageApplication.LowerCost, check.LiabilityGUID);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                citation = null;
                dbSession.TransactionRollback();
                // Any failure rolls back and is rethrown as a new exception with only the message.
                // Changes already made to the check object in memory are not reverted.
                throw new Exception(ex.Message);
            }
            return citation;
        }

        /// <summary>
        /// Records a bounced collected check. It creates a negative-charge expense liability for
        /// the apartment and owner, marks the check settled by that liability, and returns the new
        /// liability guid.
        /// </summary>
        public static String UncashCheck(DbSession dbSession, CheckLiability check, string receipterGuid)
        {
            if (check.Process.Type != CheckProcessType.Collection)
                throw new Exception("非托收支票無法跳票");

            string citation = null;
            try
            {
                dbSession.TransactionBegin();

                string bank = check.Process.CollectBankGuid;
                DataRow checkRow = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT }, new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
                if (checkRow == null)
                    throw new InvalidOperationException("無效的支票資料");

                check.ReceiptGUID = checkRow[Liability.COL_8_RECEIPT].ToString();
                check._receipt = null;
                if (!String.IsNullOrEmpty(check.ReceiptGUID))
                    throw new Exception("該支票已完成銷帳");

                // The check item's guid is used as the bill guid. That bill's deadline and
                // liabilities list are copied to the new liability.
                DataRow bill = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new[] { Bill.COL_3_DEADLINE, Bill.COL_5_LIABILITIES }, new[] { Bill.COL_0_GUID }, new object[] { check.Item.Guid });
                DateTime deadline;
                string liabilities;
                if (bill != null)
                {
                    deadline = Convert.ToDateTime(bill[Bill.COL_3_DEADLINE]);
                    liabilities = bill[Bill.COL_5_LIABILITIES].ToString();
                }
                else
                {
                    // Without a bill, DateEnd is the deadline and the liabilities list is empty.
                    deadline = check.DateEnd;
                    liabilities = "";
                }

                ExpenseLiabilityItem afunds = new ExpenseLiabilityItem();
                afunds.Category = "退票欠款";
                afunds.Title = check.ShowTitle;
                afunds.Number = check.Item.BankWithoutCode + " " + check.Item.Number;

                // The charge is negated. The date range runs from the first day of the deadline's
                // month to the deadline, so a deadline on the 20th covers the 1st to the 20th of
                // that month.
                ExpenseLiability uncash = new ExpenseLiability(receipterGuid, LiabilityCategory.OTHER_NONE,
                        "*退票欠款", check.ApartmentGUID, afunds, check.OwnerGUID, -check.Charge,
                        new DateTime(deadline.Year, deadline.Month, 1), deadline, liabilities);
                uncash.AddToDB(dbSession);
                citation = uncash.LiabilityGUID;

                // The CHECK_PROCESS prefix is what makes Receipt return null for this check
                // instead of loading a bill.
                check.ReceiptGUID = AssetFlow.CHECK_PROCESS + uncash.LiabilityGUID;
                check._receipt = null;
                check.Process.CompleteCollectUncashed(receipterGuid, uncash.LiabilityGUID);

                dbSession.Update(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT, Liability.COL_C_DISCOUNTS }, new object[] { AssetFlow.CHECK_PROCESS + uncash.LiabilityGUID, check.Process.SaveToText() },
                    new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
                dbSession.TransactionCommit();
                //移除通知
                try
                {
                    // Removal is best effort after commit, as in CashedCheck.
                    MessageQueueAPI.DeleteMessages(null, MessageApplication.LowerCost, check.LiabilityGUID);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                citation = null;
                dbSession.TransactionRollback();
                throw new Exception(ex.Message);
            }

            return citation;
        }

        /// <summary>
        /// Records the return of a kept check. It creates a negative-charge temporary liability
        /// starting at backTime with no end, and returns its guid.
        /// </summary>
        public static String BackCheck(DbSession dbSession, CheckLiability check, DateTime backTime, string receipterGuid)
        {
            if (check.Process.Type != CheckProcessType.Keep)
                throw new Exception("非保管支票無法歸還");

            string citation = null;
            try
            {
                dbSession.TransactionBegin();
                DataRow checkRow = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT }, new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
                if (checkRow == null)
                    throw new InvalidOperationException("無效的支票資料");

                check.ReceiptGUID = checkRow[Liability.COL_8_RECEIPT].ToString();
                check._receipt = null;
                if (!String.IsNullOrEmpty(check.ReceiptGUID))
                    throw new Exception("該支票已完成銷帳");

                // Deadline and liabilities come from the bill as in UncashCheck; only the
                // liabilities list is passed on here, while backTime sets the start date.
                DataRow bill = dbSession.QuerySingleDataRow(Bill.TABLE_NAME, new[] { Bill.COL_3_DEADLINE, Bill.COL_5_LIABILITIES }, new[] { Bill.COL_0_GUID }, new object[] { check.Item.Guid });
                DateTime deadline;
                string liabilities;
                if (bill != null)
                {
                    deadline = Convert.ToDateTime(bill[Bill.COL_3_DEADLINE]);
                    liabilities = bill[Bill.COL_5_LIABILITIES].ToString();
                }
                else
                {
                    deadline = check.DateEnd;
                    liabilities = "";
                }

                ExpenseLiabilityItem afunds = new ExpenseLiabilityItem();
                afunds.Category = "歸還支票";
                afunds.Title = check.ShowTitle;
                afunds.Number = check.Item.BankWithoutCode + " " + check.Item.Number;
                // The end date is INFINITE_TIME, so the return liability stays open with no end
                // date.
                ExpenseLiability back = new ExpenseLiability(receipterGuid, LiabilityCategory.OTHER_TEMPORARY,
                        "*支票歸還", check.ApartmentGUID, afunds, check.OwnerGUID, -check.Charge, backTime,
                        DbDateTime.INFINITE_TIME, liabilities);
                back.AddToDB(dbSession);
                citation = back.LiabilityGUID;

                // Prefixed like a bounce, so Receipt returns null for a returned check.
                check.ReceiptGUID = AssetFlow.CHECK_PROCESS + back.LiabilityGUID;
                check._receipt = null;
                check.Process.CompleteKeepBack(receipterGuid, back.LiabilityGUID);

                dbSession.Update(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT, Liability.COL_C_DISCOUNTS }, new object[] { AssetFlow.CHECK_PROCESS + back.LiabilityGUID, check.Process.SaveToText() },
                    new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
                dbSession.TransactionCommit();
                //移除通知
                try
                {
                    MessageQueueAPI.DeleteMessages(null, MessageApplication.LowerCost, check.LiabilityGUID);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                throw new Exception(ex.Message);
            }

            return citation;
        }

        /// <summary>
        /// Moves a kept check to bank collection. It records an asset flow, inserts a copy of the
        /// check as a new Collection check, settles the original with a collect process number, and
        /// returns the exchange citation.
        /// </summary>
        public static String ResetCheck(DbSession dbSession, CheckLiability check, string receipterGuid, string bank, string bankName)
        {
            if (check.Process.Type != CheckProcessType.Keep)
                throw new Exception("非保管支票無法轉托收");

            string citation = null;
            try
            {
                dbSession.TransactionBegin();

                DataRow checkRow = dbSession.QuerySingleDataRow(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT }, new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });
                if (checkRow == null)
                    throw new InvalidOperationException("無效的支票資料");

                check.ReceiptGUID = checkRow[Liability.COL_8_RECEIPT].ToString();
                check._receipt = null;
                if (!String.IsNullOrEmpty(check.ReceiptGUID))
                    throw new Exception("該支票已完成銷帳");

                // Server time is used for both numbers, the asset flow and the new row, so all
                // records of this move share one timestamp.
                DateTime now = dbSession.ServerTime;
                string todoNumber = Liability.QueryLastestCheckProcessNumber(dbSession, AssetFlow.CHECK_PROCESS_COLLECT, now);
                // The exchange citation number goes into the asset flow and into the original
                // check's second stage.
                citation = Liability.QueryLastestProcessNumber(dbSession, AssetFlow.CITATIONNUMBER_EXCHANGE, now);

                // The asset flow is linked to the original check and labelled with its bank and
                // number; it is added with the check's charge.
                AssetFlow flow = new AssetFlow();
                flow.CreatorGUID = receipterGuid;
                flow.SetLiability(check);
                flow.FromSubjectGUID = "LIABSUB-252";
                flow.ToSubjectGUID = "LIABSUB-252";
                flow.Owner = check.Item.BankWithoutCode + " " + check.Item.Number;
                flow.Title = "支票轉托收";
                flow.Title2 = check.ShowTitle;
                flow.CreateTime = flow.UpdateTime = now;
                flow.ReceiptNumber = citation;
                flow.PasteNumber = "";
                flow.CitationNumber2 = citation;

                flow.AddToDB(dbSession, check.Charge);

                // The copy gets a fresh guid and keeps the original's title, dates, item, charge,
                // apartment and owner. Its receipt is empty because the check passed the settled
                // test above.
                string newCheckGuid = GuidString.New();
                List<object> values = new List<object>();
                // Reuses the value array, so the index positions replaced below must stay in line
                // with columnNames.
                values.AddRange(check.values);
                values[0] = newCheckGuid;
                values[5] = receipterGuid;
                // A new process in the Collection stage, with the target bank and a local-clock
                // time set by SetCollect.
                var process = new ProcessInformation("");
                process.SetCollect(receipterGuid, bank, bankName);
                values[12] = process.SaveToText();
                values[13] = now;
                // The copy is inserted without a financial-close check on its begin date, and no
                // notification messages are removed afterwards.
                dbSession.Insert(Liability.TABLE_NAME, check.columnNames, values.ToArray());



                // The original is settled with the collect process number and points to the new
                // check. Its Process.Type stays Keep, so IsKeeping remains true for it.
                check.ReceiptGUID = todoNumber;
                check._receipt = null;
                check.Process.CompleteKeepToCollect(receipterGuid, citation, newCheckGuid, bankName);

                dbSession.Update(Liability.TABLE_NAME, new[] { Liability.COL_8_RECEIPT, Liability.COL_C_DISCOUNTS }, new object[] { todoNumber, check.Process.SaveToText() },
                    new[] { Liability.COL_0_GUID }, new object[] { check.LiabilityGUID });

                dbSession.TransactionCommit();
            }
            catch (Exception ex)
            {
                dbSession.TransactionRollback();
                throw new Exception(ex.Message);
            }
            return citation;
        }
    }
}
