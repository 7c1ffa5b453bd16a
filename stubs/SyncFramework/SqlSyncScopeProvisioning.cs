// Stand-in for Microsoft Sync Framework 2.1 (namespace Microsoft.Synchronization.Data.SqlServer): provisioning and
// deprovisioning a scope on a SQL Server database, through the SqlConnection handed in. Apply creates each described
// table that the database lacks (when told CreateOrUseExisting) and keeps the scope's description in the database's
// scope table; DeprovisionScope removes the scope from it. Sync Framework's change-tracking tables, triggers and
// procedures are not made: nothing here synchronizes.
using System;
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.Synchronization.Data.SqlServer
{
    public class SqlSyncScopeProvisioning
    {
        readonly SqlConnection _conn;
        readonly DbSyncScopeDescription _scope;
        DbSyncCreationOption _createTable = DbSyncCreationOption.Skip;

        public SqlSyncScopeProvisioning(SqlConnection connection)
        {
            _conn = connection;
        }

        public SqlSyncScopeProvisioning(SqlConnection connection, DbSyncScopeDescription scopeDescription)
        {
            _conn = connection;
            _scope = scopeDescription;
        }

        public bool ScopeExists(string scopeName)
        {
            return ScopeTable.Read(_conn, scopeName) != null;
        }

        public void SetCreateTableDefault(DbSyncCreationOption option)
        {
            _createTable = option;
        }

        public void Apply()
        {
            if (_scope == null) throw new InvalidOperationException("No scope description to provision.");
            foreach (var table in _scope.Tables)
            {
                if (_createTable != DbSyncCreationOption.CreateOrUseExisting || ScopeTable.Exists(_conn, table.TableName)) continue;
                ScopeTable.Run(_conn, "CREATE TABLE " + ScopeTable.Quote(table.TableName) + " ("
                    + string.Join(", ", table.Columns.Select(c => ScopeTable.Quote(c.Name) + " " + c.Type + (c.Nullable ? " NULL" : " NOT NULL"))) + ")");
            }
            ScopeTable.Write(_conn, _scope.ScopeName, _scope.ToXml());
        }
    }

    public class SqlSyncScopeDeprovisioning
    {
        readonly SqlConnection _conn;

        public SqlSyncScopeDeprovisioning(SqlConnection connection)
        {
            _conn = connection;
        }

        public void DeprovisionScope(string scopeName)
        {
            ScopeTable.Delete(_conn, scopeName);
        }
    }
}
