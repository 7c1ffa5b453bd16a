/*
 * Maps a row of the Mail table to a Mail element and back. The COL_ constants name the columns.
 * SetDR(DataRow) reads them into the public fields, while ColumnNames and Values list the same
 * columns in the same order for writing. SetDR(IElement) copies another Mail's public fields by
 * reflection. CompareMailDeadLine orders mails by DeadLine with nulls first, in the shape
 * List.Sort takes as a Comparison.
 */
using System;
using System.Data;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;

namespace CALLANO.Data.MailCore
{
    /// <summary>
    /// 信件(包裹、掛號)：收件後由住戶領取，逾期則退件
    /// </summary>
    public class Mail : AElement
    {
        public static readonly string TABLE_NAME = "Mail";
        public static readonly string COL_0_MAILGUID = "MailGUID";
        public static readonly string COL_1_MAILSOURCE = "MailSource";
        public static readonly string COL_2_MAILTYPE = "MailType";
        public static readonly string COL_3_MAILPOSITION = "MailPosition";
        public static readonly string COL_4_MAILNOTE = "MailNote";
        public static readonly string COL_5_MAILSTATE = "MailState";
        public static readonly string COL_6_APARTMENTGUID = "ReceiverApartmentGUID";
        public static readonly string COL_7_USERGUID = "ReceiverUserGUID";
        public static readonly string COL_8_DEADLINE = "DeadLine";
        public static readonly string COL_9_CREATETIME = "CreateTime";
        public static readonly string COL_A_ISLIVE = "IsLive";

        /// <summary>
        /// 信件編號
        /// </summary>
        public string MailGUID { get { return this.ElementGUID; } set { this.ElementGUID = value; } }
        /// <summary>
        /// 來源(MailSource)
        /// </summary>
        public int MailSource;
        /// <summary>
        /// 種類(MailType)
        /// </summary>
        public int MailType;
        /// <summary>
        /// 存放位置(MailPositionEnumer)
        /// </summary>
        public int MailPosition;
        /// <summary>
        /// 備註(MailNoteEnumer)
        /// </summary>
        public string MailNote = "";
        /// <summary>
        /// 狀態
        /// </summary>
        public MailState MailState = MailState.InMailbox;
        /// <summary>
        /// 收件戶編號
        /// </summary>
        public string ReceiverApartmentGUID = "";
        /// <summary>
        /// 收件人編號
        /// </summary>
        public string ReceiverUserGUID = "";
        /// <summary>
        /// 領取期限，逾期退件
        /// </summary>
        public DateTime DeadLine = DateTime.MaxValue;

        public Mail(IDBExe dbexe) : base(dbexe) { }

        public Mail(string MailGUID, IDBExe dbexe) : base(MailGUID, dbexe) { }

        public Mail(DataRow DR, IDBExe dbexe) : base(DR, dbexe) { }

        public override void SetDR(DataRow dr)
        {
            // The numeric columns must hold values; Convert.ToInt32 on DBNull throws
            // InvalidCastException.
            this.MailSource = Convert.ToInt32(dr[COL_1_MAILSOURCE]);
            this.MailType = Convert.ToInt32(dr[COL_2_MAILTYPE]);
            this.MailPosition = Convert.ToInt32(dr[COL_3_MAILPOSITION]);
            this.MailNote = dr[COL_4_MAILNOTE].ToString();
            // The stored int is cast without a range check, so an unknown number yields a
            // MailState value that no member names.
            this.MailState = (MailState)Convert.ToInt32(dr[COL_5_MAILSTATE]);
            this.ReceiverApartmentGUID = dr[COL_6_APARTMENTGUID].ToString();
            this.ReceiverUserGUID = dr[COL_7_USERGUID].ToString();
            this.DeadLine = Convert.ToDateTime(dr[COL_8_DEADLINE]);
            this.CreateTime = Convert.ToDateTime(dr[COL_9_CREATETIME]);
            // Parsing the text works when the column yields a bool or the text True/False, which
            // is what Values writes; text such as "1" would throw FormatException.
            this.IsLive = Convert.ToBoolean(dr[COL_A_ISLIVE].ToString());
        }

        public override void SetDR(IElement ie)
        {
            // The cast throws InvalidCastException when ie is not a Mail.
            Mail M = ((Mail)ie);
            var FI = M.GetType().GetFields();
            // Only public fields are copied this way; IsLive is assigned separately on the next
            // line.
            foreach (var FInfo in FI) FInfo.SetValue(this, FInfo.GetValue(M));
            this.IsLive = M.IsLive;
        }

        #region override 覆寫的屬性

        public override string ElementTitle { get { return this.ElementGUID; } }
        public override string ElementType { get { return this.GetType().ToString(); } }
        public override string TableName
        {
            get { return TABLE_NAME; }
        }
        protected override string[] ColumnNames
        {
            get
            {
                // The order here must match Values position by position, because the two arrays
                // are paired column to value.
                string[] arrStr = { COL_0_MAILGUID, COL_1_MAILSOURCE, COL_2_MAILTYPE, COL_3_MAILPOSITION, COL_4_MAILNOTE, COL_5_MAILSTATE,
                    COL_6_APARTMENTGUID, COL_7_USERGUID, COL_8_DEADLINE, COL_9_CREATETIME, COL_A_ISLIVE };
                return arrStr;
            }
        }
        protected override object[] Values
        {
            get
            {
                // Every value is written as text: MailState as its int, and both dates as
                // "yyyy/MM/dd HH:mm:ss", so fractions of a second are dropped when saved.
                object[] arrVal = { this.MailGUID, this.MailSource.ToString(), this.MailType.ToString(), this.MailPosition.ToString(), this.MailNote, ((int)this.MailState).ToString(),
                    this.ReceiverApartmentGUID, this.ReceiverUserGUID, this.DeadLine.ToString("yyyy/MM/dd HH:mm:ss"), this.CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), this.IsLive.ToString() };
                return arrVal;
            }
        }
        #endregion

        /// <summary>
        /// 依領取期限排序
        /// </summary>
        public static int CompareMailDeadLine(Mail x, Mail y)
        {
            // A null mail sorts before any mail: (null, m) gives -1, (m, null) gives 1, and two
            // nulls give 0.
            if (x == null)
            {
                if (y == null) return 0;
                else return -1;
            }
            else
            {
                if (y == null) return 1;
                else
                {
                    // A Mail whose DeadLine was never set keeps DateTime.MaxValue and so sorts
                    // after every dated one.
                    return x.DeadLine.CompareTo(y.DeadLine);
                }
            }
        }
    }
}
