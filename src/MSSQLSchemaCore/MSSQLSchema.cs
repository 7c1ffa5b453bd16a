/*
 * Stores one schema-change script (Grammar) per target and table, and applies pending scripts to a
 * local SQL Server database while keeping Microsoft Sync Framework scopes and change triggers in
 * step on a server and on the local database. GetActiveMSSQLSchemas selects the live, active rows
 * for a target that have not yet run. For each of those rows, CheckMSSQLSchema drops the table's
 * sync scope on both sides, runs the script locally in a transaction, and recreates a
 * change-tracking trigger on both sides. It then saves the row's ExecutionTime and IsFail and
 * provisions the scopes again. ColumnNames and Values give the base class the persisted shape of a
 * row.
 */
using System;
using System.Linq;
using System.Text;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;
using System.Xml.Serialization;
using System.Data;
using System.Reflection;
using Microsoft.Synchronization;
using System.Data.SqlClient;
using Microsoft.Synchronization.Data.SqlServer;
using Microsoft.Synchronization.Data;

namespace MSSQLSchemaCore
{
    public class MSSQLSchema : AElement
    {

        #region element standard implments

        public static readonly string TABLE_NAME = "MSSQLSchema";
        public static readonly string COL_0_MSSQLSchemaGUID = "MSSQLSchemaGUID";
        public static readonly string COL_1_TargetID = "TargetID";
        public static readonly string COL_2_TargetTableName = "TargetTableName";
        public static readonly string COL_3_Grammar = "Grammar";
        #endregion

        /// <summary>
        /// Both SetDR overloads read and write these public fields by reflection, along with
        /// IsActive, IsFail and ExecutionTime. Each field name must therefore match a column name,
        /// and adding a public field adds a required column.
        /// </summary>
        public string TargetID;
        public string TargetTableName;
        public string Grammar;

        /// <summary>
        /// Alias over the base class's ElementGUID, so the GUID column and the element's identity
        /// are one value.
        /// </summary>
        public string MSSQLSchemaGUID { get { return ElementGUID; } set { ElementGUID = value; } }
        public bool IsActive = false;
        /// <summary>
        /// CheckMSSQLSchema sets this when the script, the trigger commands or scope provisioning
        /// throws; IsActive is one of the filters in GetActiveMSSQLSchemas.
        /// </summary>
        public bool IsFail = false;

        public MSSQLSchema(IDBExe dbexe)
            : base(dbexe)
        {

        }

        public MSSQLSchema(DataRow DR, IDBExe dbexe)
            : base(DR, dbexe)
        {
        }

        public MSSQLSchema(string MSSQLSchemaGUID, IDBExe dbexe)
            : base(MSSQLSchemaGUID, dbexe)
        {
        }

        public override void SetDR(DataRow dr)
        {

            // The loop covers fields only, so the MSSQLSchemaGUID property is not set here.
            // Reading dr[f.Name] throws if the row lacks a column for any field.
            FieldInfo[] fs = typeof(MSSQLSchema).GetFields(BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo f in fs)
                f.SetValue(this, dr[f.Name]);

            // IsLive is parsed from the column's text, so the value must read as True or False; a
            // text value such as 1 or 0 makes Convert.ToBoolean throw.
            this.IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
        }

        public override void SetDR(IElement ie)
        {

            // The cast throws InvalidCastException when the element is not an MSSQLSchema;
            // otherwise each public instance field value is copied onto this instance.
            MSSQLSchema E = (MSSQLSchema)ie;

            FieldInfo[] fs = E.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo f in fs)
            {

                f.SetValue(this, f.GetValue(E));
            }

        }

        public override string ElementTitle
        {
            get
            {
                return this.ElementGUID;
            }
        }

        public override string ElementType
        {
            get
            {
                return this.ToString();
            }
        }

        public override string TableName
        {
            get
            {
                return TABLE_NAME;
            }
        }

        /// <summary>
        /// Kept in the same order as Values, so that each name lines up with the value at the same
        /// index.
        /// </summary>
        protected override string[] ColumnNames
        {
            get
            {
                return new string[] {
                    COL_0_MSSQLSchemaGUID,
                    COL_1_TargetID,
                    COL_2_TargetTableName,
                    COL_3_Grammar,
                    COL_4_ExecutionTime,
                    COL_5_CreateTime,
                    COL_6_IsActive,
                    COL_7_IsFail,
                    COL_8_IsLive
                };
            }
        }

        protected override object[] Values
        {
            get
            {
                return new object[]{

                    MSSQLSchemaGUID,
                    TargetID,
                    TargetTableName,
                    Grammar,
                    ExecutionTime,
                    CreateTime,
                    IsActive,
                    IsFail,
                    IsLive

                };
            }
        }

        /// <summary>
        /// Defaults to DateTime.MaxValue, so a new row counts as not yet run. GetActiveMSSQLSchemas
        /// keeps only rows whose ExecutionTime is later than now. After each attempt, successful or
        /// not, CheckMSSQLSchema sets it to the current time, which drops the row from later runs.
        /// </summary>
        public DateTime ExecutionTime = DateTime.MaxValue;
        public static readonly string COL_4_ExecutionTime = "ExecutionTime";
        public static readonly string COL_5_CreateTime = "CreateTime";
        public static readonly string COL_6_IsActive = "IsActive";
        public static readonly string COL_7_IsFail = "IsFail";
        public static readonly string COL_8_IsLive = "IsLive";

        #region Action
        public static MSSQLSchema[] GetActiveMSSQLSchemas(IDBExe DBExe, string TargetID)
        {

            // Filters in the store on TargetID, with IsActive and IsLive both stored as 1;
            // CreateTime is passed as the sort column.
            MSSQLSchema[] Elements = GetAll<MSSQLSchema>(DBExe,
                new string[] {
                    COL_1_TargetID,
                    COL_6_IsActive,
                    COL_8_IsLive
                },
                new string[] {
                    TargetID,
                    "1",
                    "1"
                }, new string[] {
                    COL_5_CreateTime
                }, false
            );
            // Example: a row that was created earlier and never run (ExecutionTime still MaxValue)
            // passes, while a row that ran yesterday is dropped. Sorting by CreateTime ascending
            // fixes the order in which scripts are applied, oldest first, whatever order the store
            // returned.
            Elements = Elements.Where(o => o.ExecutionTime > System.DateTime.Now).OrderBy(o => o.CreateTime).ToArray();

            return Elements;
        }
        #endregion


        public static void CheckMSSQLSchema(string ServerConnStr, string LocalConnStr, string TargetID, IDBExe CenterDBExe)
        {
            using (SqlConnection ServerConn = new SqlConnection(ServerConnStr))
            {
                using (SqlCommand ServerCmd = new SqlCommand())
                {
                    ServerCmd.Connection = ServerConn;
                    ServerConn.Open();

                    using (SqlConnection LocalConn = new SqlConnection(LocalConnStr))
                    {
                        using (SqlCommand LocalCmd = new SqlCommand())
                        {
                            LocalCmd.Connection = LocalConn;
                            LocalConn.Open();

                            // ClientProv works on the server connection. It is used to drop an
                            // existing server scope and, after the script, to decide whether the
                            // server scope must be provisioned again.
                            SqlSyncScopeProvisioning ClientProv = new SqlSyncScopeProvisioning(ServerConn);
                            SqlSyncScopeProvisioning LocalProv = new SqlSyncScopeProvisioning(LocalConn);

                            MSSQLSchema[] a = GetActiveMSSQLSchemas(CenterDBExe, TargetID);

                            foreach (var b in a)
                            {
                                // The scope is named after the table and is removed on both sides
                                // before the script runs; it is rebuilt later from the table as it
                                // stands after the script.
                                if (ClientProv.ScopeExists(b.TargetTableName))
                                {
                                    SqlSyncScopeDeprovisioning deprovisioning = new SqlSyncScopeDeprovisioning(ServerConn);

                                    deprovisioning.DeprovisionScope(b.TargetTableName);
                                }
                                if (LocalProv.ScopeExists(b.TargetTableName))
                                {
                                    SqlSyncScopeDeprovisioning deprovisioning = new SqlSyncScopeDeprovisioning(LocalConn);

                                    deprovisioning.DeprovisionScope(b.TargetTableName);
                                }

                                // The script runs on its own local connection and transaction,
                                // separate from LocalConn, and is applied only to the local
                                // database, not to the server.
                                SqlConnection Conn = new SqlConnection(LocalConnStr);
                                Conn.Open();
                                var Cmd = Conn.CreateCommand();
                                var transaction = Conn.BeginTransaction();
                                try
                                {
                                    Cmd.Transaction = transaction;

                                    #region grammar
                                    // GO is a client batch separator, not T-SQL, so the script is
                                    // cut at lines holding only GO with CRLF on each side. For
                                    // example, "CREATE TABLE T(...)\r\nGO\r\nCREATE INDEX ..."
                                    // becomes two commands. A GO with LF-only line ends, or at the
                                    // very end of the text, is not split off.
                                    var Grammars = b.Grammar.Split(new string[] { "\r\nGO\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (var GrammarPart in Grammars)
                                    {
                                        Cmd.CommandText = GrammarPart;
                                        Cmd.ExecuteNonQuery();
                                    }
                                    #endregion
                                    // All batches commit together; if any batch throws before this
                                    // point, none of them stays applied.
                                    transaction.Commit();
                                    b.IsFail = false;

                                    #region createChangeTable
                                    StringBuilder Grammar = new StringBuilder();
                                    StringBuilder Grammar1 = new StringBuilder();
                                    // QuotedName doubles ] for use inside [ ] identifiers, and
                                    // LiteralName doubles ' for use inside string literals. For
                                    // example, table a]b gives trigger [a]]b_Change], and table
                                    // o'x gives the literal 'o''x'.
                                    string QuotedName = (b.TargetTableName ?? "").Replace("]", "]]");
                                    string LiteralName = (b.TargetTableName ?? "").Replace("'", "''");

                                    // Inside OBJECT_ID the bracketed name sits in a string
                                    // literal, so it needs both escapes. Dropping an existing
                                    // trigger first lets the CREATE below succeed on every pass.
                                    Grammar.AppendLine("IF OBJECT_ID ('dbo.[" + QuotedName.Replace("'", "''") + "_Change]', 'TR') IS NOT NULL");
                                    Grammar.AppendLine("DROP TRIGGER dbo.[" + QuotedName + "_Change];");
                                    ServerCmd.CommandText = Grammar.ToString();
                                    ServerCmd.ExecuteNonQuery();
                                    LocalCmd.CommandText = Grammar.ToString();
                                    LocalCmd.ExecuteNonQuery();

                                    // The trigger deletes before it inserts, so it keeps a single
                                    // TableChange_tracking row per table and refreshes it on any
                                    // insert, update or delete. Both databases need that tracking
                                    // table. These commands run outside the script's transaction.
                                    Grammar1.AppendLine("CREATE TRIGGER [dbo].[" + QuotedName + "_Change] on dbo.[" + QuotedName + "] AFTER UPDATE,INSERT,DELETE");
                                    Grammar1.AppendLine("AS BEGIN");
                                    Grammar1.AppendLine("Delete From TableChange_tracking where [TableName]= '" + LiteralName + "'");
                                    Grammar1.AppendLine("INSERT INTO TableChange_tracking (TableName) VALUES ('" + LiteralName + "')");
                                    Grammar1.AppendLine("END");
                                    ServerCmd.CommandText = Grammar1.ToString();
                                    ServerCmd.ExecuteNonQuery();
                                    LocalCmd.CommandText = Grammar1.ToString();
                                    LocalCmd.ExecuteNonQuery();
                                    #endregion
                                }
                                catch (Exception Ex)
                                {
                                    b.IsFail = true;
                                    // After Commit the transaction's Connection is null, so
                                    // Rollback is attempted only when the failure happened before
                                    // the commit.
                                    if (transaction.Connection != null) transaction.Rollback();
                                }
                                finally
                                {
                                    // The finally block runs whether or not the script succeeded,
                                    // so every selected row gets its ExecutionTime stamped and its
                                    // IsFail saved.
                                    Conn.Close();
                                    Conn.Dispose();
                                    Conn = null;

                                    b.ExecutionTime = System.DateTime.Now;
                                    b.UpdateToDB();

                                    try
                                    {
                                        // Scopes are rebuilt here even after a failed script. The
                                        // server scope is described from the table on the server,
                                        // and the local scope copies the server's scope
                                        // description, so both sides share one definition.
                                        DbSyncScopeDescription scopeDesc = new DbSyncScopeDescription(b.TargetTableName);
                                        if (!ClientProv.ScopeExists(b.TargetTableName))
                                        {
                                            // get the description of the table directly from the database
                                            DbSyncTableDescription tableDesc = SqlSyncDescriptionBuilder.GetDescriptionForTable(b.TargetTableName, ServerConn);
                                            scopeDesc.Tables.Add(tableDesc);

                                            SqlSyncScopeProvisioning serverProvision = new SqlSyncScopeProvisioning(ServerConn, scopeDesc);
                                            serverProvision.SetCreateTableDefault(DbSyncCreationOption.CreateOrUseExisting);
                                            serverProvision.Apply();
                                        }
                                        LocalProv = new SqlSyncScopeProvisioning(LocalConn);
                                        if (!LocalProv.ScopeExists(b.TargetTableName))
                                        {
                                            scopeDesc = SqlSyncDescriptionBuilder.GetDescriptionForScope(b.TargetTableName, ServerConn);

                                            SqlSyncScopeProvisioning clientProvision = new SqlSyncScopeProvisioning(LocalConn, scopeDesc);
                                            clientProvision.SetCreateTableDefault(DbSyncCreationOption.CreateOrUseExisting);

                                            clientProvision.Apply();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // the table cannot be provisioned (e.g. the Grammar failed to create it): go on with the next schema
                                        b.IsFail = true;
                                        // The failure needs a second UpdateToDB, because the first
                                        // one in this finally block ran before provisioning.
                                        b.UpdateToDB();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
