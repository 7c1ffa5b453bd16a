/*
 * Records, for each charge source identified by a SourceType and a GUID, a charge feature plus a
 * charge apartment GUID and charge owner GUID. These are stored as dated versions in the
 * ChargeRelation2 table, each valid from StartTime up to but not including EndTime. The query
 * methods pick the versions active at an instant, or a source's whole history, and build read-only
 * ChargeRelation2 objects from the rows. InitialChargeRelation replaces a source's history with
 * one unbounded version. SetChargeRelation and UpdateChargeFeature change the version active on
 * the first day of the current server month, splitting it there when it began earlier.
 * IsApartmentInCommissar is a separate lookup against the CommissarTerm and Commissar tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public class ChargeRelation2
    {
        /// <summary>
        /// Stored in the SourceType column; rows are turned back into this enum with Enum.ToObject,
        /// and QueryChargeRelations compares it as an int.
        /// </summary>
        public enum SourceType { APARTMENT, PARKINGAREA }

        /// <summary>
        /// Table and column names used both to build filters and to read rows by name.
        /// </summary>
        public static readonly String TABLE_NAME = "ChargeRelation2";
        public static readonly String COL_0_SOURCETYPE = "SourceType";
        public static readonly String COL_1_SOURCEGUID = "SourceGuid";
        public static readonly String COL_2_STARTTIME = "StartTime";
        public static readonly String COL_3_ENDTIME = "EndTime";
        public static readonly String COL_4_CHARGEFEATURE = "ChargeFeature";
        public static readonly String COL_5_CHARGEAPARTMENTGUID = "ChargeApartment";
        public static readonly String COL_6_CHARGEOWNERGUID = "ChargeOwner";

        /// <summary>
        /// Private, so instances come only from the static methods below, which fill every property
        /// from a row or from the values just written.
        /// </summary>
        private ChargeRelation2(SourceType type, String guid, String feature, String apartment, String owner, DateTime start, DateTime end)
        {
            this.Type = type;
            this.SourceGUID = guid;
            this.ChargeFeature = feature;
            this.ChargeApartmentGUID = apartment;
            this.ChargeOwnerGUID = owner;
            this.StartTime = start;
            this.EndTime = end;
        }

        /// <summary>
        /// All properties have private setters, so a returned object is a snapshot of one version
        /// and does not follow later database changes.
        /// </summary>
        public SourceType Type { get; private set; }

        public String SourceGUID { get; private set; }

        public String ChargeFeature { get; private set; }

        public String ChargeApartmentGUID { get; private set; }

        public String ChargeOwnerGUID { get; private set; }

        public DateTime StartTime { get; private set; }

        public DateTime EndTime { get; private set; }

        /// <summary>
        /// Uses DateTime.Now from the local clock, whereas SetChargeRelation and
        /// UpdateChargeFeature take dbSession.ServerTime.
        /// </summary>
        public static ChargeRelation2 QueryChargeRelation(DbSession dbSession, String guid)
        {
            return QueryChargeRelation(dbSession, guid, DateTime.Now);
        }

        /// <summary>
        /// Returns the source's version whose StartTime &lt;= time &lt; EndTime, or null when none
        /// covers time. The type is not filtered, so the GUID alone identifies the source. An
        /// instant equal to EndTime belongs to the next version, not to this one.
        /// </summary>
        public static ChargeRelation2 QueryChargeRelation(DbSession dbSession, String guid, DateTime time)
        {
            DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { guid, time, time });

            if (row == null)
                return null;

            // Enum.ToObject accepts the stored number even when it is outside the enum's named
            // values, so such a row still yields an object without error.
            ChargeRelation2 data = new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]),
                row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME]));

            return data;
        }

        /// <summary>
        /// Lists the owner GUIDs of versions charged to the apartment and active at time, using the
        /// same half-open window. When several sources share an owner, the duplicates are dropped
        /// and first-seen order is kept.
        /// </summary>
        public static List<string> QueryChargeOwnerGuids(DbSession dbSession, string chargeApartGuid, DateTime time)
        {
            DataTable data = dbSession.QueryDataTable(TABLE_NAME, new String[] { COL_6_CHARGEOWNERGUID },
                new string[] { COL_5_CHARGEAPARTMENTGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                new object[] { chargeApartGuid, time, time });
            List<string> guids = new List<string>();
            foreach (DataRow row in data.Rows)
            {
                string ownerGuid = row[COL_6_CHARGEOWNERGUID].ToString();
                if (!guids.Contains(ownerGuid))
                    guids.Add(ownerGuid);
            }
            return guids;
        }

        /// <summary>
        /// Deletes every stored version of the GUID, whatever its type, and inserts one version
        /// from DbDateTime.EMPTY_TIME to DbDateTime.INFINITE_TIME, so the given values hold at any
        /// instant. Both steps share one transaction; on failure it is rolled back and the
        /// exception is rethrown. The returned object mirrors the inserted row.
        /// </summary>
        public static ChargeRelation2 InitialChargeRelation(DbSession dbSession, SourceType type, String guid, String feature, String apartmentGuid, String ownerGuid)
        {
            try
            {
                dbSession.TransactionBegin();
                dbSession.Delete(TABLE_NAME, new string[] { COL_1_SOURCEGUID }, new object[] { guid });
                dbSession.Insert(TABLE_NAME, new string[] { COL_0_SOURCETYPE, COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME, COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                    new object[] { type, guid, DbDateTime.EMPTY_TIME, DbDateTime.INFINITE_TIME, feature, apartmentGuid, ownerGuid });
                dbSession.TransactionCommit();

                return new ChargeRelation2(type, guid, feature, apartmentGuid, ownerGuid, DbDateTime.EMPTY_TIME, DbDateTime.INFINITE_TIME);
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }

        /// <summary>
        /// Makes the given feature, apartment and owner the source's values from the first day of
        /// the current server month onward, and returns the resulting version. It returns null if
        /// anything fails, because the catch rolls back and does not rethrow, so callers have to
        /// check for null.
        /// </summary>
        public static ChargeRelation2 SetChargeRelation(DbSession dbSession, SourceType type, String guid, String feature, String apartmentGuid, String ownerGuid)
        {
            try
            {
                dbSession.TransactionBegin();

                DateTime now = dbSession.ServerTime;
                // Midnight on the first day of the server's current month; for example, a server
                // time on the 17th gives the 1st of that month at 00:00.
                DateTime start = new DateTime(now.Year, now.Month, 1);
                DateTime end = DbDateTime.INFINITE_TIME;

                // Finds the version of this type and GUID that is active at the month start, using
                // the same half-open window as every other lookup here.
                DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_2_STARTTIME, COL_3_ENDTIME, COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                    new string[] { COL_0_SOURCETYPE, COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { type, guid, start, start });

                if (row != null)
                {
                    DateTime oldStart = Convert.ToDateTime(row[COL_2_STARTTIME]);
                    DateTime oldEnd = Convert.ToDateTime(row[COL_3_ENDTIME]);
                    String oldFeature = row[COL_4_CHARGEFEATURE].ToString();
                    String oldApartment = row[COL_5_CHARGEAPARTMENTGUID].ToString();
                    String oldOwner = row[COL_6_CHARGEOWNERGUID].ToString();

                    // Values are unchanged, so nothing is written and the existing version's
                    // bounds are returned.
                    if (oldFeature.Equals(feature) && oldApartment.Equals(apartmentGuid) && oldOwner.Equals(ownerGuid))
                    {
                        start = oldStart;
                        end = oldEnd;
                    }
                    else if (oldStart.Equals(start))
                    {
                        // The active version already starts at this month start, so it is changed
                        // in place and keeps its end; a second change within the same month adds
                        // no row.
                        end = oldEnd;
                        dbSession.Update(TABLE_NAME, new string[] { COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                            new object[] { feature, apartmentGuid, ownerGuid },
                            new string[] { COL_1_SOURCEGUID, COL_2_STARTTIME },
                            new object[] { guid, oldStart });
                    }
                    else
                    {
                        // The active version began before this month, so it is cut at the month
                        // start, and a new version with the new values runs from the month start
                        // to the old end. Example: a version from DbDateTime.EMPTY_TIME to
                        // DbDateTime.INFINITE_TIME becomes two, the old values up to the 1st and
                        // the new ones from the 1st, meeting without overlap because the ends are
                        // half-open.
                        end = oldEnd;
                        dbSession.Update(TABLE_NAME, new string[] { COL_3_ENDTIME },
                            new object[] { start },
                            new string[] { COL_1_SOURCEGUID, COL_2_STARTTIME },
                            new object[] { guid, oldStart });
                        dbSession.Insert(TABLE_NAME, new string[] { COL_0_SOURCETYPE, COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME, COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                            new object[] { type, guid, start, oldEnd, feature, apartmentGuid, ownerGuid });
                    }
                }
                else
                {
                    // No version is active at the month start, so an unbounded version is inserted
                    // from DbDateTime.EMPTY_TIME, which also covers instants before this month.
                    start = DbDateTime.EMPTY_TIME;
                    end = DbDateTime.INFINITE_TIME;
                    dbSession.Insert(TABLE_NAME, new string[] { COL_0_SOURCETYPE, COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME, COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                        new object[] { type, guid, DbDateTime.EMPTY_TIME, DbDateTime.INFINITE_TIME, feature, apartmentGuid, ownerGuid });
                }
                dbSession.TransactionCommit();

                return new ChargeRelation2(type, guid, feature, apartmentGuid, ownerGuid, start, end);
            }
            catch (Exception)
            {
                // The exception is dropped; the null return is the only failure signal.
                dbSession.TransactionRollback();
                return null;
            }
        }

        /// <summary>
        /// Changes only the charge feature of the version that is active on the first day of the
        /// current server month, finding it by GUID alone. It uses the same split rule as
        /// SetChargeRelation, and a new version keeps the old type, apartment and owner. When no
        /// version is active, or the feature is already equal, it commits without writing. Failures
        /// roll back and rethrow with the original stack.
        /// </summary>
        public static void UpdateChargeFeature(DbSession dbSession, String guid, String feature)
        {
            try
            {
                dbSession.TransactionBegin();

                DateTime now = dbSession.ServerTime;
                DateTime start = new DateTime(now.Year, now.Month, 1);
                DataRow row = dbSession.QuerySingleDataRow(TABLE_NAME, new string[] { COL_0_SOURCETYPE, COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME, COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                        new string[] { COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                        new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                        new object[] { guid, start, start });

                if (row == null)
                {
                    dbSession.TransactionCommit();
                    return;
                }

                String oldFeature = row[COL_4_CHARGEFEATURE].ToString();
                if (oldFeature.Equals(feature))
                {
                    dbSession.TransactionCommit();
                    return;
                }

                // The type is read as a plain int and written back as an int in the new version.
                int type = Convert.ToInt32(row[COL_0_SOURCETYPE]);
                DateTime oldStart = Convert.ToDateTime(row[COL_2_STARTTIME]);
                DateTime oldEnd = Convert.ToDateTime(row[COL_3_ENDTIME]);
                String apartment = row[COL_5_CHARGEAPARTMENTGUID].ToString();
                String owner = row[COL_6_CHARGEOWNERGUID].ToString();

                if (oldStart.Equals(start))
                {
                    dbSession.Update(TABLE_NAME, new string[] { COL_4_CHARGEFEATURE },
                        new object[] { feature },
                        new string[] { COL_1_SOURCEGUID, COL_2_STARTTIME },
                        new object[] { guid, oldStart });
                }
                else
                {
                    dbSession.Update(TABLE_NAME, new string[] { COL_3_ENDTIME },
                        new object[] { start },
                        new string[] { COL_1_SOURCEGUID, COL_2_STARTTIME },
                        new object[] { guid, oldStart });
                    dbSession.Insert(TABLE_NAME, new string[] { COL_0_SOURCETYPE, COL_1_SOURCEGUID, COL_2_STARTTIME, COL_3_ENDTIME, COL_4_CHARGEFEATURE, COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID },
                        new object[] { type, guid, start, oldEnd, feature, apartment, owner });
                }
                dbSession.TransactionCommit();
            }
            catch (Exception)
            {
                dbSession.TransactionRollback();
                throw;
            }
        }

        /// <summary>
        /// Returns every version charged to the apartment and active at time as a new list, empty
        /// when none match.
        /// </summary>
        public static List<ChargeRelation2> QueryChargesByApartment(DbSession dbSession, String apartmentGuid, DateTime time)
        {
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_5_CHARGEAPARTMENTGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { apartmentGuid, time, time }, new string[] { COL_0_SOURCETYPE });

            List<ChargeRelation2> data = new List<ChargeRelation2>();
            foreach (DataRow row in dt.Rows)
            {
                data.Add(new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]), row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                        row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME])));
            }
            return data;
        }

        /// <summary>
        /// Like QueryChargesByApartment, but matches the owner's versions whose apartment column
        /// holds an empty string.
        /// </summary>
        public static List<ChargeRelation2> QueryNoApartmentChargesByOwner(DbSession dbSession, String ownerGuid, DateTime time)
        {
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] { COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { "", ownerGuid, time, time }, new string[] { COL_0_SOURCETYPE });

            List<ChargeRelation2> data = new List<ChargeRelation2>();
            foreach (DataRow row in dt.Rows)
            {
                data.Add(new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]), row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                        row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME])));
            }
            return data;
        }

        /// <summary>
        /// Both apartment and owner are matched by equality, together with the half-open time
        /// window.
        /// </summary>
        public static List<ChargeRelation2> QueryCharges(DbSession dbSession, String apartmentGuid, String ownerGuid, DateTime time)
        {
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME,
                new string[] { COL_5_CHARGEAPARTMENTGUID, COL_6_CHARGEOWNERGUID, COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, string.IsNullOrEmpty(ownerGuid) ? DbSession.WhereOp.EQ : DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { apartmentGuid, ownerGuid, time, time }, new string[] { COL_0_SOURCETYPE });

            List<ChargeRelation2> data = new List<ChargeRelation2>();
            foreach (DataRow row in dt.Rows)
            {
                data.Add(new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]), row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                        row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME])));
            }
            return data;
        }

        /// <summary>
        /// Active versions of one source type at time, returned as an array; the type is compared
        /// as its int value.
        /// </summary>
        public static ChargeRelation2[] QueryChargeRelations(DbSession dbSession, DateTime time, SourceType type)
        {
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_0_SOURCETYPE, COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { (int)type, time, time });

            List<ChargeRelation2> data = new List<ChargeRelation2>();
            foreach (DataRow row in dt.Rows)
            {
                data.Add(new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]), row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                        row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME])));
            }
            return data.ToArray();
        }

        /// <summary>
        /// Every version active at time across all sources and types.
        /// </summary>
        public static ChargeRelation2[] QueryChargeRelations(DbSession dbSession, DateTime time)
        {
            DataTable dt = dbSession.QueryDataTable(TABLE_NAME, new string[] { COL_2_STARTTIME, COL_3_ENDTIME },
                    new DbSession.WhereOp[] { DbSession.WhereOp.LE, DbSession.WhereOp.GT },
                    new object[] { time, time });

            List<ChargeRelation2> data = new List<ChargeRelation2>();
            foreach (DataRow row in dt.Rows)
            {
                data.Add(new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]), row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                        row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME])));
            }
            return data.ToArray();
        }

        /// <summary>
        /// Removes all versions of the type at every time, without opening a transaction of its
        /// own.
        /// </summary>
        public static void DeleteChargeRelations(DbSession dbSession, SourceType type)
        {
            dbSession.Delete(TABLE_NAME, new string[] { COL_0_SOURCETYPE }, new object[] { type });
        }

        /// <summary>
        /// Returns a source's whole history with no time filter. The apartmentGuid argument is
        /// compared with the SourceGuid column, together with the type.
        /// </summary>
        public static List<ChargeRelation2> GetChargesBySourceGUID(DbSession dbSession, String apartmentGuid, SourceType type)
        {
            DataTable dataTable = dbSession.QueryDataTable(TABLE_NAME,
                new string[] { COL_1_SOURCEGUID, COL_0_SOURCETYPE },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.EQ },
                new object[] { apartmentGuid, type },
                    new String[] { COL_2_STARTTIME });

            List<ChargeRelation2> data = new List<ChargeRelation2>();
            foreach (DataRow row in dataTable.Rows)
            {
                data.Add(new ChargeRelation2((SourceType)Enum.ToObject(typeof(SourceType), row[COL_0_SOURCETYPE]), row[COL_1_SOURCEGUID].ToString(), row[COL_4_CHARGEFEATURE].ToString(), row[COL_5_CHARGEAPARTMENTGUID].ToString(),
                        row[COL_6_CHARGEOWNERGUID].ToString(), Convert.ToDateTime(row[COL_2_STARTTIME]), Convert.ToDateTime(row[COL_3_ENDTIME])));
            }
            return data;
        }

        /// <summary>
        /// Takes one CommissarTerm row with StartDate &lt;= time &lt;= FinishDate, inclusive at
        /// both ends, and returns true when the Commissar table lists the apartment under that term
        /// with a CreateTime at or before time. It returns false when no term matches. When several
        /// terms cover time, only the row that QuerySingleDataRow returns is checked.
        /// </summary>
        public static bool IsApartmentInCommissar(DbSession dbSession, String apartmentGuid, DateTime time)
        {
            DataRow row = dbSession.QuerySingleDataRow("CommissarTerm", new String[] { "CommissarTermGUID" },
                new String[] { "StartDate", "FinishDate" },
                new DbSession.WhereOp[] { DbSession.WhereOp.LE, DbSession.WhereOp.GE },
                new object[] { time, time }, new String[] { "StartDate" });

            if (row == null)
                return false;

            String commissarTermGuid = row["CommissarTermGUID"].ToString();
            DataTable dt = dbSession.QueryDataTable("Commissar", new String[] { "ApartmentGUID" },
                new String[] { "CommissarTermGUID", "CreateTime" },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.LE },
                new object[] { commissarTermGuid, time }, (String[])null);

            // Collected only to test membership; List Contains uses exact, case-sensitive string
            // equality.
            List<String> apartments = new List<String>();
            foreach (DataRow r in dt.Rows)
            {
                apartments.Add(r["ApartmentGUID"].ToString());
            }
            return apartments.Contains(apartmentGuid);
        }
    }
}
