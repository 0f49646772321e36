/*
 * Lists the coupon offers a WeChat member may claim in the current activity, and issues one
 * claimed coupon. Both public methods first map openId to a member type and HYID through HYK_HYXX
 * and refuse anyone without a positive type. GetPromCouponRuleList then takes the activity id from
 * WX_SQGZDEF and flags each rule item using checkLimit. SetPromCouponProc resolves the chosen
 * item, pre-checks it with checkLimit, and inside a transaction lets conformLimit claim a slot and
 * write the claim record before WeiXinBase_Proc.ProcSetCoupon issues the coupon. checkLimit only
 * reads, while conformLimit writes, and both run on the caller's DbCommand.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Configuration;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;
using Newtonsoft.Json;
namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Request passed into SetPromCouponProc. BillId selects the rule through
    /// PromRuleSearcher.LookupPromCouponRule, and StoreID with CouponID pick the item inside that
    /// rule.
    /// </summary>
    public class CouonInformaition
    {
        public Int32 BillId;
        public Int32 iCXID;
        public Int32 StoreID;
        public Int32 CouponID;
    }

    public class WXPromCouponProc
    {
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Returns the current activity's rule items for the member's type, each with isFound set
        /// to 1 when checkLimit fails (quota reached or already claimed) and 0 otherwise. Returns
        /// false with msg set in these cases: openId has no member row or a type of 0 or below; no
        /// WX_SQGZDEF row has STATUS=2; or the rule is missing or has no items. Returns inside the
        /// try still close the connection through the finally.
        /// </summary>
        public static bool GetPromCouponRuleList(out string msg, out string ErrorMsg, out WeiXinCouponRule BillList, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            BillList = new WeiXinCouponRule();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            try
            {
                conn.Open();
            }
            catch (Exception Exp)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + Exp.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 iCXID = 0;
                    Int32 iVipType = 0;
                    Int32 vipId=0;
                    //查询出活动对应规则
                    sb.Length = 0;
                    // If no member row matches, iVipType stays 0 and the non-member message below
                    // is returned.
                    sb.Append(" select HYKTYPE,HYID from HYK_HYXX where OPENID='").Append(openId == null ? null : openId.Replace("'", "''")).Append("'");
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    if(Reader.Read())
                    {
                        iVipType= DbUtils.GetInt(Reader,0);
                        vipId = DbUtils.GetInt(Reader, 1);
                    }
                    if (iVipType <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }

                    sb.Length = 0;
                    // Only the first STATUS=2 row is read, and its JLBH becomes the activity id
                    // iCXID.
                    sb.Append("select JLBH from WX_SQGZDEF where  STATUS=2");
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    if (Reader.Read())
                    {
                        iCXID = DbUtils.GetInt(Reader, 0);
                    }
                    Reader.Close();
                    // Clears parameters before the rule lookup and the per-item checks, which
                    // reuse cmd.
                    cmd.Parameters.Clear();
                    //活动还未开启
                    if (iCXID <= 0)
                    {
                        msg = "活动暂未开始！敬请期待！";
                        return false;
                    }

                    //查询出活动对应的规则
                    WeiXinCouponRule myPromCouponRule = PromRuleSearcher.CouponList.GetRule(iCXID);
                    if (myPromCouponRule != null && myPromCouponRule.item.Count > 0)
                    {
                        // BillList is replaced by FindPromCouponViptypeRule's result for iVipType.
                        // The loop below then changes only isFound on its items.
                        BillList = PromRuleSearcher.FindPromCouponViptypeRule(myPromCouponRule, iVipType);
                        for (Int32 i = 0; i < BillList.item.Count; i++)
                        {
                            //如果超过领取上限 或者已经领取过  赋值为1 否则为0
                            string msginner = string.Empty;
                            // checkLimit's message is dropped here; only its pass or fail is kept
                            // for each item.
                            if (!checkLimit(out msginner, cmd, vipId, serverTime, BillList.item[i]))
                            {
                                BillList.item[i].isFound = 1;
                            }
                            else
                            {
                                BillList.item[i].isFound = 0;
                            }
                        }
                    }
                    else
                    {
                        msg = "活动内容暂未定义，敬请期待！";
                        return false;
                    }
                }
                catch (Exception Exp)
                {
                    msg = "微信服务处理出错";
                    if (Exp is MyDbException)
                    {
                        ErrorMsg = msg + " " + Exp.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + Exp.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }

        /// <summary>
        /// Read-only check of one rule item for one member, run on the caller's command. It fails
        /// when the issued count YFFSL in WX_SQZX for the item's activity, store, coupon and member
        /// type has reached LimitNumber. It also fails when a WX_SQJL claim row exists for this
        /// member, activity, store and coupon. In both cases msg holds the reason. Because it only
        /// reads, SetPromCouponProc repeats both tests with writes inside its transaction, through
        /// conformLimit.
        /// </summary>
        private static bool checkLimit(out string msg, DbCommand cmd,Int32 vipId, DateTime serverTime ,WeiXinCouponRuleItem Bill)
        { 
            msg = string.Empty;
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            // Parameters left on the shared command by earlier statements would otherwise travel
            // with these parameterless queries.
            cmd.Parameters.Clear();
            //先判断符合的领取规则是否已领完， 1、检查是否已经超过参与优惠券数量上限
            //查出上限次数
            Int32 yffsl = 0;
            sb.Length = 0;
            sb.Append(" select YFFSL from WX_SQZX where CXID = ").Append(Bill.iCXID);
            sb.Append(" and MDID=").Append(Bill.StoreID);
            sb.Append(" and YHQID=").Append(Bill.CouponID);
            sb.Append(" and HYKTYPE=").Append(Bill.VipType);
            cmd.CommandText = sb.ToString();
            
            Reader = cmd.ExecuteReader();
            // A missing WX_SQZX row leaves yffsl at 0, meaning nothing issued yet.
            if (Reader.Read())
            {
                yffsl = DbUtils.GetInt(Reader, 0);
            }
            Reader.Close();
            //如果超过领取上限
            if (Bill.LimitNumber <= yffsl)
            {
                msg = Bill.StoreName + Bill.CouponName + "已发放完毕，敬请期待下次活动！";
                return false;
            }
            //查询免费领取次数  1、检查是否已经领取过
             Int32 jlbh = 0;
             DateTime dGetDate=DateTime.MinValue;
             sb.Length = 0;
            sb.Append("select JLBH,DJSJ from WX_SQJL where CXID = ").Append(Bill.iCXID).Append(" and HYID=").Append(vipId);
            sb.Append(" and MDID=").Append(Bill.StoreID).Append(" and YHQID=").Append(Bill.CouponID);
            cmd.CommandText = sb.ToString();
            Reader = cmd.ExecuteReader();
            if (Reader.Read())
            {
                // Any positive JLBH means a prior claim.
                jlbh = DbUtils.GetInt(Reader,0);
                dGetDate = DbUtils.GetDateTime(Reader, 1);
            }
            Reader.Close();
            //如果领取过给出提示
            if(jlbh>0)
            {
                // dGetDate is the DJSJ of the earlier claim, formatted by DateTime.ToString in the
                // current culture.
                msg = "您于" + dGetDate.ToString() + "已经领取了" + Bill.StoreName + Bill.CouponName + "一张！请关注下次活动！";
                return false;
            }
            // Reached only with msg still empty, so this returns true.
            return (msg.Length == 0);
        }

        /// <summary>
        /// Issues one coupon to the member behind openId for the item chosen by prize. After the
        /// member, rule and item lookups and the checkLimit pre-check, two sequence numbers are
        /// drawn. A transaction then covers conformLimit and ProcSetCoupon and commits only if msg
        /// is still empty afterwards. wxzy receives the congratulation text before ProcSetCoupon
        /// runs, so a false return can still come with wxzy filled; callers should go by the return
        /// value and msg.
        /// </summary>
        public static bool SetPromCouponProc(out string msg, out string ErrorMsg, string openId,CouonInformaition prize, out string wxzy)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            wxzy = string.Empty;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            try
            {
                conn.Open();
            }
            catch (Exception Exp)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + Exp.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    //查询出会员的身份
                    sb.Length = 0;
                    sb.Append(" select HYKTYPE,HYID from HYK_HYXX where OPENID='").Append(openId == null ? null : openId.Replace("'", "''")).Append("'");
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    if (Reader.Read())
                    {
                        vipType = DbUtils.GetInt(Reader, 0);
                        vipId = DbUtils.GetInt(Reader, 1);
                    }
                    if (vipType <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    WeiXinCouponRule couponRule = null;
                    //获得活动清单对应的定义
                    if (!PromRuleSearcher.LookupPromCouponRule(out msg, out couponRule, cmd, vipType, prize.BillId, serverTime))
                    {
                        return false;
                    }
                    if (couponRule == null)
                    {
                        msg = "没有活动规则！";
                        return false;
                    }
                    //找到优惠方案
                    WeiXinCouponRuleItem Bill = couponRule.finditem(prize.StoreID,prize.CouponID);
                    if (Bill == null)
                    {
                        msg = "没有活动规则！";
                        return false;
                    }

                    //先判断符合的领取规则是否已领完，1、检查是否已经超过参与优惠券数量上限
                    //查出上限次数
                    if (!checkLimit(out msg,cmd,vipId,serverTime,Bill))
                    {
                        return false;
                    }

                    if (msg.Length == 0)
                    {
                        // Both sequence values are drawn before BeginTransaction. JLBH becomes the
                        // WX_SQJL key, and both are passed to ProcSetCoupon.
                        Int32 JLBH = SeqGenerator.GetSeq("WX_SQJL");   //调用生成序列
                        Int32 PromCouponRecordSeq = SeqGenerator.GetSeq("HYK_YHQCLJL");
                        DbTransaction tran = conn.BeginTransaction();
                        try
                        {
                            // The command must be enlisted before conformLimit runs, so that its
                            // counter update and claim insert fall under the rollback below.
                            cmd.Transaction = tran;
                            //先判断符合的领取规则是否已领完，2、检查是否已经超过参与优惠券数量上限
                            bool limitOk = conformLimit(out msg, cmd, openId, vipId, JLBH, serverTime, Bill);
                            cmd.Parameters.Clear();
                            if (limitOk)
                            {
                                wxzy = "恭喜您领取到" + Bill.StoreName + Bill.CouponName + "一张！";
                                // Any text ProcSetCoupon leaves in msg makes the check below roll
                                // back the whole claim.
                                WeiXinBase_Proc.ProcSetCoupon(out msg, "微信领取优惠券", Global_Variables.CouponWXGetType, vipId, Bill.CouponID, PromCouponRecordSeq, JLBH, Bill.StoreID, Bill.StoreID, serverTime, Bill.CouponValidDate, Bill.CouponMoney, cmd);
                                
                            }
                            // msg is non-empty when conformLimit refused (sold out or already
                            // claimed) or when ProcSetCoupon left a message; either way the
                            // counter and claim writes are undone.
                            if (msg.Length > 0)
                            {
                                tran.Rollback();
                            }
                            else
                            {
                                tran.Commit();
                            }
                        }
                        catch (Exception Exp)
                        {
                            // Rolls back and rethrows, so the outer catch fills msg and ErrorMsg.
                            tran.Rollback();
                            throw Exp;
                        }
                    }
                }
                catch (Exception Exp)
                {
                    msg = "微信服务处理出错";
                    if (Exp is MyDbException)
                    {
                        ErrorMsg = msg + " " + Exp.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + Exp.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }

        /// <summary>
        /// Claims one slot and writes the claim record on the caller's transaction. When
        /// LimitNumber is above 0, a conditional increment of WX_SQZX.YFFSL enforces the cap in a
        /// single statement; with LimitNumber 0 or below, the counter is left untouched. It then
        /// refuses if a WX_SQJL row already exists for the member, activity, store and coupon, and
        /// otherwise inserts one keyed by seq.
        /// </summary>
        private static bool conformLimit(out string msg, DbCommand cmd,string openId,Int32 VipId,Int32 seq,DateTime serverTime,WeiXinCouponRuleItem wxRulePromBill)
        {
            msg = string.Empty;
            StringBuilder sb = new StringBuilder();
            //先判断符合的领取规则是否已领完，2、检查是否已经超过参与优惠券数量上限
            if (wxRulePromBill.LimitNumber > 0)
            {

                sb.Length = 0;

                sb.Append("update WX_SQZX set YFFSL = YFFSL + 1 where CXID=").Append(wxRulePromBill.iCXID);
                sb.Append(" and MDID=").Append(wxRulePromBill.StoreID);
                 sb.Append(" and HYKTYPE=").Append(wxRulePromBill.VipType);
                 sb.Append(" and YHQID=").Append(wxRulePromBill.CouponID);
                // Example: with limit 100, YFFSL 99 gives 100 <= 100 and the row updates; YFFSL
                // 100 gives 101 <= 100 and no row updates.
                sb.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumber);
                cmd.CommandText = sb.ToString();
                if (cmd.ExecuteNonQuery() == 0)
                {
                    sb.Length = 0;
                    // A zero count above means either that no counter row exists or that it is
                    // full. This no-op update tells the two apart by its affected-row count.
                    sb.Append("update WX_SQZX set YFFSL = YFFSL where CXID=").Append(wxRulePromBill.iCXID);
                    sb.Append(" and MDID=").Append(wxRulePromBill.StoreID);
                     sb.Append(" and YHQID=").Append(wxRulePromBill.CouponID);
                     sb.Append(" and HYKTYPE=").Append(wxRulePromBill.VipType);
                    cmd.CommandText = sb.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        sb.Length = 0;
                        sb.Append("insert into WX_SQZX(CXID,MDID,HYKTYPE,YHQID,YFFSL)");
                        sb.Append(" values(").Append(wxRulePromBill.iCXID);
                        sb.Append(" ,").Append(wxRulePromBill.StoreID);
                         sb.Append(" ,").Append(wxRulePromBill.VipType);
                        sb.Append(" ,").Append(wxRulePromBill.CouponID);
                        // A new counter row starts at 1, which counts this claim.
                        sb.Append(" ,1");
                        sb.Append(")");
                        cmd.CommandText = sb.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        msg = wxRulePromBill.StoreName + wxRulePromBill.CouponName + "已发放完毕，敬请期待下次活动！";
                        return false;
                    }
                }

            }

            sb.Length = 0;
            // Another no-op update, used only for its affected-row count. One or more rows means
            // this member already has a claim for the activity, store and coupon.
            sb.Append("update WX_SQJL set JLBH=JLBH where HYID=").Append(VipId).Append(" and CXID=").Append(wxRulePromBill.iCXID);
            sb.Append(" and MDID=").Append(wxRulePromBill.StoreID).Append(" and YHQID=").Append(wxRulePromBill.CouponID);
            cmd.CommandText = sb.ToString();
            if (cmd.ExecuteNonQuery() == 0)
            {
                // Drops parameters left from earlier statements, so only DJSJ and SYJSRQ are bound
                // to this insert.
                cmd.Parameters.Clear();
                sb.Length = 0;
                sb.Append(" insert into WX_SQJL");
                sb.Append(" (JLBH,OPENID,CXID,YHQID,HYID,GZJLBH,DJSJ,JE,SYJSRQ,MDID,HYKTYPE");
                sb.Append(" )values(").Append(seq);
                sb.Append(",'").Append(openId == null ? null : openId.Replace("'", "''")).Append("'");
                sb.Append(" ,").Append(wxRulePromBill.iCXID);
                sb.Append(" ,").Append(wxRulePromBill.CouponID);
                sb.Append(" ,").Append(VipId);
                sb.Append(" ,").Append(wxRulePromBill.BillId);
                // These calls place DJSJ and SYJSRQ into the statement text. Their names must
                // match the AddDatetimeInputParameterAndValue calls below, and their positions
                // must match the column list.
                DbUtils.SpellSqlParameter(cmd.Connection, sb, ",", "DJSJ", "");
                sb.Append(" ,").Append(wxRulePromBill.CouponMoney);
                DbUtils.SpellSqlParameter(cmd.Connection, sb, ",", "SYJSRQ", "");
                sb.Append(" ,").Append(wxRulePromBill.StoreID);
                sb.Append(" ,").Append(wxRulePromBill.VipType);
                sb.Append(")");
                cmd.CommandText = sb.ToString();

                DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
                DbUtils.AddDatetimeInputParameterAndValue(cmd, "SYJSRQ", wxRulePromBill.CouponValidDate);
                
                cmd.ExecuteNonQuery();
            }
            else
            {
                 // The message shows the current server time, not the stored DJSJ of the earlier
                 // claim.
                 msg = "您于" + serverTime.ToString() + "已经领取了" + wxRulePromBill.StoreName + wxRulePromBill.CouponName + "一张！请关注下次活动！";
                return false;
            }
            
            return (msg.Length == 0);
        }
    }
}
