/*
 * Backs the WeChat complaint and suggestion pages: lists stores and complaint types, lists a
 * visitor's past records, and stores a new record. Each method opens its own CRMDB connection and
 * binds openId and free text as parameters. Each returns true only when msg is empty; msg carries
 * user-facing text and ErrorMsg adds detail. The submit methods first require a member row for the
 * openId, then refuse a duplicate of the same type. They insert one WX_TSJL row whose number,
 * dates and clerk come from SeqGenerator, database server time and configuration.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Static methods only; each call is independent and shares no state beyond the configuration
    /// flag.
    /// </summary>
    public class WXPromTSProc
    {
        /// <summary>
        /// Read once at first use; a missing setting gives false. The flag is passed to every
        /// charset-aware string read and parameter below.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Returns every WX_MDDY row as a store entry, in whatever order the database yields them;
        /// an empty table gives an empty list and true.
        /// </summary>
        public static bool GetMDlist(
            out string msg,
            out string ErrorMsg,
            out List<MDList> ListMD)
        {
            msg = String.Empty;
            ErrorMsg = String.Empty;
            ListMD = new List<MDList>();

            string sDbConnName = "CRMDB";
            DbConnection Conn = BravaLia.Pub.CyDbConnManager.GetDbConnection(sDbConnName);
            DbCommand Cmd = Conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader Dr = null;

            // A failed open sets msg, so the query block is skipped and the method returns false.
            try { Conn.Open(); }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {
                    sbSql.Append(" select WX_MDID,MDMC,IMG from WX_MDDY");

                    Cmd.CommandText = sbSql.ToString();
                    Dr = Cmd.ExecuteReader();
                    while (Dr.Read())
                    {
                        MDList md = new MDList();
                        md.mdid = BravaLia.Pub.DbUtils.GetInt(Dr, 0);
                        // Store names use the charset-aware read; the logo path is read as stored.
                        md.mdmc = BravaLia.Pub.DbUtils.GetString(Dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                        md.logo = BravaLia.Pub.DbUtils.GetString(Dr, 2);
                        ListMD.Add(md);
                    }
                    Dr.Close();

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText;
                    }
                    // Returns straight from the catch, while the finally below still closes the
                    // connection.
                    return false;
                }
                finally
                {
                    //执行完释放数据库资源
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }

        /// <summary>
        /// 查询投诉记录
        /// </summary>
        public static bool GetTSnr(
            out string msg,
            out string ErrorMsg,
            out List<TSNR12> Listtsnr,
            string openId)
        {
            // GetTSnr lists every WX_TSJL record for the openId, with no ORDER BY, so callers get
            // the database's order. An unknown openId gives an empty list and true.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            Listtsnr = new List<TSNR12>();


            string sDbConnName = "CRMDB";
            DbConnection Conn = BravaLia.Pub.CyDbConnManager.GetDbConnection(sDbConnName);
            DbCommand Cmd = Conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader Dr = null;

            try { Conn.Open(); }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    sbSql.Length = 0;
                    sbSql.Append(" select TSRQ,STATUS,TSNR,TSLX,CLYJ from WX_TSJL ");
                    sbSql.Append(" where OPENID");
                    // Appends "=" and a named placeholder after OPENID; the value is bound two
                    // lines down under the same name.
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    sbSql.Append(" ");

                    Cmd.CommandText = sbSql.ToString();
                    // The command is fresh here, but clearing keeps the parameter list limited to
                    // the one OPENID value bound next.
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    while (Dr.Read())
                    {
                        TSNR12 ts = new TSNR12();
                        ts.TSRQ = BravaLia.Pub.DbUtils.GetDateTime(Dr, 0);
                        ts.status = BravaLia.Pub.DbUtils.GetInt(Dr, 1);
                        // Complaint text and reply use the charset-aware read with a larger length
                        // argument than the other text fields in this class.
                        ts.tsnr = BravaLia.Pub.DbUtils.GetString(Dr, 2, V_CrmDbCharSetIsNotChinese, 1000);
                        ts.iTSLX = BravaLia.Pub.DbUtils.GetInt(Dr, 3);
                        ts.CLYJ = BravaLia.Pub.DbUtils.GetString(Dr, 4, V_CrmDbCharSetIsNotChinese, 1000);
                        Listtsnr.Add(ts);
                    }
                    Dr.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText;
                    }

                    return false;
                }
                finally
                {
                    //执行完释放数据库资源
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }

        /// <summary>
        /// 微信投诉
        /// </summary>
        /// <param name="TSLX">投诉类型</param>
        /// <param name="sTSNR">投诉内容</param>
        public static bool SetTsxx(
            out string msg, out string ErrorMsg,
            string openId, string sTSNR,
            int MDID, int TSLX,
            string NAME, string DH)
        {
            // SetTsxx stores a complaint (type 1) or suggestion (type 2) submitted with the
            // caller's own name and phone. It requires a member row for openId and refuses a
            // second record of the same type while one is still at status 0. The insert runs in a
            // transaction that commits when it succeeds; any exception rolls it back and is
            // reported through the outer catch.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            string sDbConnName = "CRMDB";
            DbConnection Conn = BravaLia.Pub.CyDbConnManager.GetDbConnection(sDbConnName);
            DbCommand Cmd = Conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader Dr = null;

            try { Conn.Open(); }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {
                    // Database server time supplies both TSRQ (date part only) and DJSJ (full
                    // time) of the inserted record.
                    DateTime dt = BravaLia.Pub.DbUtils.GetDbServerTime(Cmd);
                    int HYID = 0, iTXFS = 1;

                    sbSql.Length = 0;
                    // Membership check by openId; no matching row leaves HYID 0.
                    sbSql.Append("select HYID from HYK_HYXX ");
                    sbSql.Append(" where OPENID");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    Cmd.CommandText = sbSql.ToString();
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    if (Dr.Read())
                    {
                        HYID = BravaLia.Pub.DbUtils.GetInt(Dr, 0);
                    }
                    Dr.Close();

                    // Non-members get this message and the method returns before any further
                    // query.
                    if (HYID <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }

                    sbSql.Length = 0;

                    if (msg.Length != 0)
                    {
                        return false;
                    }

                    sbSql.Length = 0;
                    // Looks for an open record (STATUS=0) of this type for this openId. A handled
                    // record does not block a new submission, but an open one does.
                    sbSql.Append("select 1 from WX_TSJL ");
                    sbSql.Append(" where TSLX=").Append(TSLX).Append(" and  OPENID");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    sbSql.Append(" and STATUS=0");
                    Cmd.CommandText = sbSql.ToString();
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    if (Dr.Read())
                    {
                        string stslx = "";
                        // Only types 1 and 2 have a label; any other type leaves the label blank
                        // in the message.
                        if (TSLX == 1)
                        {
                            stslx = "投诉";
                        }
                        else if (TSLX == 2)
                        {
                            stslx = "建议";
                        }
                        msg = "您已经提交" + stslx + "，请查询投诉记录处理完成后再次提交！";

                    }
                    Dr.Close();

                    if (msg.Length == 0)
                    {
                        string sHYKTYPE = ConfigurationManager.AppSettings["hyktype"];
                        // The clerk id, clerk name and other values are read from configuration
                        // for every insert; a missing userid converts to 0.
                        int iDJR = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
                        string sDJRMC = ConfigurationManager.AppSettings["username"];
                        string czdd = ConfigurationManager.AppSettings["czdd"];
                        // The record number is drawn before the transaction, so it is consumed
                        // even if the insert later fails.
                        int iPCXH = SeqGenerator.GetSeq("WX_TSJL");
                        DbTransaction Tran = Conn.BeginTransaction();
                        try
                        {
                            Cmd.Transaction = Tran;
                            Cmd.Parameters.Clear();

                            sbSql.Length = 0;
                            // Column order here must match the values appended below: literal
                            // numbers for JLBH, TSLX, MDID, HYID and DJR, named placeholders for
                            // the rest, and a literal STATUS of 0.
                            sbSql.Append("insert into WX_TSJL(JLBH,TSLX,TSRQ,LXDH,GKXM,MDID,HYID,OPENID,TSNR,DJR,DJRMC,DJSJ,STATUS)");
                            sbSql.Append("values(");
                            sbSql.Append("").Append(iPCXH);
                            sbSql.Append(",").Append(TSLX);
                            // Each placeholder named here receives its value from the
                            // Add...Parameter call with the same name after the command text is
                            // set.
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "TSRQ");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "LXDH");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "GKXM");
                            sbSql.Append(",").Append(MDID);
                            sbSql.Append(",").Append(HYID);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "OPENID");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "TSNR");
                            sbSql.Append(",").Append(iDJR);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "DJRMC");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "DJSJ");
                            sbSql.Append(",0");
                            sbSql.Append(")");
                            Cmd.CommandText = sbSql.ToString();
                            BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(Cmd, "TSRQ", dt.Date);
                            // Phone and name are bound with length 40, openId with 100 and the
                            // complaint text with 400; these lengths go to DbUtils with the value.
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "LXDH", DH, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "GKXM", NAME, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 400, "TSNR", sTSNR, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "DJRMC", sDJRMC, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(Cmd, "DJSJ", dt);


                            Cmd.ExecuteNonQuery();
                            // msg is still empty at this point, so a successful insert commits.
                            if (msg.Length > 0)
                            {
                                Tran.Rollback();
                            }
                            else
                            {
                                Tran.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rolls back, then rethrows so the outer catch fills msg and ErrorMsg.
                            Tran.Rollback();
                            throw ex;
                        }

                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText;
                    }

                    return false;
                }
                finally
                {
                    //执行完释放数据库资源
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }


        /// <summary>
        /// 微信投诉--更改投诉处理方式
        /// </summary>
        /// <param name="TSLX">投诉类型</param>
        /// <param name="sTSNR">投诉内容</param>
        public static bool SetTsxxNew(
            out string msg, out string ErrorMsg,
            string openId, string sTSNR,
            int MDID, int TSLX,
            string NAME, string DH)
        {
            // SetTsxxNew follows the same steps and writes the same columns as SetTsxx. It differs
            // only in the labels used in the duplicate-submission message, which cover types 1 to
            // 6.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            string sDbConnName = "CRMDB";
            DbConnection Conn = BravaLia.Pub.CyDbConnManager.GetDbConnection(sDbConnName);
            DbCommand Cmd = Conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader Dr = null;

            try { Conn.Open(); }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {
                    DateTime dt = BravaLia.Pub.DbUtils.GetDbServerTime(Cmd);
                    int HYID = 0, iTXFS = 1;

                    sbSql.Length = 0;
                    sbSql.Append("select HYID from HYK_HYXX ");
                    sbSql.Append(" where OPENID");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    Cmd.CommandText = sbSql.ToString();
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    if (Dr.Read())
                    {
                        HYID = BravaLia.Pub.DbUtils.GetInt(Dr, 0);
                    }
                    Dr.Close();

                    if (HYID <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }

                    sbSql.Length = 0;

                    // Returns false for non-members; the finally below still closes the
                    // connection.
                    if (msg.Length != 0)
                    {
                        return false;
                    }

                    sbSql.Length = 0;
                    sbSql.Append("select 1 from WX_TSJL ");
                    sbSql.Append(" where TSLX=").Append(TSLX).Append(" and  OPENID");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    sbSql.Append(" and STATUS=0");
                    Cmd.CommandText = sbSql.ToString();
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    if (Dr.Read())
                    {
                        // Types 1 to 6 each have a label in this message; any other type gets an
                        // empty label.
                        string stslx = "";
                        if (TSLX == 1)
                        {
                            stslx = "购物流程";
                        }
                        else if (TSLX == 2)
                        {
                            stslx = "售后服务";
                        }
                        else if (TSLX == 3)
                        {
                            stslx = "物流问题";
                        }
                        else if (TSLX == 4)
                        {
                            stslx = "卡券使用";
                        }
                        else if (TSLX == 5)
                        {
                            stslx = "服务投诉";
                        }
                        else if (TSLX == 6)
                        {
                            stslx = "意见建议";
                        }

                        msg = "您已经提交" + stslx + "，请查询投诉记录处理完成后再次提交！";

                    }
                    Dr.Close();

                    if (msg.Length == 0)
                    {
                        string sHYKTYPE = ConfigurationManager.AppSettings["hyktype"];
                        int iDJR = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
                        string sDJRMC = ConfigurationManager.AppSettings["username"];
                        string czdd = ConfigurationManager.AppSettings["czdd"];
                        int iPCXH = SeqGenerator.GetSeq("WX_TSJL");
                        DbTransaction Tran = Conn.BeginTransaction();
                        try
                        {
                            Cmd.Transaction = Tran;
                            Cmd.Parameters.Clear();

                            sbSql.Length = 0;
                            // Same insert as SetTsxx, with status 0 and the caller-supplied name
                            // and phone.
                            sbSql.Append("insert into WX_TSJL(JLBH,TSLX,TSRQ,LXDH,GKXM,MDID,HYID,OPENID,TSNR,DJR,DJRMC,DJSJ,STATUS)");
                            sbSql.Append("values(");
                            sbSql.Append("").Append(iPCXH);
                            sbSql.Append(",").Append(TSLX);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "TSRQ");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "LXDH");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "GKXM");
                            sbSql.Append(",").Append(MDID);
                            sbSql.Append(",").Append(HYID);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "OPENID");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "TSNR");
                            sbSql.Append(",").Append(iDJR);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "DJRMC");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "DJSJ");
                            sbSql.Append(",0");
                            sbSql.Append(")");
                            Cmd.CommandText = sbSql.ToString();
                            BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(Cmd, "TSRQ", dt.Date);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "LXDH", DH, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "GKXM", NAME, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 400, "TSNR", sTSNR, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "DJRMC", sDJRMC, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(Cmd, "DJSJ", dt);


                            Cmd.ExecuteNonQuery();
                            if (msg.Length > 0)
                            {
                                Tran.Rollback();
                            }
                            else
                            {
                                Tran.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rolls back and rethrows so the outer catch fills msg and ErrorMsg.
                            Tran.Rollback();
                            throw ex;
                        }

                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText;
                    }

                    return false;
                }
                finally
                {
                    //执行完释放数据库资源
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }


        /// <summary>
        /// 微信投诉--投诉类型
        /// </summary>
        public static bool GetWX_TXLX(
            out string msg, out string ErrorMsg,
            out List<TSList> TSList)
        {
            DateTime dt = DateTime.Now;
            // GetWX_TXLX returns every row of WX_TSLXDEF as a complaint type with its name and
            // remark; an empty table gives an empty list and true.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            TSList = new List<TSList>();

            string sDbConnName = "CRMDB";
            DbConnection Conn = BravaLia.Pub.CyDbConnManager.GetDbConnection(sDbConnName);
            DbCommand Cmd = Conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader Dr = null;

            try { Conn.Open(); }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {
                    sbSql.Length = 0;
                    sbSql.Append(" select LXID,LXMC,BZ from WX_TSLXDEF ");

                    Cmd.CommandText = sbSql.ToString();
                    Dr = Cmd.ExecuteReader();
                    while (Dr.Read())
                    {
                        TSList ts = new TSList();
                        ts.TSLXID = BravaLia.Pub.DbUtils.GetInt(Dr, 0);
                        // Both the type name and the remark use the charset-aware read.
                        ts.LXMC = BravaLia.Pub.DbUtils.GetString(Dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                        ts.BZ = BravaLia.Pub.DbUtils.GetString(Dr, 2, V_CrmDbCharSetIsNotChinese, 200);
                        TSList.Add(ts);
                    }
                    Dr.Close();

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText;
                    }
                    // Returns false from inside the catch; the finally still runs and closes the
                    // connection.
                    return false;
                }
                finally
                {
                    //执行完释放数据库资源
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }

        /// <summary>
        /// 微信投诉--投诉记录
        /// </summary>
        public static bool SetWX_TXJL(
        out string msg, out string ErrorMsg,
        string openId, int iTSLX, string sTSNR)
        {
            // SetWX_TXJL stores a record whose name, phone and sex come from the member's own data
            // rather than from the caller. It refuses any second record of the same type for this
            // openId, whatever that record's status.
            msg = String.Empty;
            ErrorMsg = String.Empty;

            string sDbConnName = "CRMDB";
            DbConnection Conn = BravaLia.Pub.CyDbConnManager.GetDbConnection(sDbConnName);
            DbCommand Cmd = Conn.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader Dr = null;

            try { Conn.Open(); }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {
                    DateTime dt = BravaLia.Pub.DbUtils.GetDbServerTime(Cmd);
                    int HYID = 0, iTXFS = 1, iXB = 0;
                    string sHYMC = string.Empty, sTXDH = string.Empty;

                    sbSql.Length = 0;
                    // Inner join with HYK_GRXX, so a member without a personal-info row is treated
                    // like a non-member and gets HYID 0.
                    sbSql.Append("select A.HYID,A.HY_NAME,B.SJHM,B.SEX from HYK_HYXX A, HYK_GRXX B ");
                    sbSql.Append(" where A.HYID=B.HYID and  A.OPENID");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    Cmd.CommandText = sbSql.ToString();
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    if (Dr.Read())
                    {
                        HYID = BravaLia.Pub.DbUtils.GetInt(Dr, 0);
                        sHYMC = BravaLia.Pub.DbUtils.GetString(Dr, 1, V_CrmDbCharSetIsNotChinese, 100);
                        sTXDH = BravaLia.Pub.DbUtils.GetString(Dr, 2);
                        iXB = BravaLia.Pub.DbUtils.GetInt(Dr, 3);
                    }
                    Dr.Close();

                    if (HYID <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }

                    if (msg.Length != 0)
                    {
                        return false;
                    }

                    sbSql.Length = 0;
                    sbSql.Append("select 1 from WX_TSJL ");
                    // Unlike SetTsxx there is no STATUS filter here, so any earlier record of this
                    // type blocks a new one, even a handled one.
                    sbSql.Append(" where TSLX=").Append(iTSLX).Append(" and  OPENID");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, "=", "OPENID");
                    Cmd.CommandText = sbSql.ToString();
                    Cmd.Parameters.Clear();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    Dr = Cmd.ExecuteReader();
                    if (Dr.Read())
                    {
                        msg = "对不起！此类型您已投诉过了，请选择其他类型！";
                    }
                    Dr.Close();

                    if (msg.Length == 0)
                    {
                        string sHYKTYPE = ConfigurationManager.AppSettings["hyktype"];
                        int iDJR = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
                        string sDJRMC = ConfigurationManager.AppSettings["username"];
                        string czdd = ConfigurationManager.AppSettings["czdd"];
                        int iPCXH = SeqGenerator.GetSeq("WX_TSJL");
                        DbTransaction Tran = Conn.BeginTransaction();
                        try
                        {
                            Cmd.Transaction = Tran;
                            Cmd.Parameters.Clear();

                            sbSql.Length = 0;
                            // This insert also fills SEX and a literal TSFS of 1, and omits MDID;
                            // the values below follow this column order.
                            sbSql.Append("insert into WX_TSJL(JLBH,TSRQ,LXDH,GKXM,SEX,HYID,OPENID,TSFS,TSLX,TSNR,DJR,DJRMC,DJSJ,STATUS)");
                            sbSql.Append("values(");
                            sbSql.Append("").Append(iPCXH);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "TSRQ");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "LXDH");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "GKXM");
                            sbSql.Append(",").Append(iXB);
                            sbSql.Append(",").Append(HYID);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "OPENID");
                            sbSql.Append(",1");
                            sbSql.Append(",").Append(iTSLX);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "TSNR");
                            sbSql.Append(",").Append(iDJR);
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "DJRMC");
                            BravaLia.Pub.DbUtils.SpellSqlParameter(Conn, sbSql, ",", "DJSJ");
                            sbSql.Append(",0");
                            sbSql.Append(")");
                            Cmd.CommandText = sbSql.ToString();
                            BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(Cmd, "TSRQ", dt.Date);
                            // The member's stored phone and name fill LXDH and GKXM.
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "LXDH", sTXDH, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "GKXM", sHYMC, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                            // The complaint text is bound with length 10000 here, against 400 in
                            // the other submit methods.
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 10000, "TSNR", sTSNR, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(Cmd, 40, "DJRMC", sDJRMC, V_CrmDbCharSetIsNotChinese);
                            BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(Cmd, "DJSJ", dt);


                            Cmd.ExecuteNonQuery();
                            if (msg.Length > 0)
                            {
                                Tran.Rollback();
                            }
                            else
                            {
                                Tran.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rolls back, then rethrows so the outer catch reports the error.
                            Tran.Rollback();
                            throw ex;
                        }

                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText;
                    }

                    return false;
                }
                finally
                {
                    //执行完释放数据库资源
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }
    }
}
