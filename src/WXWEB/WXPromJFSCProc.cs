/*
 * Reads and writes a WeChat member's points-mall data in CRMDB, keyed by the WeChat OPENID.
 * GetJFXX turns the OPENID into a member id from HYK_HYXX. It then reads the WCLJF balance from
 * HYK_JFZH and sums today's positive and negative WCLJFBD changes, taking "today" from the
 * database server's clock. SetWX_LPLovebyID finds the same member, refuses a second like of a gift
 * by that OPENID, and inserts the like inside a transaction. Both methods open their own
 * connection, report through msg and ErrorMsg, and return true only when msg stays empty; SqlText
 * prepares values that are spliced into quoted SQL literals.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class WXPromJFSCProc
    {
        #region 会员积分
        /// <summary>
        /// Result of GetJFXX: the member id, the WCLJF balance, and today's points added and used.
        /// </summary>
        public class JFSCZHXX
        {
            public int hyid;
            /// <summary>
            /// WCLJF from HYK_JFZH; set to 0 when the member has no account row there.
            /// </summary>
            public double wcljf;
            /// <summary>
            /// Sum of today's WCLJFBD values that are zero or greater.
            /// </summary>
            public double zjjf;
            /// <summary>
            /// Sum of today's negative WCLJFBD values, so when points were used it holds a negative
            /// total, not a positive count.
            /// </summary>
            public double jsjf;
        }
        /// <summary>
        /// 获得会员积分信息
        /// </summary>
        /// <param name="msg">返回提示信息</param>
        /// <param name="ErrorMsg">返回调试信息</param>
        /// <param name="JFSCZHXX">返回积分商城账户信息</param>
        public static bool GetJFXX(out string msg, out string ErrorMsg, out JFSCZHXX JFSCZHXX,  string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            // A new object is assigned before any query, so every return path hands back a
            // non-null object; fields the code never reached stay 0.
            JFSCZHXX = new JFSCZHXX();
            int hyid = 0;
            DbConnection Conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbCommand = Conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader dbReader = null; //数据读取器  
            // A failed Open only records msg and ErrorMsg; the msg.Length check below then skips
            // every query and the method returns false.
            try
            {
                Conn.Open();
            }
            catch (Exception error)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + error.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // The day window below is computed from the database server's clock rather
                    // than the web server's.
                    DateTime dt = DbUtils.GetDbServerTime(dbCommand);
                    //取会员信息
                    sb.Length = 0;
                    // The OPENID is embedded as a quoted literal after SqlText doubles its single
                    // quotes; the first row's HYID fills both the result and the local hyid used
                    // by the later queries.
                    sb.Append(" select HYID from HYK_HYXX where OPENID='").Append(SqlText(openId)).Append("'");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        JFSCZHXX.hyid = DbUtils.GetInt(dbReader, 0);
                        hyid = DbUtils.GetInt(dbReader, 0);
                    }
                    else
                    {
                        // No member row for this OPENID means an immediate false with only msg set
                        // and hyid left 0; the finally block still closes the connection.
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    dbReader.Close();

                    //积分商城累计积分
                    sb.Length = 0;
                    sb.Append(" select WCLJF from HYK_JFZH where HYID=").Append(hyid);
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        JFSCZHXX.wcljf = DbUtils.GetDouble(dbReader, 0);
                    }
                    else
                    {
                        JFSCZHXX.wcljf = 0;
                    }
                    dbReader.Close();
                    

                    //取当日增加积分
                    sb.Length = 0;
                    // CLSJ1 and CLSJ2 bound the server's current day as a half-open range. At
                    // 15:30 on some day, CLSJ1 is that day's midnight and CLSJ2 is the next
                    // midnight, which the "<" test excludes.
                    sb.Append(" select sum(WCLJFBD) from HYK_JFBDJLMX where WCLJFBD>=0 and HYID=").Append(hyid);
                    sb.Append(" and CLSJ>= "); DbUtils.SpellSqlParameter(Conn, sb, "", "CLSJ1", "");
                    sb.Append(" and CLSJ< "); DbUtils.SpellSqlParameter(Conn, sb, "", "CLSJ2", "");
                    dbCommand.CommandText = sb.ToString();
                    DbUtils.AddDatetimeInputParameterAndValue(dbCommand, "CLSJ1", dt.Date);
                    DbUtils.AddDatetimeInputParameterAndValue(dbCommand, "CLSJ2", dt.Date.AddDays(1));
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        JFSCZHXX.zjjf = DbUtils.GetDouble(dbReader, 0);
                    }
                    else
                    {
                        JFSCZHXX.zjjf = 0;
                    }
                    dbReader.Close();

                    // The parameters must be cleared here because the next query adds CLSJ1 and
                    // CLSJ2 again under the same names.
                    dbCommand.Parameters.Clear();

                    //取当日使用积分
                    sb.Length = 0;
                    // Same day window as the query above, but over negative changes only.
                    sb.Append(" select sum(WCLJFBD) from HYK_JFBDJLMX where WCLJFBD<0 and HYID=").Append(hyid);
                    sb.Append(" and CLSJ>= "); DbUtils.SpellSqlParameter(Conn, sb, "", "CLSJ1", "");
                    sb.Append(" and CLSJ< "); DbUtils.SpellSqlParameter(Conn, sb, "", "CLSJ2", "");
                    dbCommand.CommandText = sb.ToString();
                    DbUtils.AddDatetimeInputParameterAndValue(dbCommand, "CLSJ1", dt.Date);
                    DbUtils.AddDatetimeInputParameterAndValue(dbCommand, "CLSJ2", dt.Date.AddDays(1));
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        JFSCZHXX.jsjf = DbUtils.GetDouble(dbReader, 0);
                    }
                    else
                    {
                        JFSCZHXX.jsjf = 0;
                    }
                    dbReader.Close();

                }
                catch (Exception error)
                {
                    msg = "微信服务处理出错";
                    // MyDbException messages are kept as they are; any other error also appends
                    // the SQL text that was running, which shows which of the queries failed.
                    if (error is MyDbException)
                    {
                        ErrorMsg = msg + " " + error.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + error.Message + " " + dbCommand.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }

            return (msg.Length == 0);
        }
        #endregion
        /// <summary>
        /// 礼品点赞
        /// </summary>
        public static bool SetWX_LPLovebyID(out string msg, out string ErrorMsg, string openId, string lpid)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            DbConnection Conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbCommand = Conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader dbReader = null; //数据读取器  
            try
            {
                Conn.Open();
            }
            catch (Exception error)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + error.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    #region 取时间
                    DateTime dt = DbUtils.GetDbServerTime(dbCommand);
                    #endregion

                    int hyid = 0;
                    //取会员信息
                    sb.Length = 0;
                    sb.Append(" select HYID from HYK_HYXX");
                    sb.Append(" where OPENID='").Append(SqlText(openId)).Append("'");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        hyid = DbUtils.GetInt(dbReader, 0);
                    }
                    dbReader.Close();
                    // hyid stays 0 when no HYK_HYXX row matches, and that case is reported as not
                    // being a member.
                    if (hyid <= 0)
                    {
                        msg = "您不是会员，无法进行点赞操作，请前往我的会员卡进行开卡/绑卡操作";
                        return false;
                    }
                    //判断不重复
                    int nCounts = 0;
                    sb.Length = 0;
                    //同一会员,同一礼品id,重复点赞验证
                    sb.Append(" select count(*) from WX_LP_LOVE where ");
                    // The duplicate test matches on LPID and OPENID together; any existing row for
                    // that pair ends the call with msg set and nothing inserted.
                    sb.Append(" LPID='").Append(SqlText(lpid)).Append("'  and OPENID='").Append(SqlText(openId)).Append("'");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        nCounts = DbUtils.GetInt(dbReader, 0);
                    }
                    dbReader.Close();

                    //大于0
                    if (nCounts > 0)
                    {
                        msg = "此礼品您已经赞过";
                        return false;
                    }
                    if (msg.Length == 0)
                    {
                        // The insert runs in its own transaction; any exception rolls it back and
                        // is rethrown, so the outer catch sets msg and ErrorMsg.
                        DbTransaction cyTran = Conn.BeginTransaction();
                        try
                        {
                            // The command has to be enlisted in the transaction, since ADO.NET
                            // providers generally reject a command on a connection with a pending
                            // transaction unless its Transaction is set.
                            dbCommand.Transaction = cyTran;
                            dbCommand.Parameters.Clear();

                            //写入礼品点赞记录
                            sb.Length = 0;
                            sb.Append("insert into WX_LP_LOVE(OPENID,LPID,DJSJ,HYID)");
                            sb.Append("values(");
                            sb.Append("'").Append(SqlText(openId));
                            sb.Append("','").Append(SqlText(lpid)).Append("'");
                            // DJSJ, the like time, is bound as a parameter holding the server time
                            // read at the start; HYID is appended as a plain number.
                            DbUtils.SpellSqlParameter(Conn, sb, ",", "DJSJ", "");
                            sb.Append(",").Append(hyid);
                            sb.Append(")");
                            dbCommand.CommandText = sb.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(dbCommand, "DJSJ", dt);
                            dbCommand.ExecuteNonQuery();
                            if (msg.Length > 0)
                            {
                                cyTran.Rollback();
                            }
                            else
                            {
                                cyTran.Commit();
                            }
                        }
                        catch (Exception err)
                        {
                            cyTran.Rollback();
                            throw err;
                        }
                    }
                }
                catch (Exception error)
                {
                    msg = "微信服务处理出错";
                    if (error is MyDbException)
                    {
                        ErrorMsg = msg + " " + error.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + error.Message + " " + dbCommand.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal. Null passes
        /// through unchanged, and StringBuilder.Append of a null string adds nothing, which leaves
        /// an empty literal.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
