/*
 * Loads a questionnaire bill from CRMDB with its reward, pages, questions and answer options, and
 * caches each loaded bill in memory. WeiXinDCRulePool.GetRule checks the cached list under a lock
 * and, on a miss, calls CreateRule. CreateRule builds a WeiXinDCRuleBill through a chain of
 * queries: the header, the reward, the pages in PAGE_ID order, the questions of each page, and the
 * options of each question. All queries share one connection and one command, so each reader is
 * closed before the next query runs.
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
    /// 问卷调查规则池
    /// </summary>
    public class WeiXinDCRulePool
    {
        /// <summary>
        /// Charset flag from AppSettings for every DbUtils.GetString call; a missing key gives
        /// false.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
             
        /// <summary>
        /// 规则池
        /// </summary>
        private List<WeiXinDCRuleBill> RuleList = new List<WeiXinDCRuleBill>();
        /// <summary>
        /// 获取规则
        /// </summary>
        /// <param name="ruleID"></param>
        /// <returns></returns>
        public WeiXinDCRuleBill GetRule(int ruleID)
        {
            // Lookup and load run under one lock, so a bill cannot be added twice and other
            // callers block while a load runs.
            lock (RuleList)
            {
                foreach (WeiXinDCRuleBill rule in RuleList)
                {
                    if (rule.BillId == ruleID)
                    {
                        return rule;
                    }
                }
                WeiXinDCRuleBill retrule = CreateRule(ruleID);
                // A bill that is missing or not in status 2 gives null, which is not cached and is
                // queried again on the next call.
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
        /// <returns></returns>
        private WeiXinDCRuleBill CreateRule(int billId)
        {
            WeiXinDCRuleBill rule = null;
            // The outer finally closes this connection whether Open, a query or the field mapping
            // fails.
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
                    throw new MyDbException(e.Message, true);
                }
                try
                {
                    //单据主体
                    SqlText.Append("select A.KSRQ,A.JSRQ,A.DCZT,A.WXZY,A.XZSL,A.MDID,A.BJ_ZSLP,A.LJYXQ,B.MDMC from WX_DCDYD A,MDDY B where A.MDID*=B.MDID and A.STATUS=2 and A.JLBH = ").Append(billId);
                    cmd.CommandText = SqlText.ToString();
                    DbDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        rule = new WeiXinDCRuleBill();
                        // BillId comes from the argument, not from a selected column.
                        rule.BillId = billId;
                        rule.BeginTime = DbUtils.GetDateTime(dr, 0);
                        rule.EndTime = DbUtils.GetDateTime(dr, 1);
                        rule.BillSubject = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 60);
                        rule.BillNote = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 100);
                        rule.LimitNumber = DbUtils.GetInt(dr, 4);
                        rule.StoreId = DbUtils.GetInt(dr, 5);
                        rule.isSendGift = DbUtils.GetInt(dr, 6);
                        rule.PrizeValidDate = DbUtils.GetDateTime(dr, 7);
                        rule.MDMC = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 100);
                        dr.Close();
                        //问卷奖励

                        SqlText.Length = 0;
                        SqlText.Append("select LPLX,LPID,JSRQ,JE from WX_DCDYDITEM_LP where JLBH = ").Append(billId);
                        cmd.CommandText = SqlText.ToString();
                        dr = cmd.ExecuteReader();
                        // An if, not a while: at most one reward row is loaded, whichever the
                        // database returns first. With no reward row, GiftItem stays null.
                        if (dr.Read()
                            )
                        {
                            if (rule.GiftItem == null)
                            {
                                rule.GiftItem = new List<WeiXinDCRuleBill_Gift>();
                            }
                            WeiXinDCRuleBill_Gift Gift = new WeiXinDCRuleBill_Gift();
                            rule.GiftItem.Add(Gift);
                            Gift.GiftType = DbUtils.GetInt(dr, 0);
                            Gift.GiftId = DbUtils.GetInt(dr, 1);
                            Gift.CouponValidDate = DbUtils.GetDateTime(dr, 2);
                            Gift.CouponMoney = DbUtils.GetDouble(dr, 3);
                        }
                        dr.Close();

                        if (rule.AskItem == null)
                        {
                            // AskItem is non-null for every found bill, and empty when the bill
                            // has no pages.
                            rule.AskItem = new List<WeiXinDCRuleBill_Page>();
                        }

                        SqlText.Length = 0;
                        // Pages come back in PAGE_ID order, which also sets the order in which
                        // questions are numbered below.
                        SqlText.Append("select PAGE_ID,PAGE_NAME from WX_DCDYDITEM where JLBH = ").Append(billId).Append(" order by PAGE_ID");
                        cmd.CommandText = SqlText.ToString();
                        dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            WeiXinDCRuleBill_Page Page = new WeiXinDCRuleBill_Page();
                            rule.AskItem.Add(Page);
                            Page.Pageid = DbUtils.GetInt(dr, 0);
                            Page.PageName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 60);
                        }
                        dr.Close();

                        if (rule.AskItem != null && rule.AskItem.Count > 0)
                        {
                            // Inx runs across all pages instead of restarting on each page, so
                            // every question gets a bill-wide number from 1. For example, a page
                            // with 2 questions followed by a page with 3 numbers them 1, 2 and
                            // then 3, 4, 5.
                            int Inx = 1;
                            // One question query runs per page and one option query per question,
                            // so a bill runs 3 + pages + questions queries; 3 pages holding 10
                            // questions run 16.
                            for (int icount = 0; icount < rule.AskItem.Count; icount++)
                            {
                                if (rule.AskItem[icount].item == null)
                                {
                                    rule.AskItem[icount].item = new List<WeiXinDCRuleBill_PageItem>();
                                }

                                SqlText.Length = 0;
                                // Inner join with WX_DCNRDEF: a question with no row there is
                                // skipped and takes no number. Within a page, questions are
                                // ordered by ID.
                                SqlText.Append(" select a.ID,a.BJ_TYPE,b.MC from WX_DCDYDITEM_TM a,WX_DCNRDEF b where a.ID=b.ID");
                                SqlText.Append("  and a.PAGE_ID =").Append(rule.AskItem[icount].Pageid).Append(" and a.JLBH = ").Append(billId).Append(" order by ID");
                                cmd.CommandText = SqlText.ToString();
                                dr = cmd.ExecuteReader();
                                while (dr.Read())
                                {
                                    WeiXinDCRuleBill_PageItem Item = new WeiXinDCRuleBill_PageItem();
                                    rule.AskItem[icount].item.Add(Item);
                                    Item.AskId = DbUtils.GetInt(dr, 0);
                                    Item.IsSingle = DbUtils.GetInt(dr, 1);
                                    Item.AskName = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 60);
                                    // Numbers follow read order, because the counter moves only
                                    // when a row is read.
                                    Item.Inx = Inx;
                                    Inx++;
                                }
                                dr.Close();

                                if (rule.AskItem[icount].item.Count > 0)
                                {
                                    for (int k = 0; k < rule.AskItem[icount].item.Count; k++)
                                    {
                                        if (rule.AskItem[icount].item[k].detail == null)
                                        {
                                            // Every loaded question gets a list, empty when it has
                                            // no options.
                                            rule.AskItem[icount].item[k].detail = new List<WeiXinDcRuleItemDeatil>();
                                        }
                                        SqlText.Length = 0;
                                        SqlText.Append(" select NRID,NRMC from WX_DCNRDEF_ITEM where ");
                                        // Options are looked up by question ID alone, not by bill,
                                        // so a question used in several bills shows the same
                                        // options in each.
                                        SqlText.Append(" ID =").Append(rule.AskItem[icount].item[k].AskId).Append(" order by NRID");
                                        cmd.CommandText = SqlText.ToString();
                                        dr = cmd.ExecuteReader();
                                        while (dr.Read())
                                        {
                                            WeiXinDcRuleItemDeatil ItemDetail = new WeiXinDcRuleItemDeatil();
                                            rule.AskItem[icount].item[k].detail.Add(ItemDetail);
                                            ItemDetail.ContentId = DbUtils.GetInt(dr, 0);
                                            ItemDetail.ContentName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 60);
                                        }
                                        dr.Close();
                                    }
                                }
                            }
                        }
                        dr.Close();

                        // Returns the filled tree; the else branch below returns null for a
                        // missing bill.
                        return rule;
                    }
                    else
                    {
                        dr.Close(); return rule;
                    }

                }
                catch (Exception e)
                {
                    // MyDbException passes through; other errors are wrapped with the SQL last set
                    // on the command, which names the step that failed.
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
    /// Questionnaire header with its reward and pages. The pool hands out the cached instance, so
    /// callers asking for the same bill receive the same object, and a change by one is seen by
    /// all.
    /// </summary>
    public class WeiXinDCRuleBill
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        public int BillId;
        /// <summary>
        /// 问卷开始日期
        /// </summary>
        public DateTime BeginTime = DateTime.MinValue;
        /// <summary>
        /// 问卷结束日期
        /// </summary>
        public DateTime EndTime = DateTime.MinValue;
        /// <summary>
        /// 问卷主题
        /// </summary>
        public string BillSubject = string.Empty;
        /// <summary>
        /// 问卷说明
        /// </summary>
        public string BillNote = string.Empty;

        /// <summary>
        /// 答题总数
        /// </summary>
        public int LimitNumber;
        /// <summary>
        /// From A.MDID; the store's name goes into MDMC.
        /// </summary>
        public int StoreId;
        /// <summary>
        /// Holds the BJ_ZSLP column as read.
        /// </summary>
        public int isSendGift;
        /// <summary>
        /// 优惠券有效期
        /// </summary>
        public DateTime PrizeValidDate = DateTime.MaxValue;
        /// <summary>
        /// 门店名称
        /// </summary>
        public string MDMC = string.Empty;
        /// <summary>
        /// 活动介绍
        /// </summary>
        public string HDJS = string.Empty;
    

        /// <summary>
        /// 赠送礼品
        /// </summary>
        public List<WeiXinDCRuleBill_Gift> GiftItem;       
        /// <summary>
        /// 问题
        /// </summary>
        public List<WeiXinDCRuleBill_Page> AskItem;       
       
    }
    /// <summary>
    /// 赠送礼品
    /// </summary>
    public class WeiXinDCRuleBill_Gift
    {
        /// <summary>
        /// From LPLX of the reward row, with GiftId from LPID.
        /// </summary>
        public int GiftType;
        public int GiftId;
        /// <summary>
        /// From JSRQ, with CouponMoney below from JE.
        /// </summary>
        public DateTime CouponValidDate = DateTime.MinValue;
        public double CouponMoney;
    }
    /// <summary>
    /// 问题
    /// </summary>
    public class WeiXinDCRuleBill_Page
    {
        /// <summary>
        /// PAGE_ID of the page, used to fetch its questions.
        /// </summary>
        public int Pageid;
        public string PageName = string.Empty;
        /// <summary>
        /// Questions on this page in ID order; CreateRule sets a list for each page it loads.
        /// </summary>
        public List<WeiXinDCRuleBill_PageItem> item;
    }

    /// <summary>
    /// One question: AskId links it to its options, and Inx is its number across the whole bill.
    /// </summary>
    public class WeiXinDCRuleBill_PageItem
    {
        public int AskId;
        public string AskName = string.Empty;
        /// <summary>
        /// From BJ_TYPE, kept as an int.
        /// </summary>
        public int IsSingle;
        public int Inx;
        /// <summary>
        /// 答案
        /// </summary>
        public List<WeiXinDcRuleItemDeatil> detail;
    }


    /// <summary>
    /// 问卷调查问题答案;
    /// </summary>
    public class WeiXinDcRuleItemDeatil
    {
        /// <summary>
        /// NRID; options are listed in NRID order.
        /// </summary>
        public int ContentId;
        public string ContentName = string.Empty;
    }
}
