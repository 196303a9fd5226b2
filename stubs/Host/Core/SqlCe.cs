// Stand-in for SQL Server Compact (System.Data.SqlServerCe): no engine exists here, so a connection cannot open.
using System;
using System.Data;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>Reads the Data Source of a SqlCe connection string.</summary>
    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get
            {
                object value;
                return TryGetValue("Data Source", out value) ? Convert.ToString(value) : string.Empty;
            }
        }
    }

    /// <summary>A SqlCe connection; there is no SQL CE engine, so Open throws.</summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;

        public SqlCeConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return new SqlCeConnectionStringBuilder(connectionString).DataSource; }
        }

        public override string ServerVersion
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// This stub always returns Closed; the real SqlCeConnection reports Open after a
        /// successful Open.
        /// </summary>
        public override ConnectionState State
        {
            get { return ConnectionState.Closed; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("SQL Server Compact is not available.");
        }

        public override void Close()
        {
        }

        /// <summary>
        /// This stub always throws; the real SqlCeConnection opens the database file named by the
        /// Data Source.
        /// </summary>
        public override void Open()
        {
            throw new NotSupportedException("SQL Server Compact is not available.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("SQL Server Compact is not available.");
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new NotSupportedException("SQL Server Compact is not available.");
        }
    }
}
