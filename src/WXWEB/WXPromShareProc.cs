/*
 * Serves the WeChat share features: loading a share card's text, building the JS-SDK signature
 * config for a page, and granting a share reward. WXPromProc drives the reward. It looks up the
 * rule for a share id, finds the member by openId, and pre-checks the counters with checkLimit.
 * Inside one transaction it then claims counters with conformLimit, writes the issue record and
 * calls the coupon or points procedures on the same command. Every public method opens its own
 * CRMDB connection and reports through msg (user text) and ErrorMsg (detail), returning true only
 * when msg stays empty.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom;
using System.Configuration;
using BravaLia.CrmWeb.Prom.WeXin;
using System.Web.Configuration;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;


namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Stateless holder of static methods; nothing is shared between calls except the configuration
    /// flag below.
    /// </summary>
    public class WXPromShareProc
    {
        /// <summary>
        /// Read once, when the type is first used; a missing setting gives false, and the flag is
        /// passed to every DbUtils string read and parameter in this class.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese =
         Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        /// <summary>
        /// Returns seconds since the Unix epoch. The epoch is shifted into local time so that
        /// subtracting it from a local DateTime.Now cancels the offset. The result is truncated to
        /// int, which the JS-SDK config carries as its timestamp.
        /// </summary>
        private static int ConvertDateTimeInt(DateTime time)
        {
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }
        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal (O'Neil becomes
        /// O''Neil); null stays null, and appending null to a StringBuilder adds nothing.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// SHA1加密
        /// </summary>
        /// <param name="strSource"></param>
        /// <returns></returns>
        private static string Get_SHA_Method1(string strSource)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            // SHA-1 over the string's bytes in the system default encoding, rendered as 40
            // lowercase hex digits with the dashes BitConverter inserts removed.
            return BitConverter.ToString(sha1.ComputeHash(Encoding.Default.GetBytes(strSource))).Replace("-", "").ToLower();
        }
        /// <summary>
        /// Signs the page for the JS-SDK; any exception, including one from fetching the ticket, is
        /// caught, and the method then returns an empty signature with the exception text in msg.
        /// </summary>
        private static string GetSignature(long timestamp, string nonceStr, string url, out string msg)
        {
            msg = string.Empty;            
            try
            {
                // Despite the variable name, this value is used as the jsapi_ticket field of the
                // signed string.
                string access_token = Jsapi_ticket.IsJsapi_ticket();
                // Keys are in ascending name order with no URL encoding, which is the form the
                // JS-SDK signature is computed over; changing order or case changes the hash.
                return Get_SHA_Method1(string.Format("jsapi_ticket={0}&noncestr={1}&timestamp={2}&url={3}", access_token, nonceStr, timestamp, url));
            }
            catch (Exception serr)
            {
                msg = serr.Message;
                return string.Empty;
            }
        }
        /// <summary>
        /// Loads one share card by id. When no row matches, share keeps its default empty fields
        /// and the method still returns true, so callers cannot tell "not found" from an empty card
        /// by the result alone.
        /// </summary>
        public static bool GetWX_ShareProc(out string msg, out string ErrorMsg, out  WeiXinShareDetail share, int shareId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            share = new WeiXinShareDetail();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sql = new StringBuilder();
            DbDataReader myReader = null;
            try
            {
                // A failed open only sets msg; the msg check below then skips all querying and the
                // method returns false.
                conn.Open();
            }
            catch (System.Exception err)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    sql.Length = 0;
                    sql.Append(" select TITLE,DESCRIBE,IMG,URL from WX_SHARE ");
                    // Only rows with BJ_SHARE=0 are returned; shareId is an int, so it is appended
                    // directly.
                    sql.Append(" where BJ_SHARE=0 and ID=").Append(shareId);
                    cmd.CommandText = sql.ToString();
                    myReader = cmd.ExecuteReader();
                    if (myReader.Read())
                    {
                        // Title and description go through the charset-aware read with a length
                        // argument; img and url are read plainly.
                        share.title = DbUtils.GetString(myReader, 0, V_CrmDbCharSetIsNotChinese,100);
                        share.describe = DbUtils.GetString(myReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        share.img = DbUtils.GetString(myReader, 2);
                        share.url = DbUtils.GetString(myReader, 3);
                    }
                    myReader.Close();
                }
                catch (System.Exception err)
                {
                    msg = "微信服务处理出错";
                    // For MyDbException only its message is kept; other exceptions also append the
                    // SQL text that was running.
                    if (err is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    // Runs on success and failure alike; the connection is only reached here when
                    // it opened.
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }
        /// <summary>
        /// Produces the values a page passes to the JS-SDK config: appId, timestamp, nonceStr and a
        /// signature over those plus the page url. The call requires the appId setting, since
        /// ToString on a missing key throws outside any catch.
        /// </summary>
        public static bool GetConfigShareProc(out string msg, out string ErrorMsg, out  WeiXinJSSDKConfig share, string url)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            share = new WeiXinJSSDKConfig();

            share.appId = ConfigurationManager.AppSettings["appId"].ToString();
            // The same timestamp value is signed and returned, so the page must echo it unchanged.
            int timestamp = ConvertDateTimeInt(DateTime.Now);
            // The url is signed without its '#' and the fragment after it, as the platform
            // signs it.
            string url_ = url.Split('#')[0];
            // Returned in share alongside the signature; the page must use this exact string or
            // the signature will not match.
            string nonceStr = "kjkjkjkjljkjjjjkj";
            // Split on an empty url yields an empty first element, so an empty url (or one
            // starting with '#') lands here; the signature is still computed below.
            if (url_.Length == 0)
            {
                msg = "url传递错误" + url_;
            }
            string signMsg;
            string signature = GetSignature(Convert.ToInt64(timestamp), nonceStr, url_, out signMsg);
            // A url error takes priority; the signing error text is only copied when msg is still
            // empty.
            if (msg.Length == 0)
            {
                msg = signMsg;
            }
            
            share.nonceStr = nonceStr;
            share.signature = signature;
            share.timestamp = timestamp;
            return (msg.Length == 0);
        }
        /// <summary>
        /// Read-only pre-check of up to three counters: the promotion total, the per-member total
        /// and the per-member daily total. Each is checked only when its limit is above zero, and a
        /// missing counter row counts as 0. It returns false as soon as one counter has reached its
        /// limit and never sets msg, so WXPromProc then returns false with an empty message.
        /// </summary>
        private static bool checkLimit(out string msg, DbCommand cmd, string openId, DateTime serverTime, WeiXinShareRule wxRulePromBill)
        {
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();
            DbDataReader myReader = null;
            //****判断一次的限制****
            if (wxRulePromBill.LimitNumberOfOnePromotion > 0)
            {
                int yffsl = 0;
                sql.Length = 0;
                // BillId is appended unquoted, so the counter row is keyed by the rule's bill
                // number.
                sql.Append("select YFFSL from WX_SHARE_ZX where JLBH = ").Append(wxRulePromBill.BillId);
                cmd.CommandText = sql.ToString();
                myReader = cmd.ExecuteReader();
                if (myReader.Read())
                {
                    yffsl = DbUtils.GetInt(myReader, 0);
                }
                myReader.Close();

                // Example: limit 5 with YFFSL 5 already given returns false; YFFSL 4 lets the
                // check pass on to the next limit.
                if (wxRulePromBill.LimitNumberOfOnePromotion <= yffsl)
                {
                    return false;
                }
            }
            //****判断会员限制****
            if (wxRulePromBill.LimitNumberOfSingleMember > 0)
            {
                int yffsl = 0;
                sql.Length = 0;
                sql.Append("select YFFSL from WX_SHARELPFFZX_HY where JLBH = ").Append(wxRulePromBill.BillId);
                // The per-member counter is keyed by bill number plus openId, quoted and escaped.
                sql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                cmd.CommandText = sql.ToString();
                myReader = cmd.ExecuteReader();
                if (myReader.Read())
                {
                    yffsl = DbUtils.GetInt(myReader, 0);
                }
                myReader.Close();

                if (wxRulePromBill.LimitNumberOfSingleMember <= yffsl)
                {
                    return false;
                }
            }
            //****判断会员每日限制****
            if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay > 0)
            {
                int yffsl = 0;
                sql.Length = 0;
                sql.Append("select YFFSL from WX_SHARELPFFZX_HY_DAY where JLBH = ").Append(wxRulePromBill.BillId);
                sql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                // The daily counter adds the server date as yyyyMMdd, appended unquoted as an
                // eight-digit number, so each day starts a fresh row.
                sql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                cmd.CommandText = sql.ToString();
                myReader = cmd.ExecuteReader();
                if (myReader.Read())
                {
                    yffsl = DbUtils.GetInt(myReader, 0);
                }
                myReader.Close();

                if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay <= yffsl)
                {
                    return false;
                }
            }
            // Reached only when no enabled limit is full; msg is still empty here, so this returns
            // true.
            return (msg.Length == 0);
        }
        /// <summary>
        /// Claims one unit on each enabled counter, in the same order as checkLimit. It runs on the
        /// caller's transaction, so a failure is undone by the caller's rollback. Each counter uses
        /// the same three steps: a guarded increment, then an existence test, then an insert of a
        /// first row with YFFSL 1. When a counter is full it sets a limit message and returns
        /// false, leaving the earlier counters' increments for the caller to roll back.
        /// </summary>
        private static bool conformLimit(out string msg, DbCommand cmd, string openId, DateTime serverTime, WeiXinShareRule wxRulePromBill)
        {
            msg = string.Empty;
            StringBuilder sql = new StringBuilder();

            //****修改不符合一次限制****
            if (wxRulePromBill.LimitNumberOfOnePromotion > 0)
            {
                sql.Length = 0;
                sql.Append("update WX_SHARE_ZX set YFFSL = YFFSL + 1 where JLBH=").Append(wxRulePromBill.BillId);
                // The increment only applies while the new value stays within the limit. Example:
                // limit 3 with YFFSL 2 becomes 3; with YFFSL 3 no row is updated.
                sql.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumberOfOnePromotion);
                cmd.CommandText = sql.ToString();
                // Zero rows means either no counter row exists yet or the limit is already
                // reached; the next statement tells these apart.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    sql.Length = 0;
                    // A self-assignment that changes nothing but reports whether the row exists: 0
                    // rows means it does not exist, any other count means it is full.
                    sql.Append("update WX_SHARE_ZX set YFFSL = YFFSL where JLBH=").Append(wxRulePromBill.BillId);
                    cmd.CommandText = sql.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        sql.Length = 0;
                        // A first grant for this bill starts the counter at 1.
                        sql.Append("insert into WX_SHARE_ZX(JLBH,YFFSL)");
                        sql.Append(" values(").Append(wxRulePromBill.BillId);
                        sql.Append(" ,1");
                        sql.Append(")");
                        cmd.CommandText = sql.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // The row exists but could not be incremented, so the promotion total is
                        // used up.
                        msg = "达到总量限制";
                        return false;
                    }
                }
            }
            //****修改不符合会员限制****
            if (wxRulePromBill.LimitNumberOfSingleMember > 0)
            {
                sql.Length = 0;
                sql.Append("update WX_SHARELPFFZX_HY set YFFSL = YFFSL + 1 where  JLBH=").Append(wxRulePromBill.BillId);
                sql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                // The same guarded increment, scoped to this member's openId.
                sql.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumberOfSingleMember);
                cmd.CommandText = sql.ToString();
                if (cmd.ExecuteNonQuery() == 0)
                {
                    sql.Length = 0;
                    sql.Append("update WX_SHARELPFFZX_HY set YFFSL = YFFSL where  JLBH=").Append(wxRulePromBill.BillId);
                    sql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                    cmd.CommandText = sql.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        sql.Length = 0;
                        sql.Append("insert into WX_SHARELPFFZX_HY(OPENID,JLBH,YFFSL)");
                        sql.Append(" values('").Append(EscapeSqlText(openId));
                        sql.Append("',").Append(wxRulePromBill.BillId);
                        sql.Append(" ,1");
                        sql.Append(")");
                        cmd.CommandText = sql.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // This member has reached their total for the promotion.
                        msg = "达到会员总限制";
                        return false;
                    }
                }
            }
            //****修改不符合会员每天限制****
            if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay > 0)
            {
                sql.Length = 0;
                sql.Append("update WX_SHARELPFFZX_HY_DAY set YFFSL = YFFSL + 1 where  JLBH=").Append(wxRulePromBill.BillId);
                sql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                sql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                // The same guarded increment, scoped to openId and today's server date.
                sql.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumberOfSingleMemberEveryDay);
                cmd.CommandText = sql.ToString();
                if (cmd.ExecuteNonQuery() == 0)
                {
                    sql.Length = 0;
                    sql.Append("update WX_SHARELPFFZX_HY_DAY set YFFSL = YFFSL where  JLBH=").Append(wxRulePromBill.BillId);
                    sql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                    sql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                    cmd.CommandText = sql.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        sql.Length = 0;
                        sql.Append("insert into WX_SHARELPFFZX_HY_DAY(OPENID,JLBH,RQ,YFFSL)");
                        sql.Append(" values('").Append(EscapeSqlText(openId));
                        sql.Append("',").Append(wxRulePromBill.BillId);
                        sql.Append(",").Append(serverTime.ToString("yyyyMMdd"));
                        sql.Append(" ,1");
                        sql.Append(")");
                        cmd.CommandText = sql.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // This member has reached today's limit.
                        msg = "达到会员每日限制";
                        return false;
                    }
                }
            }
            return (msg.Length == 0);
        }
        /// <summary>
        /// Grants the reward for sharing shareId to openId. On success wxzy receives the rule's
        /// Note. Counter updates, the issue record and the coupon or points grant commit together
        /// or roll back together. Every early return inside the outer try still passes through the
        /// finally that closes the connection.
        /// </summary>
        public static bool WXPromProc(out string msg, out string ErrorMsg, out string wxzy, int shareId, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            wxzy = string.Empty;

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sql = new StringBuilder();
            DbDataReader myReader = null;
            try
            {
                conn.Open();
            }
            catch (System.Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;                
            }
            if (msg.Length == 0)
            {
                try
                {                    
                    // Database server time drives the daily counter key, the record dates and the
                    // gift dates, so all agree regardless of web server clock.
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);

                    int djjlbh = 0;
                    #region 两个判断条件
                    sql.Length = 0;
                    // Maps the share id to the bill number of its reward rule; a missing row
                    // leaves djjlbh at 0.
                    sql.Append("select DJJLBH from WX_SHARELPFF where ID = ").Append(shareId);

                    cmd.CommandText = sql.ToString();
                    myReader = cmd.ExecuteReader();
                    if (myReader.Read())
                    {
                        djjlbh = DbUtils.GetInt(myReader, 0);
                    }
                    myReader.Close();

                    WeiXinShareRule wxRulePromBill = null;
                    if (djjlbh > 0)
                    {
                        // The rule is looked up by bill number; a null result is handled just
                        // below.
                        wxRulePromBill = PromRuleSearcher.SharePool.GetGiftRule(djjlbh);
                        
                    }
                    else
                    {
                        // No linked rule; this returns false with msg still empty.
                        return false;
                    }
                    ///**没有符合的活动**/
                    if (wxRulePromBill == null)
                    {
                        msg = "没有活动规则！";
                        return false;
                    }
                    #endregion

                    if (msg.Length == 0)
                    {                                                
                        int HyId = 0;
                        string ykid = string.Empty;
                        int huiyuankatype = 0;
                        // Store id from configuration, passed as both store arguments to the
                        // coupon and points procedures.
                        int MDID = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
                        sql.Length = 0;
                        // A visitor without a member row keeps HyId 0; the share is still
                        // recorded, but no coupon or points are granted.
                        sql.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID = '").Append(EscapeSqlText(openId)).Append("'");
                        cmd.CommandText = sql.ToString();
                        myReader = cmd.ExecuteReader();
                        if (myReader.Read())
                        {
                            HyId = DbUtils.GetInt(myReader, 0);
                            huiyuankatype = DbUtils.GetInt(myReader, 1);
                            ykid = DbUtils.GetString(myReader, 2);
                        }
                        myReader.Close();

                        // Pre-check outside the transaction so a full counter is refused before a
                        // sequence number or transaction is used; conformLimit repeats the check
                        // atomically inside the transaction.
                        if (!checkLimit(out msg, cmd, openId, serverTime, wxRulePromBill))
                        {
                            return false;
                        }

                        // The issue record number is taken before the transaction begins;
                        // couponid, HxDJJLBH and serialno stay 0 unless a gift of their type is
                        // granted.
                        int djjlbh_MX = SeqGenerator.GetSeq("WX_SHARELPMX"), couponid = 0, HxDJJLBH = 0, serialno = 0;
                        DbTransaction conntran = conn.BeginTransaction();
                        try
                        {
                            // Every statement from here, including those inside conformLimit and
                            // the gift procedures, runs on this transaction.
                            cmd.Transaction = conntran;
                            if (conformLimit(out msg, cmd, openId, serverTime, wxRulePromBill))
                            {
                                // Removes any leftover parameters so only the five dates bound
                                // below match the placeholders in this insert.
                                cmd.Parameters.Clear();
                                #region 发放记录
                                sql.Length = 0;
                                sql.Append("insert into WX_SHARELPFFZX_HY_MX(JYBH,OPENID,GZJLBH,RQ,DJSJ,LJYXQ,SHAREID,LPID,LPLX,JSRQ,JE,STATUS");
                                // The LJSJ and HYID columns are listed only for a member receiving
                                // a gift, and the values section below adds the matching two
                                // values under the same condition.
                                if (HyId > 0 && wxRulePromBill.GiftType > 0)
                                {
                                    sql.Append(",LJSJ,HYID");
                                }
                                sql.Append(")");
                                sql.Append("values(").Append(djjlbh_MX);
                                sql.Append(",'").Append(EscapeSqlText(openId));
                                sql.Append("',").Append(wxRulePromBill.BillId);
                                // Each name written here is given its value by the matching
                                // Add...Parameter call further down; the names and their order
                                // must stay in step with the column list.
                                DbUtils.SpellSqlParameter(conn, sql, ",", "RQ", "");
                                DbUtils.SpellSqlParameter(conn, sql, ",", "DJSJ", "");
                                DbUtils.SpellSqlParameter(conn, sql, ",", "LJYXQ", "");
                                sql.Append(",").Append(shareId);
                                sql.Append(",").Append(wxRulePromBill.GiftId);
                                sql.Append(",").Append(wxRulePromBill.GiftType);
                                DbUtils.SpellSqlParameter(conn, sql, ",", "JSRQ", "");
                                sql.Append(",").Append(wxRulePromBill.CouponMoney);
                                // STATUS is 1 when a member receives a gift (plus LJSJ and HYID),
                                // otherwise 0. For example, HyId 0 or GiftType 0 writes STATUS 0
                                // with no member columns.
                                if (HyId > 0 && wxRulePromBill.GiftType > 0)
                                {
                                    sql.Append(",1");
                                    DbUtils.SpellSqlParameter(conn, sql, ",", "LJSJ", "");
                                    sql.Append(",").Append(HyId);
                                }
                                else
                                {
                                    sql.Append(",0");
                                }
                                sql.Append(")");

                                cmd.CommandText = sql.ToString();

                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", serverTime.Date);
                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
                                // LJYXQ comes from the rule's prize validity date and JSRQ from
                                // its coupon validity date.
                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", wxRulePromBill.prizeValidDate);
                                DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", wxRulePromBill.CouponValidDate);
                                if (HyId > 0 && wxRulePromBill.GiftType > 0)
                                {
                                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJSJ", serverTime);
                                }

                                cmd.ExecuteNonQuery();
                                // Cleared again so the gift procedures start with an empty
                                // parameter list on the shared command.
                                cmd.Parameters.Clear();
                                #endregion

                                #region 会员领取卡券
                                if (HyId > 0)
                                {
                                    // GiftType 1 grants a coupon worth CouponMoney, valid until
                                    // CouponValidDate, with the issue record number as its source.
                                    if (wxRulePromBill.GiftType == 1)
                                    {
                                        couponid = SeqGenerator.GetSeq("HYK_YHQCLJL");
                                        WeiXinBase_Proc.ProcSetCoupon(out msg, "微信分享送券", 1, HyId, wxRulePromBill.GiftId, couponid,
                                            djjlbh_MX, MDID, MDID, serverTime, wxRulePromBill.CouponValidDate, wxRulePromBill.CouponMoney, cmd);
                                    }
                                    // GiftType 2 grants CouponMoney as points and needs two fresh
                                    // sequence numbers for the point change bill and its detail
                                    // line.
                                    if (wxRulePromBill.GiftType == 2)
                                    {
                                        HxDJJLBH = SeqGenerator.GetSeq("HYK_JFBDD");
                                        serialno = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                                        WeiXinBase_Proc.ProcPointExchangeBill(out msg, 0, MDID, cmd, HyId,huiyuankatype, wxRulePromBill.CouponMoney, "微信分享送积分", HxDJJLBH, serialno, Global_Variables.PointCLLX_JFBDD, 3, ykid, serverTime);
                                    }
                                }
                                #endregion
                            }

                            // msg is set by conformLimit when a counter is full, or by either gift
                            // procedure, and any of these undoes everything done since
                            // BeginTransaction.
                            if (msg.Length > 0)
                            {
                                conntran.Rollback();
                            }
                            else
                            {
                                // The rule's Note is handed back only on a committed grant.
                                wxzy = wxRulePromBill.Note;
                                conntran.Commit();
                            }
                        }
                        catch (Exception errorProc)
                        {
                            // Rolls back before rethrowing so the outer catch sees the error with
                            // no open transaction left behind.
                            conntran.Rollback();
                            throw errorProc;
                        }
                    }
                }
                catch (System.Exception err)
                {
                    // Catches database errors from any step, including the rethrow above, and
                    // turns them into msg and ErrorMsg.
                    msg = "微信服务处理出错";
                    if (err is BravaLia.Pub.MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }
    }
}
