/*
 * Keeps dated ranges per apartment, owner and note in the ChargeNote table, and lets callers read,
 * open and close them at a given instant. QueryByNote lists every range with a given note that
 * covers an instant. AddByNote makes an instant covered, either by inserting a range or by
 * stretching a later range back to it. RemoveByNote ends the covering range at that instant.
 * Ranges are inclusive at both ends here, so a range closed at an instant still covers that
 * instant. Both writers work in their own transaction on the passed DbSession, roll it back on any
 * exception and rethrow.
 */
using System;
using System.Collections.Generic;
using Sytetro.Database;
using System.Data;

namespace CALLANO.Data.FinanceCore
{
    public class ChargeNote
    {
        /// <summary>
        /// Table and column names used to build every filter below and to read columns from
        /// returned rows by name.
        /// </summary>
        public const string TABLE_NAME = "ChargeNote";
        public const string COL_0_APART = "ChargeApart";
        public const string COL_1_OWNER = "ChargeOwner";
        public const string COL_2_START = "StartTime";
        public const string COL_3_END = "EndTime";
        public const string COL_4_NOTE = "Note";

        /// <summary>
        /// A note value callers can pass as the note argument; nothing in this class treats it
        /// differently from any other note.
        /// </summary>
        public const string NOTE_HOLDING = "holding";

        /// <summary>
        /// These properties have private setters and are filled only by QueryByNote, one object per
        /// row, so callers get read-only snapshots.
        /// </summary>
        public string ChargeApart { get; private set; }

        public string ChargeOwner { get; private set; }

        public DateTime StartTime { get; private set; }

        public DateTime EndTime { get; private set; }

        public string Note { get; private set; }

        /// <summary>
        /// Returns a new list with one ChargeNote per row whose Note equals note and whose
        /// StartTime &lt;= time &lt;= EndTime, so an instant on either boundary matches. The list
        /// is empty, not null, when nothing matches.
        /// </summary>
        public static List<ChargeNote> QueryByNote(DbSession dbSession, string note, DateTime time)
        {
            List<ChargeNote> data = new List<ChargeNote>();
            DataTable dataTable = dbSession.QueryDataTable(TABLE_NAME, new string[] 
            {
                COL_4_NOTE,
                COL_2_START,
                COL_3_END
            },
                                                              new DbSession.WhereOp[]
            {
                DbSession.WhereOp.EQ,
                DbSession.WhereOp.LE,
                 DbSession.WhereOp.GE
            },
            new object[] 
            {
                note,
                time,
                time
            });
            // Columns are read by name and the dates pass through Convert.ToDateTime, so a row
            // with a database null in StartTime or EndTime throws here instead of being skipped.
            foreach (DataRow row in dataTable.Rows)
            {
                ChargeNote item = new ChargeNote();
                item.ChargeApart = row[COL_0_APART].ToString();
                item.ChargeOwner = row[COL_1_OWNER].ToString();
                item.StartTime = Convert.ToDateTime(row[COL_2_START]);
                item.EndTime = Convert.ToDateTime(row[COL_3_END]);
                item.Note = row[COL_4_NOTE].ToString();
                data.Add(item);
            }
            return data;
        }

        /// <summary>
        /// Makes time covered for the apartment, owner and note key. Nothing changes when a range
        /// already covers it. When a later range exists, it is extended back to start at time.
        /// Otherwise an open range from time to DbDateTime.INFINITE_TIME is added, or a row ending
        /// exactly at time is reopened.
        /// </summary>
        public static void AddByNote(
            DbSession dbSession,
            string note,
            string apart,
            string owner,
            DateTime time)
        {
            // The checks and the writes share one transaction, so a delete and its matching insert
            // commit or roll back together.
            dbSession.TransactionBegin();
            try
            {
                // Counts the key's rows whose range contains time, inclusive at both ends; a
                // non-zero count skips every write and goes straight to the commit.
                int count = dbSession.QueryScaleData(TABLE_NAME, new string[] 
                {
                    COL_0_APART,
                    COL_1_OWNER,
                    COL_4_NOTE,
                    COL_2_START,
                    COL_3_END
                },
                    new DbSession.WhereOp[] 
                {
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.LE,
                    DbSession.WhereOp.GE
                },
                    new object[] 
                {
                    apart,
                    owner,
                    note,
                    time,
                    time
                });
                if (count == 0)
                {
                    // Asks for the smallest EndTime among the key's ranges that start at or after
                    // time. The value is read positionally as endRow[0] because the query names an
                    // aggregate, not a column.
                    DataRow endRow = dbSession.QuerySingleDataRow(TABLE_NAME,
                        new string[] 
                        {
                            "MIN(EndTime)"
                        },
                        new string[] 
                        {
                            COL_0_APART,
                            COL_1_OWNER,
                            COL_4_NOTE,
                            COL_2_START
                        },
                        new DbSession.WhereOp[] 
                        {
                            DbSession.WhereOp.EQ,
                            DbSession.WhereOp.EQ,
                            DbSession.WhereOp.EQ,
                            DbSession.WhereOp.GE
                        },
                        new object[] 
                        {
                            apart,
                            owner,
                            note,
                            time
                        });
                    // A null minimum means no range for the key starts at or after time, so an
                    // open-ended range is needed instead of extending one.
                    if (endRow.IsNull(0))
                    {
                        // Counts the key's rows that end exactly at time; such rows are reopened
                        // rather than adding another row beside them.
                        int count2 = dbSession.QueryScaleData(TABLE_NAME, new string[]
                        {
                            COL_0_APART,
                            COL_1_OWNER,
                            COL_4_NOTE,
                            COL_3_END
                        },
                            new DbSession.WhereOp[]
                        {
                            DbSession.WhereOp.EQ,
                            DbSession.WhereOp.EQ,
                            DbSession.WhereOp.EQ,
                            DbSession.WhereOp.EQ
                        },
                            new object[]
                        {
                            apart,
                            owner,
                            note,
                            time
                        });
                        if (count2 == 0)
                        {
                            // New range from time with the open end DbDateTime.INFINITE_TIME.
                            dbSession.Insert(
                                TABLE_NAME,
                                new string[] 
                                {
                                    COL_0_APART,
                                    COL_1_OWNER,
                                    COL_2_START,
                                    COL_3_END,
                                    COL_4_NOTE,
                                },
                                new object[] 
                                { 
                                    apart,
                                    owner,
                                    time,
                                    DbDateTime.INFINITE_TIME,
                                    note
                                });
                        }
                        else
                        {
                            // Reopens the rows ending exactly at time by moving their EndTime to
                            // DbDateTime.INFINITE_TIME, keeping their original StartTime.
                            dbSession.Update(TABLE_NAME, new string[] 
                        {
                            COL_3_END
                        }, new object[] 
                        {
                            DbDateTime.INFINITE_TIME
                        }, new string[] 
                        {
                            COL_0_APART,
                            COL_1_OWNER,
                            COL_3_END,
                            COL_4_NOTE
                        }, new object[] 
                        {
                            apart,
                            owner,
                            time,
                            note
                        });
                        }

                    }
                    else
                    {
                        // Extends the later range back to time by deleting the key's rows whose
                        // EndTime equals the found minimum and inserting one row from time to that
                        // same end. Example: one range from the 1st to the 20th of a month, with
                        // time on the 10th of the month before, becomes a single range from that
                        // 10th to the 20th.
                        dbSession.Delete(TABLE_NAME, new string[]
                    {
                        COL_0_APART,
                        COL_1_OWNER,
                        COL_3_END,
                        COL_4_NOTE
                    }, new object[]
                    {
                        apart,
                        owner,
                        endRow[0],
                        note
                    });
                        dbSession.Insert(
                            TABLE_NAME,
                            new string[] 
                        {
                            COL_0_APART,
                            COL_1_OWNER,
                            COL_2_START,
                            COL_3_END,
                            COL_4_NOTE,
                        },
                            new object[] 
                        { 
                            apart,
                            owner,
                            time,
                            endRow[0],
                            note
                        });
                    }
                }
                // Also reached when time was already covered, so the transaction opened above is
                // closed on every path that does not throw.
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                // Undoes any partial delete-and-insert before the exception is passed on to the
                // caller.
                dbSession.TransactionRollback();
                throw e;
            }
        }

        /// <summary>
        /// Ends the range covering time for the key by setting its EndTime to time. Because EndTime
        /// is treated inclusively elsewhere in this class, time itself stays covered. When no range
        /// covers time, nothing is written. Example: an open range from the 10th removed on the
        /// 25th becomes the 10th to the 25th.
        /// </summary>
        public static void RemoveByNote(
            DbSession dbSession,
            string note,
            string apart,
            string owner,
            DateTime time)
        {
            dbSession.TransactionBegin();
            try
            {
                // Finds the StartTime of a range covering time, inclusive at both ends; only the
                // one start value this query returns is used.
                DataRow startRow = dbSession.QuerySingleDataRow(TABLE_NAME, new string[]
                {
                    COL_2_START
                },
                    new string[] 
                {
                    COL_0_APART,
                    COL_1_OWNER,
                    COL_4_NOTE,
                    COL_2_START,
                    COL_3_END
                },
                    new DbSession.WhereOp[] 
                {
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.EQ,
                    DbSession.WhereOp.LE,
                    DbSession.WhereOp.GE
                },
                    new object[] 
                {
                    apart,
                    owner,
                    note,
                    time,
                    time
                });
                if (startRow != null)
                    {
                    // The target is found by key plus StartTime, so every row of the key that
                    // shares that start gets the new end.
                    dbSession.Update(
                        TABLE_NAME,
                        new string[] 
                    {
                        COL_3_END 
                    },
                        new object[] 
                    {
                        time
                    },
                        new string[] 
                    {
                        COL_0_APART,
                        COL_1_OWNER,
                        COL_2_START,
                        COL_4_NOTE
                    },
                        new object[] 
                    {
                        apart,
                        owner,
                        startRow[0],
                        note
                    });
                    }
                // Commits even when nothing matched, so the transaction opened above is closed.
                dbSession.TransactionCommit();
            }
            catch (Exception e)
            {
                dbSession.TransactionRollback();
                throw e;
            }
        }
    }
}
