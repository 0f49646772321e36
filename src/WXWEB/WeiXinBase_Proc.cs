/*
 * Holds the static database routines behind the WeChat member features: reading a prompt text by
 * type, unbinding an openid from a member record, and posting coupon and point changes for gift
 * and coupon exchanges. FindString_WenXinTiShi and CancelBind_ByOpenid each open and close their
 * own "CRMDB" connection. The posting methods run every statement on a DbCommand the caller
 * supplies, and never commit or roll back themselves. ProcGiftPointExChange writes the exchange
 * records, then calls ProcSetCoupon and ProcCoupon for coupons, and finally deducts points through
 * ProcAccount and ProcPointCount. ProcPointExchangeBill adds points the same way. Errors reach the
 * caller through msg or as exceptions.
 */
using System;
using System.Data;
using System.Configuration;
using System.Text;
using System.Data.Common;
using BravaLia.Pub;
using System.Collections.Generic;
using BravaLia.CrmWeb.Prom.WeXin;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Every member is static, so the operator settings below are read once per process, when the
    /// type is first used, and are shared by all calls.
    /// </summary>
    public class WeiXinBase_Proc
    {
        /// <summary>
        /// Convert.ToInt32 of a missing setting gives 0. The value fills the DJR, ZXR and SHR
        /// operator columns of the bills written below.
        /// </summary>
        static int userid = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
        /// <summary>
        /// Bound as the 40-character DJRMC, ZXRMC and SHRMC parameters on the bill rows.
        /// </summary>
        static string username = ConfigurationManager.AppSettings["username"];
        /// <summary>
        /// Written as a quoted literal into the CZDD column, and into BGDDDM of the gift row.
        /// </summary>
        static string czdd = ConfigurationManager.AppSettings["czdd"];
        /// <summary>
        /// Passed unchanged to every DbUtils string read and string parameter in this class. A
        /// missing setting gives false.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Reads the WXTS text stored for Type into ts, under a global limit on concurrent clients.
        /// Returns true when msg stays empty. A missing row also returns true, with ts left empty.
        /// </summary>
        public static bool FindString_WenXinTiShi(out string msg, out string ts, int Type)
        {
            msg = string.Empty;
            ts = string.Empty;

            // The counter is raised before the check, so the value compared already counts this
            // call. For example, with maxpool 50, a returned count of 51 makes the call busy.
            if (PromRuleSearcher.clientCount.Inc(1) > Convert.ToInt32(ConfigurationManager.AppSettings["maxpool"]))
            {

                msg = "系统繁忙，请稍后再试！";

                // Undoes the increment at once, because the finally that releases the slot is
                // reached only when msg is empty. This pairs each Inc with exactly one Dec.
                PromRuleSearcher.clientCount.Dec(1);
            }

            if (msg.Length == 0)
            {
                try
                {
                    DbConnection dbConnection;
                    DbCommand dbCommand;
                    StringBuilder spellSql;
                    DbDataReader reader;
                    dbConnection = CyDbConnManager.GetDbConnection("CRMDB");
                    dbCommand = dbConnection.CreateCommand();
                    spellSql = new StringBuilder();
                    reader = null;

                    try
                    {
                        // A failed Open is logged with a millisecond timestamp. It leaves msg set,
                        // so the query below is skipped and false is returned.
                        dbConnection.Open();
                    }
                    catch (Exception ex)
                    {
                        string sErrInfo = string.Empty;
                        msg = "数据库连接出错";
                        sErrInfo = msg + " " + ex.Message;
                        WXServerPlatform.WriteErrorLog("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sErrInfo);
                    }
                    //检查基础数据齐全
                    if (msg.Length == 0)
                    {
                        try
                        {
                            spellSql.Length = 0;
                            // Type is an int, so only digits are appended. For example, Type 3
                            // gives "where TYPE=3". Only the first row returned is read.
                            spellSql.Append(" select WXTS from WX_WXTS where  TYPE=" + Type);

                            dbCommand.CommandText = spellSql.ToString();
                            reader = dbCommand.ExecuteReader();
                            if (reader.Read())
                            {
                                // Column 0 is read with a length argument of 10000.
                                ts = DbUtils.GetString(reader, 0, V_CrmDbCharSetIsNotChinese, 10000);
                            }

                            reader.Close();
                        }
                        catch (Exception ex)
                        {
                            string sErrInfo = string.Empty;
                            msg = "微信服务处理出错";
                            // For MyDbException only its message is logged. Any other exception
                            // also logs the SQL text that was running.
                            if (ex is MyDbException)
                            {
                                sErrInfo = msg + " " + ex.Message;
                            }
                            else
                            {
                                sErrInfo = msg + " " + ex.Message + " " + dbCommand.CommandText;
                            }

                            WXServerPlatform.WriteErrorLog("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sErrInfo);
                        }
                        finally
                        {
                            // Closes the connection whether the read succeeded or threw.
                            dbConnection.Close();
                        }
                    }
                }
                finally
                {
                    // Releases the slot taken at the Inc call. It still runs when getting the
                    // connection or creating the command throws, and that exception then
                    // propagates to the caller.
                    PromRuleSearcher.clientCount.Dec(1);
                }
            }
            return msg.Length == 0;
        }
        /// <summary>
        /// Clears the OPENID of the member rows bound to openId and records one audit row in
        /// WX_CANCELHYXX, in one transaction. msg holds the user message and ErrorMsg the technical
        /// detail. Returns true only when msg stays empty.
        /// </summary>
        public static bool CancelBind_ByOpenid(out string msg, out string ErrorMsg, string openId)
        {

            msg = string.Empty;
            ErrorMsg = string.Empty;

            DbConnection dbConnection;
            DbCommand dbCommand;

            StringBuilder spellSql;
            DbDataReader reader;
            DbTransaction trans;
            dbConnection = CyDbConnManager.GetDbConnection("CRMDB");
            dbCommand = dbConnection.CreateCommand();
            spellSql = new StringBuilder();
            reader = null;


            try
            {
                // A failed Open puts the exception text in ErrorMsg and skips all further work.
                // Unlike the prompt lookup, nothing is logged here.
                dbConnection.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {

                    //检查会员是不是绑定了
                    int iHYID = 0;
                    // These locals hide the static fields of the same name, reading the same
                    // settings again on every call.
                    int userid = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
                    string username = ConfigurationManager.AppSettings["username"];
                    string hyk_no = "";
                    int hyktype = 0;
           

                    spellSql.Length = 0;
                    spellSql.Append(" select HYID,OPENID,HYK_NO,HYKTYPE from HYK_HYXX");
                    // Builds the WHERE clause for OPENID through DbUtils. The value then goes in
                    // as the OPENID parameter added below, not as SQL text.
                    DbUtils.SpellSqlParameter(dbCommand.Connection, spellSql, " WHERE ", "OPENID", "=");


                    dbCommand.CommandText = spellSql.ToString();
                    // The one command is reused for every statement, so its parameters are cleared
                    // before each new statement's values are bound.
                    dbCommand.Parameters.Clear();
                    DbUtils.AddStrInputParameterAndValue(dbCommand, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    reader = dbCommand.ExecuteReader();
                    // Without a matching member, iHYID, hyk_no and hyktype keep 0, "" and 0. The
                    // update count decides the outcome.
                    if (reader.Read())
                    {
                        iHYID = DbUtils.GetInt(reader, 0);
                        // Reads column 1 (OPENID) and discards it. Only HYID, HYK_NO and HYKTYPE
                        // are kept.
                        DbUtils.GetString(reader, 1);
                        hyk_no = DbUtils.GetString(reader, 2);
                        hyktype = DbUtils.GetInt(reader, 3);
                    }

                    reader.Close();
                    dbCommand.Parameters.Clear();

                    if (msg.Length == 0)
                    {
                        // Takes the timestamp from the database server, not the web host, for the
                        // DJSJ column of the audit row.
                        System.DateTime dtSerTime = DbUtils.GetDbServerTime(dbCommand);//系统时间

                        // The sequence number for the audit row's JLBH is drawn before the
                        // transaction starts.
                        int seqOut_Wxcancel = SeqGenerator.GetSeq("WX_CANCELHYXX");
                        trans = dbConnection.BeginTransaction();
                        try
                        {
                            // Both the update and the audit insert run inside trans, so they are
                            // committed or rolled back together.
                            dbCommand.Transaction = trans;
                            dbCommand.Parameters.Clear();

                            spellSql.Length = 0;
                            spellSql.Append(" update HYK_HYXX set");
                            spellSql.Append(" OPENID=NULL");

                            DbUtils.SpellSqlParameter(dbCommand.Connection, spellSql, " where ", "OPENID", "=");
                            dbCommand.CommandText = spellSql.ToString();
                            DbUtils.AddStrInputParameterAndValue(dbCommand, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                            // n counts every row whose OPENID matched, and all of them are
                            // cleared. When n is 0 the member was not bound, and the transaction
                            // is rolled back with the unbind-failed message.
                            int n = dbCommand.ExecuteNonQuery();
                            if (n>0)
                            {
                               
                                dbCommand.Parameters.Clear();
                                spellSql.Length = 0;
                                spellSql.Append("insert into WX_CANCELHYXX(JLBH,HYID,OPENID, DJSJ, DJR, DJRMC,HYK_NO,HYKTYPE)");
                                // The audit row records only the first member row read by the
                                // lookup, even if the update cleared several rows.
                                spellSql.Append("  values(").Append(seqOut_Wxcancel);
                                spellSql.Append(",").Append(iHYID);
                                // These calls add placeholders named OPENID, DJSJ and DJRMC. Their
                                // names must match the parameters bound after the text is set.
                                DbUtils.SpellSqlParameter(dbCommand.Connection, spellSql, ",", "OPENID", "");
                                DbUtils.SpellSqlParameter(dbCommand.Connection, spellSql, ",", "DJSJ", "");
                                spellSql.Append(",").Append(userid);
                                DbUtils.SpellSqlParameter(dbCommand.Connection, spellSql, ",", "DJRMC", "");
                                // HYK_NO goes in as a quoted literal and HYKTYPE as a number, both
                                // taken from the lookup.
                                spellSql.Append(",'").Append(hyk_no).Append("'");
                                spellSql.Append(",").Append(hyktype);
                                spellSql.Append(")");
                  

                                dbCommand.CommandText = spellSql.ToString();
                                dbCommand.Parameters.Clear();
                                DbUtils.AddStrInputParameterAndValue(dbCommand, 100, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                                DbUtils.AddDatetimeInputParameterAndValue(dbCommand, "DJSJ", dtSerTime);
                                DbUtils.AddStrInputParameterAndValue(dbCommand, 40, "DJRMC", username, V_CrmDbCharSetIsNotChinese);
                                dbCommand.ExecuteNonQuery();
                            }
                            else
                            {
                                msg = "您的微信号不是会员！解除绑定失败！";
                            }

                            // Commits only when no message was set in this block. Otherwise the
                            // cleared OPENID values are restored by the rollback.
                            if (msg.Length > 0)
                            {
                                trans.Rollback();
                            }
                            else
                            {
                                trans.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rolls back and rethrows, so the outer catch turns any failure inside
                            // the transaction into msg and ErrorMsg.
                            trans.Rollback();
                            throw ex;
                        }

                    }

                }
                catch (Exception ex)
                {
                    // The user sees only this generic message. ErrorMsg adds the exception text,
                    // plus the SQL text for anything other than MyDbException.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbCommand.CommandText;
                    }

                }
                finally
                {
                    // Closes the connection on every path after a successful Open, including after
                    // a commit, a rollback or a caught exception.
                    dbConnection.Close();
                }
            }
            return msg.Length == 0;
        }
    

        /// <summary>
        /// Works out which store code a coupon is limited to, then credits it through ProcCoupon on
        /// the caller's command. The caller's transaction, if any, covers every statement. Returns
        /// true when msg stays empty.
        /// </summary>
        public static bool ProcSetCoupon(out string msg, string sZY, int iWXType, int vipId, int couponType,
            int SeqCoupon, int seqJYBH, int storeId, int billStoreId, DateTime serverTime,
            DateTime validDate, double CouponMoney, DbCommand cmd)
        {
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();
            DbDataReader reader = null;
            // Drops any parameters left on the shared command by the caller's earlier statements.
            cmd.Parameters.Clear();

            // A positive bill store takes precedence. For example, storeId 12 with billStoreId 30
            // looks up store 30, and 30 is also passed on as the coupon log's MDID.
            if (billStoreId > 0)
            {
                storeId = billStoreId;
            }

            string oldSHDM = string.Empty;
            string oldGXSHDM = string.Empty;

            sql.Length = 0;
            // If the store has no MDDY row, both codes stay empty, and so does any scope that
            // depends on them.
            sql.Append(" select SHDM,MDDM from MDDY where MDID=").Append(storeId);
            cmd.CommandText = sql.ToString();
            reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                oldSHDM = DbUtils.GetString(reader, 0);
                oldGXSHDM = DbUtils.GetString(reader, 1);
            }
            reader.Close();

            string newScope = string.Empty;
            sql.Length = 0;
            sql.Append("select FS_YQMDFW from YHQDEF");
            sql.Append("  where YHQID = ").Append(couponType);

            cmd.CommandText = sql.ToString();
            reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // FS_YQMDFW chooses the scope: 1 gives an empty scope, 2 gives the store's SHDM,
                // and 3 gives its MDDM. Any other value, or a missing YHQDEF row, also leaves the
                // scope empty.
                switch (DbUtils.GetInt(reader, 0))
                {
                    case 1:
                        newScope = string.Empty;
                        break;
                    case 2:
                        newScope = oldSHDM;
                        break;
                    case 3:
                        newScope = oldGXSHDM;
                        break;
                }
            }
            reader.Close();
            // The scope travels as payStoreScope. The result is taken from msg, which ProcCoupon
            // sets, rather than from its return value.
            ProcCoupon(out msg,sZY, iWXType,vipId, couponType,
                SeqCoupon, seqJYBH, storeId, serverTime,
                validDate, newScope, CouponMoney, cmd);

            return msg.Length == 0;
        }

        /// <summary>
        /// 处理优惠券信息
        /// </summary>
        /// <param name="sZY">摘要</param>
        /// <param name="vipId">会员ID</param>
        /// <param name="couponType">优惠券ID</param>
        /// <param name="procSeq">优惠券发送码</param>
        /// <param name="billId">优惠券单编号</param>
        /// <param name="storeId">优惠券单所属门店ID</param>
        /// <param name="procTime">处理时间</param>
        /// <param name="validDate">优惠券有效期</param>
        /// <param name="payStoreScope">优惠券可用范围门店</param>
        /// <param name="procMoney">优惠券金额</param>
        static bool ProcCoupon(out string msg,string sZY, int iWXType,int vipId, int couponType,int procSeq,
            int billId, int storeId, DateTime procTime,
            DateTime validDate, string payStoreScope, double procMoney,DbCommand cmd)
        {

            // Credits procMoney to the coupon account keyed by member, coupon, JSRQ and scope,
            // reads the new balance, and then writes one log row in HYK_YHQCLJL. msg is never set
            // here, so failures reach the caller only as exceptions, and the method returns true
            // whenever it completes.
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();
            cmd.Parameters.Clear();

            //增加优惠券数量
            sql.Length = 0;
            // The amount is formatted with two decimals. For example, 5 becomes "JE = JE + 5.00".
            sql.Append("update HYK_YHQZH set JE = JE + ").Append(procMoney.ToString("f2"));
            sql.Append(" where YHQID = ").Append(couponType);
            sql.Append("   and HYID = ").Append(vipId);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, " and ", "JSRQ", "=");
            // An empty scope is matched and stored as a single space. The update, the insert and
            // the balance read must use the same form so they address the same row.
            if (payStoreScope.Length == 0)
            {
                sql.Append("   and MDFWDM = ' '");
            }
            else
            {
                sql.Append("   and MDFWDM = '").Append(payStoreScope).Append("'");
            }
            cmd.CommandText = sql.ToString();
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
            // No row updated means the account does not exist yet. It is created with JYDJJE 0 and
            // JE set to the amount.
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd.Parameters.Clear();

                sql.Length = 0;
                sql.Append("insert into HYK_YHQZH(HYID,YHQID,JSRQ,MDFWDM,JYDJJE,JE) ");
                sql.Append("  values(").Append(vipId);
                sql.Append(",").Append(couponType);
                DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "JSRQ", "");
                if (payStoreScope.Length == 0)
                {
                    sql.Append(",' '");
                }
                else
                {
                    sql.Append(",'").Append(payStoreScope).Append("'");
                }
                sql.Append(",0,").Append(procMoney.ToString("f2"));
                sql.Append(")");
                cmd.CommandText = sql.ToString();
                DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
            }

            //取出优惠券总额
            double youhuiquansum = 0;
            cmd.Parameters.Clear();
            sql.Length = 0;
            sql.Append("select JE, JYDJJE from HYK_YHQZH ");
            sql.Append("where YHQID = ").Append(couponType);
            sql.Append("  and HYID = ").Append(vipId);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, " and ", "JSRQ", "=");
            if (payStoreScope.Length == 0)
            {
                sql.Append("   and MDFWDM = ' '");
            }
            else
            {
                sql.Append("   and MDFWDM = '").Append(payStoreScope).Append("'");
            }
            cmd.CommandText = sql.ToString();
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // The balance is JE plus JYDJJE, read after the credit. For example, JE 15.00 and
                // JYDJJE 5.00 give YE 20.00. A missing row leaves 0.
                youhuiquansum = DbUtils.GetDouble(reader, 0) + DbUtils.GetDouble(reader, 1);
            }
            reader.Close();

            //记录优惠券发放记录
            cmd.Parameters.Clear();
            sql.Length = 0;
            // The log row gets JYBH from procSeq and JLBH from billId. It has CLLX 1, SKTNO 'WX',
            // JFJE equal to the amount, DFJE 0, YE equal to the balance, and BJ_WX equal to
            // iWXType.
            sql.Append("insert into HYK_YHQCLJL(JYBH,HYID,CLSJ,JZRQ,CLLX,YHQID,JSRQ,MDFWDM,JLBH,MDID,SKTNO,ZY,JFJE,DFJE,YE,BJ_WX)");
            sql.Append("  values(").Append(procSeq).Append(",").Append(vipId);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "CLSJ", "");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "JZRQ", "");
            sql.Append(",1");
            sql.Append(",").Append(couponType);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "JSRQ", "");
            if (payStoreScope.Length == 0)
            {
                sql.Append(",' '");
            }
            else
            {
                sql.Append(",'").Append(payStoreScope).Append("'");
            }
            sql.Append(",").Append(billId);
            sql.Append(",").Append(storeId);
            sql.Append(",'").Append("WX").Append("'");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "ZY", "");
            // JFJE takes the amount in default double formatting, unlike the two-decimal form used
            // in the JE update.
            sql.Append(",").Append(procMoney);
            sql.Append(",0");
            sql.Append(",").Append(youhuiquansum.ToString("f2"));
            sql.Append(",").Append(iWXType);
            sql.Append(")");

            cmd.CommandText = sql.ToString();
            cmd.Parameters.Clear();
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "CLSJ", procTime);
            // JZRQ gets only the date part of procTime, while CLSJ keeps the full time.
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "JZRQ", procTime.Date);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "ZY", sZY, V_CrmDbCharSetIsNotChinese);
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();

            return msg.Length == 0;
        }
        #region 积分相关
        /// <summary>
        /// 增加积分兑换券基础信息/t积分返礼兑会员积分券
        /// </summary>
        /// <param name="iCLFS">返利方式</param>
        /// <param name="StoreId">消费门店编号</param>
        /// <param name="cmd">数据库操作</param>
        /// <param name="VipId">会员编号</param>
        /// <param name="VipType">会员类型</param>
        /// <param name="Point">积分数量</param>
        /// <param name="iZY">积分摘要</param>
        /// <param name="seqJLBH">单据编号号</param>
        /// <param name="seqJYBH">单据交易号</param>
        /// <param name="ProcType">积分方式</param>
        /// <param name="serverTime">系统时间</param>
        public static void ProcPointExchangeBill(out string msg, int iCLFS, int StoreId, DbCommand cmd, int VipId, int VipType, double Point,
                            string iZY, int seqJLBH, int seqJYBH, int ProcType, int WXType,  string VipNumber, DateTime serverTime)
        {
            // Writes one HYK_JFBDD adjustment bill, then adds Point to the member's accounts
            // through ProcAccount, which sets msg. The insert selects from HYK_JFZH, so a member
            // without a HYK_JFZH row gets no bill row and no error from this statement.
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();
            cmd.Parameters.Clear();
            sql.Length = 0;
            sql.Append(" insert into HYK_JFBDD (JLBH,CZDD,ZY,DJR,DJRMC,DJSJ,ZXR,ZXRMC,ZXRQ");
            sql.Append(" ,TZJF,WCLJF_OLD,HYID)");
            // WCLJF_OLD is copied from HYK_JFZH before ProcAccount runs, so it records the balance
            // before the change. Reordering the two steps would record the new balance instead.
            sql.Append(" select ").Append(seqJLBH);
            sql.Append(" ,'").Append(czdd).Append("'");     //根据业务需求
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "ZY", "");
            sql.Append(" ,").Append(userid);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "DJRMC", "");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "DJSJ", "");
            sql.Append(" ,").Append(userid);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "ZXRMC", "");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "ZXRQ", "");
            sql.Append(" ,").Append(Point);
            sql.Append(" ,WCLJF");
            sql.Append(" ,").Append(VipId);
            sql.Append(" from HYK_JFZH where HYID=").Append(VipId);
            cmd.CommandText = sql.ToString();
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "ZY", iZY, V_CrmDbCharSetIsNotChinese);
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "DJRMC", username, V_CrmDbCharSetIsNotChinese);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "ZXRMC", username, V_CrmDbCharSetIsNotChinese);
            // ZXRQ stores only the date, while DJSJ keeps the full server time.
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "ZXRQ", serverTime.Date);
            cmd.ExecuteNonQuery();

            // Point is passed as all four changes. For example, Point 100 raises WCLJF, BQJF,
            // BNLJJF and LJJF by 100 each, while a negative Point only lowers WCLJF (see
            // ProcPointCount).
            ProcAccount(out msg, iCLFS, StoreId, cmd, VipId, VipType, iZY, seqJLBH, seqJYBH, ProcType, WXType, serverTime, Point, Point, Point, Point);

        }
        /// <summary>
        /// 返礼兑
        /// </summary>
        /// <param name="iHBFS">应用方式 返礼品0，返优惠券1</param>
        /// <param name="iCLFS">返利方式 0-按积分账户;2-按消费门店;3-按会员积分;4-按管辖门店积分进行返利</param>
        /// <param name="StoreId">消费门店</param>
        /// <param name="billStoreId">积分兑礼单所属门店</param>
        /// <param name="billId">积分兑礼单号</param>
        /// <param name="VipId">会员编号</param>
        /// <param name="VipType">会员类hxing</param>
        /// <param name="Point">积分</param>
        /// <param name="sZY">摘要</param>
        /// <param name="seqJLBH">单据号</param>
        /// <param name="seqJYBH">交易号</param>
        /// <param name="WXtype">微信类型</param>
        /// <param name="GiftId">兑礼品编号</param>
        /// <param name="GiftNumber">兑礼品数量</param>
        /// <param name="lYHQXX">兑优惠券时的优惠券信息，无优惠券为NULL</param>
        public static void ProcGiftPointExChange(out string msg, int seqGift, int iHBFS, int iCLFS, int StoreId, int billStoreId, int billId, DbCommand cmd, int VipId, int VipType, double Point,
                            string sZY, int seqJLBH, int seqJYBH, int WXtype, DateTime serverTime,
                            int GiftId = 0, int GiftNumber = 0, CouponNews lYHQXX = null)
        {
            // Writes the exchange header in HYK_JFFLJL and its item in HYK_JFFLJLITEM. It then
            // adds a gift row or credits a coupon, and deducts Point through ProcAccount. A
            // non-empty msg means the caller must undo the rows already written on cmd. lYHQXX is
            // dereferenced when iHBFS is 1.
            msg = string.Empty;

            StringBuilder sql = new StringBuilder();

            // The overridden StoreId is also passed to ProcAccount, so the point detail and any
            // store-based split use the bill's store.
            if (billStoreId > 0)
            {
                StoreId = billStoreId;
            }

            cmd.Parameters.Clear();
            sql.Length = 0;
            sql.Append(" insert into HYK_JFFLJL (JLBH,HBFS,DJR,DJRMC,DJSJ,SHR,SHRMC,SHRQ,CZDD,ZY,CLRQ,CLJF,DJLX");
            // The FLJE column is added only when coupon details are present. The matching value
            // must be appended under the same test, or the column and value counts differ.
            if (lYHQXX != null)
            {
                sql.Append(" ,FLJE");
            }
            sql.Append(" ,WCLJF_OLD,DYCS,BJ_WX,WX_JYBH)");
            sql.Append(" select ").Append(seqJLBH);
            sql.Append(" ,").Append(iHBFS);
            sql.Append(" ,").Append(userid);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "DJRMC", "");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "DJSJ", "");
            sql.Append(" ,").Append(userid);
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "SHRMC", "");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "SHRQ", "");
            sql.Append(" ,'").Append(czdd).Append("'");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "ZY", "");
            DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "CLRQ", "");
            sql.Append(" ,").Append(Point);
            // DJLX is written as 1, and later DYCS as 0. WX_JYBH gets seqGift.
            sql.Append(" ,1");
            if (lYHQXX != null)
            {
                sql.Append(" ,").Append(lYHQXX.CouponMoney);
            }
            // WCLJF_OLD selects the balance still in HYK_JFZH. The deduction comes last, so this
            // is the pre-exchange balance.
            sql.Append(" ,WCLJF");
            sql.Append(" ,0");
            sql.Append(" ,").Append(WXtype);
            sql.Append(" ,").Append(seqGift);
            sql.Append(" from HYK_JFZH where HYID=").Append(VipId);
            cmd.CommandText = sql.ToString();
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "DJRMC", username, V_CrmDbCharSetIsNotChinese);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "SHRMC", username, V_CrmDbCharSetIsNotChinese);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "SHRQ", serverTime.Date);
            DbUtils.AddStrInputParameterAndValue(cmd, 40, "ZY", sZY, V_CrmDbCharSetIsNotChinese);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "CLRQ", serverTime);
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();

            sql.Length = 0;
            sql.Append(" insert into HYK_JFFLJLITEM (JLBH,HYID,FLGZBH,CLJF,WCLJF_OLD");
            if (lYHQXX != null)
            {
                sql.Append(",SHDM,YHQID,FLJE,YHQJSRQ");
            }
            sql.Append(" )");
            sql.Append(" select ").Append(seqJLBH);
            sql.Append(" ,").Append(VipId);
            sql.Append(" ,").Append(billId);
            sql.Append(" ,").Append(Point);
            sql.Append(" ,WCLJF");
            if (lYHQXX != null)
            {
                // On coupon exchanges, SHDM is written as a single space, YHQID and FLJE come from
                // lYHQXX, and YHQJSRQ is bound from its valid date.
                sql.Append(" ,' '");
                sql.Append(" ,").Append(lYHQXX.CouponId);
                sql.Append(" ,").Append(lYHQXX.CouponMoney);
                DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "YHQJSRQ", "");
            }
            sql.Append(" from HYK_JFZH where HYID=").Append(VipId);
            cmd.CommandText = sql.ToString();
            if (lYHQXX != null)
            {
                DbUtils.AddDatetimeInputParameterAndValue(cmd, "YHQJSRQ", lYHQXX.CouponValidDate);
            }
            cmd.ExecuteNonQuery();

            // For iHBFS 0 the gift row copies LPDJ, LPJF and LPJJ from HYK_JFFHLPXX for GiftId. If
            // that gift row is missing, nothing is inserted and no error is raised.
            switch (iHBFS)
            {
                case 0://返礼品
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    sql.Append(" insert into HYK_JFFLJL_LP(JLBH,BGDDDM,LPID,SL,LPDJ,LPJF,LPJJ,WX_JYBH)");
                    sql.Append(" select ").Append(seqJLBH);
                    sql.Append(" ,'").Append(czdd).Append("'");
                    sql.Append(" ,").Append(GiftId);
                    sql.Append(" ,").Append(GiftNumber);
                    sql.Append(" ,LPDJ,LPJF,LPJJ");
                    sql.Append(" ,").Append(seqGift);
                    sql.Append(" from HYK_JFFHLPXX where LPID=").Append(GiftId);

                    cmd.CommandText = sql.ToString();
                    cmd.ExecuteNonQuery();
                    
                    break;
                case 1://返优惠券
                    // seqGift becomes the coupon log's JYBH and seqJLBH its JLBH. lYHQXX.storeId
                    // acts as the bill store, so when it is positive it sets the coupon scope and
                    // MDID.
                    ProcSetCoupon(out msg ,sZY, lYHQXX.iWXtype,
                       VipId, lYHQXX.CouponId,
                        seqGift,seqJLBH, StoreId, lYHQXX.storeId, serverTime,
                        lYHQXX.CouponValidDate, lYHQXX.CouponMoney, cmd);
                       
                    break;
                default:
                    // Any other iHBFS sets this message and returns before deducting. The header
                    // and item rows written above remain on the caller's command.
                    msg = "错误数据类型！";
                    break;
            }
            if (msg.Length > 0)
            {
                return;
            }

            //账户扣减和插入积分变动明细
            ProcAccount(out msg, iCLFS, StoreId, cmd, VipId, VipType, sZY, seqJLBH, seqJYBH, Global_Variables.PointCLLX_JFFLZX_CZ, WXtype, serverTime, Point * -1);

        }
        /// <summary>
        /// 积分账户扣减和插入积分变动明细
        /// </summary>
        /// <param name="msg">错误信息</param>
        /// <param name="iCLFS">返利方式</param>
        /// <param name="StoreId">消费门店</param>
        /// <param name="cmd">数据库操作</param>
        /// <param name="VipId">会员编号</param>
        /// <param name="VipType">会员类型</param>
        /// <param name="iZY">摘要</param>
        /// <param name="seqJLBH">单据号</param>
        /// <param name="seqJYBH">交易号</param>
        /// <param name="ProcType">积分操作类型</param>
        /// <param name="WXType">终端类型</param>
        /// <param name="serverTime">系统时间</param>
        /// <param name="PointChange">变动积分</param>
        /// <param name="CurrentPointChange">本期变动积分</param>
        /// <param name="YearPointChange">本年度变动积分</param>
        /// <param name="CountPointChange">累计变动积分</param>
        private static void ProcAccount(out string msg, int iCLFS, int StoreId, DbCommand cmd, int VipId, int VipType, string iZY, int seqJLBH, int seqJYBH, int ProcType, int WXType, DateTime serverTime, double PointChange, double CurrentPointChange = 0, double YearPointChange = 0, double CountPointChange = 0)
        {
            // Applies PointChange to the member's HYK_JFZH row first, then to store rows in
            // HYK_MDJF chosen by iCLFS. Value 0 applies it to StoreId's row, 2 to 4 spread it over
            // several rows, and 1 touches the main account only. Any message stops further work
            // and is returned in msg.
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();

            string shdm = string.Empty;
            double TOTALMDJF = 0;
            double LastMdJfNum = 0;
            DbDataReader reader;

            //增加/扣减积分账户积分 HYK_JFZH
            
            ProcPointCount(out msg, cmd, StoreId, VipId, VipType, PointChange, CurrentPointChange, YearPointChange, CountPointChange, iZY, seqJLBH, seqJYBH, ProcType, WXType, serverTime, true);
            // A shortfall in the main account stops the method before any store row is changed.
            if (msg.Length > 0)
            {
                return;
            }

            switch (iCLFS)//返利方式
            {
                case 0://// 0-按积分账户返利;
                    ProcPointCount(out msg, cmd, StoreId, VipId, VipType, PointChange, CurrentPointChange, YearPointChange, CountPointChange, iZY, seqJLBH, seqJYBH, ProcType, WXType, serverTime, false);
                    if (msg.Length > 0)
                    {
                        return;
                    }
                    break;
                case 2://2-按消费门店返利
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    // Mode 2 groups by the SHDM of the consuming store. The sum and the row list
                    // below take only the member's rows with positive WCLJF in stores sharing that
                    // code.
                    sql.Append("select SHDM from MDDY where MDID = ").Append(StoreId);
                    cmd.CommandText = sql.ToString();
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        shdm = DbUtils.GetString(reader, 0);
                    }
                    reader.Close();

                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    sql.Append(" select sum(WCLJF) from HYK_MDJF J,MDDY M ");
                    sql.Append(" where J.HYID=").Append(VipId).Append(" and M.SHDM='").Append(shdm).Append("' and J.MDID=M.MDID and WCLJF>0");
                    cmd.CommandText = sql.ToString();
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        TOTALMDJF = DbUtils.GetDouble(reader, 0);
                    }
                    reader.Close();
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    // The switch only sets CommandText for the row list. The list is executed
                    // after the switch, so each case must leave this query as the command's last
                    // text.
                    sql.Append(" select WCLJF,J.MDID from HYK_MDJF J,MDDY M ");
                    sql.Append(" where J.HYID=").Append(VipId).Append(" and M.SHDM='").Append(shdm).Append("' and J.MDID=M.MDID and WCLJF>0");
                    cmd.CommandText = sql.ToString();
                    break;
                case 3:// 3-按会员积分返利
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    // Mode 3 uses all of the member's store rows with positive WCLJF, with no
                    // store filter.
                    sql.Append(" select sum(WCLJF) from HYK_MDJF J ");
                    sql.Append(" where J.HYID=").Append(VipId).Append(" and WCLJF>0");
                    cmd.CommandText = sql.ToString();
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        TOTALMDJF = DbUtils.GetDouble(reader, 0);
                    }
                    reader.Close();
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    sql.Append(" select WCLJF,J.MDID from HYK_MDJF J ");
                    sql.Append(" where J.HYID=").Append(VipId).Append(" and WCLJF>0");
                    cmd.CommandText = sql.ToString();
                    break;
                case 4://4-按管辖门店积分进行返利
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    // Mode 4 is the same as mode 2, but groups by GXSHDM instead of SHDM.
                    sql.Append("select GXSHDM from MDDY where MDID = ").Append(StoreId);
                    cmd.CommandText = sql.ToString();
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        shdm = DbUtils.GetString(reader, 0);
                    }
                    reader.Close();

                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    sql.Append(" select sum(WCLJF) from HYK_MDJF J,MDDY M ");
                    sql.Append(" where J.HYID=").Append(VipId).Append(" and M.GXSHDM='").Append(shdm).Append("' and J.MDID=M.MDID and WCLJF>0");
                    cmd.CommandText = sql.ToString();
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        TOTALMDJF = DbUtils.GetDouble(reader, 0);
                    }
                    reader.Close();
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    sql.Append(" select WCLJF,J.MDID from HYK_MDJF J,MDDY M ");
                    sql.Append(" where J.HYID=").Append(VipId).Append(" and M.GXSHDM='").Append(shdm).Append("' and J.MDID=M.MDID and WCLJF>0");
                    cmd.CommandText = sql.ToString();
                    break;
            }
            if (msg.Length > 0)
            {
                return;
            }

            if (iCLFS > 1)
            {
                // All rows are read into a list and the reader is closed before any update.
                // ProcPointCount reuses the same command for each row.
                List<MDJF> lMDJFValues = new List<MDJF>();
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    MDJF MDValues = new MDJF();

                    MDValues.fWCLJF = DbUtils.GetDouble(reader, 0);
                    MDValues.iMDID = DbUtils.GetInt(reader, 1);

                    lMDJFValues.Add(MDValues);
                }
                reader.Close();

                // Each row but the last gets PointChange times its share of TOTALMDJF, rounded to
                // 4 places, and the last row takes the remainder. For example, shares 1, 1, 1 and
                // PointChange -100 give -33.3333, -33.3333 and -33.3334. An empty list changes no
                // store row.
                for (int i = 0; i < lMDJFValues.Count; i++)
                {
                    if (i < lMDJFValues.Count - 1)
                    {
                        // Only PointChange is split. CurrentPointChange, YearPointChange and
                        // CountPointChange go unchanged to every store row.
                        ProcPointCount(out msg, cmd, lMDJFValues[i].iMDID, VipId, VipType, Math.Round(PointChange * (lMDJFValues[i].fWCLJF) / TOTALMDJF, 4), CurrentPointChange, YearPointChange, CountPointChange, iZY, seqJLBH, seqJYBH, ProcType, WXType, serverTime, false);
                        LastMdJfNum += Math.Round(PointChange * (lMDJFValues[i].fWCLJF) / TOTALMDJF, 4);
                        if (msg.Length > 0)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // The last row gets PointChange minus the running total of the earlier
                        // shares, so the parts add up exactly to PointChange.
                        ProcPointCount(out msg, cmd, lMDJFValues[i].iMDID, VipId, VipType, Math.Round(PointChange - LastMdJfNum, 4), CurrentPointChange, YearPointChange, CountPointChange, iZY, seqJLBH, seqJYBH, ProcType, WXType, serverTime, false);
                        if (msg.Length > 0)
                        {
                            return;
                        }
                    }
                }
            }


        }
        /// <summary>
        /// 增加或扣减积分账户
        /// </summary>
        /// <param name="bMain">true-HYK_JFZH，false-HYK_MDJF</param>
        private static void ProcPointCount(out string msg, DbCommand cmd, int StoreId, int VipId, int VipType, double Point, double CurrentPoint
            , double YearPoint, double CountPoint, string iZY, int seqJLBH, int seqJYBH, int ProcType, int WXType, DateTime serverTime, bool bMain)
        {

            // Changes the WCLJF balance of one row, in HYK_JFZH when bMain is true or in HYK_MDJF
            // for StoreId otherwise. On success it writes a detail row. A positive Point also
            // raises BQJF, BNLJJF and LJJF, creating the row if needed. Zero or less only lowers
            // WCLJF, and fails with a message when the row is missing or short.
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();
            string tablename = string.Empty;
            if (bMain)
            {
                tablename = "HYK_JFZH";
            }
            else
            {
                tablename = "HYK_MDJF";
            }

            cmd.Parameters.Clear();
            sql.Length = 0;
            if (Point > 0)
            {
                // Every change is wrapped in round(...,4) in SQL. The doubles are appended in
                // their default text form.
                sql.Append(" update ").Append(tablename).Append(" set WCLJF=WCLJF+round(").Append(Point).Append(",4)");
                sql.Append(" ,BQJF=BQJF+round(").Append(CurrentPoint).Append(",4)");
                sql.Append(" ,BNLJJF=BNLJJF+round(").Append(YearPoint).Append(",4)");
                sql.Append(" ,LJJF=LJJF+round(").Append(CountPoint).Append(",4)");
            }
            else
            {
                // The negative change is written as a positive subtraction. For example, Point -50
                // gives "WCLJF=WCLJF-round(50,4)".
                sql.Append(" update ").Append(tablename).Append(" set WCLJF=WCLJF-round(").Append(Point * -1).Append(",4)");
            }

            sql.Append("  where HYID=").Append(VipId);
            if (Point < 0)
            {
                // This guard updates the row only when the balance covers the amount. For example,
                // WCLJF 40 and Point -50 give 40-50 < 0, so no row is updated and the shortfall
                // message follows. Point 0 adds no guard.
                sql.Append(" and WCLJF-").Append(Point * -1).Append(">=0");
            }
            if (!bMain)
            {
                // Store rows are keyed by HYID and MDID, while the main row is keyed by HYID
                // alone.
                sql.Append(" and MDID=").Append(StoreId);
            }
            cmd.CommandText = sql.ToString();
            if (Point > 0)
            {
                // No matching row means no account yet. It is created with the four changes as
                // opening values and XFJE, LJXFJE, ZKJE and LJZKJE set to 0.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    sql.Append(" insert into ").Append(tablename).Append(" (HYID,WCLJF,BQJF,BNLJJF,LJJF,XFJE,LJXFJE,ZKJE,LJZKJE");
                    if (!bMain)
                    {
                        sql.Append(" ,MDID");
                    }
                    sql.Append(" ) values( ").Append(VipId);
                    sql.Append(" ,round(").Append(Point).Append(",4)");
                    sql.Append(" ,round(").Append(CurrentPoint).Append(",4)");
                    sql.Append(" ,round(").Append(YearPoint).Append(",4)");
                    sql.Append(" ,round(").Append(CountPoint).Append(",4)");
                    sql.Append(" ,0,0,0,0");
                    if (!bMain)
                    {
                        sql.Append(" ,").Append(StoreId);
                    }
                    sql.Append(" )");
                    cmd.CommandText = sql.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                // With no positive change, a missing row and an insufficient balance both produce
                // the same message.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    if (bMain)
                    {
                        msg = "积分账户中积分不足！";
                    }
                    else
                    {
                        msg = "门店积分中积分不足！";
                    }
                }
            }
            // Detail rows are written only after a successful update or insert.
            if (msg.Length == 0)
            {
                if (bMain)
                {
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    // The main detail selects WCLJF after the update, so it stores the new balance
                    // next to the change. CZMD is StoreId, SKTNO is 'WX', and BJ_WX is WXType.
                    sql.Append(" insert into HYK_JFBDJLMX (JYBH,CZMD,SKTNO,JLBH,HYID,CLSJ,CLLX,ZY,WCLJFBD,WCLJF,BJ_WX)");
                    sql.Append(" select ").Append(seqJYBH);
                    sql.Append(" ,").Append(StoreId);
                    sql.Append(" ,'WX'");
                    sql.Append(" ,").Append(seqJLBH);
                    sql.Append(" ,").Append(VipId);
                    DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "CLSJ", "");
                    sql.Append(" ,").Append(ProcType);
                    DbUtils.SpellSqlParameter(cmd.Connection, sql, ",", "ZY", "");
                    sql.Append(" ,round(").Append(Point).Append(",4)");
                    sql.Append(" ,WCLJF");             
                    sql.Append(" ,").Append(WXType);  
                    sql.Append(" from HYK_JFZH where HYID=").Append(VipId);
                    cmd.CommandText = sql.ToString();
                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "CLSJ", serverTime);
                    DbUtils.AddStrInputParameterAndValue(cmd, 40, "ZY", iZY, V_CrmDbCharSetIsNotChinese);
                    cmd.ExecuteNonQuery();
                    
                }
                else
                {
                    cmd.Parameters.Clear();
                    sql.Length = 0;
                    // The store detail records the change and the store row's balance after it,
                    // keyed by JYBH and MDID.
                    sql.Append(" insert into HYK_JFBDJLMX_MD (JYBH,MDID,WCLJFBD,WCLJF)");
                    sql.Append(" select ").Append(seqJYBH);
                    sql.Append(" ,").Append(StoreId);
                    sql.Append(" ,round(").Append(Point).Append(",4)");
                    sql.Append(" ,WCLJF from HYK_MDJF where HYID=").Append(VipId).Append(" and MDID=").Append(StoreId);
                    cmd.CommandText = sql.ToString();
                    cmd.ExecuteNonQuery();
                }
            }

        }
        #endregion
    }
}
