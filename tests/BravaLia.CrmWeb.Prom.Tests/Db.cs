/*
 * Gives the tests direct SQL access to the CRMDB connection and seeds shared configuration once
 * for the "db" collection. Exec and Scalar each open their own connection from CyDbConnManager,
 * bind values by position as p0, p1 and so on, and dispose the connection on return. xUnit creates
 * DbSetup once, before the collection's first test.
 */
using System.Data.Common;
using BravaLia.Pub;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // Runs SQL on the stand-in database for the tests' own rows.
    public static class Db
    {
        /// <summary>
        /// Returns the affected row count. values[i] binds to the parameter named p{i}, which the
        /// SQL writes as :p0, :p1.
        /// </summary>
        public static int Exec(string sql, params object[] values)
        {
            using (DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB"))
            {
                conn.Open();
                return Command(conn, sql, values).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row. A NULL column comes back as DBNull.Value, and
        /// null comes back when there are no rows.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB"))
            {
                conn.Open();
                return Command(conn, sql, values).ExecuteScalar();
            }
        }

        /// <summary>
        /// Names carry no prefix. The order of values must match the p0, p1 numbering used in the
        /// SQL.
        /// </summary>
        static DbCommand Command(DbConnection conn, string sql, object[] values)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "p" + i;
                p.Value = values[i];
                cmd.Parameters.Add(p);
            }
            return cmd;
        }
    }

    // The tests share one database: they run one at a time, after BFCONFIG gives database id 7.
    [CollectionDefinition("db", DisableParallelization = true)]
    public class DbCollection : ICollectionFixture<DbSetup> { }

    public class DbSetup
    {
        public DbSetup()
        {
            // Clearing the table first keeps exactly one BFCONFIG row, JLBH 0, however often the
            // setup runs.
            Db.Exec("delete from BFCONFIG");
            Db.Exec("insert into BFCONFIG (JLBH,CUR_VAL) values (0,'7')");
        }
    }
}
