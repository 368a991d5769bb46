// Stand-in for SQL Server Compact (System.Data.SqlServerCe): the members that the program calls,
// handing on to SQLite (Mono.Data.Sqlite) in the file that the connection string names.
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : DbConnection
    {
        readonly SqliteConnection inner;
        string connectionString;

        public SqlCeConnection(string connectionString)
        {
            this.connectionString = connectionString;
            DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Only Data Source is read from the connection string; other keywords, a password
            // among them, are ignored, while SQL Server Compact uses them.
            inner = new SqliteConnection("Data Source=" + b["Data Source"] + ";Version=3");
        }

        public override string ConnectionString { get { return connectionString; } set { connectionString = value; } }
        public override string Database { get { return inner.Database; } }
        public override string DataSource { get { return inner.DataSource; } }
        public override string ServerVersion { get { return "4.0"; } }
        public override ConnectionState State { get { return inner.State; } }
        public override void ChangeDatabase(string databaseName) { inner.ChangeDatabase(databaseName); }
        public override void Open() { inner.Open(); }
        public override void Close() { inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new SqlCeCommand(inner.CreateCommand(), this); }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    public class SqlCeCommand : DbCommand
    {
        readonly SqliteCommand inner;
        DbConnection connection;

        internal SqlCeCommand(SqliteCommand inner, DbConnection connection)
        {
            this.inner = inner;
            this.connection = connection;
        }

        // SQL Server Compact's @@IDENTITY is SQLite's last_insert_rowid().
        public override string CommandText
        {
            get { return inner.CommandText; }
            set { inner.CommandText = Text.RegularExpressions.Regex.Replace(value, "@@identity", "last_insert_rowid()", Text.RegularExpressions.RegexOptions.IgnoreCase); }
        }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbConnection DbConnection { get { return connection; } set { connection = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (SqliteTransaction)value; } }
        public override void Cancel() { inner.Cancel(); }
        public override void Prepare() { inner.Prepare(); }
        /// <summary>
        /// Parameters and readers are SQLite's own types rather than SqlCeParameter or
        /// SqlCeDataReader, so code that casts to those types fails here.
        /// </summary>
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return inner.ExecuteScalar(); }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
