/*
 * Represents one row of the GuestReservation table in memory and moves it between objects and the
 * database. The two value constructors build a new reservation with a fresh GUID, the current time
 * as creation time, the arrival date cut to midnight, status Reservation and IsLive true. Nothing
 * is stored until the private addToDB inserts it. The GUID constructor loads through initial,
 * which only finds live rows, and both initial and the DataRow constructor fill every field
 * through updateFromDateRow. The column-name constants are shared with the static workflow and
 * query methods in GuestReservationBusiness.cs, which belong to the same partial class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;

using Sytetro.Database;
using Sytetro.GuidUtility;

using CALLANO.Data.ElementStructure;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.EnumUtility;

namespace CALLANO.Data.GuestCore
{
    /// <summary>
    /// 訪客預約Class
    /// </summary>
    public partial class GuestReservation
    {
        #region 成員
        /// <summary>
        /// 使用時間
        /// </summary>
        public enum ArrivalPeroid
        {
            /// <summary>
            /// 早上
            /// </summary>
            [Description("早上")]
            morning = 1260,

            /// <summary>
            /// 下午
            /// </summary>
            [Description("下午")]
            afternoon = 1860,

            /// <summary>
            /// 晚上
            /// </summary>
            [Description("晚上")]
            night = 2360
        }

        /// <summary>
        /// 預約/抵達/離開/取消狀態
        /// </summary>
        public enum ReservationStatus
        {
            /// <summary>
            /// 訪客預約
            /// </summary>
            [Description("訪客預約")]
            Reservation = 0,

            /// <summary>
            /// 訪客抵達
            /// </summary>
            [Description("訪客抵達")]
            Arrive = 1,

            /// <summary>
            /// 訪客離開
            /// </summary>
            [Description("訪客離開")]
            Leave = 2,

            /// <summary>
            /// 取消預約
            /// </summary>
            [Description("取消預約")]
            Cancel = 3
        }

        #region error msg
        /// <summary>
        /// Messages for thrown exceptions. FAIL_DB_NO_MATCH_DATA is static so that the static
        /// cancel, arrival and leave methods can throw it; the instance messages can only be
        /// reached from an object.
        /// </summary>
        private readonly string ERROR_NO_CORRESPONDING_GUESTRESERVATIONGUID = "沒有對應的訪客預約資料";
        private readonly string ERROR_NOT_COMPATIBLE_ARRIVEPEROID = "訪客預約抵達時段格式錯誤";
        private readonly string FAIL_DB_CONNECTION_ADD = "資料庫操作失敗(新增)";
        private static readonly string FAIL_DB_NO_MATCH_DATA = "資料庫操作失敗，沒有指定的資料";
        #endregion
        #region fixed string
        public static readonly string FROM_CENTER_VISIT = "由 Center 登記來訪";
        public static readonly string FROM_CENTER_CANCEL = "由 Center 取消";
        public static readonly string FROM_CENTER_RESERVATION = "由 Center 預約";

        public static readonly string FROM_LOBBY_CANCEL = "由 Lobby 取消";
        public static readonly string FROM_LOBBY_RESERVATION = "由 Lobby 預約";

        public static readonly string FROM_MOBILE_CANCEL = "由 Mobile 取消";
        public static readonly string FROM_MOBILE_RESERVATION = "由 Mobile 預約";

        public static readonly string FROM_HOME_CANCEL = "由 機上盒 取消";
        public static readonly string FROM_HOME_RESERVATION = "由 機上盒 預約";

        /// <summary>
        /// 表格名稱
        /// </summary>
        public static readonly string TABLENAME = "GuestReservation";

        /// <summary>
        /// 表格欄位(GUID)
        /// </summary>
        public static readonly string COL_00_GUID = "GuestReservationGUID";

        /// <summary>
        /// 表格欄位(建立日期)
        /// </summary>
        public static readonly string COL_02_CREATETIME = "CreateTime";

        /// <summary>
        /// 表格欄位(預約日期)
        /// </summary>
        public static readonly string COL_03_ARRIVEDATE = "ArriveDate";

        /// <summary>
        /// 表格欄位(預約時段)
        /// </summary>
        public static readonly string COL_04_ARRIVEPEROID = "ArrivePeroid";

        /// <summary>
        /// 表格欄位(預約註冊者)
        /// </summary>
        public static readonly string COL_05_REGISTUSER = "RegisterGUID";

        /// <summary>
        /// 表格欄位(訪客名稱)
        /// </summary>
        public static readonly string COL_06_GUESTNAME = "GuestName";

        /// <summary>
        /// 表格欄位(預約戶別)
        /// </summary>
        public static readonly string COL_07_REGISTAPARTMENT = "RegisterApartmentGUID";

        /// <summary>
        /// 表格欄位(訪客戶別)
        /// </summary>
        public static readonly string COL_08_VISITAPARTMENTGUID = "VisitApartmentGUID";

        /// <summary>
        /// 表格欄位(訪客住戶)
        /// </summary>
        public static readonly string COL_09_VISITRESIDENTGUID = "VisitResidentGUID";

        /// <summary>
        /// 表格欄位(訪客人數)
        /// </summary>
        public static readonly string COL_0A_GUESTNUMBER = "GuestNum";

        /// <summary>
        /// 表格欄位(訪客類別)
        /// </summary>
        public static readonly string COL_0B_GUESTTYPE = "GuestType";

        /// <summary>
        /// 表格欄位(訪客車號)
        /// </summary>
        public static readonly string COL_0C_CARNUMBER = "CarNumber";

        /// <summary>
        /// 表格欄位(訪客備註)
        /// </summary>
        public static readonly string COL_0D_GUESTMEMO = "GuestMemo";

        /// <summary>
        /// 表格欄位(編輯時間)
        /// </summary>
        public static readonly string COL_0E_UPDATETIME = "UpdateTime";

        /// <summary>
        /// 表格欄位(經手人)
        /// </summary>
        public static readonly string COL_0F_HANDLERGUID = "HandlerGUID";

        /// <summary>
        /// 表格欄位(預約/抵達/離開/取消狀態)
        /// </summary>
        public static readonly string COL_10_STATUS = "Status";

        /// <summary>
        /// 表格欄位(是否使用中)
        /// </summary>
        public static readonly string COL_11_ISLIVE = "IsLive";

        /// <summary>
        /// 表格欄位(所有欄位)
        /// </summary>
        public static readonly string COL_ALL = "*";
        #endregion
        #region private
        private string _guid;                       //_RESERVATIONGUID        紀錄檔
        private string _registApartmentGUID;        //_REGISTAPARTMENT
        private string _registUserGUID;             //_caller               填寫者
        private DateTime _createTime;               //_CREATETIME             登記時間
        private DateTime _arriveDate;               //_ARRIVEDATE           抵達日期
        /// <summary>
        /// Kept as a digit string rather than as the ArrivalPeroid enum. The constructors store it
        /// unchecked, the arrivePeroid setter checks it, and arrivePeroidDescription turns it into
        /// display text.
        /// </summary>
        private string _arrivePeroid;               //_ARRIVEPEROID         抵達時段
        private string _guestName;                  //_GUESTNAME            來訪者姓名
        private string _visitApartmentGUID;         //_rVISITAPARTMENTGUID          來訪-戶別
        private string _visitResidentGUID;          //_rVISITRESIDENTGUID           來訪-住戶
        private int _guestNumber;                   //_GUESTNUM                  人數
        private int _guestType;                     //_GUESTTYPE             來訪者性質
        private string _carNumber;                  //_CARNUMBER             車號
        private string _guestMemo;                  //_GUESTMEMO            備註
        /// <summary>
        /// Null for a new reservation. CancelReservation, SetReservationArrival and
        /// SetReservationLeave write the server time into the UpdateTime column, and
        /// updateFromDateRow maps a DBNull there back to null.
        /// </summary>
        private DateTime? _updateTime;              //                      編輯時間
        private string _handlerGUID;                //                      經手人
        /// <summary>
        /// Holds a ReservationStatus value as an int. The status property casts in both directions,
        /// so an unknown number read from the database comes back as an unnamed enum value.
        /// </summary>
        private int _status;                        //guestReservationstat          預約/抵達/離開/取消狀態
        /// <summary>
        /// Soft-delete flag. CancelReservation sets IsLive to 0, and every query shown here filters
        /// on IsLive = 1, so a cancelled row is no longer loaded or listed.
        /// </summary>
        private bool _isLive;                       //                      是否使用中
        #endregion
        #endregion
        #region constructor
        /// <summary>
        /// 新增
        /// </summary>
        public GuestReservation(User user, Apartment apart, DateTime arrivalDate, string arrivalperoid, string guestName, int guestType, int guestNumber, string carNumber, string memo, string visitApartmentGuid, string visitResidentGuid, User handler)
        {
            // A new GUID is made on each call, so constructing twice with the same arguments gives
            // two distinct reservations.
            _guid = GuidString.New();
            _createTime = DateTime.Now;
            // Only the day is kept. For example, an arrivalDate at 14:30 is stored as 00:00 of the
            // same day, which is what the equality filter in QueryGuestReservationByDate relies
            // on.
            _arriveDate = arrivalDate.Date;
            // The period is taken as given. Unlike the arrivePeroid setter, it is not checked here
            // for length or digits.
            _arrivePeroid = arrivalperoid;
            // A null apartment is stored as an empty string, so the RegisterApartmentGUID column
            // receives "" instead of null.
            if (apart == null) _registApartmentGUID = "";
            else _registApartmentGUID = apart.ApartmentGUID;


            // user is dereferenced here, so it must not be null, unlike apart and handler.
            _registUserGUID = user.UserGUID;

            // Null and empty names both become an empty string. carNumber and memo below are
            // copied as given and may stay null.
            if (string.IsNullOrEmpty(guestName))
                _guestName = "";
            else
                _guestName = guestName;

            _visitApartmentGUID = visitApartmentGuid;
            _visitResidentGUID = visitResidentGuid;

            _guestNumber = guestNumber;
            _guestType = guestType;
            _carNumber = carNumber;
            _guestMemo = memo;

            // A new reservation has no edit time yet. The business methods set UpdateTime in the
            // database only when the status changes.
            _updateTime = null;
            if (handler == null) _handlerGUID = "";
            else _handlerGUID = handler.UserGUID;

            // Every reservation built here starts pending and live. Arrival, leave and cancel
            // later change the stored row directly, not this object.
            _status = (int)GuestReservation.ReservationStatus.Reservation;
            _isLive = true;
        }
        /// <summary>
        /// 新增使用
        /// </summary>
        public GuestReservation(string userGuid, string apartGuid, DateTime arrivalDate, string arrivalperoid, string guestName, int guestType, int guestNumber, string carNumber, string memo, string visitApartmentGuid, string visitResidentGuid, string handlerGuid)
        {
            // Same defaults as the User-based constructor. The registering user, apartment and
            // handler GUIDs are copied as given, so a null stays null instead of becoming an empty
            // string.
            _guid = GuidString.New();
            _createTime = DateTime.Now;
            _arriveDate = arrivalDate.Date;
            _arrivePeroid = arrivalperoid;
            _registApartmentGUID = apartGuid;


            _registUserGUID = userGuid;

            if (string.IsNullOrEmpty(guestName))
                _guestName = "";
            else
                _guestName = guestName;

            _visitApartmentGUID = visitApartmentGuid;
            _visitResidentGUID = visitResidentGuid;

            _guestNumber = guestNumber;
            _guestType = guestType;
            _carNumber = carNumber;
            _guestMemo = memo;

            _updateTime = null;
            _handlerGUID = handlerGuid;

            _status = (int)GuestReservation.ReservationStatus.Reservation;
            _isLive = true;
        }

        /// <summary>
        /// 由資料庫
        /// </summary>
        public GuestReservation(string guid, DbSession dbSession)
        {
            //動態初始化
            initial(guid, dbSession);
        }

        /// <summary>
        /// 由資料表
        /// </summary>
        public GuestReservation(DataRow row)
        {
            //動態初始化
            updateFromDateRow(row);
        }

        #endregion
        #region public properties
        public string guid
        {
            get
            {
                return this._guid;
            }

        }
        public string registUserGuid
        {
            get
            {
                return this._registUserGUID;
            }
        }
        public string registApartmentGuid
        {
            get
            {
                return this._registApartmentGUID;
            }
        }
        public DateTime createTime
        {
            get
            {
                return this._createTime;
            }
        }
        /// <summary>
        /// Exposes the arrival date under the name arriveTime. Both the getter and the setter
        /// truncate to midnight, so any time of day is dropped.
        /// </summary>
        public DateTime arriveTime
        {
            get
            {
                return this._arriveDate.Date;
            }
            set
            {
                this._arriveDate = value;
                this._arriveDate = this._arriveDate.Date;//date to 00:00
            }
        }
        public string arrivePeroid
        {
            get
            {
                return this._arrivePeroid;
            }
            set
            {
                // Accepts only strings of four or five characters. Any other length throws the
                // period-format message and leaves the field unchanged.
                if (value.Length == 4 || value.Length == 5)
                {
                    // The parsed number is discarded. The call only makes a non-numeric string
                    // such as "12a0" throw a FormatException before the assignment.
                    Convert.ToInt32(value);
                    _arrivePeroid = value;
                }
                else
                {
                    throw new Exception(this.ERROR_NOT_COMPATIBLE_ARRIVEPEROID);
                }
            }
        }
        /// <summary>
        /// 訪客抵達時間的描述，取用資料庫裡存的
        /// </summary>
        public string arrivePeroidDescription
        {
            get
            {
                // Only four-character periods have a description. Any other length, including five
                // characters, throws the period-format exception.
                if (_arrivePeroid.Length == 4)
                {
                    string output = "";
                    // The three enum values are matched as strings and mapped to their Description
                    // text through EnumDescription. Any other four-character value is split with a
                    // colon.
                    switch (_arrivePeroid)
                    {
                        case "1260":
                        case "1860":
                        case "2360":
                            int tmp = Convert.ToInt32(_arrivePeroid);
                            output = EnumDescription.GetDescription<DescriptionAttribute>((GuestReservation.ArrivalPeroid)tmp);
                            break;
                        default:
                            string s = _arrivePeroid ?? "";
                            // Splits after the second character; for example, "0930" becomes
                            // "09:30".
                            output = s.Substring(0, 2) + ":" + s.Substring(2);
                            break;
                    }
                    return output;
                }
                else
                {
                    throw new Exception(ERROR_NOT_COMPATIBLE_ARRIVEPEROID);
                }
            }
        }
        public string guestName
        {
            get
            {
                return this._guestName;
            }
            set
            {
                this._guestName = value;
            }
        }

        public string visitApartmentGUID
        {
            get
            {
                return this._visitApartmentGUID;
            }
            set
            {
                this._visitApartmentGUID = value;
            }
        }

        public string visitResidentGUID
        {
            get
            {
                return this._visitResidentGUID;
            }
            set
            {
                _visitResidentGUID = value;
            }
        }
        public int guestNumber
        {
            get
            {
                return this._guestNumber;
            }
            set
            {
                this._guestNumber = value;
            }
        }
        public int guestType
        {
            get
            {
                return this._guestType;
            }
            set
            {
                this._guestType = value;
            }
        }
        public string carNumber
        {
            get
            {
                return this._carNumber;
            }
            set
            {
                this._carNumber = value;
            }
        }
        public string guestMemo
        {
            get
            {
                return this._guestMemo;
            }
            set
            {
                this._guestMemo = value;
            }
        }
        public DateTime? updateTime
        {
            get
            {
                return this._updateTime;
            }
            set
            {
                this._updateTime = value;
            }
        }
        public string handlerGuid
        {
            get
            {
                return this._handlerGUID;
            }
        }
        /// <summary>
        /// Reads and writes only the in-memory field. The stored Status column is changed by the
        /// static business methods, not by this setter.
        /// </summary>
        public GuestReservation.ReservationStatus status
        {
            get
            {
                return (GuestReservation.ReservationStatus)_status;
            }
            set
            {
                _status = (int)value;
            }
        }

        /// <summary>
        /// Read-only. In this class, liveness changes only in the database, through
        /// CancelReservation.
        /// </summary>
        public bool isLive
        {
            get
            {
                return this._isLive;
            }
        }

        #endregion
        #region public method
        /// <summary>
        /// 初始化
        /// </summary>
        public void initial(string guid, DbSession dbSession)
        {
            // Looks up by GUID and IsLive = 1 together, so a cancelled reservation is treated as
            // missing.
            DataRow row = dbSession.QuerySingleDataRow(GuestReservation.TABLENAME, new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE }, new object[] { guid, 1 });
            if (row == null)
            {
                // The GUID is appended after a colon, so the message shows which lookup failed.
                throw new Exception(this.ERROR_NO_CORRESPONDING_GUESTRESERVATIONGUID + ":" + guid);
            }
            else
            {
                updateFromDateRow(row);
            }
        }
        /// <summary>
        /// Overwrites every field from the row by column name. The row must contain every column
        /// named below, or the indexing throws.
        /// </summary>
        public void updateFromDateRow(DataRow row)
        {
            if (row == null)
            {
                throw new Exception(this.ERROR_NO_CORRESPONDING_GUESTRESERVATIONGUID + ":DataRow");
            }
            // String columns go through ToString, so a DBNull value becomes an empty string rather
            // than null.
            _guid = row[GuestReservation.COL_00_GUID].ToString();

            _createTime = Convert.ToDateTime(row[GuestReservation.COL_02_CREATETIME]);
            _arriveDate = Convert.ToDateTime(row[GuestReservation.COL_03_ARRIVEDATE]);
            _arrivePeroid = row[GuestReservation.COL_04_ARRIVEPEROID].ToString();

            _registUserGUID = row[GuestReservation.COL_05_REGISTUSER].ToString();
            _registApartmentGUID = row[GuestReservation.COL_07_REGISTAPARTMENT].ToString();

            _guestName = row[GuestReservation.COL_06_GUESTNAME].ToString();

            _visitApartmentGUID = row[GuestReservation.COL_08_VISITAPARTMENTGUID].ToString();
            _visitResidentGUID = row[GuestReservation.COL_09_VISITRESIDENTGUID].ToString();

            _guestNumber = Convert.ToInt32(row[GuestReservation.COL_0A_GUESTNUMBER]);
            _guestType = Convert.ToInt32(row[GuestReservation.COL_0B_GUESTTYPE]);
            _carNumber = row[GuestReservation.COL_0C_CARNUMBER].ToString();
            _guestMemo = row[GuestReservation.COL_0D_GUESTMEMO].ToString();


            // UpdateTime is the one column where DBNull is kept as null, matching the nullable
            // field. The other date columns are converted directly.
            if (DBNull.Value.Equals(row[GuestReservation.COL_0E_UPDATETIME]))
            {
                _updateTime = null;
            }
            else
            {
                _updateTime = Convert.ToDateTime(row[GuestReservation.COL_0E_UPDATETIME]);
            }
            _handlerGUID = row[GuestReservation.COL_0F_HANDLERGUID].ToString();

            _status = Convert.ToInt32(row[GuestReservation.COL_10_STATUS]);
            // Convert.ToBoolean turns a numeric value into true when it is non-zero, so a stored 1
            // reads as live.
            _isLive = Convert.ToBoolean(row[GuestReservation.COL_11_ISLIVE]);
        }
        #endregion
        #region private methods
        /// <summary>
        /// Inserts the whole object as one row inside a transaction on the given session. It is
        /// private and is reached from the AddReservation methods, which also begin a transaction
        /// around it and the log entry.
        /// </summary>
        private void addToDB(DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();
                // Column names and values are matched by position, so each value must sit at the
                // same index as its column. Both arrays hold 17 entries, and registering user,
                // guest name and registering apartment follow that order.
                dbSession.Insert(GuestReservation.TABLENAME,
                    new string[]{
                    GuestReservation.COL_00_GUID, 
                    GuestReservation.COL_02_CREATETIME,
                    GuestReservation.COL_03_ARRIVEDATE, 
                    GuestReservation.COL_04_ARRIVEPEROID,
                    GuestReservation.COL_05_REGISTUSER,
                    GuestReservation.COL_06_GUESTNAME,
                    GuestReservation.COL_07_REGISTAPARTMENT,
                    GuestReservation.COL_08_VISITAPARTMENTGUID,
                    GuestReservation.COL_09_VISITRESIDENTGUID,
                    GuestReservation.COL_0A_GUESTNUMBER,
                    GuestReservation.COL_0B_GUESTTYPE,
                    GuestReservation.COL_0C_CARNUMBER,
                    GuestReservation.COL_0D_GUESTMEMO,
                    GuestReservation.COL_0E_UPDATETIME,
                    GuestReservation.COL_0F_HANDLERGUID,
                    GuestReservation.COL_10_STATUS, 
                    GuestReservation.COL_11_ISLIVE}, 
                new object[]{ 
                    _guid, 
                    _createTime, 
                    _arriveDate, 
                    _arrivePeroid, 
                    _registUserGUID,
                    _guestName, 
                    _registApartmentGUID, 
                    _visitApartmentGUID,
                    _visitResidentGUID,
                    _guestNumber, 
                    _guestType, 
                    _carNumber, 
                    _guestMemo,
                    _updateTime, 
                    _handlerGUID, 
                    _status, 
                    _isLive});


                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                // On any failure the transaction is rolled back. A plain Exception is then thrown
                // whose message is the add-failure text, a colon and the original message.
                dbSession.TransactionRollback();
                throw new Exception(this.FAIL_DB_CONNECTION_ADD + ":" + e.Message);
            }
        }
        /// <summary>
        /// Both dictionary helpers pass their enum type to EnumDescription.getReversedDictionary
        /// and return its result unchanged.
        /// </summary>
        public static Dictionary<object, int> getArrivalPeroidDictionary()
        {
            return EnumDescription.getReversedDictionary(typeof(ArrivalPeroid));
        }

        public static Dictionary<object, int> getReservationStatusDictionary()
        {
            return EnumDescription.getReversedDictionary(typeof(ReservationStatus));
        }

        #endregion
    }
}
