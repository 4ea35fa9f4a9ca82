// Stand-in for System.Data.SqlClient.SqlBulkCopy, which writes to SQL Server: loads the table's
// rows into the stand-in database named by the connection string, by column name.
using System;
using System.Data;
using Cloud.Public;

namespace System.Data.SqlClient
{
    public class SqlBulkCopy : IDisposable
    {
        private readonly string connectionString;

        public SqlBulkCopy(string connectionString) { this.connectionString = connectionString; }

        public int BatchSize { get; set; }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable table)
        {
            using (var db = new DbFactory(connectionString))
            {
                foreach (DataRow row in table.Rows)
                {
                    var values = new DbObject();
                    foreach (DataColumn c in table.Columns) values[c.ColumnName] = row[c] is DBNull ? null : row[c];
                    db.Insert(DestinationTableName, values);
                }
            }
        }

        public void Dispose() { }
    }
}
