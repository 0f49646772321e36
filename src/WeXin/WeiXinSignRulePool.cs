/*
 * Loads sign-in rules from WX_SIGN_GZMX and their items from WX_SIGN_GZITEM, and caches them by
 * rule number and member type. GetRule searches the cache under a lock on RuleList; on a miss it
 * calls CreateRule, which runs both parameterized queries through CyQuery and adds the result to
 * the cache only when a rule was found. Database failures surface as MyDbException.
 */
using System;
using System.Collections.Generic;

using DbUtils = BravaLia.Pub.DbUtils;
using CyQuery = BravaLia.Pub.CyQuery;
using MyDbException = BravaLia.Pub.MyDbException;
using CyDbConnManager = BravaLia.Pub.CyDbConnManager;

using System.Linq;


namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WeiXinSignRulePool
    {
        /// <summary>
        /// The cache key is the pair BillId and VipType. Misses are not cached, so a missing pair
        /// is queried again on every call.
        /// </summary>
        List<WeiXinSignRule> RuleList = new List<WeiXinSignRule>();

        /// <summary>
        /// 获取微信签到抽奖规则。
        /// </summary>
        /// <param name="ruleID"></param>
        /// <param name="VipType"></param>
        /// <returns></returns>
        public WeiXinSignRule GetRule(int ruleID, int VipType)
        {
            // The lock is held during the database load, so the same pair cannot be added twice by
            // concurrent callers.
            lock (RuleList)
            {
                foreach (WeiXinSignRule Rule in RuleList)
                {
                    if (Rule.BillId == ruleID && Rule.VipType == VipType)
                    {
                        return Rule;
                    }
                }

                WeiXinSignRule newRule = CreateRule(ruleID, VipType);
                if (newRule != null)
                {
                    RuleList.Add(newRule);
                }

                return newRule;
            }
        }

        /// <summary>
        /// 获取签到规则
        /// </summary>
        /// <param name="ruleID"></param>
        /// <param name="hyktype"></param>
        /// <returns></returns>
        private WeiXinSignRule CreateRule(int ruleID, int hyktype)
        {
            WeiXinSignRule newRule = null;
            System.Data.Common.DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception exc)
            {
                throw new MyDbException(exc.Message, true);
            }

            try
            {
                CyQuery query = new CyQuery(conn);
                try
                {
                    // ruleID 0 returns null without querying; the outer finally still closes the
                    // connection that was opened above.
                    if (ruleID == 0)
                    {
                        return newRule;
                    }
                    query.SQL.Clear();
                    query.Params.Clear();
                    // The values are bound as parameters rather than appended to the SQL text.
                    query.SQL.Add("select JLBH,HYKTYPE,ZSJF from WX_SIGN_GZMX  where JLBH=:JLBH and HYKTYPE=:HYKTYPE");
                    query.ParamByName("JLBH").AsInteger = ruleID;
                    query.ParamByName("HYKTYPE").AsInteger = hyktype;
                    query.Open();
                    // With no header row the method returns null, and the items query is skipped.
                    if (query.IsEmpty == false)
                    {
                        newRule = new WeiXinSignRule();
                        newRule.BillId = ruleID;
                        // Because the WHERE clause filters on HYKTYPE, the value read here equals
                        // hyktype.
                        newRule.VipType = query.FieldByName("HYKTYPE").AsInteger;
                        newRule.Point = query.FieldByName("ZSJF").AsFloat;
                    }
                    else
                    {
                        return newRule;
                    }


                    // Always null for a new rule, so a rule that is found gets an empty, non-null
                    // list even when it has no items.
                    if (newRule.item == null)
                    {
                        newRule.item = new List<WeiXinSinRuleItem>();
                    }

                    query.SQL.Clear();
                    query.Params.Clear();
                    // There is no ORDER BY, so if two items share a count, which one FindRulItem
                    // returns depends on the order the database returns them.
                    query.SQL.Add(" select HYKTYPE,COUNTS,ZSJF from WX_SIGN_GZITEM where  JLBH=:JLBH and HYKTYPE=:HYKTYPE");
                    query.ParamByName("JLBH").AsInteger = ruleID;
                    query.ParamByName("HYKTYPE").AsInteger = hyktype;
                    query.Open();
                    // Rows are read until Eof; Next must be called at the end of each pass or the
                    // loop never ends.
                    while (query.Eof == false)
                    {
                        WeiXinSinRuleItem item = new WeiXinSinRuleItem();
                        newRule.item.Add(item);

                        item.VipType = query.FieldByName("HYKTYPE").AsInteger;
                        item.Count = query.FieldByName("COUNTS").AsInteger;
                        item.Point= query.FieldByName("ZSJF").AsFloat;

                        query.Next();
                    }
                    query.Close();
                }
                catch (Exception exc)
                {
                    if (exc is MyDbException)
                    {
                        throw exc;
                    }
                    // Non-MyDbException errors are wrapped together with the SQL text of the
                    // query.
                    throw new MyDbException(exc.Message, query.SqlText);
                }
            }
            finally
            {
                // Runs on the early returns as well, so the connection is closed on every path
                // after Open.
                conn.Close();
            }

            return newRule;
        }

    }
}
