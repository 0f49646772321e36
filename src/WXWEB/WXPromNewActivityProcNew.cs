/*
 * Serves activity data from the CRMDB database for a subscriber identified by openId. It has four
 * jobs: listing the activities of the subscriber's store by date state, fetching one activity with
 * its goods and stores, toggling the subscriber's sign-up, and listing the activities the
 * subscriber is signed up to. Each public method opens its own connection and runs a chain of
 * queries through one reused DbCommand and StringBuilder. Each reports through out parameters plus
 * a bool that is true only when msg stays empty. WX_ACTDYJL rows keyed by ACTID and OPENID hold
 * the sign-up STATUS that ties the methods together, and the nested classes are the result shapes.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.Pub;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// 微信新活动处理
    /// </summary>
    public class WXPromNewActivityProcNew
    {
        /// <summary>
        /// Read once when the class is first used. A missing AppSettings key gives null, which
        /// Convert.ToBoolean turns into false, while any text other than true or false throws from
        /// the type initializer. The flag is passed to every DbUtils.GetString call below.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Binds the subscriber id under the name OPENID, which must match the name given to
        /// DbUtils.SpellSqlParameter in each query text. Callers clear com.Parameters first because
        /// the same command object carries several queries in turn.
        /// </summary>
        private static void AddOpenIdParameter(DbCommand com, string value)
        {
            DbParameter p = com.CreateParameter();
            p.ParameterName = "OPENID";
            // A null openId is sent as DBNull.Value. Under SQL null rules OPENID= then matches no
            // row, so lookups find nothing, and GetNewActivity falls back to the default store.
            p.Value = value == null ? (object)DBNull.Value : value;
            com.Parameters.Add(p);
        }

        /// <summary>
        /// 取新活动信息
        /// </summary>
        public static bool GetNewActivity(out string msg, out string ErrorMsg, out ActivityList ActivityList, string openId, string LX)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ActivityList = new ActivityList();
            // Parsed before any try block, so a non-numeric LX throws to the caller instead of
            // setting msg.
            int lx = Int32.Parse(LX); //0--执行中，1--已结束，2--今天结束
            DbConnection con = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand com = con.CreateCommand();
            StringBuilder Cmdtext = new StringBuilder();
            DbDataReader reader = null;
            try
            {
                // A failed Open sets msg, which skips the whole query block and makes the method
                // return false with ErrorMsg carrying the exception text.
                con.Open();
            }
            catch (System.Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                //-------------------------------------------------------------------
                try
                {
                    int MdId = 0;
                    // A fresh ActivityList has ActList null, so this always allocates the list
                    // that the reader loop below appends to.
                    if (ActivityList.ActList == null)
                    {
                        ActivityList.ActList = new List<NewActivity>();
                    }
                    Cmdtext.Length = 0;
                    Cmdtext.Append(" select WX_MDID from WX_USER where OPENID=");
                    // The placeholder spelled here for OPENID pairs with the parameter
                    // AddOpenIdParameter adds two lines later; renaming one without the other
                    // breaks the query.
                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                    Cmdtext.Append(" ");
                    com.CommandText = Cmdtext.ToString();
                    AddOpenIdParameter(com, openId);
                    reader = com.ExecuteReader();
                    // Only the first row is read. When the subscriber has no WX_USER row, MdId
                    // stays 0 and the fallback below runs.
                    if (reader.Read())
                    {
                        MdId = DbUtils.GetInt(reader, 0);
                    }
                    reader.Close();
                    // Cleared so the OPENID parameter is not carried into the fallback query,
                    // which has no placeholder for it.
                    com.Parameters.Clear();
                    // Fallback to the WX_MDDY row with the smallest WX_MDID. For example, rows 7
                    // and 3 give MdId 3, while an empty table leaves 0 and leads to the else
                    // branch message.
                    if (MdId == 0)
                    {
                        Cmdtext.Length = 0;
                        Cmdtext.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        com.CommandText = Cmdtext.ToString();
                        reader = com.ExecuteReader();
                        if (reader.Read())
                        {
                            MdId = DbUtils.GetInt(reader, 0);
                        }
                        reader.Close();

                    }
                    if (MdId > 0)
                    {
                        // Every branch binds dtoday.Date, which drops the time part. A server time
                        // of 15:30 compares as midnight of that same day.
                        DateTime dtoday = DbUtils.GetDbServerTime(com);
                        // A null store lookup sets msg but does not stop the queries. The list can
                        // therefore still be filled while the method returns false.
                        if (PromRuleSearcher.WXStorePool.GetStoreDetail(MdId) == null)
                        {
                            msg = "您订阅的门店有误，请重新订阅门店p";
                        }
                        com.Parameters.Clear();
                        // Each branch selects its own lx value as a literal LX column, so every
                        // row read below records the branch that produced it. Only rows with
                        // BJ_TY=0 and a WX_NEWACTIVITY_STORE link to MdId qualify in any branch.
                        if (lx == 0)  //执行中
                        {
                            Cmdtext.Length = 0;
                            // MdId is an int, so appending it inline yields only digits. For lx 0,
                            // both date bounds are bound as KSSJ and JSSJ with the same midnight
                            // value, so a row needs KSRQ on or before it and JSRQ after it.
                            Cmdtext.Append(" select ACTID,ACTNAME,INX,ACTIME,IMG,DESCRIBE,KSRQ,JSRQ,0 as LX from WX_NEWACTIVITY A where A.BJ_TY=0 and exists(select 1 from WX_NEWACTIVITY_STORE where ACTID=A.ACTID and MDID=").Append(MdId);
                            Cmdtext.Append(')');
                            Cmdtext.Append(" and KSRQ<= ");
                            DbUtils.SpellSqlParameter(con, Cmdtext, "", "KSSJ", "");
                            Cmdtext.Append(" and JSRQ> ");
                            DbUtils.SpellSqlParameter(con, Cmdtext, "", "JSSJ", "");
                            Cmdtext.Append(" order by INX");
                            com.CommandText = Cmdtext.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(com, "KSSJ", dtoday.Date);
                            DbUtils.AddDatetimeInputParameterAndValue(com, "JSSJ", dtoday.Date);
                        }
                        else if (lx == 1) //今天之前结束的活动
                        {
                            // lx 1 keeps rows whose JSRQ is before today's midnight. Together with
                            // lx 0 (JSRQ after) and lx 2 (JSRQ equal), a row whose JSRQ is exactly
                            // midnight today appears only under lx 2.
                            Cmdtext.Length = 0;
                            Cmdtext.Append(" select ACTID,ACTNAME,INX,ACTIME,IMG,DESCRIBE,KSRQ,JSRQ,1 as LX from WX_NEWACTIVITY A where A.BJ_TY=0 and exists(select 1 from WX_NEWACTIVITY_STORE where ACTID=A.ACTID and MDID=").Append(MdId);
                            Cmdtext.Append(')');
                            Cmdtext.Append(" and JSRQ< ");
                            DbUtils.SpellSqlParameter(con, Cmdtext, "", "JSSJ", "");
                            Cmdtext.Append(" order by INX");
                            com.CommandText = Cmdtext.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(com, "JSSJ", dtoday.Date);
                        }
                        else if (lx == 2)  //今天结束的活动
                        {
                            Cmdtext.Length = 0;
                            Cmdtext.Append(" select ACTID,ACTNAME,INX,ACTIME,IMG,DESCRIBE,KSRQ,JSRQ,2 as LX from WX_NEWACTIVITY A where A.BJ_TY=0 and exists(select 1 from WX_NEWACTIVITY_STORE where ACTID=A.ACTID and MDID=").Append(MdId);
                            Cmdtext.Append(')');
                            // Equality against midnight matches only JSRQ values stored with no
                            // time part. A JSRQ of today at 18:00 is later than midnight, so it
                            // falls under lx 0 instead, provided KSRQ also qualifies.
                            Cmdtext.Append(" and JSRQ= ");
                            DbUtils.SpellSqlParameter(con, Cmdtext, "", "JSSJ", "");
                            Cmdtext.Append(" order by INX");
                            com.CommandText = Cmdtext.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(com, "JSSJ", dtoday.Date);
                        }
                        // Rows arrive ordered by INX and are appended in that order. hdstatus
                        // keeps its default of -1 until the sign-up loop below fills it.
                        reader = com.ExecuteReader();
                        while (reader.Read())
                        {
                            NewActivity activity = new NewActivity();
                            activity.ACTID = DbUtils.GetInt(reader, 0);
                            activity.ACTNAME = DbUtils.GetString(reader, 1, V_CrmDbCharSetIsNotChinese, 200);
                            activity.INX = DbUtils.GetInt(reader, 2);
                            activity.ACTIME = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                            activity.IMG = DbUtils.GetString(reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                            activity.DESCRIBE = DbUtils.GetString(reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                            activity.KSRQ = DbUtils.GetDateTime(reader, 6);
                            activity.JSRQ = DbUtils.GetDateTime(reader, 7);
                            // LX echoes the branch literal, for example 2 for every row from the
                            // lx 2 query.
                            activity.LX = DbUtils.GetInt(reader, 8);
                            ActivityList.ActList.Add(activity);
                        }
                        reader.Close();
                        com.Parameters.Clear();
                        // One sign-up query runs per activity, so N activities cost N extra round
                        // trips. The reader is closed each time before the next ExecuteReader,
                        // since many ADO.NET providers allow only one open reader per connection.
                        for (int i = 0; i < ActivityList.ActList.Count; i++)
                        {
                            Cmdtext.Length = 0;//查询用户报名状态
                            Cmdtext.Append("select STATUS from WX_ACTDYJL");
                            Cmdtext.Append(" where  ACTID=").Append(ActivityList.ActList[i].ACTID).Append(" and OPENID=");
                            DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                            com.CommandText = Cmdtext.ToString();
                            // Clearing inside the loop keeps exactly one OPENID parameter on the
                            // command on every pass.
                            com.Parameters.Clear();
                            AddOpenIdParameter(com, openId);
                            reader = com.ExecuteReader();
                            // If several WX_ACTDYJL rows match, the last one read wins; with none,
                            // hdstatus stays -1.
                            while (reader.Read())
                            {
                                ActivityList.ActList[i].hdstatus = DbUtils.GetInt(reader, 0);//活动状态    
                            }
                            reader.Close();
                        }//end for
                    }
                    else
                    {
                        msg = "您目前还未选择门店，请先选择查看内容门店p";
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure inside the block ends here, including one from the store pool or
                    // a reader. msg gets a generic text. ErrorMsg adds the exception message and,
                    // for anything other than MyDbException, the SQL text that was last set.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + com.CommandText;
                    }
                }
                finally
                {
                    con.Close();
                }
                //---------------------------------------------------------------------
            }
            // True only when no step set msg. ActivityList is returned either way, possibly partly
            // filled.
            return msg.Length == 0;
        }

        /// <summary>
        /// 取新活动详细
        /// </summary>
        public static bool GetNewActivityDetail(out string msg, out string ErrorMsg, out ActivityDetail ActivityDetail, string AcID, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ActivityDetail = new ActivityDetail();
            // Parsed outside any try, so a non-numeric AcID throws to the caller before the
            // connection is opened.
            int acid = Int32.Parse(AcID);
            DbConnection con = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand com = con.CreateCommand();
            StringBuilder Cmdtext = new StringBuilder();
            DbDataReader reader = null;
            try
            {
                con.Open();
            }
            catch (System.Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                //-------------------------------------------------------------------
                try
                {
                    // A new ActivityDetail has both lists null, so these always allocate them. The
                    // result therefore carries empty lists rather than nulls when nothing matches.
                    if (ActivityDetail.item == null)
                    {
                        ActivityDetail.item = new List<ActivityDetailItem>();
                    }
                    if (ActivityDetail.itemSTORE == null)
                    {
                        ActivityDetail.itemSTORE = new List<ActivityDetailSTORE>();
                    }
                    Cmdtext.Length = 0;
                    Cmdtext.Append(" select ACTID,ACTNAME,ACTIME,IMG,DESCRIBE,KSRQ,JSRQ,HDNR from WX_NEWACTIVITY");
                    Cmdtext.Append(" where ACTID=").Append(acid);
                    com.CommandText = Cmdtext.ToString();
                    reader = com.ExecuteReader();
                    // An unknown ACTID yields no row and leaves the defaults (ACTID 0, empty
                    // strings, DateTime.MinValue), yet the method still returns true. If several
                    // rows match, the last one wins.
                    while (reader.Read())
                    {
                        ActivityDetail.ACTID = DbUtils.GetInt(reader, 0);
                        ActivityDetail.ACTNAME = DbUtils.GetString(reader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        ActivityDetail.ACTIME = DbUtils.GetString(reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        ActivityDetail.IMG = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        ActivityDetail.DESCRIBE = DbUtils.GetString(reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        ActivityDetail.KSRQ = DbUtils.GetDateTime(reader, 5);
                        ActivityDetail.JSRQ = DbUtils.GetDateTime(reader, 6);
                        ActivityDetail.HDNR = DbUtils.GetString(reader, 7, V_CrmDbCharSetIsNotChinese, 2000);
                    }
                    reader.Close();

                    Cmdtext.Length = 0;
                    // Goods come from WX_NEWACTIVITY_ITEM joined to WX_SP on SPID, so an item
                    // whose SPID has no WX_SP row is left out. acid is inlined as an int.
                    Cmdtext.Append(" select A.ACTID,A.SPID,B.SPDM,B.SPMC,B.SPJC,B.SPJG,B.LOGO from WX_NEWACTIVITY_ITEM A,WX_SP B where A.SPID=B.SPID and A.ACTID=").Append(acid);
                    com.CommandText = Cmdtext.ToString();
                    reader = com.ExecuteReader();
                    while (reader.Read())
                    {
                        ActivityDetailItem AcDetail = new ActivityDetailItem();
                        // Adding the entry before filling it works because the list holds the
                        // reference, so the fields set next show up in the list entry.
                        ActivityDetail.item.Add(AcDetail);
                        AcDetail.ACTID = DbUtils.GetInt(reader, 0);
                        AcDetail.SPID = DbUtils.GetInt(reader, 1);
                        AcDetail.SPDM = DbUtils.GetString(reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        AcDetail.SPMC = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        AcDetail.SPJC = DbUtils.GetString(reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        AcDetail.SPJG = DbUtils.GetString(reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        AcDetail.LOGO = DbUtils.GetString(reader, 6, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    reader.Close();

                    Cmdtext.Length = 0;
                    // Lists every store linked to the activity, not only the subscriber's own.
                    Cmdtext.Append(" select ACTID,MDID from WX_NEWACTIVITY_STORE where ACTID=").Append(acid);
                    com.CommandText = Cmdtext.ToString();
                    reader = com.ExecuteReader();
                    while (reader.Read())
                    {
                        ActivityDetailSTORE AcDetail = new ActivityDetailSTORE();
                        ActivityDetail.itemSTORE.Add(AcDetail);
                        AcDetail.ACTID = DbUtils.GetInt(reader, 0);
                        AcDetail.MDID = DbUtils.GetInt(reader, 1);
                    }
                    reader.Close();

                    Cmdtext.Length = 0;
                    Cmdtext.Append("select STATUS from WX_ACTDYJL");
                    Cmdtext.Append(" where  ACTID=").Append(acid).Append(" and OPENID=");
                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                    com.CommandText = Cmdtext.ToString();
                    com.Parameters.Clear();
                    AddOpenIdParameter(com, openId);
                    reader = com.ExecuteReader();
                    while (reader.Read())
                    {
                        // Stays -1 when the subscriber has no sign-up row.
                        ActivityDetail.hdstatus = DbUtils.GetInt(reader, 0);//活动  状态     
                    }
                    reader.Close();
                }
                catch (System.Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + com.CommandText;
                    }
                }
                finally
                {
                    con.Close();
                }
                //---------------------------------------------------------------------
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 报名操作
        /// </summary>
        public static bool SetNewActivityDY(out string msg, out string ErrorMsg, out int tp_status, string openId, string ACTID)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            // -1 is the no-row state. The SELECT below overwrites it with the stored STATUS, and
            // the switch then turns that into the new state returned to the caller.
            tp_status = -1;
            DbConnection con = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand com = con.CreateCommand();
            StringBuilder Cmdtext = new StringBuilder();
            DbDataReader reader = null;
            try
            {
                con.Open();
            }
            catch (System.Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                //-------------------------------------------------------------------
                try
                {
                    // One timestamp is taken before the transaction and written as DYSJ or QXSJ,
                    // whichever the switch uses.
                    DateTime dtoday = DbUtils.GetDbServerTime(com);
                    // Unlike the other methods, this parse sits inside the try. A non-numeric
                    // ACTID therefore ends in the catch with msg set and tp_status still -1.
                    int actId = Int32.Parse(ACTID);
                    Cmdtext.Length = 0;
                    Cmdtext.Append("select STATUS from WX_ACTDYJL");
                    Cmdtext.Append(" where ACTID=").Append(actId).Append(" and OPENID=");
                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                    com.CommandText = Cmdtext.ToString();
                    com.Parameters.Clear();
                    AddOpenIdParameter(com, openId);
                    reader = com.ExecuteReader();
                    // Only the first matching row is read, so its STATUS decides the action if
                    // duplicates exist.
                    if (reader.Read())
                    {
                        tp_status = DbUtils.GetInt(reader, 0); //报名状态-1未报名;0报名;1已取消
                    }
                    // The status read happens before the transaction begins, so the check and the
                    // write below are separate steps.
                    reader.Close();
                    if (msg.Length == 0)
                    {
                        // The command is enlisted in the transaction before it executes, so the
                        // single write and the Commit or Rollback below form one unit per call.
                        DbTransaction con_Trans = con.BeginTransaction();
                        try
                        {
                            com.Transaction = con_Trans;
                            // The switch is a toggle. A state of -1 inserts a row with STATUS 0
                            // and returns 0, a state of 0 updates to STATUS 1 and returns 1, and a
                            // state of 1 updates back to STATUS 0 and returns 0. Two calls for a
                            // new subscriber therefore give 0, then 1.
                            switch (tp_status)
                            {
                                case -1://新上报名
                                    com.Parameters.Clear();
                                    Cmdtext.Length = 0;
                                    // The values list is OPENID, then actId inlined, then the DYSJ
                                    // timestamp, then a literal 0 for STATUS.
                                    Cmdtext.Append("insert into WX_ACTDYJL(OPENID,ACTID,DYSJ,STATUS)");
                                    Cmdtext.Append("values(");
                                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                                    Cmdtext.Append(",").Append(actId);
                                    DbUtils.SpellSqlParameter(con, Cmdtext, ",", "DYSJ", "");
                                    Cmdtext.Append(",0");
                                    Cmdtext.Append(")");
                                    com.CommandText = Cmdtext.ToString();
                                    AddOpenIdParameter(com, openId);
                                    DbUtils.AddDatetimeInputParameterAndValue(com, "DYSJ", dtoday);
                                    if (com.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }

                                    break;
                                case 0://取消报名
                                    com.Parameters.Clear();
                                    Cmdtext.Length = 0;
                                    Cmdtext.Append(" update WX_ACTDYJL set");
                                    // Cancelling stamps QXSJ with the current time. Re-signing up
                                    // in case 1 also writes the current time to QXSJ rather than
                                    // clearing it.
                                    Cmdtext.Append(" STATUS=1,QXSJ=");
                                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "QXSJ", "");
                                    Cmdtext.Append(" where ACTID=").Append(actId).Append(" and OPENID=");
                                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                                    com.CommandText = Cmdtext.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(com, "QXSJ", dtoday);
                                    AddOpenIdParameter(com, openId);
                                    // Zero affected rows, for example if the row is gone after the
                                    // SELECT, sets msg so the transaction is rolled back below.
                                    if (com.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 1;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                case 1://继续报名
                                    com.Parameters.Clear();
                                    Cmdtext.Length = 0;
                                    Cmdtext.Append(" update WX_ACTDYJL set");
                                    Cmdtext.Append(" STATUS=0,QXSJ=");
                                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "QXSJ", "");
                                    Cmdtext.Append(" where ACTID=").Append(actId).Append(" and OPENID=");
                                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                                    com.CommandText = Cmdtext.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(com, "QXSJ", dtoday);
                                    AddOpenIdParameter(com, openId);

                                    if (com.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                // A stored STATUS other than -1, 0 or 1 is rejected without
                                // writing, and tp_status returns that stored value.
                                default: msg = "错误数据！"; break;
                            }
                            //-------------
                            if (msg.Length > 0)
                            {
                                // On rollback, tp_status still holds the status read before the
                                // switch, because only a successful write changes it.
                                con_Trans.Rollback();
                            }
                            else
                            {
                                con_Trans.Commit();
                            }
                        }
                        catch (Exception ex1)
                        {
                            // An exception during the write rolls back first and is rethrown to
                            // the outer catch, which turns it into msg and ErrorMsg.
                            con_Trans.Rollback();
                            throw ex1;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + com.CommandText;
                    }
                }
                finally
                {
                    con.Close();
                }
                //---------------------------------------------------------------------
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 取新活动报名--
        /// </summary>
        public static bool GetNewActivityDY(out string msg, out string ErrorMsg, out List<ActivityDetail> ActivityDetailList, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ActivityDetailList = new List<ActivityDetail>();
            DbConnection con = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand com = con.CreateCommand();
            StringBuilder Cmdtext = new StringBuilder();
            DbDataReader reader = null;
            try
            {
                con.Open();
            }
            catch (System.Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                //-------------------------------------------------------------------
                try
                {
                    // Lists only this OPENID's sign-ups with STATUS 0, ordered by the activity's
                    // INX. No BJ_TY or date filter applies here, unlike GetNewActivity.
                    Cmdtext.Length = 0;
                    Cmdtext.Append(" select A.ACTID,B.ACTNAME,B.ACTIME,B.IMG,B.DESCRIBE,B.KSRQ,B.JSRQ");
                    Cmdtext.Append(" from WX_ACTDYJL A,WX_NEWACTIVITY B");
                    Cmdtext.Append(" where A.ACTID=B.ACTID ");
                    Cmdtext.Append(" and A.OPENID=");
                    DbUtils.SpellSqlParameter(con, Cmdtext, "", "OPENID", "");
                    Cmdtext.Append(" and A.STATUS=0 order by B.INX");

                    com.CommandText = Cmdtext.ToString();
                    com.Parameters.Clear();
                    AddOpenIdParameter(com, openId);
                    reader = com.ExecuteReader();

                    while (reader.Read())
                    {
                        // Lists are created per row so the per-activity queries below can append
                        // without null checks.
                        ActivityDetail detail = new ActivityDetail();
                        detail.item = new List<ActivityDetailItem>();
                        detail.itemSTORE = new List<ActivityDetailSTORE>();

                        detail.ACTID = DbUtils.GetInt(reader, 0);

                        detail.ACTNAME = DbUtils.GetString(reader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        detail.ACTIME = DbUtils.GetString(reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        detail.IMG = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        detail.DESCRIBE = DbUtils.GetString(reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        detail.KSRQ = DbUtils.GetDateTime(reader, 5);
                        detail.JSRQ = DbUtils.GetDateTime(reader, 6);
                        detail.hdstatus = 0;//the query lists only sign-ups with STATUS 0
                        ActivityDetailList.Add(detail);
                    }
                    reader.Close();
                    com.Parameters.Clear();

                    // Three queries run per signed-up activity: goods, linked stores, and the
                    // sign-up count. Each reader is closed before the next one opens.
                    for (int i = 0; i < ActivityDetailList.Count; i++)
                    {
                        Cmdtext.Length = 0;
                        Cmdtext.Append(" select A.ACTID,A.SPID,B.SPDM,B.SPMC,B.SPJC,B.SPJG,B.LOGO from WX_NEWACTIVITY_ITEM A,WX_SP B where A.SPID=B.SPID and A.ACTID=").Append(ActivityDetailList[i].ACTID);
                        com.CommandText = Cmdtext.ToString();
                        reader = com.ExecuteReader();
                        while (reader.Read())
                        {
                            ActivityDetailItem AcDetail = new ActivityDetailItem();
                            AcDetail.ACTID = DbUtils.GetInt(reader, 0);
                            AcDetail.SPID = DbUtils.GetInt(reader, 1);
                            AcDetail.SPDM = DbUtils.GetString(reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                            AcDetail.SPMC = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                            AcDetail.SPJC = DbUtils.GetString(reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                            AcDetail.SPJG = DbUtils.GetString(reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                            AcDetail.LOGO = DbUtils.GetString(reader, 6, V_CrmDbCharSetIsNotChinese, 200);
                            ActivityDetailList[i].item.Add(AcDetail);
                        }
                        reader.Close();

                        Cmdtext.Length = 0;
                        Cmdtext.Append(" select ACTID,MDID from WX_NEWACTIVITY_STORE where ACTID=").Append(ActivityDetailList[i].ACTID);
                        com.CommandText = Cmdtext.ToString();
                        reader = com.ExecuteReader();
                        while (reader.Read())
                        {
                            ActivityDetailSTORE AcDetail = new ActivityDetailSTORE();
                            AcDetail.ACTID = DbUtils.GetInt(reader, 0);
                            AcDetail.MDID = DbUtils.GetInt(reader, 1);
                            ActivityDetailList[i].itemSTORE.Add(AcDetail);
                        }
                        reader.Close();

                        // Counts STATUS 0 rows from all subscribers for the activity. count(*)
                        // always returns one row, so scrs is set even when the count is 0.
                        Cmdtext.Length = 0;
                        Cmdtext.Append(" select count(*)");
                        Cmdtext.Append(" from WX_ACTDYJL where ACTID=").Append(ActivityDetailList[i].ACTID);
                        Cmdtext.Append(" and STATUS=0");
                        com.CommandText = Cmdtext.ToString();
                        reader = com.ExecuteReader();
                        if (reader.Read())
                        {
                            ActivityDetailList[i].scrs = DbUtils.GetInt(reader, 0);
                        }
                        reader.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    // As in the other methods, entries already added to ActivityDetailList stay in
                    // it when a later query fails.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + com.CommandText;
                    }
                }
                finally
                {
                    con.Close();
                }
                //---------------------------------------------------------------------
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// Result of GetNewActivity. ActList starts null and is allocated there before any rows are
        /// added.
        /// </summary>
        public class ActivityList
        {
            public List<NewActivity> ActList;
        }

        /// <summary>
        /// One row of GetNewActivity. The fields match the select columns in order, LX comes from
        /// the branch literal, and hdstatus is filled from WX_ACTDYJL afterwards.
        /// </summary>
        public class NewActivity
        {
            public int ACTID;
            public string ACTNAME = string.Empty;
            public int INX;
            public string ACTIME = string.Empty;
            public string IMG = string.Empty;
            public string DESCRIBE = string.Empty;
            public DateTime KSRQ = DateTime.MinValue;
            public DateTime JSRQ = DateTime.MinValue;
            public int BJ_TY;

            /// <summary>
            /// -1 means no WX_ACTDYJL row was found for this OPENID; otherwise it holds the stored
            /// STATUS.
            /// </summary>
            public int hdstatus = -1;
            public int LX;
        }

        /// <summary>
        /// Shared by two methods. GetNewActivityDetail fills HDNR, item, itemSTORE and hdstatus for
        /// one activity, leaving scrs 0. GetNewActivityDY fills item, itemSTORE and scrs for each
        /// signed-up activity, leaving HDNR empty.
        /// </summary>
        public class ActivityDetail
        {
            public int ACTID;
            public string ACTNAME = string.Empty;
            public string ACTIME = string.Empty;
            public string IMG = string.Empty;
            public string DESCRIBE = string.Empty;
            public DateTime KSRQ = DateTime.MinValue;
            public DateTime JSRQ = DateTime.MinValue;
            public string HDNR = string.Empty;
            /// <summary>
            /// Null until a method allocates it; both methods that build ActivityDetail assign
            /// empty lists before filling.
            /// </summary>
            public List<ActivityDetailItem> item;
            public List<ActivityDetailSTORE> itemSTORE;
            public int scrs;   //活动报名人数
            /// <summary>
            /// 0 signed up, 1 cancelled; -1, as in NewActivity, no sign-up row.
            /// </summary>
            public int hdstatus = -1;
        }

        /// <summary>
        /// One goods line of an activity, from WX_NEWACTIVITY_ITEM joined to WX_SP. SPJG is read
        /// through GetString like the text columns.
        /// </summary>
        public class ActivityDetailItem
        {
            public int ACTID;
            public int SPID;
            public string SPJC = string.Empty;
            public string SPDM = string.Empty;
            public string SPMC = string.Empty;
            public string SPJG = string.Empty;
            public string LOGO = string.Empty;
        }

        /// <summary>
        /// One WX_NEWACTIVITY_STORE link from activity ACTID to store MDID.
        /// </summary>
        public class ActivityDetailSTORE
        {
            public int ACTID;
            public int MDID;
        }

    }
}
