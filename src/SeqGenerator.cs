/*
 * Issues sequence numbers from per-name counters kept in the BHZT table, one row per TBLNAME. Each
 * variant opens its own connection and transaction, then moves the name's row up by a step. If
 * that update touches no row, it inserts one; otherwise it reads the new value back. It then
 * commits and closes the connection whatever the outcome. The variants differ only in how they
 * shape the result: a database id in the digits above the eighth, a base read from BFCONFIG, or
 * the bare counter. The two HYK wrappers call GetSeq(string) under one shared lock.
 */
using System;
using System.Data.Common;
using System.Text;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom
{
    public class SeqGenerator
    {
        /// <summary>
        /// Shared by both HYK wrappers, so their calls run one at a time within the process, even
        /// across the two wrappers. The other public methods take no lock.
        /// </summary>
        private static object sync = new object();

        //单引号转义
        private static string SqlStr(string value)
        {
            // Doubles single quotes so the name stays inside the quoted SQL literal, so a'b
            // becomes a''b. Null passes through, and StringBuilder appends nothing for it.
            return value == null ? null : value.Replace("'", "''");
        }

        //生成流水号
        public static int GetSeq(string tableName)
        {
            // Uses the "CRMDB" connection. The database id is read from
            // WXServerPlatform.CurrentDbId once the connection is open.
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand comm = conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            int dbId = 0;
            int seqVal = 1;

            try
            {
                conn.Open();
                dbId = BravaLia.CrmWeb.Prom.WeXin.WXServerPlatform.CurrentDbId;

                DbDataReader dr = null;
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    comm.Transaction = tran;

                    sbSql.Length = 0;
                    sbSql.Append("update BHZT set REC_NUM = REC_NUM+1 where TBLNAME = '").Append(SqlStr(tableName)).Append("'");
                    comm.CommandText = sbSql.ToString();

                    // Zero affected rows means no counter exists for this name yet. The inserted
                    // row starts at 1, matching the initial seqVal, so no read-back is needed.
                    if (comm.ExecuteNonQuery() == 0)
                    {
                        sbSql.Length = 0;
                        sbSql.Append("insert into BHZT (TBLNAME,REC_NUM) values ('")
                            .Append(SqlStr(tableName)).Append("', 1)");
                        comm.CommandText = sbSql.ToString();

                        comm.ExecuteNonQuery();
                    }
                    else
                    {
                        sbSql.Length = 0;
                        sbSql.Append("select REC_NUM from BHZT where TBLNAME = '")
                            .Append(SqlStr(tableName)).Append("'");
                        comm.CommandText = sbSql.ToString();

                        // The read runs inside the same transaction, so it returns the value this
                        // call has just set.
                        dr = comm.ExecuteReader();
                        if (dr.Read())
                            seqVal = DbUtils.GetInt(dr, 0);
                        dr.Close();
                    }
                    tran.Commit();
                }
                catch (Exception e)
                {
                    // Rollback undoes the increment or insert, so a failed call consumes no
                    // number. The exception is then rethrown to the caller.
                    tran.Rollback();
                    throw (e);
                }
            }
            finally
            {
                conn.Close();
            }
            // The database id sits above the lower eight digits: dbId 3 with counter 42 gives
            // 300000042. The parts stay separate only while the counter is below 100000000, and
            // the sum must fit in an int.
            return (dbId * 100000000) + seqVal;
        }

        /// <summary>
        /// Lets the caller choose the step and the connection name. A new name's counter starts at
        /// iStep rather than 1.
        /// </summary>
        public static int GetSeq2(string tableName, int iStep=1, String sDBConnName = "CRMDB")
        {
            DbConnection conn = CyDbConnManager.GetDbConnection(sDBConnName);
            DbCommand comm = conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            int seqVal = iStep;
            int iDBRecNum = 0;

            try
            {
                conn.Open();

                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    comm.Transaction = tran;

                    // 增加从数据库中直接取流水流的功能
                    sbSql.Append("SELECT CUR_VAL from BFCONFIG where JLBH=0");
                    comm.CommandText = sbSql.ToString();

                    DbDataReader dr1 = comm.ExecuteReader();
                    while (dr1.Read())
                    {
                        // CUR_VAL is read as a string and parsed as an int. With several matching
                        // rows the last one read wins; with none, the base stays 0.
                        iDBRecNum = Convert.ToInt32(dr1.GetString(0));
                    }
                    dr1.Close();


                    sbSql.Length = 0;
                    sbSql.Append("update BHZT set REC_NUM = REC_NUM+").Append(iStep).Append(" where TBLNAME = '").Append(SqlStr(tableName)).Append("'");
                    comm.CommandText = sbSql.ToString();

                    if (comm.ExecuteNonQuery() == 0)
                    {
                        sbSql.Length = 0;
                        sbSql.Append("insert into BHZT (TBLNAME,REC_NUM) values ('")
                            .Append(SqlStr(tableName)).Append("', ").Append(iStep).Append(")");
                        comm.CommandText = sbSql.ToString();

                        comm.ExecuteNonQuery();
                    }
                    else
                    {
                        sbSql.Length = 0;
                        sbSql.Append("select REC_NUM from BHZT where TBLNAME = '")
                            .Append(SqlStr(tableName)).Append("'");
                        comm.CommandText = sbSql.ToString();

                        DbDataReader dr = comm.ExecuteReader();
                        if (dr.Read())
                            seqVal = dr.GetInt32(0);
                        dr.Close();
                    }
                    tran.Commit();
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    throw (e);
                }
            }
            finally
            {
                conn.Close();
            }
            // Adds the BFCONFIG base to the counter: base "1000", previous counter 5 and step 2
            // give 1007.
            return iDBRecNum + seqVal;
        }

        /// <summary>
        /// Performs the same increment-or-insert as GetSeq(string) but returns the bare counter,
        /// with no database-id prefix.
        /// </summary>
        public static int GetSeq_CD(string tableName)
        {
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand comm = conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            int seqVal = 1;

            try
            {
                conn.Open();

                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    comm.Transaction = tran;

                    sbSql.Length = 0;
                    sbSql.Append("update BHZT set REC_NUM = REC_NUM+1 where TBLNAME = '").Append(SqlStr(tableName)).Append("'");
                    comm.CommandText = sbSql.ToString();

                    if (comm.ExecuteNonQuery() == 0)
                    {
                        sbSql.Length = 0;
                        sbSql.Append("insert into BHZT (TBLNAME,REC_NUM) values ('")
                            .Append(SqlStr(tableName)).Append("', 1)");
                        comm.CommandText = sbSql.ToString();

                        comm.ExecuteNonQuery();
                    }
                    else
                    {
                        sbSql.Length = 0;
                        sbSql.Append("select REC_NUM from BHZT where TBLNAME = '")
                            .Append(SqlStr(tableName)).Append("'");
                        comm.CommandText = sbSql.ToString();

                        DbDataReader dr = comm.ExecuteReader();
                        if (dr.Read())
                            seqVal = DbUtils.GetInt(dr, 0);
                        dr.Close();
                    }
                    tran.Commit();
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    throw (e);
                }
            }
            finally
            {
                conn.Close();
            }
            return seqVal;
        }
        /// <summary>
        /// 获取特殊键值
        /// 第1位为db_Id，后8位为流水号
        /// </summary>
        /// <param name="connName">数据库连接名字</param>
        /// <param name="dbId">数据库Id</param>
        /// <param name="tableName">表名</param>
        /// <param name="step">步长</param>
        /// <returns></returns>
        public static int GetSeq(string connName, int dbId, string tableName, int step)
        {
            // A newly created row holds step as its value, so the first call for a name returns
            // step itself.
            int seqVal = step;

            StringBuilder bld = new StringBuilder(200);
            DbConnection conn = CyDbConnManager.GetDbConnection(connName);
            DbCommand comm = conn.CreateCommand();
            try
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();

                try
                {
                    comm.Transaction = tran;

                    // The counter moves by step, and the value read back afterwards is the counter
                    // after that addition.
                    bld.Append("update BHZT set REC_NUM = REC_NUM+").Append(step).Append(" where TBLNAME = '").Append(SqlStr(tableName)).Append("'");
                    comm.CommandText = bld.ToString();

                    if (comm.ExecuteNonQuery() == 0)
                    {
                        bld.Length = 0;
                        bld.Append("insert into BHZT (TBLNAME,REC_NUM) values ('")
                            .Append(SqlStr(tableName)).Append("', ").Append(step).Append(")");

                        comm.CommandText = bld.ToString();
                        comm.ExecuteNonQuery();
                    }
                    else
                    {
                        bld.Length = 0;
                        bld.Append("select REC_NUM from BHZT where TBLNAME = '")
                            .Append(SqlStr(tableName)).Append("'");

                        comm.CommandText = bld.ToString();
                        DbDataReader dr = comm.ExecuteReader();
                        if (dr.Read())
                        {
                            seqVal = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                    }

                    tran.Commit();
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    throw (e);
                }
            }
            finally
            {
                conn.Close();
            }

            // Uses the same digit layout as GetSeq(string), so dbId 2 with counter 15 gives
            // 200000015.
            return dbId * 100000000 + seqVal;
        }

        /// <summary>
        /// The lock only orders callers in this process that go through these two wrappers.
        /// </summary>
        public static int GetSeqHYK_XFJL()
        {
            lock (sync)
            {
                return GetSeq("HYK_XFJL");
            }
        }

        public static int GetSeqHYK_JYCL()
        {
            lock (sync)
            {
                return GetSeq("HYK_JYCL");
            }
        }
    }
}
