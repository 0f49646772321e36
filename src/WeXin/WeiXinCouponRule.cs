/*
 * Loads a follow-reward coupon bill and its coupon rows from the CRMDB database, and keeps each
 * loaded bill in an in-memory pool for reuse. A caller asks WeiXinCouponRulePool.GetRule for a
 * bill number. On a cache miss it runs CreateRuleBill, which reads the header row and then the
 * coupon rows linked through the header's CXID. It returns a WeiXinCouponRule whose item list
 * holds one WeiXinCouponRuleItem per row, and finditem then picks a row by store and coupon. The
 * pool list is the only shared state, and every access to it goes through a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;
using System.Data.Common;
using System.Configuration; 

namespace BravaLia.CrmWeb.Prom.WeXin
{


    /// <summary>
    /// 关注得优惠券配置业务
    /// </summary>
    public class WeiXinCouponRulePool
    {

        /// <summary>
        /// Read once per process from AppSettings and passed, with a maximum length, to each
        /// DbUtils.GetString call below. A missing key gives false through Convert.ToBoolean, while
        /// text that is not a boolean makes the type initializer throw.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]); 
     

        /// <summary>
        /// 规则池
        /// </summary>
        private List<WeiXinCouponRule> RuleList = new List<WeiXinCouponRule>();

        /// <summary>
        /// 得到规则
        /// </summary>
        /// <param name="billId"></param>
        /// <returns></returns>
        public WeiXinCouponRule GetRule(int billId)
        {
            // The search and the database load run under one lock, so two callers asking for the
            // same unloaded bill cannot both add it, and other callers wait while a load runs.
            lock (RuleList)
            {
                foreach (WeiXinCouponRule rule in RuleList)
                {
                    if (rule.BillId == billId)
                    {
                        return rule;
                    }
                }
                WeiXinCouponRule retrule = CreateRuleBill(billId);
                // A bill that is not found comes back null and is not cached, so every later
                // request for it queries the database again.
                if (retrule != null)
                {
                    RuleList.Add(retrule);
                }
                return retrule;
            }
        }


        /// <summary>
        /// 创建规则单据
        /// </summary>
        /// <param name="billId"></param>
        /// <returns></returns>
        private WeiXinCouponRule CreateRuleBill(int billId)
        {
            WeiXinCouponRule rule = null;            
            // One connection and one command serve both queries; the outer finally closes the
            // connection once Open has been attempted, on success or failure.
            DbConnection con = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = con.CreateCommand();
            StringBuilder SqlText = new StringBuilder();
            try
            {
                try
                {
                    con.Open();
                }
                catch (Exception e)
                {
                    // A failed Open is wrapped with the flag true, apart from query errors, which
                    // are wrapped below with the SQL that was running.
                    throw new MyDbException(e.Message, true);
                }
                try
                {                   
                    //单据主体
                    SqlText.Length = 0;
                    SqlText.Append(" select A.JLBH,A.CXID,B.CXNR,B.CXZT from WX_SQGZDEF A,WX_CXHDDEF B");
                    // Only the first row of the join is read; with no header row the method
                    // returns null.
                    SqlText.Append(" where A.CXID=B.CXID and A.JLBH=").Append(billId);
                    cmd.CommandText = SqlText.ToString();
                    DbDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        rule = new WeiXinCouponRule();
                        rule.BillId = DbUtils.GetInt(dr, 0);
                        // The second query filters on this CXID, not on the bill number.
                        rule.iCXID = DbUtils.GetInt(dr, 1);
                        rule.sCXNote = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 200);
                        rule.sCXZT = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 100);                        
                        // The reader is closed before the command text changes, because the next
                        // query runs on the same connection.
                        dr.Close();
                    }
                    else
                    {
                        dr.Close(); return rule;
                    }

                    //单据次体
                    if (rule.item == null)
                    {
                        // Set before the item query, so a found bill with no coupon rows ends with
                        // an empty list rather than null.
                        rule.item = new List<WeiXinCouponRuleItem>();
                    }

                    SqlText.Length = 0;
                    SqlText.Append(" select a.MDID,a.HYKTYPE,b.YHQID,b.SYJSRQ,b.JE,b.WXZY,b.XZCS,c.YHQMC,d.MDMC,c.IMG from WX_SQGZITEM a,WX_SQGZITEM_YHQ b,YHQDEF c,MDDY d ");
                    // Inner joins: a coupon row with no matching YHQDEF coupon or MDDY store row
                    // is not loaded.
                    SqlText.Append(" where a.CXID=b.CXID and a.MDID=b.MDID and a.HYKTYPE=b.HYKTYPE and b.YHQID=c.YHQID and a.MDID=d.MDID ");
                    SqlText.Append(" and a.CXID = ").Append(rule.iCXID);
                    cmd.CommandText = SqlText.ToString();
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        WeiXinCouponRuleItem item = new WeiXinCouponRuleItem();
                        rule.item.Add(item);

                        item.iCXID = rule.iCXID;
                        item.BillId = rule.BillId;
             
                        item.StoreID = DbUtils.GetInt(dr, 0);
                        item.VipType = DbUtils.GetInt(dr, 1);
                        item.CouponID = DbUtils.GetInt(dr, 2);
                        item.CouponValidDate = DbUtils.GetDateTime(dr, 3);
                        item.CouponMoney = DbUtils.GetDouble(dr, 4);
                        item.wxzy = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 100);
                        item.LimitNumber = DbUtils.GetInt(dr, 6);
                        item.CouponName = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 100);
                        item.StoreName = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 100);
                        item.CouponIMG = DbUtils.GetString(dr, 9, V_CrmDbCharSetIsNotChinese, 100);
                    }
                    dr.Close();
                    return rule;
                }
                catch (Exception e)
                {
                    // Errors already wrapped pass through unchanged; any other is wrapped with the
                    // command text that was running, for example the item query when its read
                    // failed.
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, cmd.CommandText);
                }

            }
            finally
            {
                con.Close();
            }
        }	
    }


    /// <summary>
    /// 关注得优惠券配置业务单据
    /// </summary>
    public class WeiXinCouponRule
    {               
        /// <summary>
        /// 关注的活动编号
        /// </summary>
        public int iCXID;
        /// <summary>
        /// 内容 200
        /// </summary>
        public string sCXNote = string.Empty;
        /// <summary>
        /// 状态 100
        /// </summary>
        public string sCXZT = string.Empty;
               
        // 单据主表
        /// <summary>
        /// 单据编号
        /// </summary>
        public int BillId;
        /// <summary>
        /// 赠送优惠券列表
        /// </summary>
        public List<WeiXinCouponRuleItem> item;//优惠券列表
        /// <summary>
        /// Returns the first row in load order that matches both store and coupon. VipType is not
        /// compared, so when one store and coupon appear for several card types, the first loaded
        /// row is returned. Returns null when nothing matches or the list was never set.
        /// </summary>
        public  WeiXinCouponRuleItem finditem(int StoreID,int CouponID)
        {
            if (item != null)
            {
                foreach (WeiXinCouponRuleItem i in item)
                {
                    if (i.CouponID == CouponID && i.StoreID == StoreID)
                        return i;
                 
                }
            }
            return null;
        }       
    }
         

    /// <summary>
    /// 关注得优惠券配置业务单据
    /// </summary>    
    public class WeiXinCouponRuleItem
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        public int BillId;
        /// <summary>
        /// 关注的活动编号
        /// </summary>
        public int iCXID;
        /// <summary>
        /// 会员卡类型
        /// </summary>
        public int VipType;
        /// <summary>
        /// 门店编号
        /// </summary>
        public int StoreID;
        public int CouponID;
        /// <summary>
        /// MinValue is only the default; CreateRuleBill sets it from SYJSRQ.
        /// </summary>
        public DateTime CouponValidDate = DateTime.MinValue;
        public double CouponMoney;
        public string wxzy = string.Empty;
        public int LimitNumber;

        public string CouponName = string.Empty;
        public string CouponIMG = string.Empty;
        public string StoreName = string.Empty;

        public int isFound;//是否找到赠送的商品

        
    }
}
