/*
 * Runs the guest reservation lifecycle and the lookups over the GuestReservation table. Adding
 * inserts a reservation row plus a Reservation log entry. SetReservationArrival moves a live row
 * to Arrive and logs the guest GUID, SetReservationLeave moves it to Leave without a log entry,
 * and CancelReservation sets Cancel and IsLive = 0, after which no query here returns the row.
 * Each changing method begins a transaction on the caller's DbSession, commits at the end, and on
 * any exception rolls back and rethrows. Queries filter on IsLive = 1 and build each object from
 * its DataRow, and QueryGuestReservationByStatus also cancels overdue pending reservations while
 * reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Sytetro.Database;
using Sytetro.EnumUtility;
using CALLANO.DBStructure;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;

namespace CALLANO.Data.GuestCore
{
    public partial class GuestReservation
    {
        /*
         1. 訪客預約
         2. 訪客取消
         3. 訪客訪客簽到
         */
        public static GuestReservation AddReservationAtCenter(User user, Apartment apart, DateTime arrivalDate, string arrivalperoid, string guestName, int guestType, int guestNumber, string carNumber, string memo, string visitApartmentGuid, string visitResidentGuid, User handler, string description, DbSession dbSession)
        {
            try
            {
                // The insert and the log entry run between this begin and the commit below.
                // addToDB also begins and commits on the same session.
                dbSession.TransactionBegin();
                GuestReservation guest = new GuestReservation(user, apart, arrivalDate, arrivalperoid, guestName, guestType, guestNumber, carNumber, memo, visitApartmentGuid, visitResidentGuid, handler);
                guest.addToDB(dbSession);
                // The log entry is built without a database handle and written through the session
                // passed in. GuestGuid stays empty at reservation time; SetReservationArrival is
                // where a guest GUID gets logged.
                GuestReservationLog guestlog = new GuestReservationLog((IDBExe)null);
                guestlog.GuestReservationGUID = guest.guid;
                // handler is dereferenced here, so this Center variant needs a non-null handler
                // even though the constructor accepts null. The log records the handler, not the
                // registering user, as the acting user.
                guestlog.ActionUserGUID = handler.UserGUID;
                guestlog.GuestGuid = "";
                guestlog.LogEvent = GuestReservationLogEvent.Reservation;
                guestlog.Description = description;
                guestlog.AddToDB(dbSession);
                dbSession.TransactionCommit();
                return guest;
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }
        /// <summary>
        /// Variant for reservations made without a handler. The stored HandlerGUID is an empty
        /// string, and the log's acting user is the registering user.
        /// </summary>
        public static GuestReservation AddReservation(User user, Apartment apart, DateTime arrivalDate, string arrivalperoid, string guestName, int guestType, int guestNumber, string carNumber, string memo, string visitApartmentGuid, string visitResidentGuid, string description, DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();
                GuestReservation guest = new GuestReservation(user, apart, arrivalDate, arrivalperoid, guestName, guestType, guestNumber, carNumber, memo, visitApartmentGuid, visitResidentGuid, (User)null);
                guest.addToDB(dbSession);
                GuestReservationLog guestlog = new GuestReservationLog((IDBExe)null);
                guestlog.GuestReservationGUID = guest.guid;
                guestlog.ActionUserGUID = user.UserGUID;
                guestlog.GuestGuid = "";
                guestlog.LogEvent = GuestReservationLogEvent.Reservation;
                guestlog.Description = description;
                guestlog.AddToDB(dbSession);
                dbSession.TransactionCommit();
                return guest;
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }

        /// <summary>
        /// GUID-based variant. The values go straight to the string constructor; the log's acting
        /// user is userGuid, while handlerGuid is written only into the reservation row.
        /// </summary>
        public static GuestReservation AddReservation(string userGuid, string apartGuid, DateTime arrivalDate, string arrivalperoid, string guestName, int guestType, int guestNumber, string carNumber, string memo, string visitApartmentGuid, string visitResidentGuid, string description, string handlerGuid, DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();
                GuestReservation guest = new GuestReservation(userGuid, apartGuid, arrivalDate, arrivalperoid, guestName, guestType, guestNumber, carNumber, memo, visitApartmentGuid, visitResidentGuid, handlerGuid);
                guest.addToDB(dbSession);
                GuestReservationLog guestlog = new GuestReservationLog((IDBExe)null);
                guestlog.GuestReservationGUID = guest.guid;
                guestlog.ActionUserGUID = userGuid;
                guestlog.GuestGuid = "";
                guestlog.LogEvent = GuestReservationLogEvent.Reservation;
                guestlog.Description = description;
                guestlog.AddToDB(dbSession);
                dbSession.TransactionCommit();
                return guest;
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }

        /// <summary>
        /// 取消訪客預約
        /// </summary>
        public static void CancelReservation(string userGuid, string reservationGuid, string description, DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();
                // A result of zero means no live row has this GUID, either because it does not
                // exist or because it was already cancelled. The method then throws before
                // changing anything, and the catch rolls back.
                int result = dbSession.QueryScaleData(GuestReservation.TABLENAME, new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE }, new object[] { reservationGuid, 1 });
                if (result == 0)
                {
                    throw new Exception(FAIL_DB_NO_MATCH_DATA);
                }
                // Cancelling sets IsLive to 0 along with status Cancel and stamps the server clock
                // rather than the local time used at creation. The row then drops out of every
                // query here, and a later cancel, arrival or leave on it fails the check above.
                dbSession.Update(GuestReservation.TABLENAME, 
                    new string[] {GuestReservation.COL_11_ISLIVE, GuestReservation.COL_0E_UPDATETIME, GuestReservation.COL_0F_HANDLERGUID, GuestReservation.COL_10_STATUS},
                    new object[] {0, dbSession.ServerTime, userGuid, (int)GuestReservation.ReservationStatus.Cancel}, 
                    new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE }, 
                    new object[] { reservationGuid, 1 });
                GuestReservationLog guestlog = new GuestReservationLog((IDBExe)null);
                guestlog.GuestReservationGUID = reservationGuid;
                guestlog.ActionUserGUID = userGuid;
                guestlog.GuestGuid = "";
                guestlog.LogEvent = GuestReservationLogEvent.Cancel;
                guestlog.Description = description;
                guestlog.AddToDB(dbSession);
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }
        /// <summary>
        /// 設定訪客抵達
        /// </summary>
        public static void SetReservationArrival(string userGuid, string guestGuid, string reservationGuid, string description, DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();

                // Same live-row check as CancelReservation. An arrival can be recorded for any
                // live row, whatever its current status.
                int result = dbSession.QueryScaleData(GuestReservation.TABLENAME, new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE }, new object[] { reservationGuid, 1 });
                if (result == 0)
                {
                    throw new Exception(FAIL_DB_NO_MATCH_DATA);
                }

                // Status becomes Arrive but IsLive stays 1, so arrived reservations stay visible
                // to the queries.
                dbSession.Update(GuestReservation.TABLENAME,
                    new string[] { GuestReservation.COL_10_STATUS, GuestReservation.COL_0E_UPDATETIME, GuestReservation.COL_0F_HANDLERGUID },
                    new object[] { GuestReservation.ReservationStatus.Arrive, dbSession.ServerTime, userGuid}, 
                    new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE },
                    new object[] { reservationGuid, 1 });
                GuestReservationLog guestlog = new GuestReservationLog((IDBExe)null);
                guestlog.GuestReservationGUID = reservationGuid;
                guestlog.ActionUserGUID = userGuid;
                // Of the log entries written in this class, this is the one that carries a guest
                // GUID, which is what IsGuestFromReservation searches for.
                guestlog.GuestGuid = guestGuid;
                guestlog.LogEvent = GuestReservationLogEvent.Arrival;
                guestlog.Description = description;
                guestlog.AddToDB(dbSession);
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }
        /// <summary>
        /// 設定訪客離開
        /// </summary>
        public static void SetReservationLeave(string userGuid, string reservationGuid, DbSession dbSession)
        {
            try
            {
                dbSession.TransactionBegin();

                int result = dbSession.QueryScaleData(GuestReservation.TABLENAME, new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE }, new object[] { reservationGuid, 1 });
                if (result == 0)
                {
                    throw new Exception(FAIL_DB_NO_MATCH_DATA);
                }

                // Leave updates status, time and handler the same way as arrival but writes no log
                // entry, so IsGuestFromReservation is unaffected by it.
                dbSession.Update(GuestReservation.TABLENAME, 
                    new string[] { GuestReservation.COL_10_STATUS, GuestReservation.COL_0E_UPDATETIME, GuestReservation.COL_0F_HANDLERGUID }, 
                    new object[] { GuestReservation.ReservationStatus.Leave, dbSession.ServerTime, userGuid}, 
                    new string[] { GuestReservation.COL_00_GUID, GuestReservation.COL_11_ISLIVE }, 
                    new object[] { reservationGuid, 1 });
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }

        /// <summary>
        /// Returns those GUIDs from guestList that appear in live reservation log rows.
        /// </summary>
        public static List<String> IsGuestFromReservation(DbSession dbSession, List<String> guestList)
        {

            // A single GUID uses the count query. Any other count, including an empty list, goes
            // to one IN query.
            if (guestList.Count == 1)
            {
                List<String> temp = new List<string> { };
                String guestGuid = guestList[0];
                if (IsGuestFromReservation(dbSession, guestGuid))
                    temp.Add(guestGuid);
                return temp;
            }
            else
            {
                // One row comes back per matching log row and no sort order is requested. A guest
                // logged more than once therefore appears more than once in the output.
                DataTable result = dbSession.QueryDataTable(GuestReservationLog.TABLE_NAME,
                    new string[] { GuestReservationLog.COL_3_GuestGUID },
                    new string[] { GuestReservationLog.COL_3_GuestGUID, GuestReservationLog.COL_7_IsLive },
                    new DbSession.WhereOp[] { DbSession.WhereOp.IN, DbSession.WhereOp.EQ },
                    new object[] { guestList, 1 });

                List<String> output = new List<string> { };
                foreach (DataRow row in result.Rows)
                {
                    output.Add(row[GuestReservationLog.COL_3_GuestGUID].ToString());
                }
                return output;
            }
        }

        /// <summary>
        /// Converts the executor to a session and defers to the DbSession overload.
        /// </summary>
        public static bool IsGuestFromReservation(IDBExe dbExe, string guestguid)
        {
            return IsGuestFromReservation(dbExe.ToSession(), guestguid);
        }
        public static bool IsGuestFromReservation(DbSession dbSession, string guestguid)
        {
            // True when at least one live log row has this guest GUID.
            int count = dbSession.QueryScaleData(GuestReservationLog.TABLE_NAME,
                    new string[] { GuestReservationLog.COL_3_GuestGUID, GuestReservationLog.COL_7_IsLive },
                    new object[] { guestguid, 1 });
            return count > 0;
        }



        /// <summary>
        /// 依登記者User取得訪客預約
        /// </summary>
        public static GuestReservation[] QueryGuestReservationByUserGUID(DbSession dbSession, string userguid, GuestReservation.ReservationStatus[] status = null)
        {
            DataTable result = null;
            // Without a status filter, every live reservation registered by this user is returned;
            // with one, Status must be in the given array. Both branches sort newest arrival date
            // first, then by period.
            if (status == null)
            {
                result = dbSession.QueryDataTable(GuestReservation.TABLENAME,
                new string[] { GuestReservation.COL_05_REGISTUSER, GuestReservation.COL_11_ISLIVE },
                new object[] { userguid, 1 },
                new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
            }
            else
            {
                result = dbSession.QueryDataTable(GuestReservation.TABLENAME,
                new string[] { GuestReservation.COL_ALL },
                new string[] { GuestReservation.COL_05_REGISTUSER, GuestReservation.COL_10_STATUS, GuestReservation.COL_11_ISLIVE },
                new DbSession.WhereOp[] { DbSession.WhereOp.EQ, DbSession.WhereOp.IN, DbSession.WhereOp.EQ },
                new object[] { userguid, status, 1 },
                new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
            }

            List<GuestReservation> output = new List<GuestReservation>();
            foreach (DataRow row in result.Rows)
            {
                output.Add(new GuestReservation(row));
            }
            return output.ToArray();
        }

        /// <summary>
        /// 依條件， 訪客找戶別
        /// </summary>
        public static GuestReservation[] QueryGuestReservationByApartmentGUID(IDBExe dbExe, string apartmentguid, GuestReservation.ReservationStatus[] status = null)
        {
            DataTable result = null;
            // Filters on the visited apartment, not on the registering apartment. Otherwise it
            // works like QueryGuestReservationByUserGUID.
            if (status == null)
            {
                result = dbExe.GetDataTable(TABLENAME,
                    new string[] { GuestReservation.COL_08_VISITAPARTMENTGUID, GuestReservation.COL_11_ISLIVE },
                    new object[] { apartmentguid, 1 },
                    new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
            }
            else
            {
                result = dbExe.GetDataTable(TABLENAME,
                    new string[] { GuestReservation.COL_ALL },
                    new string[] { GuestReservation.COL_08_VISITAPARTMENTGUID, GuestReservation.COL_10_STATUS, GuestReservation.COL_11_ISLIVE },
                    new IDBExe.WhereOp[] { IDBExe.WhereOp.EQ, IDBExe.WhereOp.IN, IDBExe.WhereOp.EQ },
                    new object[] { apartmentguid, status, 1 },
                    new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
            }

            List<GuestReservation> output = new List<GuestReservation>();
            foreach (DataRow row in result.Rows)
            {
                output.Add(new GuestReservation(row));
            }
            return output.ToArray();
        }

        public static GuestReservation[] QueryGuestReservationByApartmentGUIDs(IDBExe dbExe, List<string> apartmentguids, GuestReservation.ReservationStatus[] status = null)
        {
            DataTable result = null;
            // Same as the single-apartment query, but with an IN over the list of visited
            // apartment GUIDs.
            if (status == null)
            {
                result = dbExe.GetDataTable(TABLENAME,
                    new string[] { GuestReservation.COL_ALL },
                    new string[] { GuestReservation.COL_08_VISITAPARTMENTGUID, GuestReservation.COL_11_ISLIVE },
                    new IDBExe.WhereOp[] { IDBExe.WhereOp.IN, IDBExe.WhereOp.EQ },
                    new object[] { apartmentguids, 1 },
                    new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
            }
            else
            {
                result = dbExe.GetDataTable(TABLENAME,
                    new string[] { GuestReservation.COL_ALL },
                    new string[] { GuestReservation.COL_08_VISITAPARTMENTGUID, GuestReservation.COL_10_STATUS, GuestReservation.COL_11_ISLIVE },
                    new IDBExe.WhereOp[] { IDBExe.WhereOp.IN, IDBExe.WhereOp.IN, IDBExe.WhereOp.EQ },
                    new object[] { apartmentguids, status, 1 },
                    new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
            }

            List<GuestReservation> output = new List<GuestReservation>();
            foreach (DataRow row in result.Rows)
            {
                output.Add(new GuestReservation(row));
            }
            return output.ToArray();
        }


        public static GuestReservation[] QueryGuestReservationByDateBetween(IDBExe dbExe, DateTime? fromDate, DateTime? toDate)
        {
            // Encodes which bounds are present as a sum. fromDate adds 0 when present and 1 when
            // absent, and toDate adds 2 when present and 4 when absent. This gives 2 for both, 4
            // for from only, 3 for to only and 5 for neither, so each case below matches one
            // combination.
            int a = fromDate.HasValue ? 0 : 1;
            int b = toDate.HasValue ? 2 : 4;

            DataTable result = null;
            switch (a + b)
            {
                // Both bounds are inclusive and truncated to midnight, so rows on the to date are
                // included.
                case 2:
                    DateTime date1 = fromDate.Value;
                    DateTime date2 = toDate.Value;
                    result = dbExe.ToSession().QueryDataTable(TABLENAME,
                        new string[] { GuestReservation.COL_03_ARRIVEDATE, GuestReservation.COL_03_ARRIVEDATE, GuestReservation.COL_11_ISLIVE },
                        new DbSession.WhereOp[] { DbSession.WhereOp.GE, DbSession.WhereOp.LE, DbSession.WhereOp.EQ },
                        new object[] { date1.Date, date2.Date, 1 },
                        new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
                    break;

                case 4:
                    DateTime date3 = fromDate.Value;
                    result = dbExe.ToSession().QueryDataTable(TABLENAME,
                        new string[] { GuestReservation.COL_03_ARRIVEDATE, GuestReservation.COL_11_ISLIVE },
                        new DbSession.WhereOp[] { DbSession.WhereOp.GE, DbSession.WhereOp.EQ },
                        new object[] { date3.Date, 1 },
                        new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
                    break;

                case 3:
                    DateTime date4 = toDate.Value;
                    result = dbExe.ToSession().QueryDataTable(TABLENAME,
                        new string[] { GuestReservation.COL_03_ARRIVEDATE, GuestReservation.COL_11_ISLIVE },
                        new DbSession.WhereOp[] { DbSession.WhereOp.LE, DbSession.WhereOp.EQ },
                        new object[] { date4.Date, 1 },
                        new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
                    break;

                // With no bounds, every live reservation is returned.
                case 5:
                    result = dbExe.ToSession().QueryDataTable(TABLENAME,
                        new string[] { GuestReservation.COL_11_ISLIVE },
                        new DbSession.WhereOp[] { DbSession.WhereOp.EQ },
                        new object[] { 1 },
                        new string[] { GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });
                    break;
            }


            List<GuestReservation> output = new List<GuestReservation>();
            foreach (DataRow row in result.Rows)
            {
                output.Add(new GuestReservation(row));
            }
            return output.ToArray();
        }


        /// <summary>
        /// Loads the whole date range first, then keeps only rows whose visited apartment equals
        /// apartmentGuid under an ordinal, case-sensitive comparison. The query's order is kept.
        /// </summary>
        public static GuestReservation[] GetSpecifiedDurationGuestByApartment(IDBExe dbExe, string apartmentGuid, DateTime? fromDate, DateTime? toDate)
        {
            GuestReservation[] reservationArray = GuestReservation.QueryGuestReservationByDateBetween(dbExe, fromDate, toDate);

            IEnumerable<GuestReservation> results = from obj in reservationArray
                                                    where obj._visitApartmentGUID.Equals(apartmentGuid)
                                                    select obj;
            return results.ToArray();
        }


        /// <summary>
        /// 取當天
        /// </summary>
        public static GuestReservation[] QueryGuestReservationByDate(IDBExe dbExe, DateTime queryDate)
        {
            // Truncates to the day so the equality filter matches rows stored at midnight by the
            // constructors. Unlike the other lists, this one sorts arrival date ascending.
            DateTime d = queryDate.Date;

            DataTable result = dbExe.GetDataTable(TABLENAME,
                new string[] { GuestReservation.COL_03_ARRIVEDATE, GuestReservation.COL_11_ISLIVE },
                new object[] { d, 1 },
                new string[] { GuestReservation.COL_03_ARRIVEDATE, GuestReservation.COL_04_ARRIVEPEROID });

            List<GuestReservation> output = new List<GuestReservation>();
            foreach (DataRow row in result.Rows)
            {
                output.Add(new GuestReservation(row));
            }
            return output.ToArray();
        }

        /// <summary>
        /// 預約狀態 目前查詢
        /// </summary>
        public static GuestReservation[] QueryGuestReservationByStatus(User user, GuestReservation.ReservationStatus[] status)
        {

            // Uses the user's own executor. Results are grouped by status, then sorted newest
            // arrival date first, then by period.
            DataTable result = user.DBexe.GetDataTable(TABLENAME,
                new string[] { GuestReservation.COL_ALL },
                new string[] { GuestReservation.COL_10_STATUS, GuestReservation.COL_11_ISLIVE },
                new IDBExe.WhereOp[] { IDBExe.WhereOp.IN, IDBExe.WhereOp.EQ },
                new object[] { status, 1 },
                new string[] { GuestReservation.COL_10_STATUS, GuestReservation.COL_03_ARRIVEDATE + " DESC", GuestReservation.COL_04_ARRIVEPEROID });

            List<GuestReservation> output = new List<GuestReservation>();
            foreach (DataRow row in result.Rows)
            {
                GuestReservation gr = new GuestReservation(row);
                // Rows whose arrival day is before today are never returned. For example, a row
                // dated yesterday is skipped whatever its status.
                if (gr.arriveTime < DateTime.Today) 
                {
                    // Only a row still in Reservation status is cancelled on the way, with the
                    // user as handler and a fixed description; past arrived or left rows are just
                    // skipped. Each cancel runs its own transaction on a session taken from
                    // user.DBexe.
                    if(gr.status == ReservationStatus.Reservation){
                        GuestReservation.CancelReservation(user.UserGUID, gr.guid,"因逾期由系統自動取消預約", user.DBexe.ToSession());
                    }
                    continue;
                }
                output.Add(gr);
            }
            return output.ToArray();
        }
    }
}
