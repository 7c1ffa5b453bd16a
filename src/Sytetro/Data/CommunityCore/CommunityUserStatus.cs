/*
 * Stores and queries rows linking an element to a community, with its element type, an Authorities
 * flag set, a creation time and a copartner id. Query methods run a filtered DBUtil or raw SQL
 * read and turn each row into an instance through the private constructor and SetDR, which fills
 * fields by reflection. AddToDB writes ColumnNames and Values through DBUtil.Add, and the delete
 * methods remove rows by key. The raw-SQL methods double single quotes in every value through
 * EscapeSqlValue.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using CALLANO.DBStructure;
using System.Data.SqlClient;
using System.Linq;

namespace Sytetro.Data.CommunityCore
{
    /// <summary>
    /// Flags for a user's rights in a community. Normal is 0 and every other member is a distinct
    /// bit, so rights combine, e.g. Admin | Editor = 6, and are stored as that integer.
    /// </summary>
    [System.Flags]
    public enum Authorities
    {
        Normal = 0,
        /// <summary>
        /// <see cref="Sytetro.Data.CommunityCore.Authorities"/> "工務人員" 可參與所有管理功能並下達工為指令。可使用清運分析、經營分析、參考約定書、瀏覽建築基本資訊。<br>
        /// 可參與一般大樓的經營的員工，可參加經營分析的課程的人員</br>
        /// </summary>
        Setter = 1,
        /// <summary>
        /// <see cref="Sytetro.Data.CommunityCore.Authorities"/> "管理" 是指社區的所有者，即建商及所屬之代理人。可糾紛處理、製作參考約定書、上刊公告及管委相關文件、使用中央控制、使用快速連接、查看黑名單。<br>
        /// 授權使用大樓及中央控管部份的功能的管理機密</br>
        /// </summary>
        Admin = 2,
        /// <summary>
        /// <see cref="Sytetro.Data.CommunityCore.Authorities"/> "編輯" 是指授權給物業公司使用者。與管理相同，但無建商轄下服務供應者、參考約定書權限。更新時間後為任意資料的自動更新。<br>
        /// 授權使用大樓建立及編輯房屋、租戶、管理員及住戶的功能群組</br>
        /// </summary>
        Editor = 4,
        /// <summary>
        /// 財務部不可檢視
        /// </summary>
        FinanceDisable = 8,
    }


    /// <summary>
    /// 此類別記錄目前與社區建立關聯的物件的狀態
    /// </summary>
    public class CommunityUserStatus
    {
        /// <summary>
        /// Each public field has a private _db_ twin, and SetDR fills both from the same column:
        /// the twin through the prefix rule and the public field by its own name. Values and the
        /// key-based deletes use only the public fields.
        /// </summary>
        public string CommunityGUID;
        public string UserGUID;
        public string ElementType;
        public Authorities Authority;
        /// <summary>
        /// Executor kept for AddToDB and DeleteToDB. Query results receive the executor they were
        /// read with.
        /// </summary>
        private CALLANO.DBStructure.IDBExe _DBexe;
        private string _db_CommunityGUID;
        private string _db_UserGUID;
        private string _db_ElementType;
        private short _db_Authority;
        /// <summary>
        /// Defaults to the moment the object is created, which is the time AddToDB writes for a new
        /// row.
        /// </summary>
        public DateTime CreateTime = DateTime.Now;
        private DateTime _db_CreateTime;
        public string CopartnerGUID;
        private string _db_CopartnerGUID;

        /// <summary>
        /// Used only by the query methods, which fill the fields afterwards through SetDR.
        /// </summary>
        private CommunityUserStatus(IDBExe dbexe)
        {
            this._DBexe = dbexe;
        }
        /// <summary>
        /// Builds a new link ready for AddToDB; CreateTime is taken at construction.
        /// </summary>
        public CommunityUserStatus(string CommunityGUID, string UserGUID, string ElementType, Authorities Authority, string CopartnerGUID, IDBExe dbexe)
        {
            this.CommunityGUID = CommunityGUID;
            this.UserGUID = UserGUID;
            this.ElementType = ElementType;
            this._DBexe = dbexe;
            this.Authority = Authority;
            this.CopartnerGUID = CopartnerGUID;
        }

        /// <summary>
        /// 將本物件新增到資料庫
        /// </summary>  
        public void AddToDB()
        {
            // Column names and values are passed as two parallel arrays, so their order must
            // match.
            DBUtil.Add(_TableName, this._DBexe, this.ColumnNames, this.Values);
        }


        /// <summary>
        /// Matches on community, user and element type only, so every row for that triple is
        /// deleted regardless of its CopartnerGUID.
        /// </summary>
        public void DeleteToDB()
        {
            _DBexe.Delete(_TableName, new string[] { "CommunityGUID", "UserGUID", "ElementType" }, new string[] { CommunityGUID, UserGUID, ElementType });
        }

        /// <summary>
        /// 根據物件和物件屬性GUID取得指定的物件 
        /// </summary>
        /// <param name="UserGUID">物件編號</param>
        /// <param name="dbexe">資料庫物件</param>
        /// <returns></returns>  
        public static CommunityUserStatus[] GetCommunityUserStatus(string UserGUID, IDBExe dbexe)
        {
            // Each query method shares this loop: one instance per returned row, and an empty
            // array when nothing matches.
            DataTable _dt = DBUtil.GetDataTable(_TableName, dbexe, new string[] { "UserGUID" }, new string[] { UserGUID });
            var returnValue = new List<CommunityUserStatus>();
            foreach (DataRow _dr in _dt.Rows)
            {
                CommunityUserStatus oCommunityUserStatus = new CommunityUserStatus(dbexe);
                oCommunityUserStatus.SetDR(_dr);
                returnValue.Add(oCommunityUserStatus);
            }
            return returnValue.ToArray();
        }

        /// <summary>
        /// 根據物件和物件屬性GUID取得指定的物件 
        /// </summary>
        /// <param name="UserGUID">物件編號</param>
        /// <param name="dbexe">資料庫物件</param>
        /// <returns></returns>  
        public static CommunityUserStatus[] GetCommunityUserStatus(string UserGUID, string CommunityGUID, IDBExe dbexe)
        {
            DataTable _dt = DBUtil.GetDataTable(_TableName, dbexe, new string[] { "UserGUID", "CommunityGUID" }, new string[] { UserGUID, CommunityGUID });
            var returnValue = new List<CommunityUserStatus>();
            foreach (DataRow _dr in _dt.Rows)
            {
                CommunityUserStatus oCommunityUserStatus = new CommunityUserStatus(dbexe);
                oCommunityUserStatus.SetDR(_dr);
                returnValue.Add(oCommunityUserStatus);
            }
            return returnValue.ToArray();
        }

        /// <summary>
        /// 根據物件和物件屬性GUID取得指定的物件 
        /// </summary>
        /// <param name="UserGUID">物件編號</param>
        /// <param name="dbexe">資料庫物件</param>
        /// <returns></returns>  
        public static CommunityUserStatus[] GetCommunityUserStatus(string UserGUID, string CommunityGUID, string ElementType, IDBExe dbexe)
        {
            DataTable _dt = DBUtil.GetDataTable(_TableName, dbexe, new string[] { "UserGUID", "CommunityGUID", "ElementType" }, new string[] { UserGUID, CommunityGUID, ElementType });
            var returnValue = new List<CommunityUserStatus>();
            foreach (DataRow _dr in _dt.Rows)
            {
                CommunityUserStatus oCommunityUserStatus = new CommunityUserStatus(dbexe);
                oCommunityUserStatus.SetDR(_dr);
                returnValue.Add(oCommunityUserStatus);
            }
            return returnValue.ToArray();
        }

        /// <summary>
        /// 根據物件Guid，取得所連結的社區 
        /// </summary>
        /// <param name="UserGUID">物件編號</param>
        /// <param name="dbexe">資料庫物件</param>
        public static CommunityUserStatus[] GetCommunityUserStatusByUserGUID(string UserGUID, IDBExe dbexe)
        {
            DataTable _dt = DBUtil.GetDataTable(_TableName, dbexe, "UserGUID", UserGUID, "ElementType");
            var returnValue = new List<CommunityUserStatus>();
            foreach (DataRow _dr in _dt.Rows)
            {
                CommunityUserStatus oCommunityUserStatus = new CommunityUserStatus(dbexe);
                oCommunityUserStatus.SetDR(_dr);
                returnValue.Add(oCommunityUserStatus);
            }
            return returnValue.ToArray();
        }

        public static CommunityUserStatus[] GetByCommunity(string CommunityGUID, string ElementType, IDBExe dbexe)
        {
            DataTable _dt = DBUtil.GetDataTable(_TableName, dbexe, new string[] { "CommunityGUID", "ElementType" }, new string[] { CommunityGUID, ElementType });
            var returnValue = new List<CommunityUserStatus>();
            foreach (DataRow _dr in _dt.Rows)
            {
                CommunityUserStatus oCommunityUserStatus = new CommunityUserStatus(dbexe);
                oCommunityUserStatus.SetDR(_dr);
                returnValue.Add(oCommunityUserStatus);
            }
            return returnValue.ToArray();
        }

        /// <summary>
        /// Builds an IN list from the escaped ids, e.g. {"a", "b'c"} gives in ('a','b''c'). An
        /// empty array gives in (''), and a null element becomes an empty entry, since string.Join
        /// writes null as empty.
        /// </summary>
        public static CommunityUserStatus[] GetStatusByCommunityGUIDsAndCopartnerGUIDAndElementType(string[] community_guids, string copartner_guid, string element_type, IDBExe dbexe)
        {
            List<CommunityUserStatus> statuses = new List<CommunityUserStatus>();

            string sql = "select * from CommunityUserStatus where CommunityGUID in ('" + string.Join("','", community_guids.Select(EscapeSqlValue)) + "') and CopartnerGUID='" + EscapeSqlValue(copartner_guid) + "' and ElementType='" + EscapeSqlValue(element_type) + "'";

            var dt = dbexe.QuerySQL(sql);

            foreach (DataRow dr in dt.Rows)
            {
                CommunityUserStatus userStatus = new CommunityUserStatus(dbexe);
                userStatus.SetDR(dr);
                statuses.Add(userStatus);
            }

            return statuses.ToArray();
        }

        /// <summary>
        /// Uses only its parameters, not the instance fields, and also matches CopartnerGUID. It
        /// returns true when at least one row was removed and false when none matched.
        /// </summary>
        public bool DeleteStatusByCommunityGUIDAndUserGUIDAndCopartnerGUIDAndElementType(string community_guid, string user_guid, string copartner_guid, string element_type, IDBExe dbexe)
        {
            string sql = "delete from CommunityUserStatus where CommunityGUID ='" + EscapeSqlValue(community_guid) + "' and ElementType='" + EscapeSqlValue(element_type) + "' and UserGUID='" + EscapeSqlValue(user_guid) + "' and CopartnerGUID='" + EscapeSqlValue(copartner_guid) + "'";

            int result = dbexe.ExecuteSQL(sql);

            if (result > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Doubles single quotes, e.g. a'b becomes a''b. Null is returned unchanged, and string
        /// concatenation then writes it as an empty value between the quotes.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 將 DataRow DR 中的資料寫入物件 
        /// </summary>
        /// <param name="dr">DataRow</param>  
        public void SetDR(DataRow dr)
        {
            // Private fields starting with _db_ read the column named by the rest of their name,
            // then every public field reads the column of its own name. A missing column, or a
            // value that doesn't fit the field type, throws.
            Type t = this.GetType();
            BindingFlags fset_flag = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo[] fis = t.GetFields(fset_flag);
            var fis_database = fis.Where(FI => FI.Name.Substring(0, 4) == "_db_").Select(FI => new { FI, columnName = FI.Name.Substring(4) });

            foreach (var pair in fis_database)
                pair.FI.SetValue(this, dr[pair.columnName]);

            FieldInfo[] fis_normal = t.GetFields();
            foreach (FieldInfo fi in fis_normal)
                fi.SetValue(this, dr[fi.Name]);
        }
        private static string _TableName = "CommunityUserStatus";

        /// <summary>
        /// Six columns, aligned index for index with Values.
        /// </summary>
        private string[] ColumnNames
        {
            get
            {
                return new string[]{
                    "CommunityGUID",
                    "UserGUID",
                    "ElementType",
                    "Authority",
                    "CreateTime",
                    "CopartnerGUID"};
            }
        }
        private string[] Values
        {
            get
            {
                // Authority is written as its integer, e.g. Setter | Editor gives "5", and
                // CreateTime is written with the yyyy/MM/dd HH:mm:ss pattern.
                return new string[] { 
                CommunityGUID,  
                UserGUID,
                ElementType,  
                ((int)this.Authority).ToString(),
                CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                CopartnerGUID};
            }
        }

    }
}
