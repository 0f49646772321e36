/*
功能说明：微调查处理
变更纪录
Date:2014/04/29建立
*/
using System;
using System.Data.Common;
using System.Text;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Static entry points for the activity ruled by WeiXinDCRuleBill. Get_PromBillDCList finds the
    /// current rule and checks whether an openId may still take part. Set_WXPromDCProc stores the
    /// submitted answers and, when isSendGift is above 0, issues the gift in the same transaction.
    /// Both open their own CRMDB connection, put a user message in msg and exception detail in
    /// ErrorMsg, and return true when msg ends empty.
    /// </summary>
    public class WXPromDCProc
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal built by
        /// concatenation; a null value becomes an empty string instead of throwing.
        /// </summary>
        private static string sqlText(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        #region   ---检查限制---
        /// <summary>
        /// Runs two reads on the caller's command and rejects on the first that fails. It compares
        /// the WX_DCZX counter of the bill with LimitNumber, then looks for a WX_DCJL row already
        /// stored for this bill and openId, which allows one entry per openId and bill. For
        /// example, LimitNumber 50 with YFFSL 49 passes the first test, but an earlier WX_DCJL row
        /// still rejects. Nothing is written here, so conformLimit repeats both tests inside the
        /// transaction.
        /// </summary>
        private static bool checkLimit(out string msg, DbCommand cmd, string openId, DateTime serverTime, WeiXinDCRuleBill DCBill)
        {
            msg = string.Empty;
            StringBuilder sbSQL = new StringBuilder();
            DbDataReader rd = null;

            // The command is shared with the caller and may still carry parameters from an earlier
            // statement; these queries use none, so they are removed first.
            cmd.Parameters.Clear();

            int yffsl = 0;
            sbSQL.Length = 0;
            sbSQL.Append("select YFFSL from WX_DCZX where JLBH = ")
                  .Append(DCBill.BillId);

            cmd.CommandText = sbSQL.ToString();
            rd = cmd.ExecuteReader();
            // When the bill has no WX_DCZX row yet, yffsl stays 0 and the cap test below passes.
            if (rd.Read()) yffsl = DbUtils.GetInt(rd, 0);
            rd.Close();
            // The comparison uses <=, so the check fails exactly when yffsl reaches the cap. A
            // LimitNumber of 0 or below means no cap, as in conformLimit.
            if (DCBill.LimitNumber > 0 && DCBill.LimitNumber <= yffsl)
            {
                msg = "本次活动参与人数已达上限，敬请期待下次活动！";
                return false;
            }

            int jlbh = 0;  
            sbSQL.Length = 0;
            sbSQL.Append("select JLBH from WX_DCJL where DJJLBH = ")
                  .Append(DCBill.BillId)
                  .Append(" and OPENID='").Append(sqlText(openId)).Append("'");
            cmd.CommandText = sbSQL.ToString();
            rd = cmd.ExecuteReader();
            // Any WX_DCJL row found gives a JLBH above 0; with no row jlbh stays 0 and the openId
            // may go on.
            if (rd.Read()) jlbh = DbUtils.GetInt(rd, 0);
            rd.Close();
            if (jlbh > 0)
            {
                msg = "本次活动您已经完成！敬请期待下次活动！";
                return false;
            }
            return msg.Length == 0;
        }
        #endregion

        #region   ---调查送---

        /// <summary>
        /// Runs inside the transaction opened by Set_WXPromDCProc and writes in three steps. It
        /// raises the WX_DCZX counter when a cap is set, inserts the WX_DCJL row keyed by seq, then
        /// inserts one WX_DCJLITEM row per answer. It returns false with a message when the cap is
        /// full or the openId already has a row, and the caller then rolls back, so no partial
        /// write stays.
        /// </summary>
        private static bool conformLimit(out string msg, DbCommand cmd,string openId ,int VipId, int seq, DateTime serverTime, WeiXinDCRuleBill wxRulePromBill, WeiXinSetDCJL prize)
        {
            msg = string.Empty;
            StringBuilder sbSQL = new StringBuilder();
            //---先判断送赠品限制---
            //限制张数增加
            if (wxRulePromBill.LimitNumber > 0)
            {
                sbSQL.Length = 0;
                // The cap test sits in the WHERE clause, so check and increment are one statement:
                // with LimitNumber 3, YFFSL 2 becomes 3, while YFFSL 3 matches no row.
                sbSQL.Append("update WX_DCZX set YFFSL = YFFSL + 1 where JLBH=").Append(wxRulePromBill.BillId);
                 sbSQL.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumber);
                cmd.CommandText = sbSQL.ToString();
                // Zero rows means either that the bill has no counter row yet or that the counter
                // is full; the no-op update below tells the two apart, since it touches a row
                // whenever one exists.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    //参加活动次数修改
                    sbSQL.Length = 0;
                    sbSQL.Append("update WX_DCZX set YFFSL = YFFSL where JLBH=").Append(wxRulePromBill.BillId);
                    cmd.CommandText = sbSQL.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        sbSQL.Length = 0;
                        // First participant for this bill: the counter row is created with 1,
                        // counting this entry.
                        sbSQL.Append("insert into WX_DCZX(JLBH,YFFSL)");
                        sbSQL.Append(" values(").Append(wxRulePromBill.BillId);
                        sbSQL.Append(" ,1");
                        sbSQL.Append(")");
                        cmd.CommandText = sbSQL.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // The row exists, so the conditional update failed because the counter
                        // already reached LimitNumber.
                        msg = "本次活动参与人数已达上限，敬请期待下次活动！";
                        return false;
                    }
                }
            }

            sbSQL.Length = 0;
            // A no-op update used as an existence test on the transaction's command: one or more
            // rows means this openId already has a record for the bill.
            sbSQL.Append("update WX_DCJL set JLBH=JLBH where OPENID='").Append(sqlText(openId)).Append("' and DJJLBH=").Append(wxRulePromBill.BillId);
            cmd.CommandText = sbSQL.ToString();
            if (cmd.ExecuteNonQuery() == 0)
            {
                // STATUS is written as 0 unless a member receives a gift whose GiftType is above
                // 0; then it becomes 1 and LJSJ gets the server time.
                int STATUS = 0; //活动的完成的状态不同
                cmd.Parameters.Clear();
                //插入WX_DCJL
                sbSQL.Length = 0;
                sbSQL.Append(" insert into WX_DCJL");
                sbSQL.Append(" (JLBH,RQ,OPENID,DJSJ,DJJLBH");
                // Gift columns are added only when isSendGift is above 0, and only the first
                // GiftItem entry is read. The same conditions are repeated for the values below
                // and for the bound parameters; changing one without the others misaligns columns
                // and values.
                if (wxRulePromBill.isSendGift > 0)
                {
                    sbSQL.Append(" ,HYID,LPID,LPLX,JSRQ,JE,LJYXQ");
                    if (VipId > 0 && wxRulePromBill.GiftItem[0].GiftType > 0) sbSQL.Append(" ,LJSJ");
                }
                sbSQL.Append(" ,STATUS)values(").Append(seq);
                // SpellSqlParameter appends, after the comma, the placeholder of the RQ parameter
                // whose value is bound further down; DJSJ, JSRQ, LJYXQ and LJSJ follow the same
                // pattern.
                DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "RQ", "");
                sbSQL.Append(",'").Append(sqlText(openId)).Append("'");
                DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "DJSJ", "");
                sbSQL.Append(",").Append(wxRulePromBill.BillId);
                if (wxRulePromBill.isSendGift > 0)
                {
                    sbSQL.Append(",").Append(VipId);
                    sbSQL.Append(",").Append(wxRulePromBill.GiftItem[0].GiftId);
                    sbSQL.Append(",").Append(wxRulePromBill.GiftItem[0].GiftType);
                    DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "JSRQ", "");
                    sbSQL.Append(",").Append(wxRulePromBill.GiftItem[0].CouponMoney);
                    DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "LJYXQ", "");
                    if (VipId > 0 && wxRulePromBill.GiftItem[0].GiftType > 0)
                    {
                        STATUS = 1;
                        DbUtils.SpellSqlParameter(cmd.Connection, sbSQL, ",", "LJSJ", "");
                    };
                }
                sbSQL.Append(",").Append(STATUS);
                sbSQL.Append(")");

                cmd.CommandText = sbSQL.ToString();
                // RQ receives only the date part of the server time and DJSJ the full time, so two
                // entries on the same day share RQ.
                DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", serverTime.Date);
                DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
                if (wxRulePromBill.isSendGift > 0)
                {
                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", wxRulePromBill.GiftItem[0].CouponValidDate);
                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", wxRulePromBill.PrizeValidDate);
                    if (VipId > 0 && wxRulePromBill.GiftItem[0].GiftType > 0)
                    {
                        DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJSJ", serverTime);
                    };
                }
                // Answer rows are written only after exactly one head row was inserted; any other
                // count leaves the save-error message and the method returns false.
                if (cmd.ExecuteNonQuery() == 1)
                {
                    //---插入WX_DCJLITEM---
                    for (int i = 0; i < prize.item.Count; i++)
                    {
                        cmd.Parameters.Clear();
                        sbSQL.Length = 0;
                        sbSQL.Append(" insert into WX_DCJLITEM(JLBH, ID,NRID)");
                        sbSQL.Append(" values(").Append(seq);
                        sbSQL.Append(" ,").Append(prize.item[i].id);
                        sbSQL.Append(" ,").Append(prize.item[i].nrid);
                        sbSQL.Append(" )");
                        cmd.CommandText = sbSQL.ToString();
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    msg = "保存错误！";
                }
            }
            else
            {
                // The existence test found a record, so the openId has already taken part in this
                // bill.
                msg = "本次活动您已经完成！敬请期待下次活动！";
                return false;
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// Read once when the class is first used; a missing setting gives false, because
        /// Convert.ToBoolean returns false for a null string.
        /// </summary>
        private static readonly bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        #endregion

        #region   ---调查活动规则---

        /// <summary>
        /// Picks the STATUS=2 WX_DCDYD bill with the highest JLBH, loads its rule from
        /// PromRuleSearcher.DCRule and runs checkLimit for openId. PageList is a new empty object
        /// if the method stops before the rule is loaded, and it stays filled with the rule when
        /// checkLimit rejects.
        /// </summary>
        public static bool Get_PromBillDCList(out string msg, out string ErrorMsg, out WeiXinDCRuleBill PageList, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            PageList = new WeiXinDCRuleBill();
            DbConnection cn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = cn.CreateCommand();
            StringBuilder sbSQL = new StringBuilder();
            DbDataReader rd = null;
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    int iPromBillXh = 0;

                    sbSQL.Length = 0;
                    sbSQL.Append("select JLBH from WX_DCDYD where  STATUS=2 order by JLBH desc");
                    cmd.CommandText = sbSQL.ToString();
                    rd = cmd.ExecuteReader();
                    // Only the first row is read, so descending order selects the largest JLBH;
                    // with no row iPromBillXh stays 0 and the not-started message is returned.
                    if (rd.Read()) iPromBillXh = DbUtils.GetInt(rd, 0);
                    rd.Close();
                    cmd.Parameters.Clear();
                    if (iPromBillXh <= 0)
                    {
                        msg = "活动暂未开始！敬请期待！";
                        // Returning inside the try still runs the finally block, which closes the
                        // connection.
                        return false;
                    }

                    PageList = PromRuleSearcher.DCRule.GetRule(iPromBillXh);
                    if (!checkLimit(out msg, cmd, openId, serverTime, PageList)) return false;
                }
                catch (Exception ex)
                {
                    // For MyDbException only its message is kept; for any other exception ErrorMsg
                    // also holds cmd.CommandText, the SQL that was last set.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException) ErrorMsg = msg + " " + ex.Message;
                    else ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                }
                finally
                {
                    cn.Close();
                }
            }

            return msg.Length == 0;
        }
        #endregion

        #region   ---微调查处理---

        /// <summary>
        /// Handles a submitted answer set for prize.jlbh. It looks up the rule, repeats the cap and
        /// already-done checks, requires a member bound to openId and reserves sequence numbers.
        /// Then, in one transaction, it records the entry and issues a coupon (GiftType 1) or
        /// points (GiftType 3). wxzy receives the rule's BillNote when the entry is recorded.
        /// </summary>
        public static bool Set_WXPromDCProc(out string msg, out string ErrorMsg, string openId, WeiXinSetDCJL prize, out string wxzy)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            wxzy = string.Empty;
            DbConnection cn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = cn.CreateCommand();
            StringBuilder sbSQL = new StringBuilder();
            DbDataReader rd = null;
            
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    WeiXinDCRuleBill wxPromRuleBill = null;
                    //查找活动规则
                    if (!PromRuleSearcher.LookupPromDCRule(out msg, out wxPromRuleBill, cmd, prize.jlbh, serverTime)) return false;
                    if (wxPromRuleBill == null) msg = "没有活动规则！";
                    // The same checks as in Get_PromBillDCList run again before any write;
                    // conformLimit repeats them within the transaction.
                    if (!checkLimit(out msg, cmd, openId, serverTime, wxPromRuleBill)) return false;
                    if (msg.Length == 0)
                    {
                        int VipId = 0;
                        string Vip_No = string.Empty;
                        int VipType = 0;
                        // Store number from configuration; Convert.ToInt32 of a missing setting
                        // gives 0. It goes to ProcSetCoupon as is and is replaced by the rule's
                        // StoreId for points when that is above 0.
                        int mdid = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["mdid"]);

                        sbSQL.Length = 0;
                        sbSQL.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID = '")
                              .Append(sqlText(openId))
                              .Append("'");

                        cmd.CommandText = sbSQL.ToString();
                        rd = cmd.ExecuteReader();
                        // Only the first matching member row is read; when none matches, VipId
                        // stays 0 and the membership check below returns false.
                        if (rd.Read())
                        {
                            VipId = DbUtils.GetInt(rd, 0);
                            VipType = DbUtils.GetInt(rd, 1);
                            Vip_No = DbUtils.GetString(rd, 2);
                        }
                        rd.Close();
                        // Membership is required in every case, whatever the gift setting.
                        if (VipId <= 0)
                        {
                            msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                        }
                        if (msg.Length != 0) return false;

                        // Sequence numbers are taken before BeginTransaction. prizeJlbh becomes
                        // the JLBH of the WX_DCJL and WX_DCJLITEM rows and is also passed to
                        // ProcSetCoupon; the extra numbers are drawn only when isSendGift is above
                        // 0 and only for the gift type that uses them.
                        int prizeJlbh = SeqGenerator.GetSeq("WX_DCJL");
                        int iHYK_YHQCLJL = 0;
                        int iHYK_JFBDD = 0;
                        int iHYK_JFBDJLMX = 0;
                        if (wxPromRuleBill.isSendGift > 0)
                        {
                            if (wxPromRuleBill.GiftItem[0].GiftType == 1) iHYK_YHQCLJL = SeqGenerator.GetSeq("HYK_YHQCLJL");
                            if (wxPromRuleBill.GiftItem[0].GiftType == 3)
                            {   //生成会员赠送积分数据包
                                iHYK_JFBDD = SeqGenerator.GetSeq("HYK_JFBDD");
                                iHYK_JFBDJLMX = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                            }
                        }
                        DbTransaction tran = cn.BeginTransaction();
                        try
                        {
                            // Setting the transaction on the shared command makes conformLimit and
                            // the WeiXinBase_Proc calls run their statements on this command
                            // inside it.
                            cmd.Transaction = tran;

                            //---调查送---
                            if (conformLimit(out msg, cmd, openId, VipId, prizeJlbh, serverTime, wxPromRuleBill, prize))
                            {
                                wxzy = wxPromRuleBill.BillNote;
                            }

                            // Each gift step runs only while msg is still empty, so a rejected
                            // entry issues nothing; GiftType values other than 1 and 3 are
                            // recorded in WX_DCJL without an issue step.
                            if (msg.Length == 0 && VipId > 0 && wxPromRuleBill.isSendGift > 0 && wxPromRuleBill.GiftItem[0].GiftType == 1)
                            {
                                //生成优惠券处理单
                                WeiXinBase_Proc.ProcSetCoupon(out msg, "微调查送券", Global_Variables.CouponWXDCType, VipId, wxPromRuleBill.GiftItem[0].GiftId
                                    , iHYK_YHQCLJL, prizeJlbh, mdid, wxPromRuleBill.StoreId, serverTime
                                    , wxPromRuleBill.GiftItem[0].CouponValidDate
                                    , wxPromRuleBill.GiftItem[0].CouponMoney
                                    , cmd);
                            }
                            if (msg.Length == 0 && VipId > 0 && wxPromRuleBill.isSendGift > 0 && wxPromRuleBill.GiftItem[0].GiftType == 3)
                            {
                                if (wxPromRuleBill.StoreId > 0)
                                    mdid = wxPromRuleBill.StoreId;
                                WeiXinBase_Proc.ProcPointExchangeBill(out msg, 0, mdid, cmd, VipId, VipType, wxPromRuleBill.GiftItem[0].CouponMoney, "微信调查送积分", iHYK_JFBDD, iHYK_JFBDJLMX, Global_Variables.PointCLLX_JFBDD, 1, Vip_No, serverTime);
                            }
                            
                            // A message from any step rolls back everything done on the command in
                            // this transaction, including the counter increment and the WX_DCJL
                            // rows.
                            if (msg.Length > 0)
                                tran.Rollback();
                            else
                                tran.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Exceptions also roll back, and the outer catch turns them into msg
                            // and ErrorMsg.
                            tran.Rollback();
                            throw ex;
                        }
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException) ErrorMsg = msg + " " + ex.Message;
                    else ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                }
                finally
                {
                    cn.Close();
                }
            }
            return msg.Length == 0;
        }
        #endregion

    }
}
