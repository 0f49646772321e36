/*
 * Loads point-redemption gift rules for one bill and one card type from CRMDB and caches them in
 * memory. WeiXinGiftRulePool.GetGiftRule checks the cache on the pair of bill number and card
 * type, and on a miss calls CreateRule. CreateRule reads the header row for that pair, then the
 * gift rows ordered by required points, then a summed stock count for each gift. The result is a
 * WeiXinGiftRule whose items carry limits, notes, pictures, price and stock, and FindRulItem picks
 * one of those items by gift number.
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
    /// 现场领取的规则池
    /// </summary>
    public class WeiXinGiftRulePool
    {
        /// <summary>
        /// Read once from AppSettings, false when the key is missing. Passed to DbUtils.GetString
        /// for text columns; the two picture columns are read without it.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        /// <summary>
        /// 规则池
        /// </summary>
        private List<WeiXinGiftRule> RuleList = new List<WeiXinGiftRule>();

        /// <summary>
        /// 获得规则
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="vipType"></param>
        /// <returns></returns>
        public WeiXinGiftRule GetGiftRule(int billId, int vipType)
        {
            // Search and load share one lock, so a database load blocks every other caller of this
            // pool until it ends.
            lock (RuleList)
            {
                foreach (WeiXinGiftRule rule in RuleList)
                {
                    if (rule.BillId == billId && rule.vipType == vipType)
                    {
                        return rule;
                    }
                }
                WeiXinGiftRule retrule = CreateRule(billId, vipType);
                // A null result is returned without caching, so a missing pair is queried again on
                // the next call.
                if (retrule != null)
                {
                    RuleList.Add(retrule);
                }
                return retrule;
            }
        }

        /// <summary>
        /// 创建规则
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="vipType"></param>
        /// <returns></returns>
        private WeiXinGiftRule CreateRule(int billId, int vipType)
        {
            WeiXinGiftRule rule = null;
            // One connection and one command serve every query below; the outer finally closes the
            // connection on all paths.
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
                    // A failed Open is wrapped with the flag true, apart from the query errors
                    // wrapped further down.
                    throw new MyDbException(e.Message, true);
                }
                try
                {
                    //单据主体


                    SqlText.Append(" select A.MDID,B.MDMC,A.LJYXQ,A.BZ,C.HYKTYPE,D.HYKNAME,A.CLFS  from WX_JFFLGZ_LP A,MDDY B,WX_JFFLGZ_LPITEM C,HYKDEF D ");
                    // The join text depends on the database the connection reports: Sybase gets *=
                    // and any other gets the (+) form, both of which keep a header whose MDID has
                    // no MDDY row. The filter on C.HYKTYPE means a bill that does not list this
                    // card type returns null.
                    if (BravaLia.Pub.DbUtils.GetDbSystemName(con)=="SYBASE")
                    {
                        SqlText.Append(" where A.MDID*=B.MDID and A.JLBH=C.JLBH and C.HYKTYPE=D.HYKTYPE and A.STATUS=2 and  A.JLBH =").Append(billId).Append(" and C.HYKTYPE=").Append(vipType);
                    }
                    else
                    {
                        SqlText.Append(" where A.MDID=B.MDID(+) and A.JLBH=C.JLBH and C.HYKTYPE=D.HYKTYPE and A.STATUS=2 and  A.JLBH =").Append(billId).Append(" and C.HYKTYPE=").Append(vipType);
                    }

                    cmd.CommandText = SqlText.ToString();
                    DbDataReader dr = cmd.ExecuteReader();
                    // Only the first row is read, and the header must be in STATUS 2.
                    if (dr.Read())
                    {
                        rule = new WeiXinGiftRule();
                        rule.BillId = billId;
                        rule.StoreId = DbUtils.GetInt(dr, 0);
                        rule.StoreName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 60);
                        rule.prizeValidDate = DbUtils.GetDateTime(dr, 2);
                        rule.Note = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 400);
                        // Read back from C.HYKTYPE, which equals the requested vipType because of
                        // the filter, so the cached entry matches later lookups.
                        rule.vipType = DbUtils.GetInt(dr, 4);
                        rule.vipTypeName = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 60);
                        rule.iCLFS = DbUtils.GetInt(dr, 6);
                        dr.Close();
                    }
                    else
                    {
                        dr.Close(); return rule;
                    }


                    if (rule.item == null)
                    {
                        // Set before the gift query, so a header with no gift rows ends with an
                        // empty list.
                        rule.item = new List<WeiXinGiftRuleItem>();
                    }
                    //单据次体

                    SqlText.Length = 0;
                    SqlText.Append("select a.LPID,b.LPMC,a.LPJF,a.XZCS_HY,a.XZCS_DAY_HY,a.XZCS,a.XZCS_DAY,a.WXZY,a.XZCS_HY_TS,a.XZCS_DAY_HY_TS,a.XZCS_TS,a.XZCS_DAY_TS,b.PIC_URL,b.IMG,b.LPJS,b.LPDJ ");
                    SqlText.Append(" from WX_JFFLGZ_LPITEM_JF a,HYK_JFFHLPXX b ");
                    // Gifts for this card type and bill, sorted by LPJF ascending, so items run
                    // from fewest to most points.
                    SqlText.Append(" where a.LPID=b.LPID and a.HYKTYPE=").Append(rule.vipType).Append(" and a.JLBH = ").Append(billId).Append("  order by a.LPJF");
                    cmd.CommandText = SqlText.ToString();
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        WeiXinGiftRuleItem item = new WeiXinGiftRuleItem();
                        rule.item.Add(item);

                        item.GiftId = DbUtils.GetInt(dr, 0);
                        item.GiftName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 60);
                        item.GiftPoint = DbUtils.GetDouble(dr, 2);
                        // Columns 3 to 6 fill the four count limits in the order member, member
                        // per day, promotion, promotion per day; columns 8 to 11 fill the matching
                        // notes in the same order.
                        item.LimitNumberOfSingleMember = DbUtils.GetInt(dr, 3);
                        item.LimitNumberOfSingleMemberEveryDay = DbUtils.GetInt(dr, 4);
                        item.LimitNumberOfOnePromotion = DbUtils.GetInt(dr, 5);
                        item.LimitNumberOfOnePromotionEveryDay = DbUtils.GetInt(dr, 6);
                        item.GiftNote = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 400);
                        item.LimitSingleMemberNote = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 200);
                        item.LimitSingleMemberEveryDayNote = DbUtils.GetString(dr, 9, V_CrmDbCharSetIsNotChinese, 200);
                        item.LimitOnePromotionNote = DbUtils.GetString(dr, 10, V_CrmDbCharSetIsNotChinese, 200);
                        item.LimitOnePromotionEveryDayEveryDayNote = DbUtils.GetString(dr, 11, V_CrmDbCharSetIsNotChinese, 200);
                        // Picture columns use the two-argument GetString, without the charset flag
                        // or a length.
                        item.SmallPicture = DbUtils.GetString(dr, 12);
                        item.Picture = DbUtils.GetString(dr, 13);
                        item.GiftJS = DbUtils.GetString(dr, 14, V_CrmDbCharSetIsNotChinese, 200);
                        item.lpje = DbUtils.GetDouble(dr, 15);//礼品价格
                        // Every item copies the header's LJYXQ date.
                        item.prizeValidDate = rule.prizeValidDate;
                    }
                    dr.Close();
                    

                    // One stock query per gift runs after the gift reader is closed; a rule with 8
                    // gifts runs 10 queries in all.
                    for (int i = 0; i < rule.item.Count; i++)
                    {
                        SqlText.Length = 0;
                        // Stock is summed over every HYK_JFFHLPKC row for this gift, with no store
                        // or bill filter.
                        SqlText.Append(" select sum(KCSL) from HYK_JFFHLPKC where LPID=").Append(rule.item[i].GiftId);

                        cmd.CommandText = SqlText.ToString();
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            rule.item[i].kcsl = DbUtils.GetInt(dr, 0);
                        }
                        else
                        {
                            rule.item[i].kcsl = 1;//没有库存就默认它有一个库存
                        }
                        dr.Close();
                    }


                    return rule;
                }
                catch (Exception e)
                {
                    // Errors already wrapped pass through; others carry the SQL that was running
                    // when they occurred.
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
    /// Header for one bill and card type, handed out as the cached instance shared by all callers
    /// for that pair.
    /// </summary>
    public class WeiXinGiftRule
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        public int BillId;
        /// <summary>
        /// 门店编号
        /// </summary>
        public int StoreId;
        /// <summary>
        /// 门店名称 60
        /// </summary>
        public string StoreName = string.Empty;
        /// <summary>
        /// 优惠券有效期
        /// </summary>
        public DateTime prizeValidDate = DateTime.MinValue;
        /// <summary>
        /// 状态说明 400
        /// </summary>
        public string Note = string.Empty;
        /// <summary>
        /// 会员卡类型
        /// </summary>
        public int vipType;
        /// <summary>
        /// 会员卡类型名称 60
        /// </summary>
        public string vipTypeName = string.Empty;

        /// <summary>
        /// 礼品兑换方式
        /// </summary>
        public int iCLFS;

        /// <summary>
        /// 礼品领取规则
        /// </summary>
        public List<WeiXinGiftRuleItem> item;//领取列表
        /// <summary>
        /// 得到明细
        /// </summary>
        /// <param name="GiftId"></param>
        /// <returns></returns>
        public WeiXinGiftRuleItem FindRulItem(int GiftId)
        {
            // Returns the first item with this gift number, or null when none matches or the list
            // is unset. Because items are stored in LPJF order, a gift listed twice returns its
            // lower-points row.
            if (item != null)
            {
                foreach (WeiXinGiftRuleItem i in item)
                {
                    if (i.GiftId == GiftId)
                        return i;

                }
            }
            return null;
        }
    }

    /// <summary>
    /// 礼品领取规则表次体
    /// </summary>
    public  class WeiXinGiftRuleItem
    {
        /// <summary>
        /// 礼品编号
        /// </summary>
        public int GiftId;
        /// <summary>
        /// 所需积分
        /// </summary>
        public double GiftPoint;
        /// <summary>
        /// 单个会员限制赠送数量
        /// </summary>
        public int LimitNumberOfSingleMember;
        /// <summary>
        /// 单个会员每天限制赠送数量
        /// </summary>
        public int LimitNumberOfSingleMemberEveryDay;
        /// <summary>
        /// 单次促销总限制赠送数量
        /// </summary>
        public int LimitNumberOfOnePromotion;
        /// <summary>
        /// 单次促销每天限制赠送数量
        /// </summary>
        public int LimitNumberOfOnePromotionEveryDay;

        /// <summary>
        /// 单个会员限制赠送数量说明
        /// </summary>
        public string LimitSingleMemberNote = string.Empty;
        /// <summary>
        /// 单个会员每天限制赠送数量说明
        /// </summary>
        public string LimitSingleMemberEveryDayNote = string.Empty;
        /// <summary>
        /// 单次促销总限制赠送数量说明
        /// </summary>
        public string LimitOnePromotionNote = string.Empty;
        /// <summary>
        /// 单次促销每天限制赠送数量说明
        /// </summary>
        public string LimitOnePromotionEveryDayEveryDayNote = string.Empty;

        /// <summary>
        /// From LPMC.
        /// </summary>
        public string GiftName = string.Empty;
        public int GiftNumber;
        public string SmallPicture = string.Empty;
        public string Picture = string.Empty;
        public string GiftNote = string.Empty;

        /// <summary>
        /// Copied from the header during load.
        /// </summary>
        public DateTime prizeValidDate = DateTime.MinValue;
        public string GiftJS = string.Empty;
        public int iCLFS;


        /// <summary>
        /// Unit price from LPDJ.
        /// </summary>
        public double lpje;
        /// <summary>
        /// Summed stock from HYK_JFFHLPKC, or 1 when the stock query returns no row.
        /// </summary>
        public int kcsl;

        public int isLove;
    }
}
