/*
 * Models a turn-back list row whose barcode is a two-digit mail source, an eight-digit date and a
 * four-digit order number. The source constructor numbers a new list from today's latest list for
 * that source. AddToDB passes the source's unprocessed lists to DeleteToDB before it inserts.
 * GetTurnBackListByBarcode splits a scanned code back into its three parts to find the row. The
 * mails on the list are its Mail children, loaded lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;

namespace CALLANO.Data.MailCore
{
    /// <summary>
    /// 回條(B0)   ex. 27 20140910 0001
    /// 收件機構代號 + 年月日(YYYYMMDD) + 流水號(4碼)
    /// ex. 構代號27 + 當日回條處理日期 + 流水號(注意格內流水號為「0001」型態)
    /// </summary>
    public class TurnBackList : AElement
    {
        public int MailSource;
        public string DateCode = DateTime.Now.ToString("yyyyMMdd");
        public int OrderNO = 1;
        public bool IsProcessed = false;

        List<Mail> _mailList = null;

        public TurnBackList(IDBExe dbexe) : base(dbexe) { }

        public TurnBackList(string TurnBackListGUID, IDBExe dbexe) : base(TurnBackListGUID, dbexe) { }

        public TurnBackList(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public TurnBackList(int source, IDBExe dbexe) : base(dbexe)
        {
            // Takes the newest of today's live lists for this source and adds 1, so a latest
            // OrderNO of 7 gives 8; with no list today, OrderNO keeps its default of 1.
            DataTable DT = dbexe.GetDataTable(this.TableName, new string[] { "MailSource", "DateCode", "IsLive" }, new string[] { source.ToString(), DateTime.Now.ToString("yyyyMMdd"), "1" }, new string[] { "CreateTime DESC" });
            if (DT.Rows.Count > 0) OrderNO = Convert.ToInt32(DT.Rows[0]["OrderNO"]) + 1;
            this.MailSource = source;
        }
        /// <summary>
        /// 退件清單編號
        /// </summary>
        public string TurnBackListGUID { get { return this.ElementGUID; } set { this.ElementGUID = value; } }
        /// <summary>
        /// 退件信件
        /// </summary>
        public Mail[] MailList
        {
            get
            {
                // Loaded once from the Mail children and sorted by Mail.CompareMailDeadLine.
                // ToArray returns a copy, so editing the result leaves the cache unchanged.
                if (_mailList == null)
                {
                    _mailList = new List<Mail>();
                    foreach (IElement mail in this.GetChildren(typeof(Mail)))
                    {
                        _mailList.Add((Mail)mail);
                    }
                    _mailList.Sort(Mail.CompareMailDeadLine);
                }

                return _mailList.ToArray();
            }
            set
            {
                // The setter only adds each mail as a child and detaches none here; a null value
                // throws in AddRange.
                _mailList = new List<Mail>();
                _mailList.AddRange(value);

                foreach (Mail mail in _mailList)
                {
                    AddChild(mail);
                }
            }
        }
        /// <summary>
        /// 條碼 2碼 收件單位代號+8碼 YYYYMMDD +流水號
        /// </summary>
        public string BarCode
        {
            // MailSource 5 with OrderNO 12 gives "05" + DateCode + "0012". MailSource must stay
            // within 0 to 99 for the first two digits to split back correctly. An OrderNO above
            // 9999 simply grows longer, and Substring(10) on lookup still takes it whole.
            get { return MailSource.ToString("00") + DateCode + OrderNO.ToString("0000"); }
        }

        public override void SetDR(DataRow dr)
        {
            // Fills the public fields from columns of the same name, and each column type must
            // match its field: OrderNO needs an int and IsProcessed a bool.
            System.Reflection.FieldInfo[] FIS = typeof(TurnBackList).GetFields();
            foreach (var FI in FIS) FI.SetValue(this, dr[FI.Name]);

            this.IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
        }

        public override void SetDR(IElement ie)
        {
            TurnBackList TBL = ((TurnBackList)ie);
            var FI = TBL.GetType().GetFields();
            foreach (var FInfo in FI) FInfo.SetValue(this, FInfo.GetValue(TBL));
        }
        #region override 覆寫的屬性

        public override string ElementTitle { get { return this.ElementGUID; } }
        public override string ElementType { get { return this.GetType().ToString(); } }
        public override string TableName
        {
            get { return "TurnBackList"; }
        }
        protected override string[] ColumnNames
        {
            get
            {
                string[] arrStr = { "TurnBackListGUID", "MailSource", "DateCode", "OrderNO", "IsProcessed", "CreateTime", "IsLive" };
                return arrStr;
            }
        }
        protected override object[] Values
        {
            get
            {
                object[] arrVal = { this.TurnBackListGUID, (this.MailSource.ToString()), this.DateCode, this.OrderNO.ToString(), this.IsProcessed.ToString(), this.CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), this.IsLive.ToString() };
                return arrVal;
            }
        }
        #endregion

        public override void AddToDB()
        {
            // Every live, unprocessed list of the same MailSource, from any date, goes to
            // DeleteToDB before this list is inserted.
            DataTable DT = base.DBexe.GetDataTable(this.TableName, new string[] { "MailSource", "IsProcessed", "IsLive" }, new string[] { this.MailSource.ToString(), "0", "1" }, new string[] { "CreateTime DESC" });
            foreach (DataRow DR in DT.Rows)
            {
                TurnBackList TBL = new TurnBackList(DR, DBexe);
                TBL.DeleteToDB();
            }

            base.AddToDB();
        }

        #region 靜態函式庫
        public static TurnBackList GetTurnBackListByBarcode(string barcode, IDBExe dbexe)
        {
            string SQL = "";
            try
            {
                // A null barcode or one shorter than 10 characters throws here and is reported as
                // a format error. "05201409100012" splits into source "05", date "20140910" and
                // order "0012".
                SQL = "SELECT * FROM TurnBackList WHERE (MailSource = '" +
                    (barcode.Substring(0, 2).Replace("'", "''")) + "') AND (DateCode = '" + (barcode.Substring(2, 8).Replace("'", "''")) + "') AND (OrderNO = '" +
                    (barcode.Substring(10).Replace("'", "''")) + "') AND (IsLive = '1')";
            }
            catch (Exception)
            {
                throw new Exception("回條條碼輸入格式錯誤");
            }

            try
            {
                // Any failure in the query or in building the object is rethrown as a connection
                // error, and the original exception is dropped. Only the first matching row is
                // used, and no match returns null.
                DataTable DT = dbexe.GetDataTable(SQL);
                if (DT.Rows.Count > 0)
                {
                    TurnBackList TBL = new TurnBackList(DT.Rows[0], dbexe);

                    return TBL;
                }
                else
                    return null;
            }
            catch (Exception)
            {
                throw new Exception("網路或資料庫連線異常");
            }
        }

        public static string FormatBarcode(string barcode)
        {
            // Groups the barcode as 2-4-4-rest, so "05201409100012" becomes "05-2014-0910-0012";
            // fewer than 10 characters throws.
            return barcode.Substring(0, 2) + "-" + barcode.Substring(2, 4) + "-" + barcode.Substring(6, 4) + "-" + barcode.Substring(10);
        }
        #endregion


    }
}
