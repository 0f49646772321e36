/*
 * Serves the WeChat booking pages from the CRMDB database. It lists the bookable services of TYPE
 * 1 with their booked headcount, shows one service together with the caller's own booking, and
 * creates or toggles that booking. Every method opens its own connection and runs several queries
 * in order through one command and one StringBuilder, so each reader is closed before the next
 * ExecuteReader. Failures come back through out msg, the text shown to the user, and ErrorMsg, the
 * detail for logs, and each method returns true only when msg is still empty. Members are found by
 * OPENID in HYK_HYXX, and bookings live in WX_YDFWJL, keyed by service ID and OPENID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Data.Common;
using BravaLia.Pub;
using System.Configuration;


namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// 预约处理类
    /// </summary>
    public class WXPromYYProc
    {
        /// <summary>
        /// Read once, when the class is first used. A missing setting converts to false, and text
        /// that is not a boolean makes type initialization throw. The flag goes with most DbUtils
        /// string reads and with every string parameter below.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        /// <summary>
		/// 微信获取预约列表
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="ErrorMsg"></param>
		/// <param name="Lyylist"></param>
		/// <returns></returns>
        public static bool GetWX_YYList(out string msg, out string ErrorMsg, out List<yylist> Lyylist)
        {
            // Builds the list in two passes: first every TYPE 1 definition in INX order, then one
            // sum query per item to fill zrs. The out values are set first, so callers get empty
            // strings and an empty list even when the connection fails.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            Lyylist = new List<yylist>();

            // The connection is opened in its own try, so a failure only sets msg. The msg check
            // below then skips every query, and finally still runs Close.
            DbConnection dbconn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = dbconn.CreateCommand();
            StringBuilder sbSQL = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbconn.Open();
            }
            catch (Exception ce)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ce.Message;
            }

            try
            {
                // An empty msg here means the connection opened.
                if (msg.Length == 0)
                {
                    //获取列表
                    sbSQL.Length = 0;
                    // The column order fixes the ordinals read below: 0 is ID, 1 is MC, 2 is IMG,
                    // 3 is YYTM, 4 is YYNR, 5 is XXNR, 6 is ADDRESS and 7 is MDID.
                    sbSQL.Append(" select ID,MC,IMG,YYTM,YYNR,XXNR,ADDRESS,MDID from WX_YDFWDEF "); 
                    sbSQL.Append(" where TYPE=1 order by INX");
                    cmd.CommandText = sbSQL.ToString();
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        yylist y = new yylist();
                        // The item can be added before its fields are set because yylist is a
                        // reference type, which the assignment through Lyylist[i] further down
                        // also requires.
                        Lyylist.Add(y);
                        y.iID = DbUtils.GetInt(dr, 0);
                        // GetString gets a length for each column: 200 for the name, time and
                        // address, 1000 for YYNR and 100000 for XXNR. IMG is read without the flag
                        // or a length.
                        y.name = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                        y.img = DbUtils.GetString(dr, 2);
                        y.sTime = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 200);
                        y.sContent = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 1000);
                        y.sNR = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 100000);
                        y.address = DbUtils.GetString(dr, 6, V_CrmDbCharSetIsNotChinese, 200);
                        y.StoreId = DbUtils.GetInt(dr, 7);
                    }
                    // The reader must be closed here, because the headcount queries reuse the same
                    // command and connection.
                    dr.Close();
                    //获取员额
                    for (int i = 0; i < Lyylist.Count; i++)
                    {
                        // Each item costs one extra statement, so 10 services mean 10 sum queries
                        // after the list query.
                        sbSQL.Length = 0;
                        // The headcount is the sum of all members' booked (STATUS 0) rows.
                        sbSQL.Append(" select sum(CJRS) from WX_YDFWJL ");
                        // iID is an int read from the database, and it is appended into the SQL
                        // text rather than bound as a parameter.
                        sbSQL.Append(" where STATUS=0 and ID=" ).Append(Lyylist[i].iID );
                        cmd.CommandText = sbSQL.ToString();
                        dr = cmd.ExecuteReader();
                        // An aggregate without GROUP BY returns one row, so Read succeeds even
                        // when no booking exists. What GetInt returns for the null sum is up to
                        // DbUtils.
                        if (dr.Read())
                        {
                            Lyylist[i].zrs = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                    }

                }
            }
            catch (Exception e3)
            {
                // For MyDbException only the message is kept. Any other exception also appends
                // cmd.CommandText, the last statement assigned before the failure.
                msg = "微信服务处理出错";
                if (e3 is MyDbException)
                {
                    ErrorMsg = msg + " " + e3.Message;
                }
                else
                {
                    ErrorMsg = msg + " " + e3.Message + " " + cmd.CommandText;
                }
            }
            finally
            {
                // Runs after success and after failure, so the connection taken above is closed in
                // both cases.
                dbconn.Close();
            }

          
            // True means the list was loaded, even if it is empty.
            return msg.Length == 0;
        }
        /// <summary>
        /// 查询预约详情
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="detail"></param>
        /// <param name="id"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public static bool GetWX_YYDetail(out string msg, out string ErrorMsg, out yylist detail, int id, string openId)
        {
            // The steps run in this order: member check, definition, headcount, a check on iID,
            // then the caller's own booking. A failed member check does not stop the later reads.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            detail = new yylist();

            DbConnection dbconn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = dbconn.CreateCommand();
            StringBuilder sbSQL = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbconn.Open();
            }
            catch (Exception ce)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ce.Message;
            }

            try
            {
                if (msg.Length == 0)
                {
                    // HyId stays 0 when no HYK_HYXX row matches the OPENID, which is what the <= 0
                    // test catches.
                    int HyId = 0;
                    //判断是否会员
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append("select HYID from HYK_HYXX  ");
                    sbSQL.Append(" where OPENID");
                    // Appends "=" and the OPENID placeholder after the column name. The next call
                    // binds the caller's openId to it.
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        HyId = DbUtils.GetInt(dr, 0);
                    }
                    dr.Close();
                    // Only msg is set here and execution goes on, so detail is still filled for a
                    // non-member. The method then returns false unless the iID check below
                    // replaces msg.
                    if (HyId <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }
                    //获取列表
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append(" select ID,MC,IMG,YYTM,YYNR,XXNR,ADDRESS,MDID from WX_YDFWDEF ");
                    // id comes from the caller as an int and is appended into the SQL text. If no
                    // row matches, detail.iID keeps whatever the new yylist holds, and the <= 0
                    // test below relies on that.
                    sbSQL.Append(" where ID=").Append(id);
                    cmd.CommandText = sbSQL.ToString();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        detail.iID = DbUtils.GetInt(dr, 0);
                        detail.name = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                        detail.img = DbUtils.GetString(dr, 2);
                        detail.sTime = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 200);
                        detail.sContent = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 1000);
                        detail.sNR = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 100000);
                        detail.address = DbUtils.GetString(dr, 6, V_CrmDbCharSetIsNotChinese, 200);
                        detail.StoreId = DbUtils.GetInt(dr, 7);
                    }

                    dr.Close();
                    //获取员额
                    sbSQL.Length = 0;
                    sbSQL.Append(" select sum(CJRS) from WX_YDFWJL ");
                    sbSQL.Append(" where STATUS=0 and ID=").Append(id);
                    cmd.CommandText = sbSQL.ToString();
                    dr = cmd.ExecuteReader();
                    // This sums the booked (STATUS 0) rows with this ID of all members.
                    if (dr.Read())
                    {
                        detail.zrs = DbUtils.GetInt(dr, 0);
                    }
                    dr.Close();

                    // Returning inside the try still runs finally, so the connection is closed.
                    // This message replaces any member message set above.
                    if (detail.iID <= 0)
                    {
                        msg = "请重新选择预约内容";
                        return false; 
                    }


                    //查询本人是否预约
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    // Reads the caller's own row for this service: STATUS, BJ_CJ (a value of 1 is
                    // what SetWX_YY refuses to change) and the caller's CJRS. With no row, the
                    // three detail fields are left untouched.
                    sbSQL.Append(" select STATUS,BJ_CJ,CJRS from WX_YDFWJL ");
                    sbSQL.Append(" where ID=").Append(id);
                    sbSQL.Append(" and OPENID");
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        detail.iStatus = DbUtils.GetInt(dr, 0);
                        detail.iBJ = DbUtils.GetInt(dr, 1);
                        detail.cjrs = DbUtils.GetInt(dr, 2);
                    }
                    dr.Close();
                }
            }
            catch (Exception e3)
            {
                // Same mapping as in the list method: the SQL text is added only for exceptions
                // that are not MyDbException.
                msg = "微信服务处理出错";
                if (e3 is MyDbException)
                {
                    ErrorMsg = msg + " " + e3.Message;
                }
                else
                {
                    ErrorMsg = msg + " " + e3.Message + " " + cmd.CommandText;
                }
            }
            finally
            {
                dbconn.Close();

            }


            return msg.Length == 0;
        }
        /// <summary>
        /// 预约操作
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="detail"></param>
        /// <param name="openId"></param>
        /// <param name="yyjl"></param>
        /// <returns></returns>
        public static bool SetWX_YY(out string msg, out string ErrorMsg, out yylist detail, string openId, yyjl yyjl)
        {
            // Creates or toggles the caller's booking for yyjl.id. With no row it inserts a
            // booking with STATUS 0, STATUS 0 flips to 1, STATUS 1 flips back to 0, and a row with
            // BJ_CJ 1 is refused. detail only reports the new iStatus and iBJ.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            detail = new yylist();


            // Checked before any connection is made, so an id of 0 or less costs no database work.
            if (yyjl.id <= 0)
            {
                msg = "页面信息错误，请返回重新选择预约内容";
                return false;
            }
            DbConnection dbconn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = dbconn.CreateCommand();
            StringBuilder sbSQL = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbconn.Open();
            }
            catch (Exception ce)
            {
                // In this method msg itself carries the connection message, and ErrorMsg repeats
                // it with the exception text.
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ce.Message;
            }
            try
            {
                if (msg.Length == 0)
                {
                    // The database server time is used for both RQ and DJSJ, so the stamps come
                    // from the database clock, not the web server's.
                    DateTime dt = DbUtils.GetDbServerTime(cmd);
                   
                    int HyId = 0;
                    string Gkxm = string.Empty;
               
                    string cellPhoneNum = string.Empty;
                    
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    // This is an outer join on HYK_GRXX. A member with no HYK_GRXX row keeps HyId
                    // and Gkxm with the phone empty; a non-member leaves HyId 0 and is refused.
                    sbSQL.Append(" select A.HYID,A.HY_NAME,B.SJHM from HYK_HYXX A, HYK_GRXX B ");
                    sbSQL.Append(" where A.HYID=B.HYID(+) and A.OPENID");
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        HyId = DbUtils.GetInt(dr, 0);
                        Gkxm = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 30);
                        cellPhoneNum = DbUtils.GetString(dr, 2);
                    }
                    dr.Close();
                    // Returning here skips all booking work, and finally still closes the
                    // connection.
                    if (HyId <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                        return false;
                    }
                    // A value of -1 means no WX_YDFWJL row exists for this service and OPENID, and
                    // it selects the insert branch of the switch below.
                    int vStatus = -1;
                    int iJLBH = 0;
                    int vBJ_CJ = 0;
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append("select STATUS,JLBH,BJ_CJ from WX_YDFWJL");
                    sbSQL.Append(" where ID=").Append(yyjl.id).Append(" and OPENID");
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        vStatus = DbUtils.GetInt(dr, 0);
                        iJLBH = DbUtils.GetInt(dr, 1);
                        vBJ_CJ = DbUtils.GetInt(dr, 2);
                    }
                    // BJ_CJ is checked before the transaction starts. The updates repeat the check
                    // with BJ_CJ<>1, so a row that was locked in between is not changed.
                    if (vBJ_CJ == 1)
                    {
                        msg = "已接受预约，不可取消";
                        return false;
                    }

                    dr.Close();
                    // Always true at this point, because every earlier failure has already
                    // returned.
                    if (msg.Length == 0)
                    {
                        // A new record number is drawn only when no row exists. An existing row
                        // keeps its JLBH, which the updates do not touch.
                        if (iJLBH <= 0)
                        {
                            iJLBH = SeqGenerator.GetSeq("WX_YDFWJL");
                        }

                        // All three branches write inside this transaction, and a non-empty msg
                        // after the switch rolls it back.
                        DbTransaction Myt = dbconn.BeginTransaction();
                        try
                        {
                            cmd.Transaction = Myt;
                            switch (vStatus)
                            {
                                // New bookings start with STATUS 0 and BJ_CJ 0, so they count
                                // toward the headcount at once. CJRS and MDID come from the
                                // caller's yyjl.
                                case -1://插预约信息
                                    cmd.Parameters.Clear();
                                    sbSQL.Length = 0;
                                    sbSQL.Append("insert into WX_YDFWJL(JLBH,ID,OPENID,RQ");
                                    sbSQL.Append(" ,HYID,GKXM,LXDH");
                                    sbSQL.Append(" ,DJSJ,STATUS,BJ_CJ,CJRS,MDID)");
                                    sbSQL.Append("values(");
                                    sbSQL.Append(" ").Append(iJLBH);
                                    sbSQL.Append(" ,").Append(yyjl.id);
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, ",", "OPENID", "");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, ",", "RQ", "");
                                    sbSQL.Append(",").Append(HyId);
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, ",", "GKXM", "");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, ",", "LXDH", "");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, ",", "DJSJ", "");
                                    sbSQL.Append(",0");
                                    sbSQL.Append(",0");
                                    sbSQL.Append(",").Append(yyjl.cjrs);
                                    sbSQL.Append(",").Append(yyjl.mdid);
                                    sbSQL.Append(")");
                                    cmd.CommandText = sbSQL.ToString();
                                    // Parameters are added in the order their placeholders appear:
                                    // OPENID, RQ, GKXM, LXDH, DJSJ.
                                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", dt);
                                    DbUtils.AddStrInputParameterAndValue(cmd, 40, "GKXM", Gkxm, V_CrmDbCharSetIsNotChinese);
                                    DbUtils.AddStrInputParameterAndValue(cmd, 40, "LXDH", cellPhoneNum, V_CrmDbCharSetIsNotChinese);
                                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", dt);
                                    if (cmd.ExecuteNonQuery() > 0)
                                    {
                                        detail.iStatus = 0;
                                        detail.iBJ = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                // A booked row (STATUS 0) becomes STATUS 1, which removes it from
                                // the headcount sums, and CJRS is reset to 1 rather than kept.
                                case 0: //更新
                                    cmd.Parameters.Clear();
                                    sbSQL.Length = 0;
                                    sbSQL.Append(" update WX_YDFWJL set");
                                    sbSQL.Append(" STATUS=1,BJ_CJ=0,RQ=");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "", "RQ", "");
                                    sbSQL.Append(" ,CJRS=1");
                                    sbSQL.Append(" where ID=").Append(yyjl.id).Append(" and OPENID");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", "");
                                    sbSQL.Append(" and BJ_CJ<>1");
                                    cmd.CommandText = sbSQL.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", dt);
                                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                                    // Zero rows means BJ_CJ became 1 after the earlier read. The
                                    // refusal message is set and the transaction rolls back.
                                    if (cmd.ExecuteNonQuery() > 0)
                                    {
                                        detail.iStatus = 1;
                                        detail.iBJ = 0;
                                    }
                                    else
                                    {
                                        msg = "已接受预约，不可取消";
                                    }
                                    break;
                                // STATUS 1 goes back to 0 with the caller's new CJRS, so booking
                                // again can change the party size. For example, a yyjl.cjrs of 3
                                // adds 3 to the service's headcount.
                                case 1://更新
                                    cmd.Parameters.Clear();
                                    sbSQL.Length = 0;
                                    sbSQL.Append(" update WX_YDFWJL set");
                                    sbSQL.Append(" STATUS=0,BJ_CJ=0,RQ=");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "", "RQ", "");
                                    sbSQL.Append(" ,CJRS=").Append(yyjl.cjrs);
                                    sbSQL.Append(" where ID=").Append(yyjl.id).Append(" and OPENID");
                                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", "");
                                    sbSQL.Append(" and BJ_CJ<>1");
                                    cmd.CommandText = sbSQL.ToString();

                                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", dt);
                                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);

                                    if (cmd.ExecuteNonQuery() > 0)
                                    {
                                        detail.iStatus = 0;
                                        detail.iBJ = 0;
                                    }
                                    else
                                    {
                                        msg = "已接受预约，不可取消";
                                    }
                                    break;
                                // Any other stored STATUS is rejected, and the transaction rolls
                                // back.
                                default:
                                    msg = "错误数据！";
                                    break;
                            }

                            if (msg.Length > 0)
                            {
                                Myt.Rollback();
                            }
                            else
                            {
                                Myt.Commit();
                            }
                        }
                        catch (Exception e1)
                        {
                            // A database error inside the switch is rolled back here before the
                            // outer catch turns it into msg and ErrorMsg.
                            Myt.Rollback();
                            throw e1;
                        }
                    }
                }
            }
            catch (Exception e3)
            {
                msg = "微信服务处理出错";
                if (e3 is MyDbException)
                {
                    ErrorMsg = msg + " " + e3.Message;
                }
                else
                {
                    ErrorMsg = msg + " " + e3.Message + " " + cmd.CommandText;
                }
            }
            finally
            {
                dbconn.Close();
            }


            
            return msg.Length == 0;

        }
    }

}
