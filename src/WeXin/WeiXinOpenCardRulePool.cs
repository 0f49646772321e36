/*
 * Caches open-card gift rules by record number. GetRule searches the list under its lock; on a
 * miss it builds the rule from WX_CARD_LPFFGZ and that rule's item rows in WX_CARD_LPFFGZITEM.
 * Only published rows (STATUS=2) are found. A missing rule is not cached, so each request for it
 * queries the database again. Cached rules are not reloaded by this class, so later edits to their
 * rows are not seen. WeiXinOpenCardRuleBill and WeiXinOpenCardRuleBillItem are the header and item
 * shapes it fills.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;
using System.Data.Common;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    //开卡礼品赋送规则
    public class WeiXinOpenCardRulePool
    {
        /// <summary>
        /// The list is also the lock object, so the database read on a miss blocks other lookups.
        /// </summary>
        private List<WeiXinOpenCardRuleBill> RuleList = new List<WeiXinOpenCardRuleBill>();

        //规则
        public WeiXinOpenCardRuleBill GetRule(int ruleID)
        {
            lock (RuleList)
            {
                WeiXinOpenCardRuleBill PromBill;
                foreach (WeiXinOpenCardRuleBill item in RuleList)
                {
                    if (item.BillId == ruleID)
                    {
                        return item;
                    }
                }
                // For example, GetRule(0), which PromRuleSearcher passes when no rule matched,
                // queries the database on every call for as long as it finds no row.
                PromBill = CreateRule(ruleID);
                if (PromBill != null)
                {
                    RuleList.Add(PromBill);
                }
                return PromBill;
            }
        }
        //规则
        private WeiXinOpenCardRuleBill CreateRule(int billId)
        {
            WeiXinOpenCardRuleBill OpenCardBill = null;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand Cmd = conn.CreateCommand();
            StringBuilder SqlText = new StringBuilder();
            try
            {
                try { conn.Open(); }
                catch (Exception E) { throw new MyDbException(E.Message, true); }
                try
                {
                    // The reads below take the columns by index 0 to 5 in this order: KSRQ, JSRQ,
                    // WXZY, XZSL, LJYXQ, HYKTYPE.
                    SqlText.Append("select KSRQ,JSRQ,WXZY,XZSL,LJYXQ,HYKTYPE from WX_CARD_LPFFGZ where STATUS=2 and JLBH = ").Append(billId);
                    Cmd.CommandText = SqlText.ToString();
                    DbDataReader Drd = Cmd.ExecuteReader();
                    if (Drd.Read())
                    {
                        OpenCardBill = new WeiXinOpenCardRuleBill();
                        OpenCardBill.BillId = billId;
                        OpenCardBill.BeginTime = DbUtils.GetDateTime(Drd, 0);
                        OpenCardBill.EndTime = DbUtils.GetDateTime(Drd, 1);
                        OpenCardBill.BillNote = DbUtils.GetString(Drd, 2, V_CrmDbCharSetIsNotChinese, 100);
                        OpenCardBill.LimitNumber = DbUtils.GetInt(Drd, 3);
                        OpenCardBill.PrizeValidDate = DbUtils.GetDateTime(Drd, 4);
                        OpenCardBill.VipType = DbUtils.GetInt(Drd, 5);
                        // The header reader is closed before the item query runs on the same
                        // command.
                        Drd.Close();

                        SqlText.Length = 0;
                        SqlText.Append("select LPLX,LPID,JSRQ,JE from WX_CARD_LPFFGZITEM where JLBH = ").Append(billId);
                        Cmd.CommandText = SqlText.ToString();
                        Drd = Cmd.ExecuteReader();
                        // Reads every item row. When there are no item rows, item stays null.
                        while (Drd.Read())
                        {
                            if (OpenCardBill.item == null)
                            {
                                OpenCardBill.item = new List<WeiXinOpenCardRuleBillItem>();
                            }
                            WeiXinOpenCardRuleBillItem billItem = new WeiXinOpenCardRuleBillItem();
                            OpenCardBill.item.Add(billItem);
                            billItem.GiftType = DbUtils.GetInt(Drd, 0);
                            billItem.GiftId = DbUtils.GetInt(Drd, 1);
                            billItem.CouponValidDate = DbUtils.GetDateTime(Drd, 2);
                            billItem.CouponMoney = DbUtils.GetDouble(Drd, 3);
                        }
                        Drd.Close();
                        return OpenCardBill;
                    }
                    else
                    {
                        // The reader is closed here as well, so the finally only has to close the
                        // connection.
                        Drd.Close();
                        return null;
                    }
                }
                catch (Exception E)
                {
                    if (E is MyDbException)
                    {
                        throw E;
                    }
                    throw new MyDbException(E.Message, Cmd.CommandText);
                }
            }
            finally
            {
                conn.Close();
            }
        }
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
    }

    //开卡礼品赋送规则
    public class WeiXinOpenCardRuleBill
    {
        public int BillId;  //规则ID
        public DateTime BeginTime = DateTime.MinValue;  //开始时间
        public DateTime EndTime = DateTime.MinValue;    //结束时间
        public string BillNote = string.Empty;          //规则简要说明
        public int LimitNumber;                         //限制赠送次数
        /// <summary>
        /// Starts at MaxValue, but CreateRule overwrites it with the LJYXQ column whenever a row is
        /// found.
        /// </summary>
        public DateTime PrizeValidDate = DateTime.MaxValue; //绝对时间
        /// <summary>
        /// A value of 0 means the rule applies to every card type, which is how PromRuleSearcher
        /// checks it.
        /// </summary>
        public int VipType;
        public List<WeiXinOpenCardRuleBillItem> item;
    }

    //开卡礼品明细
    public class WeiXinOpenCardRuleBillItem
    {
        public int GiftType;            // 礼品类型
        public int GiftId;              // 礼品ID
        public DateTime CouponValidDate = DateTime.MinValue; // 相对时间
        public double CouponMoney;       // 优惠券面值 
    }
}
