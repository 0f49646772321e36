/*
 * Handles the WeChat daily sign-in. One method reports this month's sign-in days, the current
 * streak and the points a sign-in now would earn. A second only checks that a sign-in rule is
 * active for the member's card type, and a third records the sign-in and awards points. All three
 * find the member by OPENID in HYK_HYXX and call PromRuleSearcher.LookupPromSignRule with the card
 * type and the database server time. Sign-ins are kept as one WX_SIGN row per day plus one
 * WX_SIGNXX row per member holding COUNTS (the streak), LJ_COUNTS, LAST_SIGNTIME and the points
 * total WCLJF. The report predicts points with the streak value that the write step would store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Data.Common;
using BravaLia.Pub;
using System.Configuration;
using BravaLia.CrmWeb.Prom.WeXin;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Result of the sign-in report. openId and Point (the WCLJF total) are set only when a
    /// WX_SIGNXX row exists. root holds this month's sign-in days, WillPoint the points a sign-in
    /// now would give, and CountDay the stored streak.
    /// </summary>
    public class SignUserInformation
        {
            
            public string openId = string.Empty;
            public double Point;
            public List<SignMonthDay> root;

            public double WillPoint;
            /// <summary>
            /// 连续签到天数
            /// </summary>
            public int CountDay=0;
        }

        /// <summary>
        /// One sign-in day of the current month: start is the WX_SIGN RQ value and Day is its DAY
        /// column. The report leaves title at its default "1".
        /// </summary>
        public class SignMonthDay
        {
            public int Day;
            public DateTime start = DateTime.MinValue;
            public string title = "1";
        }
    /// <summary>
    /// 签到处理类
    /// </summary>
    public class WXSignProc
    {
        /// <summary>
        /// Store ID read from the mdid setting and passed to the point exchange bill in
        /// SetWX_EveryDaySign. A missing setting gives 0, and text that is not a number makes type
        /// initialization throw.
        /// </summary>
        static int StoreId = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
        /// <summary>
        /// Passed with every string parameter and with the name reads, as in the booking code.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        /// <summary>
		/// 微信签到处理
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="ErrorMsg"></param>
        /// <param name="SignInformation"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public static bool GetWX_EveryDaySign(out string msg, out string ErrorMsg, out SignUserInformation SignInformation, string openId)
        {
            // Builds the report in this order: member lookup, the WCLJF total, this month's
            // WX_SIGN rows, the active rule, then the streak and expected points. A non-member or
            // a missing rule only sets msg. The reads still run, and the method returns false with
            // whatever was filled.
            msg = String.Empty;
            ErrorMsg = String.Empty;
           

            // The card type from HYK_HYXX selects both the sign-in rule and the streak item below.
            // It stays 0 for a non-member.
            int HykType = 0;
            SignInformation = new SignUserInformation();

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
                    //查询信息
                    DateTime dt = DbUtils.GetDbServerTime(cmd);
                    int HyId = 0;
                    //判断是否会员
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append("select HYID,HYKTYPE from HYK_HYXX where OPENID ");
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "= ", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        HyId = DbUtils.GetInt(dr, 0);
                        HykType = DbUtils.GetInt(dr, 1);
                    }
                    dr.Close();
                    // Execution continues for a non-member. The WCLJF query then uses HYID 0, and
                    // the streak block is skipped.
                    if (HyId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                    }



                    //获取累计积分
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append(" select WCLJF from WX_SIGNXX where ");
                    sbSQL.Append(" HYID=").Append(HyId);
                    cmd.CommandText = sbSQL.ToString();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        //建立基本信息
                        SignInformation.openId = openId;
                        // Point is the member's accumulated sign-in points, WCLJF, which
                        // SetWX_EveryDaySign raises on each successful sign-in.
                        SignInformation.Point = DbUtils.GetDouble(dr, 0);
                    }
                    dr.Close();
                    #region 签到符号规则
                    // root is always null on a new SignUserInformation, so this creates the list
                    // for the month's entries.
                    if (SignInformation.root == null)
                    {
                        SignInformation.root = new List<SignMonthDay>();
                    }
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    // Month and year come from the database server time, so the list follows the
                    // server calendar. Rows are matched by OPENID, not by HYID.
                    sbSQL.Append(" select RQ,DAY from WX_SIGN  where MONTH= ").Append(dt.Month);
                    sbSQL.Append(" and YEAR=").Append(dt.Year);
                    sbSQL.Append(" and OPENID");
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "=", "OPENID", " ");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        SignMonthDay md = new SignMonthDay();
                        md.start = DbUtils.GetDateTime(dr, 0);
                        md.Day = DbUtils.GetInt(dr, 1);
                        SignInformation.root.Add(md);
           
                    }
                    dr.Close();
                    cmd.Parameters.Clear();
                    #endregion

                    ///-----下面是即将获得多少银子
                    double point = 0;
                    // point starts from the rule's base Point. A billid of 0 or less means no
                    // usable rule, and then the base drops to 0.
                    WeiXinSignRule rule = new WeiXinSignRule();
                    int billid = 0;
                    //规划
                    if (PromRuleSearcher.LookupPromSignRule(out rule, cmd, HykType, 0, dt) == false)
                    {
                        msg = "当前卡类型无签到活动";
                    }
                    else
                    {
                        point = rule.Point;
                        billid = rule.BillId;
                    }
                    // Example: a rule Point of 2 with BillId 0 gives point 0, and the item bonus
                    // below is skipped too, because billid is checked again there.
                    if (billid <= 0)
                    {
                        point = 0;
                    }
                    if (HyId > 0)
                    {
                        int vCounts = 0;
                        int vLJ_Counts = 0;
                        // With no WX_SIGNXX row, Last_SignTime stays DateTime.MinValue. That
                        // equals neither yesterday nor today, so vCounts ends at 0 and the item
                        // looked up is the one for 1.
                        DateTime Last_SignTime = DateTime.MinValue;
                        cmd.Parameters.Clear();
                        sbSQL.Length = 0;
                        sbSQL.Append(" select COUNTS,LJ_COUNTS,LAST_SIGNTIME from WX_SIGNXX where HYID=").Append(HyId);
                        cmd.CommandText = sbSQL.ToString();
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            vCounts = DbUtils.GetInt(dr, 0);
                            vLJ_Counts = DbUtils.GetInt(dr, 1);
                            Last_SignTime = DbUtils.GetDateTime(dr, 2);

                        }
                        dr.Close();


                        // This streak logic mirrors SetWX_EveryDaySign without the increment, so
                        // CountDay shows the stored streak. A gap of more than a day resets it to
                        // 0, and a sign-in today keeps it unchanged. The item is looked up for the
                        // count that signing in today gives: with last sign-in yesterday and
                        // COUNTS 5, the item for 6.
                        if (Last_SignTime == dt.Date.AddDays(-1))//连续签到
                        {
                            // Streaks above 365 restart. With COUNTS 366 and a sign-in yesterday,
                            // vCounts becomes 0 and the item for 1 is used, which matches the 1
                            // that SetWX_EveryDaySign stores.
                            if (vCounts > 365)
                            {
                                vCounts = 0;
                            }
                        }
                        else if (Last_SignTime != dt.Date)  //非连续并且第二次签到
                        {
                            //重启计时
                            vCounts = 0;
                        }

                        vLJ_Counts++;
                        WeiXinSinRuleItem ri = new WeiXinSinRuleItem();
                        // rule can be null when the lookup failed, so the item lookup is guarded.
                        // When the member already signed in today, the item for the current count
                        // is used.
                        if (rule != null) { ri = rule.FindRulItem(HykType, Last_SignTime == dt.Date ? vCounts : vCounts + 1); }
                        // Example: a base Point of 2 and an item worth 3 for the next streak day
                        // give a WillPoint of 5.
                        if (ri != null && billid > 0) { point += ri.Point; }

                        SignInformation.WillPoint = point;
                        // CountDay is the stored streak after the reset rules, not the count after
                        // signing in.
                        SignInformation.CountDay = vCounts;
                        
                        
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
        /// <summary>
        /// 微信签到处理
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <returns></returns>
        public static bool GetWX_EveryDaySign(out string msg, out string ErrorMsg, string openId,out WeiXinSignRule rule)
        {
            // Only tells whether a rule with a positive BillId applies to the member's card type
            // now, and returns that rule through the out parameter. rule starts as null, so
            // callers see null when the connection fails.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            //初始化
            rule = null;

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
                    DateTime dt = DbUtils.GetDbServerTime(cmd);
                    // A missing member row leaves HykType at 0, and the rule lookup runs with that
                    // value.
                    int HyId = 0;
                    int HykType = 0;
                    string HyCode = string.Empty;
                    //判断是否会员
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID ");
                    DbUtils.SpellSqlParameter(dbconn, sbSQL, "= ", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        HyId = DbUtils.GetInt(dr, 0);
                        HykType = DbUtils.GetInt(dr, 1);
                        HyCode = DbUtils.GetString(dr, 2);
                    }
                   dr.Close();
                   cmd.Parameters.Clear();
                  
                    // Always true here, because msg was already empty on entry to this block.
                    if (msg.Length == 0)
                    {
                       
                        int billid = 0;
                        //规划
                        if (PromRuleSearcher.LookupPromSignRule(out rule, cmd, HykType, 0, dt) == false)
                        {
                            
                        }
                        else
                        {
                            billid = rule.BillId;
                        }
                        // Returning false here still runs finally, so the connection closes. A
                        // failed lookup leaves billid at 0 and ends the same way.
                        if (billid <= 0)
                        {
                            msg = "活动暂未开始，敬请期待！";
                            return false;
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
        /// <summary>
        /// 微信签到处理
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="note"></param>
        /// <param name="openId"></param> 
        /// <returns></returns>
        public static bool SetWX_EveryDaySign(out string msg, out string ErrorMsg, string openId, out string Note)
        {
            // Records today's sign-in and awards points. The checks run first, outside any
            // transaction: member, a WX_SIGN row for today, and an active rule. Then one
            // transaction writes WX_SIGN, updates or inserts WX_SIGNXX and books the points
            // through WeiXinBase_Proc.ProcPointExchangeBill, and any msg set inside it rolls
            // everything back.
            msg = String.Empty;
            ErrorMsg = String.Empty;
            Note = String.Empty;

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
                msg = "数据库连接出错！";
                ErrorMsg = "数据库连接出错" + ce.Message;
            }
            try
            {
                if (msg.Length == 0)
                {
                    //查询信息
                    DateTime dt = DbUtils.GetDbServerTime(cmd);
                    int HyId = 0;//会员ID
                    string HyCode =string.Empty;
                    int HykType = 0;
                    //判断是否会员
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID ");
                    DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, "= ", "OPENID", "");
                    cmd.CommandText = sbSQL.ToString();
                    DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        HyId = DbUtils.GetInt(dr, 0);
                        HykType = DbUtils.GetInt(dr, 1);
                        HyCode = DbUtils.GetString(dr, 2);
                    }
                    dr.Close();
                    // A non-member only sets msg. The same-day query still runs with HYID 0, and
                    // the whole sign-in block is then skipped.
                    if (HyId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                    }


                    //查询当天签到信息
                    cmd.Parameters.Clear();
                    sbSQL.Length = 0;
                    sbSQL.Append(" select DJSJ  from WX_SIGN where (OPENID ");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, "= ", "OPENID", "");
                    // A row matching either the OPENID or the HYID counts. RQ is compared to
                    // dt.Date, the midnight value that the insert stores.
                    sbSQL.Append(" or HYID=").Append(HyId).Append(")");
                    sbSQL.Append(" and RQ");
                    BravaLia.Pub.DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, "=", "RQ", "");
                    cmd.CommandText = sbSQL.ToString();
                    BravaLia.Pub.DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                    BravaLia.Pub.DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", dt.Date);
                    dr = cmd.ExecuteReader();

                    // Any such row blocks a second sign-in today, and the message shows that row's
                    // DJSJ.
                    if (dr.Read())
                    {
                        msg = "亲。每天只能签到一次哦。您上次签到时间为：" + DbUtils.GetDateTime(dr,0).ToString();
                        
                    }
                    dr.Close();


                    ///-----下面是即将获得多少银子
                    if (msg.Length == 0)
                    {
                        
                        double point = 0;
                        WeiXinSignRule rule = null;
                        int billid = 0;
                        //规划
                        if (PromRuleSearcher.LookupPromSignRule(out rule, cmd, HykType, 0, dt))
                        {
                            point = rule.Point;
                            billid = rule.BillId;
                        }
                        if (billid <= 0)
                        {
                            msg = "活动暂未开始，敬请期待！";
                            return false;    
                        }

                        int vCounts = 0;
                        int vLJ_Counts = 0;
                        DateTime Last_SignTime = DateTime.MinValue;
                        cmd.Parameters.Clear();
                        sbSQL.Length = 0;
                        sbSQL.Append(" select COUNTS,LJ_COUNTS,LAST_SIGNTIME from WX_SIGNXX where HYID=").Append(HyId);
                        cmd.CommandText = sbSQL.ToString();
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            vCounts = DbUtils.GetInt(dr, 0);
                            vLJ_Counts = DbUtils.GetInt(dr, 1);
                            Last_SignTime = DbUtils.GetDateTime(dr, 2);

                        }
                        dr.Close();

                        // Streak rule: a sign-in yesterday adds one to COUNTS, except above 365,
                        // where it restarts at 1. Any other LAST_SIGNTIME restarts at 1. Example:
                        // COUNTS 5 with a sign-in yesterday becomes 6, and a last sign-in two days
                        // ago gives 1.
                        if (Last_SignTime == dt.Date.AddDays(-1))//连续签到
                        {
                            if (vCounts > 365)
                            {
                                vCounts = 1;
                            }
                            else
                            {
                                vCounts++;
                            }
                        }
                        else  //非连续并且第二次签到
                        {
                            //重启计时
                            vCounts = 1;
                        }

                        // LJ_COUNTS, the total number of sign-ins, grows by one with each
                        // successful sign-in and is never reset.
                        vLJ_Counts++;
                        
                        // rule cannot be null here, because billid > 0 needs a successful lookup.
                        // The item for the new streak count adds to the base: Point 2 plus an item
                        // of 3 for day 6 gives 5.
                        WeiXinSinRuleItem ri = rule.FindRulItem(HykType, vCounts);
                        if (ri != null)
                        {
                            point = point + ri.Point;
                        }

                        int ExBillId = 0;//兑换单ID
                        int ExBillNo = 0;
                        // Bill numbers are drawn from the sequences only when points will be
                        // awarded, and before the transaction begins.
                        if (point > 0)
                        {
                            ExBillNo = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                            ExBillId = SeqGenerator.GetSeq("HYK_JFBDD");
                        }

                        

                        // From here on, every write runs inside this transaction, which is set on
                        // the shared cmd.
                        DbTransaction Myt = dbconn.BeginTransaction();
                        try
                        {
                            cmd.Transaction = Myt;


                            cmd.Parameters.Clear();
                            sbSQL.Length = 0;
                            // This no-op update tests whether today's row already exists and locks
                            // it inside the transaction. It binds dt.Date, as the insert stores it.
                            sbSQL.Append("update WX_SIGN set RQ=RQ  where OPENID");
                            DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, "=", "OPENID", "");
                            sbSQL.Append(" and RQ=");
                            DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, "", "RQ", "");
                            cmd.CommandText = sbSQL.ToString();
                            DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                            DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", dt.Date);
                            // Zero rows means there is no sign-in row for today yet, so the insert
                            // goes ahead. One row means a row for today appeared after the earlier
                            // check.
                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                cmd.Parameters.Clear();
                                sbSQL.Length = 0;
                                // DAY, MONTH and YEAR are stored separately, which is how the
                                // report selects a month. RQ holds the date and DJSJ the full
                                // time.
                                sbSQL.Append(" insert into WX_SIGN(OPENID,HYID,DAY,MONTH,YEAR,RQ,DJSJ");
                                sbSQL.Append(" ) values( ");
                                DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, " ", "OPENID", "");
                                sbSQL.Append(" ,").Append(HyId);
                                sbSQL.Append(" ,").Append(dt.Day);
                                sbSQL.Append(" ,").Append(dt.Month);
                                sbSQL.Append(" ,").Append(dt.Year);
                                DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "RQ", "");
                                DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "DJSJ", "");
                                sbSQL.Append(")");
                                cmd.CommandText = sbSQL.ToString();
                                DbUtils.AddStrInputParameterAndValue(cmd, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", dt.Date);
                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", dt);
                                cmd.ExecuteNonQuery();

                                //---插入微信的
                                cmd.Parameters.Clear();
                                sbSQL.Length = 0;
                                // Update first, then insert if zero rows changed: a member's first
                                // sign-in creates the WX_SIGNXX row with the same values.
                                sbSQL.Append(" update WX_SIGNXX  set COUNTS=").Append(vCounts);
                                sbSQL.Append(",LJ_COUNTS=").Append(vLJ_Counts);
                                sbSQL.Append(",LAST_SIGNTIME=");
                                DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, "", "LAST_SIGNTIME", "");
                                // WCLJF grows by the points of this sign-in, and the report
                                // returns it as Point.
                                sbSQL.Append(" ,WCLJF=WCLJF+").Append(point);
                                sbSQL.Append(" where HYID=").Append(HyId);
                                cmd.CommandText = sbSQL.ToString();
                                // LAST_SIGNTIME is stored as a date only, so the next day's
                                // comparison with dt.Date.AddDays(-1) matches exactly.
                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "LAST_SIGNTIME", dt.Date);
                                if (cmd.ExecuteNonQuery() == 0)
                                {
                                    cmd.Parameters.Clear();
                                    sbSQL.Length = 0;
                                    sbSQL.Append(" insert into WX_SIGNXX(HYID,COUNTS,LJ_COUNTS,LAST_SIGNTIME,WCLJF");
                                    sbSQL.Append(" ) values( ").Append(HyId);
                                    sbSQL.Append(" ,").Append(vCounts);
                                    sbSQL.Append(" ,").Append(vLJ_Counts);
                                    DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "LAST_SIGNTIME", "");
                                    sbSQL.Append(" ,").Append(point);
                                    sbSQL.Append(")");
                                    cmd.CommandText = sbSQL.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "LAST_SIGNTIME", dt.Date);
                                    cmd.ExecuteNonQuery();
                                }
                                //签到送积分
                                if (point > 0)
                                {
                                    // The call shares cmd and therefore the transaction. msg is an
                                    // out argument, so its value after the call decides the commit
                                    // below, and a non-empty msg also undoes the sign-in and the
                                    // streak update.
                                    WeiXinBase_Proc.ProcPointExchangeBill(out msg,
                                        0, StoreId,cmd, HyId, HykType, point, "微信签到送积分", ExBillId, ExBillNo,
                                        Global_Variables.PointCLLX_JFBDD, 2, HyCode, dt);
                                }
                                // Reports the total awarded, the base plus the streak item, for
                                // example 5 in the case above.
                                Note = "恭喜您签到成功获得积分：" + point;    
                            }
                            else
                            {
                                
                                // Reached only when today's row appeared after the earlier check.
                                // The message shows the current server time, not the stored DJSJ.
                                msg = "你有点小贪心喔。每天只能签到一次哦。您上次签到时间为：" + dt.ToString()+"p";  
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
                        catch (Exception e2)
                        {
                            // Errors inside the transaction are rolled back here before the outer
                            // catch maps them to msg and ErrorMsg.
                            Myt.Rollback();
                            throw e2;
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
