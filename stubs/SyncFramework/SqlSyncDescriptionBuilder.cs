// Stand-in for Microsoft Sync Framework 2.1 (namespace Microsoft.Synchronization.Data.SqlServer): descriptions read
// from a database through the SqlConnection handed in. A table's columns come from the result metadata of a query of
// no rows on it (name, type with its length or precision, nullability; keys are not read); a scope's description is
// the one its provisioning kept in the database's scope table.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.Synchronization.Data.SqlServer
{
    public static class SqlSyncDescriptionBuilder
    {
        public static DbSyncTableDescription GetDescriptionForTable(string tableName, SqlConnection connection)
        {
            var table = new DbSyncTableDescription(tableName);
            using (var cmd = ScopeTable.Command(connection, "SELECT TOP 0 * FROM " + ScopeTable.Quote(tableName), null))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    foreach (DataRow c in reader.GetSchemaTable().Rows)
                    {
                        table.Columns.Add(new DbSyncColumn((string)c["ColumnName"], TypeText(c), (bool)c["AllowDBNull"]));
                    }
                }
            }
            return table;
        }

        public static DbSyncScopeDescription GetDescriptionForScope(string scopeName, SqlConnection connection)
        {
            string config = ScopeTable.Read(connection, scopeName);
            if (config == null) throw new ArgumentException("The scope '" + scopeName + "' is not provisioned in database " + connection.Database + ".", nameof(scopeName));
            return DbSyncScopeDescription.FromXml(config);
        }

        /// <summary>The column's T-SQL type: nvarchar(50), nvarchar(max), decimal(18,4), int, ...</summary>
        static string TypeText(DataRow c)
        {
            string name = (string)c["DataTypeName"];
            int size = Convert.ToInt32(c["ColumnSize"], CultureInfo.InvariantCulture);
            switch (name)
            {
                case "char":
                case "varchar":
                case "binary":
                case "varbinary":
                    return name + "(" + (size > 0 && size <= 8000 ? size.ToString(CultureInfo.InvariantCulture) : "max") + ")";
                case "nchar":
                case "nvarchar":
                    return name + "(" + (size > 0 && size <= 4000 ? size.ToString(CultureInfo.InvariantCulture) : "max") + ")";
                case "decimal":
                case "numeric":
                    return name + "(" + c["NumericPrecision"] + "," + c["NumericScale"] + ")";
                default:
                    return name;
            }
        }
    }
}
