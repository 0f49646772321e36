/*
 * Loads sharing rules from WX_SHAREDYD one bill number at a time and caches each rule it finds.
 * GetGiftRule first searches the cache under a lock on RuleList; on a miss it calls CreateRule,
 * which queries a single row and maps it into a WeiXinShareRule, then adds the result to the cache
 * if a rule was found. Database failures surface as MyDbException.
 */
using System;
using System.Collections.Generic;
using System.Text;

using DbUtils = BravaLia.Pub.DbUtils;
using MyDbException = BravaLia.Pub.MyDbException;
using CyDbConnManager = BravaLia.Pub.CyDbConnManager;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WeiXinShareRulePool
    {
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);//数据库是否采用非中文字符集

        /// <summary>
        /// Grows by one entry per distinct billId that is found, and entries are never removed. A
        /// billId with no matching row is not cached, so it is queried again on every call.
        /// </summary>
        List<WeiXinShareRule> RuleList = new List<WeiXinShareRule>();

        /// <summary>
        /// 获取分享营销规则
        /// 未发现:返回null
        /// </summary>
        /// <param name="billId">参数规则编号</param>
        /// <returns></returns>
        public WeiXinShareRule GetGiftRule(int billId)
        {
            // The lock is held during the database query on a miss, so concurrent lookups wait,
            // and a rule cannot be loaded and added twice.
            lock (RuleList)
            {
                foreach (WeiXinShareRule rule in RuleList)
                {
                    if (rule.BillId == billId)
                    {
                        return rule;
                    }
                }

                WeiXinShareRule newRule = CreateRule(billId);
                if (newRule != null)
                {
                    RuleList.Add(newRule);
                }

                // Null when no active row matches billId.
                return newRule;
            }
        }

        private WeiXinShareRule CreateRule(int billId)
        {
            WeiXinShareRule newRule = null;
            System.Data.Common.DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            System.Data.Common.DbCommand comm = conn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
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
                strSql.Append(" select NAME,XZSL,XZSL_HY,XZSL_DAY_HY,WXZY,LJYXQ,LPLX,LPID,JSRQ,JE  from WX_SHAREDYD  ");
                // Only rows with STATUS=2 and JLBH equal to billId are read; billId is an int, so
                // only digits are appended.
                strSql.Append(" where STATUS=2 and JLBH=").Append(billId);

                comm.CommandText = strSql.ToString();
                System.Data.Common.DbDataReader dr = comm.ExecuteReader();
                // If several rows match, only the first one read is used.
                if (dr.Read())
                {
                    newRule = new WeiXinShareRule();
                    newRule.BillId = billId;
                    // Reader indexes follow the select list: 0 is NAME, 1 is XZSL, through 9 for
                    // JE.
                    newRule.Name = DbUtils.GetString(dr, 0, V_CrmDbCharSetIsNotChinese, 60);
                    newRule.LimitNumberOfOnePromotion = DbUtils.GetInt(dr, 1);
                    newRule.LimitNumberOfSingleMember = DbUtils.GetInt(dr, 2);
                    newRule.LimitNumberOfSingleMemberEveryDay = DbUtils.GetInt(dr, 3);
                    newRule.Note = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 400);
                    newRule.prizeValidDate = DbUtils.GetDateTime(dr, 5);
                    newRule.GiftType = DbUtils.GetInt(dr, 6);
                    newRule.GiftId = DbUtils.GetInt(dr, 7);
                    newRule.CouponValidDate = DbUtils.GetDateTime(dr, 8);
                    newRule.CouponMoney = DbUtils.GetDouble(dr, 9);
                }
                dr.Close();
            }
            catch (Exception exc)
            {
                // A MyDbException is passed on; other exceptions are wrapped together with the SQL
                // text.
                if (exc is MyDbException)
                {
                    throw exc;
                }
                throw new MyDbException(exc.Message, comm.CommandText);
            }
            finally
            {
                conn.Close();
            }

            return newRule;
        }
    }
}
