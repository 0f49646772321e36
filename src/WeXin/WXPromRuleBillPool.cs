/*
 * Caches promotion rule bills in memory so that repeated lookups of the same bill skip the
 * database. GetRuleBill scans the cached list under a lock. On a miss it calls CreateRuleBill.
 * That method loads the bill header, its daily items, its rule limits, the rule's gift groups and
 * each group's values, using one connection and one reused command. A bill that is not found in
 * the database yields null and is not cached. An entry is only dropped when a different bill for
 * the same rule and promotion is requested.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    //=======================================================
    // 访问规则单据池，用以校验规则单据内容和减少对数据库的访问
    //=======================================================

    public class WXPromRuleBillPool
    {
        /// <summary>
        /// Shared cache of loaded bills, and also the lock object. It is only read or changed
        /// inside GetRuleBill's lock.
        /// </summary>
        private List<WXPromBill> billList = new List<WXPromBill>();

        /// <summary>
        /// Returns the cached bill that matches both ruleId and billId; otherwise it loads billId
        /// from the database and caches it. The database load runs while the lock is held, so
        /// concurrent callers wait for it.
        /// </summary>
        public WXPromBill GetRuleBill(int billId, int ruleId, int promId)
        {
            lock (billList)
            {
                for (int i = 0; i < billList.Count; i++)
                {
                    WXPromBill bill = billList[i];
                    // Entries for other rules are skipped, even if their BillId equals billId.
                    if (bill.RuleId == ruleId)
                    {
                        if (bill.BillId == billId)
                            return bill;

                        // Same rule and promotion but a different bill id means the cached entry
                        // is stale. It is removed and the scan stops, because RemoveAt shifts
                        // later indexes and the replacement is loaded below. If neither id
                        // matches, scanning continues.
                        if (bill.PromId == promId)
                        { 
                            // 实际活动已经变化
                            billList.RemoveAt(i);
                            break;
                        }
                    }
                }

                // Reached on every miss. A null result (no header row) is returned without
                // caching, so the next call queries the database again.
                WXPromBill newBill = CreateRuleBill(billId);
                if (newBill != null)
                    billList.Add(newBill);
                return newBill;
            }
        }

        //======================================================

        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        //======================================================

        private WXPromBill CreateRuleBill(int billId)
        {
            WXPromBill bill = null;
            // One connection serves every query below. The finally block closes it on every path,
            // including the early return after a successful load.
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sql = new StringBuilder();
            try
            {
                //
                // 打开数据库连接
                //
                try
                {
                    conn.Open();
                }
                catch (Exception e)
                {
                    // Open failures are wrapped in MyDbException with true as the second argument.
                    // Query failures instead carry the failing SQL text.
                    throw new MyDbException(e.Message, true);
                }

                try
                {
                    // The header row from WX_LPFFGZDYD decides the outcome: with no row, the
                    // method falls through to return null.
                    sql.Append("select KSRQ,JSRQ,GZID,CXID,LJYXQ,MDID,DJLX from WX_LPFFGZDYD where JLBH = ").Append(billId);
                    cmd.CommandText = sql.ToString();
                    DbDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        bill = new WXPromBill();
                        bill.BillId = billId;
                        bill.BeginTime = DbUtils.GetDateTime(dr, 0);
                        bill.EndTime = DbUtils.GetDateTime(dr, 1);
                        bill.RuleId = DbUtils.GetInt(dr, 2);
                        bill.PromId = DbUtils.GetInt(dr, 3);
                        bill.PrizeValidDate = DbUtils.GetDateTime(dr, 4);
                        bill.StoreId = DbUtils.GetInt(dr, 5);
                        bill.BillType = DbUtils.GetInt(dr, 6);
                        // Each reader is closed before the next ExecuteReader runs on the same
                        // command and connection.
                        dr.Close();

                        sql.Length = 0;
                        // Daily items. Items stays null when the bill has none, and that skips the
                        // value query further down.
                        sql.Append("select RQ,XZSL,WXTS from WX_LPFFDYDITEM where JLBH = ").Append(billId);
                        cmd.CommandText = sql.ToString();
                        dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            if (bill.Items == null)
                                bill.Items = new List<WXPromBillItem>();

                            WXPromBillItem item = new WXPromBillItem();
                            bill.Items.Add(item);
                            item.PromDate = DbUtils.GetInt(dr, 0);
                            item.LimitNumber = DbUtils.GetInt(dr, 1);
                            item.Note = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 100);
                        }
                        dr.Close();

                        sql.Length = 0;
                        // Rule limits are keyed by the RuleId stored in the header, not by the
                        // ruleId passed to GetRuleBill. If the rule row is missing, the limit
                        // fields keep their defaults and no gift groups are loaded.
                        sql.Append("select GZID,GZMC,XZCS_HY,XZCS_DAY_HY,XZCS,XZTS_HY,XZTS_DAY_HY,XZTS from WX_LPFFGZ where GZID = ").Append(bill.RuleId);
                        cmd.CommandText = sql.ToString();
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            bill.RuleName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 300);
                            bill.LimitNumberOfSingleMember = DbUtils.GetInt(dr, 2);
                            bill.LimitNumberOfSingleMemberEveryDay = DbUtils.GetInt(dr, 3);
                            bill.LimitNumberOfOnePromotion = DbUtils.GetInt(dr, 4);

                            bill.NoteOfLimitSingleMember = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 100);
                            bill.NoteOfLimitSingleMemberEveryDay = DbUtils.GetString(dr, 6, V_CrmDbCharSetIsNotChinese, 100);
                            bill.NoteOfLimitOnePromotion = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 100);
                            dr.Close();

                            sql.Length = 0;
                            sql.Append("select XH,LPID,LPSL,FFZSL,WXZY from WX_LPFFGZ_LP where GZID = ").Append(bill.RuleId);
                            // Groups are stored in this order: highest XH first, and within one
                            // XH, highest FFZSL first.
                            sql.Append(" order by XH desc,FFZSL desc");
                            cmd.CommandText = sql.ToString();
                            dr = cmd.ExecuteReader();
                            while (dr.Read())
                            {
                                if (bill.GiftGroups == null)
                                    bill.GiftGroups = new List<WXGiftGroup>();

                                WXGiftGroup group = new WXGiftGroup();
                                bill.GiftGroups.Add(group);
                                group.Inx = DbUtils.GetInt(dr, 0);
                                group.GiftGroupId = DbUtils.GetInt(dr, 1);
                                group.GiftGroupNumber = DbUtils.GetInt(dr, 2);
                                group.LimitGiftGroupNumber = DbUtils.GetInt(dr, 3);
                                group.Note = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 400);
                            }
                            dr.Close();

                            // Values are only loaded when the bill has at least one item and the
                            // rule has at least one gift group.
                            if (bill.Items != null && bill.GiftGroups != null)
                            {
                                sql.Length = 0;
                                sql.Append("select XH,VAL from WX_LPFFGZ_LP_ITEM where GZID = ").Append(bill.RuleId);
                                sql.Append(" order by XH desc");
                                cmd.CommandText = sql.ToString();
                                dr = cmd.ExecuteReader();
                                while (dr.Read())
                                {
                                    int inx = DbUtils.GetInt(dr, 0);
                                    int val = DbUtils.GetInt(dr, 1);

                                    // Each value goes to the first group in list order whose Inx
                                    // equals XH. For example, with two groups both at XH 3, only
                                    // the one with the larger FFZSL receives values. Rows that
                                    // match no group are dropped.
                                    for (int i = 0; i < bill.GiftGroups.Count; i++)
                                    {
                                        if (bill.GiftGroups[i].Inx == inx)
                                        {
                                            if (bill.GiftGroups[i].ValList == null)
                                                bill.GiftGroups[i].ValList = new List<WXGiftGroupVal>();

                                            WXGiftGroupVal groupVal = new WXGiftGroupVal();
                                            bill.GiftGroups[i].ValList.Add(groupVal);
                                            groupVal.Val = val;
                                            break;
                                        }
                                    }
                                }
                                dr.Close();
                            }
                        }
                        // Closes the rule reader on the path where the rule row was missing and
                        // that reader is still open.
                        dr.Close();
                        return bill;
                    }
                    else
                    {
                        dr.Close();
                    }
                }
                catch (Exception e)
                {
                    // MyDbException passes through unchanged. Anything else is wrapped with
                    // cmd.CommandText, which at that point holds the SQL of the step that failed.
                    if (e is MyDbException)
                        throw e;
                    throw new MyDbException(e.Message, cmd.CommandText);
                }

            }
            finally
            {
                conn.Close();
            }

            // Reached only when the header query returned no row.
            return null;
        }

    }
	
}
