/*
 * Static entry point for the WeChat promotion code: it holds one shared pool object per rule kind,
 * plus lookups that check a rule's header row in the database and then fetch the rule body from
 * the matching pool. Each lookup writes its own SQL into the caller's DbCommand, expects
 * cmd.Connection to be open already and never closes it. The lookups clear parameters at different
 * points, so callers should not count on parameters surviving a call. Date checks compare against
 * serverTime.Date, so a rule counts as live on each day from KSRQ through JSRQ. Because the pools
 * are static fields, every request in the process shares the same cached rules.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    /// <summary>
    /// 搜索规则
    /// </summary>
    public class PromRuleSearcher
    {
        #region 菜单类
        /// <summary>
        /// This and the pool fields below are created once, when the class is first used, and every
        /// caller in the process shares them.
        /// </summary>
        public static WeiXinMenuPool Menu = new WeiXinMenuPool();
        #endregion

        #region 超链接链接规则
        public static WeiXinHTMLListPool HtmlList = new WeiXinHTMLListPool();
        #endregion

        #region 礼品赠送规则
        public static WeiXinGiftRulePool WXGiftPool = new WeiXinGiftRulePool();
        #endregion

        #region 门店信息
        public static WXPromStorePool WXStorePool = new WXPromStorePool();
        #endregion

        #region 会员权益名单
        public static WXPromHyQyPool HyQyInformation = new WXPromHyQyPool();
        #endregion

        #region 签到规则类
        public static WeiXinSignRulePool SignRule = new WeiXinSignRulePool();
        #endregion

        #region 优惠券规则类
        public static WeiXinCouponRulePool CouponList = new WeiXinCouponRulePool();
        #endregion

        #region 调查口共规则类
        public static WeiXinDCRulePool DCRule = new WeiXinDCRulePool();
        #endregion

        /// <summary>
        /// Supplies the rule bills that LookupPromRuleList and LookupPromRule return, looked up by
        /// the three ids read from WX_LPFFGZDYD.
        /// </summary>
        public static WXPromRuleBillPool WXPromRuleBillPool = new WXPromRuleBillPool();

        //获取所有的规则清单
        #region 获取所有的规则清单
        public static void LookupPromRuleList(out WXPromBill wxPromBill, DbCommand cmd,
            int PromType, DateTime serverTime)
        {
            // The out value starts as an empty bill, so when no published rule of PromType exists
            // the caller gets this empty object rather than null.
            wxPromBill = new WXPromBill();
            StringBuilder SqlText = new StringBuilder();
            SqlText.Length = 0;
            SqlText.Append("select JLBH,GZID,CXID from WX_LPFFGZDYD where STATUS=2 and DJLX= ").Append(PromType);
            SqlText.Append(" order by JLBH desc");//最近的规则优先
            cmd.CommandText = SqlText.ToString();

            DbDataReader reader = cmd.ExecuteReader();
            // Only the first row is read, so with the descending order the rule with the highest
            // JLBH wins, for example 42 over 17; older rows are ignored.
            if (reader.Read())
            {
                // Columns are read by index in select order: JLBH, GZID, CXID.
                int Billid = DbUtils.GetInt(reader, 0);
                int ruleid = DbUtils.GetInt(reader, 1);
                int PromRuleId = DbUtils.GetInt(reader, 2);
                // Whatever GetRuleBill gives replaces the empty bill.
                wxPromBill = WXPromRuleBillPool.GetRuleBill(Billid, ruleid, PromRuleId);
            }
            reader.Close();
            // This statement adds no parameters; clearing them after the query hands the command
            // back without leftovers.
            cmd.Parameters.Clear();
        }
        #endregion

        #region 礼品赠送规则
        /// <summary>
        /// Checks one promotion record by its JLBH. The result is true only when a published row
        /// exists and today lies within its KSRQ..JSRQ range; msg then stays empty. A row that is
        /// out of range still fills PromBill, so a false return can come with a bill. A true return
        /// can come with null when the pool has no bill.
        /// </summary>
        public static bool LookupPromRule(out string msg, out WXPromBill PromBill, DbCommand cmd,
            int billId, DateTime serverTime)
        {
            msg = string.Empty;
            StringBuilder SqlText = new StringBuilder();
            PromBill = null;
            SqlText.Length = 0;
            // billId is appended as an integer, so the text ends in, for example, JLBH = 42.
            SqlText.Append("select JLBH,GZID,CXID,KSRQ,JSRQ from WX_LPFFGZDYD where STATUS=2 and JLBH = ").Append(billId);
            cmd.CommandText = SqlText.ToString();

            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                int Billid = DbUtils.GetInt(reader, 0);
                int ruleid = DbUtils.GetInt(reader, 1);
                int PromRuleId = DbUtils.GetInt(reader, 2);
                DateTime Beginday = DbUtils.GetDateTime(reader, 3);
                DateTime Enday = DbUtils.GetDateTime(reader, 4);
                // The comparison is against midnight of serverTime's day: a KSRQ of today at 00:00
                // counts as started, while a KSRQ later today still counts as not started.
                if (Beginday > serverTime.Date)
                {
                    msg = "活动暂未开始，敬请期待！";
                }
                // This test runs after the start test, so when both hold (KSRQ after today and
                // JSRQ before it) the ended message is the one kept.
                if (Enday < serverTime.Date)
                {
                    msg = "活动已结束！敬请期待下次活动！";
                }
                // The bill is fetched even when msg is set, so the caller gets the rule together
                // with the reason it is closed.
                WXPromBill wxPromBill = WXPromRuleBillPool.GetRuleBill(Billid, ruleid, PromRuleId);
                if (wxPromBill != null)
                {
                    PromBill = wxPromBill;
                }
            }
            else
            {
                // When no published row has this JLBH, the caller gets the same not-started text
                // as for a future start date.
                msg = "活动暂未开始，敬请期待！";
            }
            reader.Close();
            cmd.Parameters.Clear();
            return msg.Length == 0;
        }
        #endregion

        #region 检查调查规则
        /// <summary>
        /// Runs the same published-row and date check as LookupPromRule, against the WX_DCDYD
        /// survey table, then takes the survey body from DCRule.
        /// </summary>
        public static bool LookupPromDCRule(out string msg, out WeiXinDCRuleBill PromBill, DbCommand cmd,
            int billId, DateTime serverTime)
        {
            msg = string.Empty;
            StringBuilder SqlText = new StringBuilder();
            PromBill = null;
            // Clearing here, before the query, drops parameters left over from the caller's
            // earlier use of cmd; this method does not clear them afterwards.
            cmd.Parameters.Clear();
            SqlText.Length = 0;
            SqlText.Append("select JLBH,KSRQ,JSRQ from WX_DCDYD where STATUS=2 and JLBH = ").Append(billId);
            cmd.CommandText = SqlText.ToString();

            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                int dm = DbUtils.GetInt(reader, 0);
                DateTime Beginday = DbUtils.GetDateTime(reader, 1);
                DateTime Enday = DbUtils.GetDateTime(reader, 2);
                if (Beginday > serverTime.Date)
                {
                    msg = "活动暂未开始，敬请期待！";
                }
                if (Enday < serverTime.Date)
                {
                    msg = "活动已结束！敬请期待下次活动！";
                }
                // The lookup uses the billId argument, which equals the row's JLBH because the
                // query filters on it.
                WeiXinDCRuleBill bill = DCRule.GetRule(billId);
                if (bill != null)
                {
                    PromBill = bill;
                }
            }
            else
            {
                msg = "活动暂未开始，敬请期待！";
            }
            reader.Close();
            return msg.Length == 0;
        }
        #endregion

        #region 礼品赠送规则
        /// <summary>
        /// Date-checks a gift rule in WX_JFFLGZ_LP. It then takes from the pool the rule for this
        /// JLBH and card type and returns the single item GiftId from it.
        /// </summary>
        public static bool LookupPromGiftRule(out string msg, out WeiXinGiftRuleItem PromBill,
            DbCommand cmd, int billId, int vipType, int GiftId, DateTime serverTime)
        {
            msg = string.Empty;
            StringBuilder SqlText = new StringBuilder();
            PromBill = null;
            // Parameters are cleared before the query, as in LookupPromDCRule.
            cmd.Parameters.Clear();
            SqlText.Length = 0;
            SqlText.Append("select JLBH,KSRQ,JSRQ from WX_JFFLGZ_LP where STATUS=2 and JLBH = ").Append(billId);
            cmd.CommandText = SqlText.ToString();

            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                int dm = DbUtils.GetInt(reader, 0);
                DateTime Beginday = DbUtils.GetDateTime(reader, 1);
                DateTime Enday = DbUtils.GetDateTime(reader, 2);
                if (Beginday > serverTime.Date)
                {
                    msg = "活动暂未开始，敬请期待！";
                }
                if (Enday < serverTime.Date)
                {
                    msg = "活动已结束！敬请期待下次活动！";
                }
                // The pool is asked by both billId and vipType. If it has no rule for this card
                // type, PromBill stays null even when the return is true.
                WeiXinGiftRule rule = WXGiftPool.GetGiftRule(billId, vipType);
                if (rule != null)
                {
                    // FindRulItem returns null when GiftId matches no item; PromBill then stays null.
                    PromBill = rule.FindRulItem(GiftId);  //返回规则
                    if (PromBill != null)
                        PromBill.iCLFS = rule.iCLFS;   //随机类型
                }
            }
            else
            {
                msg = "活动暂未开始，敬请期待！";
            }
            reader.Close();
            return msg.Length == 0;
        }
        #endregion

        #region 优惠券规则
        //首先找出符合会员类型的优惠券
        public static WeiXinCouponRule FindPromCouponViptypeRule(WeiXinCouponRule wxPromBill, int vipType)
        {
            // Builds a new rule object rather than editing the pooled one. The header fields are
            // copied, and item keeps only the entries whose VipType equals vipType exactly. For
            // items of types 1, 2, 1 and vipType 1, the result holds the two type-1 items; with no
            // match, item is an empty list, not null. wxPromBill.item must not be null, because
            // foreach over null throws.
            WeiXinCouponRule wxCouponBill = new WeiXinCouponRule();
            List<WeiXinCouponRuleItem> wxCouponList = new List<WeiXinCouponRuleItem>();
            foreach (WeiXinCouponRuleItem item in wxPromBill.item)
            {
                if (item.VipType == vipType)
                {
                    wxCouponList.Add(item);
                }
            }
            wxCouponBill.BillId = wxPromBill.BillId;
            wxCouponBill.iCXID = wxPromBill.iCXID;
            wxCouponBill.sCXNote = wxPromBill.sCXNote;
            wxCouponBill.sCXZT = wxPromBill.sCXZT;
            wxCouponBill.item = wxCouponList;
            return wxCouponBill;
        }
        //优惠券规则
        public static bool LookupPromCouponRule(out string msg, out WeiXinCouponRule PromBill,
            DbCommand cmd, int vipType, int billId, DateTime serverTime)
        {
            // Runs the same published-row and date check as the other lookups, here on WX_SQGZDEF.
            msg = string.Empty;
            StringBuilder SqlText = new StringBuilder();
            PromBill = null;
            cmd.Parameters.Clear();
            SqlText.Length = 0;
            SqlText.Append("select JLBH,KSRQ,JSRQ from WX_SQGZDEF where STATUS=2 and JLBH = ").Append(billId);
            cmd.CommandText = SqlText.ToString();

            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                int dm = DbUtils.GetInt(reader, 0);
                DateTime Beginday = DbUtils.GetDateTime(reader, 1);
                DateTime Enday = DbUtils.GetDateTime(reader, 2);
                if (Beginday > serverTime.Date)
                {
                    msg = "活动暂未开始，敬请期待！";
                }
                if (Enday < serverTime.Date)
                {
                    msg = "活动已结束！敬请期待下次活动！";
                }
                WeiXinCouponRule rule = CouponList.GetRule(billId);
                if (rule != null)
                {
                    // A found rule is narrowed to the caller's card type, so PromBill may have an
                    // empty item list even when the return is true.
                    PromBill = FindPromCouponViptypeRule(rule, vipType);//优惠券规则
                }
            }
            else
            {
                msg = "活动暂未开始，敬请期待！";
            }
            reader.Close();
            return msg.Length == 0;
        }
        #endregion

        #region 签到规则检索
        //签到规则
        public static bool LookupPromSignRule(out WeiXinSignRule RuleBill, DbCommand cmd, int VipType, int PromType, DateTime serverTime)
        {
            RuleBill = null;
            // billId stays 0 when no rule matches, and the pool is then still asked for id 0.
            int billId = 0;
            StringBuilder SqlText = new StringBuilder();
            cmd.Parameters.Clear();
            SqlText.Length = 0;
            SqlText.Append("select JLBH from WX_SIGN_GZ where STATUS=2 and LX= ").Append(PromType);
            // Appends " and " plus the SJ placeholder for this connection's provider. With the
            // text that follows, the filter becomes SJ between KSRQ and JSRQ, so only rules whose
            // range contains today are returned.
            DbUtils.SpellSqlParameter(cmd.Connection, SqlText, " and ", "SJ", "");
            SqlText.Append(" between KSRQ and JSRQ order by JLBH desc");
            cmd.CommandText = SqlText.ToString();
            // Binds SJ to today's date at midnight, the same day-level comparison the other
            // lookups make in code.
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "SJ", serverTime.Date);
            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                billId = DbUtils.GetInt(reader, 0);
            }
            reader.Close();
            RuleBill = SignRule.GetRule(billId, VipType);
            // Success needs both a rule for this card type and a positive Point. A rule giving 0
            // points counts as a failure, though RuleBill still hands it to the caller.
            if (RuleBill != null && (RuleBill.Point > 0))   //会员签到积分
            {
                return true;
            }
            return false;
        }
        #endregion

        #region 开卡规则检索
        //开卡规则
        public static bool LookupPromOpenCardRule(out WeiXinOpenCardRuleBill RuleBill, DbCommand cmd, int PromType, int vipType, DateTime serverTime)
        {
            RuleBill = null;
            int billId = 0;
            StringBuilder SqlText = new StringBuilder();
            cmd.Parameters.Clear();
            SqlText.Length = 0;
            // Picks the newest published open-card rule of PromType that is live today and applies
            // to card type 0 or to vipType. For example, with vipType 3, rules 10 (type 0) and 12
            // (type 3) both qualify, and 12 is chosen.
            SqlText.Append("select JLBH from WX_CARD_LPFFGZ where STATUS=2 and LX= ").Append(PromType);
            // A rule of card type 0 applies to every card type (the VipType check below).
            SqlText.Append(" and HYKTYPE in (0,").Append(vipType).Append(")");
            DbUtils.SpellSqlParameter(cmd.Connection, SqlText, " and ", "SJ", "");
            SqlText.Append(" between KSRQ and JSRQ order by JLBH desc");
            cmd.CommandText = SqlText.ToString();
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "SJ", serverTime.Date);
            DbDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                billId = DbUtils.GetInt(reader, 0);
            }
            reader.Close();


            // billId is 0 when no row matched, and the pool is still asked for it.
            RuleBill = OpenCardPool.GetRule(billId);
            bool openCardSign = false;
            if (RuleBill != null)
            {
                // Repeats the card-type filter on the pooled rule, which matters when billId is 0.
                // Whatever rule the pool returns is accepted only for type 0 or vipType, and
                // RuleBill keeps it either way.
                if (RuleBill.VipType == 0)
                {
                    openCardSign = true;
                }
                else if (vipType == RuleBill.VipType)
                {
                    openCardSign = true;
                }
            }
            return openCardSign;
        }
        #endregion

        ///计数器
        #region 计数器
        public static SynchronizedCounter clientCount = new SynchronizedCounter();
        #endregion

        ///开卡
        #region 开卡礼品赋送规则
        //所有的会员赋送规则
        public static WeiXinOpenCardRulePool OpenCardPool = new WeiXinOpenCardRulePool();
        #endregion

        ///分享有礼
        #region 分享有礼活动
        public static WeiXinShareRulePool SharePool = new WeiXinShareRulePool();
        #endregion
    }
}
