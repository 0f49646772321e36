// Stand-in for the maker's database connection layer: an ADO.NET connection that gives the
// project's Oracle SQL to MariaDB (sql_mode=ORACLE) through MySqlConnector. Readers are read to
// the end at once, so several stay open on one connection and outlive their transaction, and each
// statement runs in the connection's open transaction; OracleSql rewrites what MariaDB lacks.
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace BravaLia.Pub
{
    public class CyDbConnection : DbConnection
    {
        internal readonly MySqlConnection Inner;
        internal MySqlTransaction OpenTransaction;

        public CyDbConnection(string connectionString)
        {
            Inner = new MySqlConnection(connectionString);
        }

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }

        public override void Close()
        {
            OpenTransaction = null;
            Inner.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            OpenTransaction = Inner.BeginTransaction(isolationLevel);
            return new CyDbTransaction(this, OpenTransaction);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new CyDbCommand(this);
        }
    }

    class CyDbTransaction : DbTransaction
    {
        readonly CyDbConnection conn;
        readonly MySqlTransaction inner;

        public CyDbTransaction(CyDbConnection conn, MySqlTransaction inner)
        {
            this.conn = conn;
            this.inner = inner;
        }

        protected override DbConnection DbConnection { get { return conn; } }
        public override IsolationLevel IsolationLevel { get { return inner.IsolationLevel; } }

        public override void Commit()
        {
            inner.Commit();
            End();
        }

        public override void Rollback()
        {
            inner.Rollback();
            End();
        }

        void End()
        {
            if (conn.OpenTransaction == inner)
                conn.OpenTransaction = null;
        }
    }

    public class CyDbCommand : DbCommand
    {
        readonly MySqlCommand inner = new MySqlCommand();
        CyDbConnection conn;

        public CyDbCommand(CyDbConnection conn)
        {
            this.conn = conn;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get { return conn; } set { conn = (CyDbConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }

        MySqlCommand Ready()
        {
            inner.Connection = conn.Inner;
            inner.Transaction = conn.OpenTransaction;
            inner.CommandText = OracleSql.Translate(CommandText);
            return inner;
        }

        public override int ExecuteNonQuery() { return Ready().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Ready().ExecuteScalar(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            DataTable table = new DataTable();
            using (MySqlDataReader reader = Ready().ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    while (table.Columns.Contains(name))
                        name += "_";
                    table.Columns.Add(name, reader.GetFieldType(i));
                }
                object[] values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table.CreateDataReader();
        }
    }
}
