/*
 * Serves members found by openId with points-for-gift and points-for-coupon processing against the
 * CRMDB database. Every public method opens its own connection, reads the database server time,
 * maps openId to a member through HYK_HYXX, puts a user message in msg and exception detail in
 * ErrorMsg, and ends by returning msg.Length == 0. Gift redemption checks caps with checkLimit
 * before a transaction and applies them again with conformLimit inside it, then hands the point
 * deduction to WeiXinBase_Proc.ProcGiftPointExChange. ProcAccount computes balances for the
 * listing and coupon calls, and GetPromPointExchangeBill turns points into a coupon amount.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WebIF;
using BravaLia.Pub;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class WXPromGiftProc
    {
        /// <summary>
        /// Convert.ToInt32 of a missing "mdid" setting gives 0, not an exception.
        /// </summary>
        private static int StoreId = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
        /// <summary>
        /// Passed to DbUtils.GetString together with a maximum length whenever a name or note
        /// column is read; a missing setting gives false, because Convert.ToBoolean returns false
        /// for a null string.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Doubles single quotes so openId can be placed inside a quoted literal of the
        /// concatenated SQL; null becomes an empty string.
        /// </summary>
        private static String EscapeSqlString(String value)
        {
            return value == null ? String.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// 选择礼品后规则核查
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="openId"></param>
        /// <param name="billId"></param>
        /// <param name="giftId"></param>
        /// <param name="wxPromBill"></param>
        /// <returns></returns>
        public static Boolean GetPromGiftBillDetail(out String msg, out String ErrorMsg, String openId, Int32 billId, Int32 giftId, out WeiXinGiftRuleItem wxPromBill)
        {
            // Checks a gift chosen on the page before the exchange. The openId must belong to a
            // member, and PromRuleSearcher.LookupPromGiftRule must accept billId and giftId for
            // the member's card type at the server time. wxPromBill starts as a new empty object
            // and is replaced by the lookup's result, so on success it holds the rule item for the
            // page.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;

            msg = String.Empty;
            ErrorMsg = String.Empty;

            wxPromBill = new WeiXinGiftRuleItem();

            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    //获取openId,vipType,vipId
                    String vipName = String.Empty;
                    TmpStr.Length = 0;
                    // Only the first member row is read; without one vipId stays 0 and the
                    // not-a-member message is returned before any rule lookup.
                    TmpStr.Append(" select HYKTYPE,HYID,HY_NAME from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);// hyktype 会员卡类型
                        vipId = DbUtils.GetInt(TmpReader, 1);
                        vipName = DbUtils.GetString(TmpReader, 2, V_CrmDbCharSetIsNotChinese, 40);
                    }
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    //检查活动规则
                    if (!PromRuleSearcher.LookupPromGiftRule(out msg, out wxPromBill, cmd, billId, vipType, giftId, serverTime))
                    {
                        return false;
                    }
                    // A lookup that succeeds but yields no item still becomes a failure through
                    // msg.
                    if (wxPromBill == null)
                    {
                        msg = "没有可兑换规则!";
                    }
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    // MyDbException messages are kept alone; other exceptions also carry the SQL
                    // text last set on cmd, which shows the statement that was running.
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 检查限制
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="cmd"></param>
        /// <param name="vipId"></param>
        /// <param name="vipType"></param>
        /// <param name="billId"></param>
        /// <param name="serverTime"></param>
        /// <param name="wxRulePromBill"></param>
        /// <returns></returns>
        private static Boolean checkLimit(out String msg, DbCommand cmd, Int32 vipId, Int32 vipType, Int32 billId, DateTime serverTime, WeiXinGiftRuleItem wxRulePromBill)
        {
            // Read-only pre-check of up to four caps, each active only when its limit is above 0:
            // the whole activity (WX_JFLPFFZX), the activity per day (WX_JFLPFFZX_DAY), one member
            // (WX_JFLPFFZX_HY) and one member per day (WX_JFLPFFZX_HY_DAY). Every counter row is
            // keyed by JLBH, LPID and HYKTYPE, plus HYID and RQ where the table needs them.
            // GiftNumber on the rule must already hold the requested quantity, which WXPromProc
            // sets before calling. The first cap that fails returns false with that cap's note.
            msg = String.Empty;
            StringBuilder TmpStr = new StringBuilder();
            DbDataReader TmpReader = null;

            #region 对象限制
            if (wxRulePromBill.LimitNumberOfOnePromotion > 0)
            {
                //活动总上限
                Int32 yffsl = 0;

                TmpStr.Length = 0;
                TmpStr.Append("select YFFSL from WX_JFLPFFZX where JLBH = ").Append(billId);
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                TmpReader = cmd.ExecuteReader();
                // A missing counter row means nothing was issued yet, so yffsl stays 0.
                if (TmpReader.Read())
                {
                    yffsl = DbUtils.GetInt(TmpReader, 0);
                }
                TmpReader.Close();
                // The request fails when the counter is already at the cap or when adding the
                // quantity would pass it: with a cap of 10 and yffsl 8, GiftNumber 2 passes (10)
                // and GiftNumber 3 fails (11).
                if (wxRulePromBill.LimitNumberOfOnePromotion <= yffsl || wxRulePromBill.LimitNumberOfOnePromotion < (yffsl + wxRulePromBill.GiftNumber))
                {
                    msg = wxRulePromBill.LimitOnePromotionNote;
                    return false;
                }
            }
            if (wxRulePromBill.LimitNumberOfOnePromotionEveryDay > 0)
            {
                //每天活动上限
                Int32 yffsl = 0;

                TmpStr.Length = 0;
                TmpStr.Append("select YFFSL from WX_JFLPFFZX_DAY where JLBH = ").Append(billId);
                // Daily rows are matched on RQ, the server date written as an eight-digit yyyyMMdd
                // number without quotes, so each day starts a fresh counter.
                TmpStr.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                TmpReader = cmd.ExecuteReader();
                if (TmpReader.Read())
                {
                    yffsl = DbUtils.GetInt(TmpReader, 0);
                }
                TmpReader.Close();

                if (wxRulePromBill.LimitNumberOfOnePromotionEveryDay <= yffsl || wxRulePromBill.LimitNumberOfOnePromotionEveryDay < (yffsl + wxRulePromBill.GiftNumber))
                {
                    msg = wxRulePromBill.LimitOnePromotionEveryDayEveryDayNote;
                    return false;
                }
            }
            if (wxRulePromBill.LimitNumberOfSingleMember > 0)
            {
                #region 对单个会员的限制
                Int32 yffsl = 0;

                //对单个会员的限制
                TmpStr.Length = 0;
                TmpStr.Append("select YFFSL from WX_JFLPFFZX_HY where JLBH = ").Append(billId);
                // The member caps add HYID to the key, so each member has separate counters for
                // every bill, gift and card type.
                TmpStr.Append(" and HYID = ").Append(vipId);
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                TmpReader = cmd.ExecuteReader();
                if (TmpReader.Read())
                {
                    yffsl = DbUtils.GetInt(TmpReader, 0);
                }
                TmpReader.Close();

                if (wxRulePromBill.LimitNumberOfSingleMember <= yffsl || wxRulePromBill.LimitNumberOfSingleMember < (yffsl + wxRulePromBill.GiftNumber))
                {
                    msg = wxRulePromBill.LimitSingleMemberNote;
                    return false;
                }
                #endregion
            }
            if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay > 0)
            {
                #region 每天对单个会员的限制
                Int32 yffsl = 0;

                TmpStr.Length = 0;
                TmpStr.Append("select YFFSL from WX_JFLPFFZX_HY_DAY where JLBH = ").Append(billId);
                TmpStr.Append(" and HYID = ").Append(vipId);
                TmpStr.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                TmpReader = cmd.ExecuteReader();
                if (TmpReader.Read())
                {
                    yffsl = DbUtils.GetInt(TmpReader, 0);
                }
                TmpReader.Close();
                if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay <= yffsl || wxRulePromBill.LimitNumberOfSingleMemberEveryDay < (yffsl + wxRulePromBill.GiftNumber))
                {
                    msg = wxRulePromBill.LimitSingleMemberEveryDayNote;
                    return false;
                }
                #endregion
            }
            #endregion

            return msg.Length == 0;
        }

        /// <summary>
        /// 符合限制-处理流程
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="cmd"></param>
        /// <param name="serverTime"></param>
        /// <param name="wxRulePromBill"></param>
        /// <param name="vipId"></param>
        /// <param name="vipType"></param>
        /// <param name="billId"></param>
        /// <returns></returns>
        private static Boolean conformLimit(out String msg, DbCommand cmd, DateTime serverTime, WeiXinGiftRuleItem wxRulePromBill, Int32 vipId, Int32 vipType, Int32 billId)
        {
            // Applies the same four caps inside the caller's transaction and raises each active
            // counter by GiftNumber. For each cap it first rejects a quantity larger than the cap,
            // then runs a conditional update that adds GiftNumber only while the result stays
            // within the cap. When that matches no row, a no-op update tells a missing row from a
            // full one, and a missing row is inserted with GiftNumber. On a false return earlier
            // counters may already be raised, so the caller must roll back.
            msg = String.Empty;
            StringBuilder TmpStr = new StringBuilder();

            //更新对象限制
            #region 对象限制
            if (wxRulePromBill.LimitNumberOfOnePromotion > 0)
            {
                //记录活动总数
                if (wxRulePromBill.GiftNumber > wxRulePromBill.LimitNumberOfOnePromotion)
                {
                    msg = wxRulePromBill.LimitOnePromotionNote;
                    return false;
                }

                TmpStr.Length = 0;
                TmpStr.Append("update WX_JFLPFFZX set YFFSL = YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" where JLBH = ").Append(billId);
                // The cap condition sits in the WHERE clause, so test and increment are one
                // statement: with a cap of 5 and GiftNumber 2, YFFSL 3 becomes 5, while YFFSL 4
                // matches no row.
                TmpStr.Append(" and YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" <= ").Append(wxRulePromBill.LimitNumberOfOnePromotion);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                cmd.CommandText = TmpStr.ToString();
                // Zero rows means either no counter row yet or a counter that cannot take the
                // quantity; the update below changes nothing but reports a row whenever one
                // exists.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    TmpStr.Length = 0;
                    TmpStr.Append("update WX_JFLPFFZX set YFFSL = YFFSL where JLBH = ").Append(billId);
                    TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                    TmpStr.Append(" and HYKTYPE=").Append(vipType);
                    cmd.CommandText = TmpStr.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        TmpStr.Length = 0;
                        // First issue of this gift for this bill and card type: the counter starts
                        // at the requested quantity.
                        TmpStr.Append("insert into WX_JFLPFFZX(JLBH,YFFSL,LPID,HYKTYPE)");
                        TmpStr.Append(" values(").Append(billId);
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftNumber);
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftId);
                        TmpStr.Append(" ,").Append(vipType);
                        TmpStr.Append(")");
                        cmd.CommandText = TmpStr.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // The row exists, so the conditional update failed because the quantity
                        // would pass the cap.
                        msg = wxRulePromBill.LimitOnePromotionNote;
                        return false;
                    }
                }
            }

            if (wxRulePromBill.LimitNumberOfOnePromotionEveryDay > 0)
            {
                //记录活动每日总数
                if (wxRulePromBill.GiftNumber > wxRulePromBill.LimitNumberOfOnePromotionEveryDay)
                {
                    msg = wxRulePromBill.LimitOnePromotionEveryDayEveryDayNote;
                    return false;
                }

                TmpStr.Length = 0;
                // The daily counterpart follows the same pattern keyed additionally by RQ, so the
                // first request of a day inserts a new row for that date.
                TmpStr.Append("update WX_JFLPFFZX_DAY set YFFSL = YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" where  JLBH = ").Append(billId);
                TmpStr.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                TmpStr.Append(" and YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" <= ").Append(wxRulePromBill.LimitNumberOfOnePromotionEveryDay);
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                if (cmd.ExecuteNonQuery() == 0)
                {
                    TmpStr.Length = 0;
                    TmpStr.Append("update WX_JFLPFFZX_DAY set YFFSL = YFFSL where JLBH = ").Append(billId);
                    TmpStr.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                    TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                    TmpStr.Append(" and HYKTYPE=").Append(vipType);
                    cmd.CommandText = TmpStr.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        TmpStr.Length = 0;
                        TmpStr.Append("insert into WX_JFLPFFZX_DAY(JLBH,RQ,YFFSL,LPID,HYKTYPE)");
                        TmpStr.Append(" values(").Append(billId);
                        TmpStr.Append(",").Append(serverTime.ToString("yyyyMMdd"));
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftNumber);
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftId);
                        TmpStr.Append(" ,").Append(vipType);
                        TmpStr.Append(")");
                        cmd.CommandText = TmpStr.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        msg = wxRulePromBill.LimitOnePromotionEveryDayEveryDayNote;
                        return false;
                    }
                }
            }

            if (wxRulePromBill.LimitNumberOfSingleMember > 0)
            {
                //记录单个会员总数
                if (wxRulePromBill.GiftNumber > wxRulePromBill.LimitNumberOfSingleMember)
                {
                    msg = wxRulePromBill.LimitSingleMemberNote;
                    return false;
                }
                TmpStr.Length = 0;
                // Per-member counter, keyed additionally by HYID; the same sequence of conditional
                // update, no-op update and insert applies.
                TmpStr.Append("update WX_JFLPFFZX_HY set YFFSL = YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" where JLBH = ").Append(billId);
                TmpStr.Append(" and HYID = ").Append(vipId);
                TmpStr.Append(" and YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" <= ").Append(wxRulePromBill.LimitNumberOfSingleMember);
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                if (cmd.ExecuteNonQuery() == 0)
                {
                    TmpStr.Length = 0;
                    TmpStr.Append("update WX_JFLPFFZX_HY set YFFSL = YFFSL where JLBH = ").Append(billId);
                    TmpStr.Append(" and HYID = ").Append(vipId);
                    TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                    TmpStr.Append(" and HYKTYPE=").Append(vipType);
                    cmd.CommandText = TmpStr.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        TmpStr.Length = 0;

                        TmpStr.Append("insert into WX_JFLPFFZX_HY(HYID,JLBH,YFFSL,LPID,HYKTYPE)");
                        TmpStr.Append(" values(").Append(vipId);
                        TmpStr.Append(" ,").Append(billId);
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftNumber);
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftId);
                        TmpStr.Append(" ,").Append(vipType);
                        TmpStr.Append(")");
                        cmd.CommandText = TmpStr.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        msg = wxRulePromBill.LimitSingleMemberNote;
                        return false;
                    }
                }
            }

            if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay > 0)
            {
                //记录单个会员每天总数
                if (wxRulePromBill.GiftNumber > wxRulePromBill.LimitNumberOfSingleMemberEveryDay)
                {
                    msg = wxRulePromBill.LimitSingleMemberEveryDayNote;
                    return false;
                }
                TmpStr.Length = 0;
                // Per-member daily counter, keyed by HYID and RQ; it is the last cap, so reaching
                // the end means every active cap accepted the quantity.
                TmpStr.Append("update WX_JFLPFFZX_HY_DAY set YFFSL = YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" where  JLBH = ").Append(billId);
                TmpStr.Append(" and HYID = ").Append(vipId);
                TmpStr.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                TmpStr.Append(" and YFFSL + ").Append(wxRulePromBill.GiftNumber).Append(" <= ").Append(wxRulePromBill.LimitNumberOfSingleMemberEveryDay);
                TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                TmpStr.Append(" and HYKTYPE=").Append(vipType);
                cmd.CommandText = TmpStr.ToString();
                if (cmd.ExecuteNonQuery() == 0)
                {
                    TmpStr.Length = 0;
                    TmpStr.Append("update WX_JFLPFFZX_HY_DAY set YFFSL = YFFSL where  JLBH = ").Append(billId);
                    TmpStr.Append(" and HYID = ").Append(vipId);
                    TmpStr.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
                    TmpStr.Append(" and LPID=").Append(wxRulePromBill.GiftId);
                    TmpStr.Append(" and HYKTYPE=").Append(vipType);
                    cmd.CommandText = TmpStr.ToString();
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        TmpStr.Length = 0;
                        TmpStr.Append("insert into WX_JFLPFFZX_HY_DAY(HYID,JLBH,RQ,YFFSL,LPID,HYKTYPE)");
                        TmpStr.Append(" values(").Append(vipId);
                        TmpStr.Append(" ,").Append(billId);
                        TmpStr.Append(",").Append(serverTime.ToString("yyyyMMdd"));
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftNumber);
                        TmpStr.Append(" ,").Append(wxRulePromBill.GiftId);
                        TmpStr.Append(" ,").Append(vipType);
                        TmpStr.Append(")");
                        cmd.CommandText = TmpStr.ToString();
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        msg = wxRulePromBill.LimitSingleMemberEveryDayNote;
                        return false;
                    }
                }
            }
            #endregion

            return msg.Length == 0;
        }

        /// <summary>
        /// 获取礼品活动列表
        /// </summary>
        /// <returns></returns>
        public static Boolean GetPromGiftBill(out String msg, out String ErrorMsg,string openId,out MyPoint GiftList)
        {
            // Builds the gift list page for openId. It reads the member, the WX_JFFLGZ_LP bill
            // active on the server date, the balance through ProcAccount using that bill's CLFS,
            // and the gift rule for the bill and card type from PromRuleSearcher.WXGiftPool. It
            // then makes one GiftItem per rule item with its redemption count and affordability.
            // Items are returned with affordable gifts first; typeitem is left null.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;

            msg = String.Empty;
            ErrorMsg = String.Empty;

            GiftList = new MyPoint();

            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    String vipName = String.Empty;
                    TmpStr.Length = 0;

                    TmpStr.Append(" select HYKTYPE,HYID,HY_NAME from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);
                        vipId = DbUtils.GetInt(TmpReader, 1);
                        vipName = DbUtils.GetString(TmpReader, 2, V_CrmDbCharSetIsNotChinese, 40);
                    }
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    // Name and card type are set before the activity search, so they are already
                    // in GiftList when a later step fails.
                    GiftList.vipName = vipName;
                    GiftList.vipType = vipType;
                    #region 找礼品活动
                    GiftBill wxGiftSelect = null;

                    TmpStr.Length = 0;
                    // Only STATUS=2 rows whose KSRQ to JSRQ range contains the server date
                    // qualify; both parameters receive serverTime.Date, so a bill ending today
                    // still qualifies.
                    TmpStr.Append(" select JLBH,MDID,CLFS from WX_JFFLGZ_LP where  STATUS=2");
                    TmpStr.Append(" and KSRQ<= ");

                    DbUtils.SpellSqlParameter(Conn, TmpStr, "", "KSRQ");
                    TmpStr.Append(" and JSRQ>= ");
                    DbUtils.SpellSqlParameter(Conn, TmpStr, "", "JSRQ");

                    cmd.CommandText = TmpStr.ToString();

                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "KSRQ", serverTime.Date);
                    DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", serverTime.Date);
                    TmpReader = cmd.ExecuteReader();
                    // The first qualifying row is used; no row returns the not-started message
                    // before any balance is read.
                    if (TmpReader.Read())
                    {
                        wxGiftSelect = new GiftBill();
                        wxGiftSelect.billId = DbUtils.GetInt(TmpReader, 0);
                        wxGiftSelect.storeId = DbUtils.GetInt(TmpReader, 1);
                        wxGiftSelect.iCLFS = DbUtils.GetInt(TmpReader, 2);
                    }
                    else
                    {
                        msg = "活动暂未开始，敬请期待！";
                        return false;
                    }
                    #endregion
                    TmpReader.Close();
                    // Parameters are cleared so KSRQ and JSRQ are not sent with the statements
                    // that follow on the same command.
                    cmd.Parameters.Clear();

                    if (wxGiftSelect != null)
                    {
                        GiftList.billId = wxGiftSelect.billId;

                        // A row with a JLBH of 0 or below is treated like no active bill.
                        if (GiftList.billId <= 0)
                        {
                            msg = "活动暂未开始，敬请期待！";
                            return false;
                        }
                        Double CountPoint=0;
                        // StoreId is a static field shared by all calls; when it holds 0 or less
                        // it is read again from configuration and the result is written back to
                        // the shared field.
                        if(StoreId<=0)
                        {
                            StoreId = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
                        }
                        // ProcAccount sets msg to empty and returns the balance for the bill's
                        // CLFS mode; mode 1 or a mode it does not list gives 0, so only gifts
                        // priced at 0 are then shown as affordable.
                        ProcAccount(out msg, wxGiftSelect.iCLFS, StoreId, cmd, vipId, out CountPoint);
                        GiftList.Point = CountPoint;
                        #region 判断卡类型是否参与礼品活动
                        // The gift rule is looked up per bill and card type; null means the
                        // member's card type takes no part in this bill.
                        WeiXinGiftRule giftRule = PromRuleSearcher.WXGiftPool.GetGiftRule(wxGiftSelect.billId, vipType);
                        if (giftRule == null)
                        {
                            msg = "您的卡类型没有可兑换礼品！";
                            return false;
                        }
                        #endregion
                        GiftList.vipTypeName = giftRule.vipTypeName;
                        GiftList.Note = giftRule.Note;
                        #region 礼品活动
                        List<GiftItem> item=new List<GiftItem>();
                        // An empty item list ends with the gifts-not-defined message.
                        if (giftRule.item.Count>0&&giftRule.item!=null)
                        {
                            for (int i = 0; i < giftRule.item.Count; i++)
                            {
                                // Each GiftItem copies the display fields and price of the rule
                                // item; GiftType is not set in this list and stays 0.
                                GiftItem gift = new GiftItem();
                                gift.GiftId = giftRule.item[i].GiftId;
                                gift.GiftPoint = giftRule.item[i].GiftPoint;
                                gift.GiftName = giftRule.item[i].GiftName;
                                gift.GiftNote = giftRule.item[i].GiftNote;
                                gift.SmallPicture = giftRule.item[i].SmallPicture;
                                gift.Picture = giftRule.item[i].Picture;
                                gift.lpje = giftRule.item[i].lpje;
                                #region 判断限制
                                TmpStr.Length = 0;
                                // ydhsl counts WX_JFFLJL_LP rows for this bill and gift over all
                                // members, one per redemption whatever its LPSL; the query runs
                                // once per gift.
                                TmpStr.Append(" select count(*) from WX_JFFLJL_LP where GZJLBH=").Append(GiftList.billId);
                                TmpStr.Append(" and LPID=").Append(gift.GiftId);
                                cmd.CommandText = TmpStr.ToString();
                                TmpReader = cmd.ExecuteReader();
                                if (TmpReader.Read())
                                {
                                    gift.ydhsl = DbUtils.GetInt(TmpReader, 0);
                                }
                                TmpReader.Close();
                                
                                #endregion
                                // A gift counts as affordable when the balance covers its price.
                                if (GiftList.Point >= gift.GiftPoint)
                                {
                                    gift.isok = true;
                                }
                                else
                                {
                                    gift.isok = false;
                                    gift.LimitNote ="您的可用积分不足，无法兑换此商品！";
                                }
                                item.Add(gift);
                            }

                            // Sorting on isok descending puts affordable gifts first;
                            // OrderByDescending is stable, so items keep their rule order within
                            // each group: A (false), B (true), C (true) becomes B, C, A.
                            item = item.OrderByDescending(s => (s.isok)).ToList<GiftItem>();
                            // GiftList.item is null on a new MyPoint, so the sorted list is
                            // assigned here.
                            if (GiftList.item == null)
                            {
                                GiftList.item = item;
                            }
                        }
                        else
                        { 
                            msg = "发放礼品未定义！";
                            return false;
                        }
                        #endregion
                    }
                    else
                    {
                        msg = "活动暂未开始，敬请期待！";
                        return false;
                    }
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 积分兑换礼品
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="prize"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public static Boolean WXPromProcFL(out String msg, out String ErrorMsg, WXGiftChange prize, String openId)
        {
            // Exchanges points for a gift under the active WX_JFLPDYD rule, overwriting the billId
            // sent by the page, and runs no cap checks. The price is LPJF of WX_JFLPGZITEM times
            // GiftNumber. One transaction writes the WX_JFFLJL_LP row and the point deduction, and
            // after the commit a template message is sent whose outcome lands in ErrorMsg.
            Double Point = 0;
            String thmm = string.Empty;
            Double DJ = 0;
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;
            msg = string.Empty;
            ErrorMsg = string.Empty;

            // Request checks happen before any connection is opened: a missing request or a
            // quantity of 0 or less returns at once.
            if (prize == null)
            {
                msg = "还未选择兑换礼品！";
                return false;
            }
            if (prize.GiftNumber <= 0)
            {
                msg = "兑换数量必须大于0！";
                return false;
            }
            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    //获取openId,vipType,vipId
                    TmpStr.Length = 0;

                    // Only card type and member id are read; the name is not needed for a
                    // redemption.
                    TmpStr.Append(" select HYKTYPE,HYID from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);
                        vipId = DbUtils.GetInt(TmpReader, 1);
                    }
                    TmpReader.Close();
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }

                    #region 找主活动活动
                    TmpStr.Length = 0;
                    cmd.Parameters.Clear();
                    // The subquery takes GZID from the WX_JFLPDYD row with STATUS=2, and the
                    // matching GZID replaces prize.billId for the rest of the call.
                    TmpStr.Append("SELECT GZID,NOTE FROM WX_JFLPGZ WHERE GZID=(SELECT GZID FROM  WX_JFLPDYD WHERE STATUS=2)");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        prize.billId = DbUtils.GetInt(TmpReader, 0);
                        DbUtils.GetString(TmpReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    else
                    {
                        // Without an active rule msg is set, which later skips the whole issuing
                        // block.
                        msg = "没有活动规则！";
                    }
                    #endregion
                    #region 积分计算
                    TmpStr.Length = 0;
                    cmd.Parameters.Clear();
                    // The unit price comes from the rule item for this gift; a gift missing from
                    // the rule sets the out-of-range message and DJ stays 0.
                    TmpStr.Append("SELECT LPJF FROM  WX_JFLPGZITEM WHERE GZID=").Append(prize.billId).Append(" AND LPID=").Append(prize.GiftId);
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        DJ = DbUtils.GetDouble(TmpReader, 0);
                    }
                    else
                    {
                        msg = "该礼品不在这次活动兑换范围！";
                    }
                    // Total points to deduct: 3 units at 150 points each give 450.
                    Point = prize.GiftNumber * DJ;
                    #endregion
                    cmd.Parameters.Clear();
                    #region 发礼品
                    if (msg.Length == 0)
                    {
                        //开始发礼品
                        Int32 jylsh = SeqGenerator.GetSeq("WX_JFFLJL_LP");
                        Int32 djbdlsh = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                        Int32 JFLsh = SeqGenerator.GetSeq("HYK_JFFLJL");
                        DbTransaction trans = Conn.BeginTransaction();
                        try
                        {
                            cmd.Transaction = trans;
                            cmd.Parameters.Clear();
                            cmd.Parameters.Clear();

                            TmpStr.Length = 0;
                            // STATUS is written as 0, DJSJ is bound to the server time below, and
                            // MDID comes from the request's storeId.
                            TmpStr.Append(" insert into WX_JFFLJL_LP(JYBH,GZJLBH,OPENID,HYID,HYKTYPE,LPID,LPSL,DHJF,DJSJ,MDID,STATUS)");
                            TmpStr.Append(" values(").Append(jylsh);
                            TmpStr.Append(",").Append(prize.billId);
                            TmpStr.Append(",'").Append(EscapeSqlString(openId)).Append("'");
                            TmpStr.Append(",").Append(vipId);
                            TmpStr.Append(",").Append(vipType);
                            TmpStr.Append(",").Append(prize.GiftId);
                            TmpStr.Append(",").Append(prize.GiftNumber);
                            TmpStr.Append(",").Append(Point);
                            DbUtils.SpellSqlParameter(Conn, TmpStr, ",", "DJSJ");
                            TmpStr.Append(",").Append(prize.storeId);
                            TmpStr.Append(",0");
                            TmpStr.Append(")");
                            cmd.CommandText = TmpStr.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
                            cmd.ExecuteNonQuery();
                            // The deduction uses the static StoreId and the request's storeId; any
                            // message it returns rolls back the redemption row as well.
                            WeiXinBase_Proc.ProcGiftPointExChange(out msg, jylsh, 0, 3, StoreId, prize.storeId, prize.billId, cmd, vipId, vipType, Point, "微信积分兑换礼品", JFLsh, djbdlsh, Global_Variables.PointBJ_Gift, serverTime, prize.GiftId, prize.GiftNumber);
                            if (msg.Length > 0)
                            {
                                trans.Rollback();
                            }
                            else
                            {
                                trans.Commit();
                                //发送微信模板消息
                                // A failed notice is told in ErrorMsg only: the redemption is committed.
                                BravaLia.CrmWeb.Prom.WebIF.CrmWebIF_WXSendMessage.SendMessage_Gift(out ErrorMsg, openId, serverTime, Point, prize.GiftId, prize.GiftNumber);
                            }
                        }
                        catch (Exception err)
                        {
                            // An exception rolls back and is rethrown to the outer catch, which
                            // fills msg and ErrorMsg.
                            trans.Rollback();
                            throw err;
                        }
                    }
                    #endregion
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 兑换礼品
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="prize"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public static Boolean WXPromProc(out String msg, out String ErrorMsg, WXGiftChange prize, String openId)
        {
            // Exchanges points for a gift under the bill chosen on the page, with caps. The card
            // type must still equal prize.vipType, the rule must accept billId, vipType and GiftId
            // at the server time, and checkLimit checks the caps before anything is written. One
            // transaction then raises the cap counters through conformLimit, inserts the
            // WX_JFFLJL_LP row with the prize validity date, and deducts the points.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;

            msg = String.Empty;
            ErrorMsg = String.Empty;

            if (prize == null)
            {
                msg = "还未选择兑换礼品！";
                return false;
            }
            if (prize.GiftNumber <= 0)
            {
                msg = "兑换数量必须大于0！";
                return false;
            }
            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    //获取openId,vipType,vipId
                    TmpStr.Length = 0;

                    TmpStr.Append(" select HYKTYPE,HYID from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);
                        vipId = DbUtils.GetInt(TmpReader, 1);
                    }
                    TmpReader.Close();
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    // A card type changed since the page was built is rejected, because the rule
                    // and the counters are keyed by the card type sent in prize.
                    if (vipType != prize.vipType)
                    {
                        msg = "您的会员卡类型已经修改！请刷新页面！";
                        return false;
                    }
                    //检查活动规则
                    WeiXinGiftRuleItem wxRulePromBill = null;

                    // The rule is looked up with the billId and card type sent by the page; the
                    // check above has already matched that card type to the member.
                    if (!PromRuleSearcher.LookupPromGiftRule(out msg, out wxRulePromBill, cmd, prize.billId, prize.vipType, prize.GiftId, serverTime))
                    {
                        return false;
                    }
                    if (wxRulePromBill == null)
                    {
                        msg = "没有活动规则！";
                        return false;
                    }
                    // Total points: quantity times the rule's GiftPoint, for example 2 × 300 =
                    // 600.
                    Double point = prize.GiftNumber * wxRulePromBill.GiftPoint;
                    // checkLimit and conformLimit read the quantity from the rule object, so it
                    // must be set before either runs.
                    wxRulePromBill.GiftNumber = prize.GiftNumber;

                    cmd.Parameters.Clear();
                    // This read-only check gives an early answer outside the transaction;
                    // conformLimit applies the same caps again inside it with conditional updates.
                    if (!checkLimit(out msg, cmd, vipId, vipType, prize.billId, serverTime, wxRulePromBill))
                    {
                        return false;
                    }
                    // Store number from configuration, passed to ProcGiftPointExChange;
                    // Convert.ToInt32 of a missing setting gives 0.
                    Int32 mdid = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
                    if (msg.Length == 0)
                    {
                        // As in WXPromProcFL, the three numbers are drawn before the transaction,
                        // and jylsh becomes JYBH of the redemption row.
                        Int32 jylsh = SeqGenerator.GetSeq("WX_JFFLJL_LP");
                        Int32 djbdlsh = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                        Int32 JFLsh = SeqGenerator.GetSeq("HYK_JFFLJL");
                        DbTransaction trans = Conn.BeginTransaction();
                        try
                        {
                            cmd.Transaction = trans;
                            cmd.Parameters.Clear();
                            // A rejected cap rolls back the counters already raised earlier in
                            // this call.
                            if (!conformLimit(out msg, cmd, serverTime, wxRulePromBill, vipId, vipType, prize.billId))
                            {
                                trans.Rollback();
                                return false;
                            }
                            // From here on the rule object no longer holds the quantity; the
                            // remaining statements use prize.GiftNumber.
                            wxRulePromBill.GiftNumber = 0 ;
                            cmd.Parameters.Clear();
                            TmpStr.Length = 0;

                            // Unlike WXPromProcFL, this row also stores LJYXQ, bound below to the
                            // rule's prizeValidDate next to DJSJ with the server time.
                            TmpStr.Append(" insert into WX_JFFLJL_LP(JYBH,GZJLBH,OPENID,HYID,HYKTYPE,LPID,LPSL,DHJF,DJSJ,LJYXQ,MDID,STATUS)");
                            TmpStr.Append(" values(").Append(jylsh);
                            TmpStr.Append(",").Append(prize.billId);
                            TmpStr.Append(",'").Append(EscapeSqlString(openId)).Append("'");
                            TmpStr.Append(",").Append(vipId);
                            TmpStr.Append(",").Append(vipType);
                            TmpStr.Append(",").Append(wxRulePromBill.GiftId);
                            TmpStr.Append(",").Append(prize.GiftNumber);
                            TmpStr.Append(",").Append(point);
                            DbUtils.SpellSqlParameter(Conn, TmpStr, ",", "DJSJ");
                            DbUtils.SpellSqlParameter(cmd.Connection, TmpStr, ",", "LJYXQ");
                            TmpStr.Append(",").Append(prize.storeId);
                            TmpStr.Append(",0");
                            TmpStr.Append(")");
                            cmd.CommandText = TmpStr.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
                            DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", wxRulePromBill.prizeValidDate);
                            cmd.ExecuteNonQuery();
                            // The deduction uses the rule's iCLFS and the configured mdid; a
                            // returned message rolls back the counters, the redemption row and
                            // whatever ProcGiftPointExChange wrote on this command.
                            WeiXinBase_Proc.ProcGiftPointExChange(out msg, jylsh, 0, wxRulePromBill.iCLFS, mdid, prize.storeId, prize.billId, cmd, vipId, vipType, point, "微信积分兑换礼品", JFLsh, djbdlsh, Global_Variables.PointBJ_Gift, serverTime, wxRulePromBill.GiftId, prize.GiftNumber);
                            if (msg.Length > 0)
                            {
                                trans.Rollback();
                            }
                            else
                            {
                                trans.Commit();
                            }
                        }
                        catch (Exception err)
                        {
                            trans.Rollback();
                            throw err;
                        }
                    }
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 积分账户处理
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="iCLFS"></param>
        /// <param name="StoreId"></param>
        /// <param name="cmd"></param>
        /// <param name="VipId"></param>
        /// <param name="CountPoint"></param>
        private static void ProcAccount(out String msg, Int32 iCLFS, Int32 StoreId, DbCommand cmd, Int32 VipId, out double CountPoint)
        {
            // Returns in CountPoint the member's balance from HYK_MDJF, counting only rows with
            // WCLJF above 0, by mode: 0 reads the row of StoreId, 2 sums stores sharing StoreId's
            // SHDM in MDDY, 3 sums all stores, 4 sums stores sharing its GXSHDM; mode 1 and any
            // other value leave 0. msg is set to empty and not changed afterwards. For rows of
            // 100, 50 and -20, mode 3 gives 150.
            msg = String.Empty;
            String MdDm = String.Empty;
            CountPoint = 0;
            StringBuilder TmpStr = new StringBuilder();
            DbDataReader TmpReader = null;
            switch (iCLFS)
            {
                case 0:
                    //按单店处理
                    
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select WCLJF from HYK_MDJF J ");
                    // Mode 0 reads one store row; if the member has no positive balance there,
                    // CountPoint stays 0.
                    TmpStr.Append(" where J.HYID=").Append(VipId).Append(" and WCLJF>0");
                    TmpStr.Append(" and MDID = ").Append(StoreId);
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        CountPoint = DbUtils.GetDouble(TmpReader, 0);
                    }
                    TmpReader.Close();
                    break;
                case 2:
                    //按分店处理
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    // The store's SHDM is read first, and the sum then joins MDDY to take every
                    // store with that same SHDM.
                    TmpStr.Append("select SHDM from MDDY where MDID = ").Append(StoreId);
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        MdDm = DbUtils.GetString(TmpReader, 0);
                    }
                    TmpReader.Close();
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select sum(WCLJF) from HYK_MDJF J,MDDY M ");
                    TmpStr.Append(" where J.HYID=").Append(VipId).Append(" and M.SHDM='").Append(MdDm).Append("' and J.MDID=M.MDID and WCLJF>0");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        CountPoint = DbUtils.GetDouble(TmpReader, 0);
                    }
                    TmpReader.Close();
                    break;
                case 3:
                    //全积分处理
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select sum(WCLJF) from HYK_MDJF J ");
                    TmpStr.Append(" where J.HYID=").Append(VipId).Append(" and WCLJF>0");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        CountPoint = DbUtils.GetDouble(TmpReader, 0);
                    }
                    TmpReader.Close();
                    break;
                // Mode 1 reads nothing, so the reported balance is 0.
                case 1:
                    break;
                case 4:
                    //按公司处理
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    // As in mode 2, but the stores are grouped by the GXSHDM of StoreId's MDDY
                    // row.
                    TmpStr.Append("select GXSHDM from MDDY where MDID = ").Append(StoreId);
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        MdDm = DbUtils.GetString(TmpReader, 0);
                    }
                    TmpReader.Close();
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select sum(WCLJF) from HYK_MDJF J,MDDY M ");
                    TmpStr.Append(" where J.HYID=").Append(VipId).Append(" and M.GXSHDM='").Append(MdDm).Append("' and J.MDID=M.MDID and WCLJF>0");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        CountPoint = DbUtils.GetDouble(TmpReader, 0);
                    }
                    TmpReader.Close();
                    break;
            }
        }
        #region
        /// <summary>
        /// 获取会员电子券活动
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="openId"></param>
        /// <param name="MyPoint"></param>
        /// <param name="sBZ"></param>
        /// <returns></returns>
        public static Boolean GetPromGiftCouponBill(out String msg, out String ErrorMsg, String openId, out Double MyPoint, out String sBZ)
        {
            // Prepares the coupon page. It reads the member, the first STATUS=2 WX_JFFLGZ rule for
            // the member's card type joined with its YHQDEF row, and the balance through
            // ProcAccount with the rule's JFCLFS. Unlike GetPromPointExchangeBill, this query
            // applies no KSRQ to JSRQ date test. sBZ returns the rule's BZ text.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;

            msg = String.Empty;
            ErrorMsg = String.Empty;
            MyPoint = 0;
            // sBZ starts with the not-started text, which the caller receives when no rule row is
            // found.
            sBZ = "活动暂未开始！敬请期待！";

            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    //获取openId,vipType,vipId
                    String vipName = String.Empty;
                    TmpStr.Length = 0;
                    TmpStr.Append(" select HYKTYPE,HYID,HY_NAME from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);
                        vipId = DbUtils.GetInt(TmpReader, 1);
                        vipName = DbUtils.GetString(TmpReader, 2, V_CrmDbCharSetIsNotChinese, 40);
                    }
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    #region 查询会员电子券规则
                    WeiXinGiftCouponRule wxGiftCouponRule = null;
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;

                    TmpStr.Append(" select A.JLBH,A.CLFS,A.BJ_KCDYJF,A.HYKTYPE,A.YHQFS,A.YHQID,A.SYJSRQ,A.SYDAY,B.YHQMC,A.JFCLFS,A.MDID,A.BZ");
                    TmpStr.Append("  from  WX_JFFLGZ A,YHQDEF B");
                    // The rule must join a YHQDEF row through YHQID; a rule without such a row is
                    // not found.
                    TmpStr.Append(" where A.YHQID = B.YHQID and  A.STATUS=2 and A.HYKTYPE=").Append(vipType);
                    cmd.CommandText = TmpStr.ToString();

                    TmpReader = cmd.ExecuteReader();

                    if (TmpReader.Read())
                    {
                        // Columns map by position: CLFS to iCLFS, BJ_KCDYJF to iKCSYJF, YHQFS to
                        // iYHQFS, SYJSRQ to CouponVaildDate, SYDAY to iYHQDAY, JFCLFS to iJFCLFS,
                        // MDID to storeId and BZ to sBZ; reordering the select list needs the same
                        // change here.
                        wxGiftCouponRule = new WeiXinGiftCouponRule();
                        wxGiftCouponRule.billId = DbUtils.GetInt(TmpReader, 0);
                        wxGiftCouponRule.iCLFS = DbUtils.GetInt(TmpReader, 1);
                        wxGiftCouponRule.iKCSYJF = DbUtils.GetInt(TmpReader, 2);
                        wxGiftCouponRule.vipType = DbUtils.GetInt(TmpReader, 3);
                        wxGiftCouponRule.iYHQFS = DbUtils.GetInt(TmpReader, 4);
                        wxGiftCouponRule.CouponId = DbUtils.GetInt(TmpReader, 5);
                        wxGiftCouponRule.CouponVaildDate = DbUtils.GetDateTime(TmpReader, 6);
                        wxGiftCouponRule.iYHQDAY = DbUtils.GetInt(TmpReader, 7);
                        wxGiftCouponRule.CouponName = DbUtils.GetString(TmpReader, 8, V_CrmDbCharSetIsNotChinese,60);
                        wxGiftCouponRule.iJFCLFS = DbUtils.GetInt(TmpReader, 9);
                        wxGiftCouponRule.storeId = DbUtils.GetInt(TmpReader, 10);
                        sBZ = DbUtils.GetString(TmpReader, 11, V_CrmDbCharSetIsNotChinese, 400);
                    }
                    TmpReader.Close();
                    if (wxGiftCouponRule == null)
                    {
                        msg = "您的卡类型没有可以参与得返利活动！";
                        return false;
                    }
                    #endregion
                    // A rule bound to a store reads the balance of that store, for this call only.
                    Int32 storeId = StoreId;
                    if(wxGiftCouponRule.storeId>0)
                    {
                        storeId=wxGiftCouponRule.storeId;
                    }
                    Double CountPoint=0;
                    // ProcAccount resets msg to empty and writes the balance for the rule's JFCLFS
                    // mode into CountPoint.
                    ProcAccount(out msg,wxGiftCouponRule.iJFCLFS,storeId,cmd,vipId,out CountPoint);
                    MyPoint = CountPoint;
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }
        

        /// <summary>
        /// 积分兑换电子券
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="Coupon"></param>
        /// <param name="cmd"></param>
        /// <param name="vipType"></param>
        /// <param name="Point"></param>
        /// <param name="serverTime"></param>
        /// <returns></returns>
        private static Boolean GetPromPointExchangeBill(out String msg, out CouponNews Coupon, DbCommand cmd,Int32 vipType, Double Point, DateTime serverTime)
        {
            // Works out the coupon for a requested Point amount without writing. It finds the
            // STATUS=2 WX_JFFLGZ rule of the card type valid on the server date, reads the
            // WX_JFFLGZITEM tiers whose JFXX is at most Point, and computes couponMoney by the
            // rule's CLFS (1, 2 or 3). On success Coupon carries the amount rounded to two
            // decimals, the points to deduct, the validity date and the rule's JFCLFS and MDID; a
            // zero amount returns false.
            msg = String.Empty;
            Coupon = null;

            WeiXinGiftCouponRule wxGiftCouponRule = null;
            StringBuilder TmpStr = new StringBuilder();
            DbDataReader TmpReader = null;
            cmd.Parameters.Clear();
            TmpStr.Length = 0;
            TmpStr.Append(" select A.JLBH,A.CLFS,A.BJ_KCDYJF,A.HYKTYPE,A.YHQFS,A.YHQID,A.SYJSRQ,A.SYDAY,B.YHQMC,A.JFCLFS,A.MDID");
            TmpStr.Append("  from  WX_JFFLGZ A,YHQDEF B");
            TmpStr.Append(" where A.YHQID = B.YHQID and  A.STATUS=2 and A.HYKTYPE=").Append(vipType);

            // The SJ placeholder follows the separator, giving a condition of SJ between A.KSRQ
            // and A.JSRQ; SJ is bound to the server date below.
            DbUtils.SpellSqlParameter(cmd.Connection, TmpStr, " and ", "SJ");
            TmpStr.Append(" between A.KSRQ and A.JSRQ ");
            cmd.CommandText = TmpStr.ToString();

            DbUtils.AddDatetimeInputParameterAndValue(cmd, "SJ", serverTime.Date);
            TmpReader = cmd.ExecuteReader();
            if (TmpReader.Read())
            {
                // Same positional mapping as in GetPromGiftCouponBill, without the BZ column.
                wxGiftCouponRule = new WeiXinGiftCouponRule();
                wxGiftCouponRule.billId = DbUtils.GetInt(TmpReader, 0);
                wxGiftCouponRule.iCLFS = DbUtils.GetInt(TmpReader, 1);
                wxGiftCouponRule.iKCSYJF = DbUtils.GetInt(TmpReader, 2);
                wxGiftCouponRule.vipType = DbUtils.GetInt(TmpReader, 3);
                wxGiftCouponRule.iYHQFS = DbUtils.GetInt(TmpReader, 4);
                wxGiftCouponRule.CouponId = DbUtils.GetInt(TmpReader, 5);
                wxGiftCouponRule.CouponVaildDate = DbUtils.GetDateTime(TmpReader, 6);
                wxGiftCouponRule.iYHQDAY = DbUtils.GetInt(TmpReader, 7);
                wxGiftCouponRule.CouponName = DbUtils.GetString(TmpReader, 8, V_CrmDbCharSetIsNotChinese, 60);
                wxGiftCouponRule.iJFCLFS = DbUtils.GetInt(TmpReader, 9);
                wxGiftCouponRule.storeId = DbUtils.GetInt(TmpReader, 10);
            }
            TmpReader.Close();

            if (wxGiftCouponRule == null)
            {
                msg = "您的卡类型没有可以参与得返利活动！";
                return false;
            }
            // LeftPoint tracks points not yet turned into coupon value; after a mode 1 or 3 loop,
            // Point − LeftPoint is the amount actually used.
            Double LeftPoint = Point;//剩余积分
            Double JFXX = 0;//积分下线
            Double JFSX = 0;//积分上线
            Double FLBL = 0;//返利比例
            Double FLJE = 0;//返利金额
            Double couponMoney = 0;//节点金额

            switch (wxGiftCouponRule.iCLFS)
            {
                // Mode 1 walks the tiers upward. With tiers 0–100 at 0.1 (FLJE 10) and 100–300 at
                // 0.2 (FLJE 40) and Point 250, the first tier is full, giving 10 and LeftPoint
                // 150. Since 150 is below the 200 width of the second tier, it adds 150 × 0.2 = 30
                // and LeftPoint becomes 0, for 40 in all.
                case 1://域化-累计
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select JFXX,JFSX,FLBL,ROUND((JFSX-JFXX)*FLBL,0) FLJE from WX_JFFLGZITEM");
                    TmpStr.Append(" where JLBH=").Append(wxGiftCouponRule.billId).Append(" and JFXX<=").Append(Point).Append(" order by JFXX ");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    while (TmpReader.Read())
                    {
                        JFXX = DbUtils.GetDouble(TmpReader, 0);
                        JFSX = DbUtils.GetDouble(TmpReader, 1);
                        FLBL = DbUtils.GetDouble(TmpReader, 2);
                        FLJE = DbUtils.GetDouble(TmpReader, 3);
                        if (LeftPoint > 0 && LeftPoint >= (couponMoney == 0 ? JFSX : JFSX - JFXX))
                        {
                            // The first full tier also adds lower×rate and subtracts its whole
                            // upper bound from the points left, so a first tier starting above 0
                            // is full only when the points cover its upper bound.
                            if (couponMoney == 0)
                            {
                                couponMoney = JFXX * FLBL + FLJE;
                                LeftPoint -= JFSX;
                            }
                            else
                            {
                                couponMoney += FLJE;
                                LeftPoint -= (JFSX - JFXX);
                            }
                        }
                        else
                        {
                            // A partial tier is paid at its rate on the points left and consumes
                            // them; any later tier then adds 0.
                            couponMoney += LeftPoint * FLBL;
                            LeftPoint = 0;
                        }
                    }
                    TmpReader.Close();
                    break;
                // Mode 2 takes the single highest tier at or below Point and pays round(Point ×
                // FLBL) on the whole amount, computed in SQL: Point 250 on a 100–300 tier at 0.2
                // gives 50. LeftPoint is never reduced in this mode.
                case 2://域化-直接
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select JFXX,JFSX,FLBL,ROUND(").Append(Point).Append("*FLBL,0) FLJE from WX_JFFLGZITEM");
                    TmpStr.Append(" where JLBH=").Append(wxGiftCouponRule.billId).Append(" and JFXX<=").Append(Point).Append(" order by JFXX desc ");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        JFXX = DbUtils.GetDouble(TmpReader, 0);
                        JFSX = DbUtils.GetDouble(TmpReader, 1);
                        FLBL = DbUtils.GetDouble(TmpReader, 2);
                        FLJE = DbUtils.GetDouble(TmpReader, 3);
                        couponMoney = FLJE;
                    }
                    TmpReader.Close();
                    break;
                // Mode 3 walks the tiers downward and takes as many whole JFXX blocks as fit, each
                // worth JFXX × FLBL. With tiers 500 at 0.15 and 100 at 0.1 and Point 1250, two
                // blocks of 500 add 150 (LeftPoint 250), then two blocks of 100 add 20 (LeftPoint
                // 50), for 170.
                case 3://节点-累计
                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;
                    TmpStr.Append(" select JFXX,JFSX,FLBL,ROUND((JFSX-JFXX)*FLBL,0) FLJE from WX_JFFLGZITEM");
                    TmpStr.Append(" where JLBH=").Append(wxGiftCouponRule.billId).Append(" and JFXX<=").Append(Point).Append(" order by JFXX desc  ");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    while (TmpReader.Read())
                    {
                        JFXX = DbUtils.GetDouble(TmpReader, 0);
                        JFSX = DbUtils.GetDouble(TmpReader, 1);
                        FLBL = DbUtils.GetDouble(TmpReader, 2);
                        FLJE = DbUtils.GetDouble(TmpReader, 3);
                        while (LeftPoint >= JFXX && LeftPoint > 0)
                        {
                            // A tier starting at 0 or below cannot be taken in blocks, so it pays
                            // its rounded FLJE once and uses up all remaining points; without this
                            // the inner loop would not end for such a tier.
                            if (JFXX <= 0)
                            {
                                couponMoney += FLJE;
                                LeftPoint = 0;
                                break;
                            }
                            else
                            {
                                couponMoney += JFXX * FLBL;
                                LeftPoint -= JFXX;
                            }
                        }
                    }
                    TmpReader.Close();
                    break;
                // An unknown mode sets a message but leaves couponMoney at 0, so the zero-amount
                // message below replaces it.
                default:
                    msg = "没有有效的积分处理方法";
                    break;
            }
            if (couponMoney > 0)
            {
                // When iKCSYJF is 0, modes 1 and 3 deduct only the points used: Point 1250 with
                // LeftPoint 50 deducts 1200. Mode 2 is left out because it never lowers LeftPoint,
                // so the subtraction would give 0; it and any rule with iKCSYJF set deduct the
                // full Point.
                if (wxGiftCouponRule.iKCSYJF == 0 && wxGiftCouponRule.iCLFS != 2)
                {
                    Point = Point - LeftPoint;
                }
                Coupon = new CouponNews();
                Coupon.billId = wxGiftCouponRule.billId;
                Coupon.CouponId = wxGiftCouponRule.CouponId;
                Coupon.CouponMoney = Math.Round(couponMoney, 2);
                Coupon.ExchangePoint = Point;
                Coupon.CouponName = wxGiftCouponRule.CouponName;
                // iYHQFS 1 gives a validity of iYHQDAY days after the server date; any other value
                // uses the rule's fixed SYJSRQ date.
                if (wxGiftCouponRule.iYHQFS == 1)
                {
                    Coupon.CouponValidDate = serverTime.Date.AddDays(wxGiftCouponRule.iYHQDAY);
                }
                else
                {
                    Coupon.CouponValidDate = wxGiftCouponRule.CouponVaildDate;
                }
                Coupon.iJFCLFS = wxGiftCouponRule.iJFCLFS;
                Coupon.storeId = wxGiftCouponRule.storeId;
            }
            else
            {
                msg="可兑换金额为0";
                return false;
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 积分兑换
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="Point"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public static Boolean WXPromCouponProc(out String msg, out String ErrorMsg, out String sTS, out Double MyPoint, Double Point, String openId, Boolean isSure = false)
        {
            // Runs in two passes chosen by isSure. With isSure false it only computes the coupon
            // and returns a preview in sTS. With isSure true it draws three sequence numbers and,
            // in one transaction, hands the deduction and the coupon to ProcGiftPointExChange,
            // setting the success text in sTS. Both passes end by reading the balance into
            // MyPoint.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;
            msg = string.Empty;
            sTS = string.Empty;
            MyPoint = 0;
            ErrorMsg = String.Empty;

            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    TmpStr.Length = 0;

                    TmpStr.Append(" select HYKTYPE,HYID from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);
                        vipId = DbUtils.GetInt(TmpReader, 1);
                    }
                    TmpReader.Close();
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    //检查活动规则
                    CouponNews Coupon = null;
                    // The calculation runs on the command before any transaction is opened, so a
                    // preview writes nothing.
                    if (!GetPromPointExchangeBill(out msg, out Coupon, cmd, vipType, Point, serverTime))
                    {
                        return false;
                    }
                    if (Coupon != null && Coupon.CouponMoney > 0 && msg.Length == 0)
                    {
                        if (isSure)
                        {
                            Coupon.iWXtype = 6;
                            // Sequence numbers are drawn only on the confirmed pass; couponLsh is
                            // passed as the record number of the exchange.
                            Int32 djbdlsh = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                            Int32 JFLsh = SeqGenerator.GetSeq("HYK_JFFLJL");
                            Int32 couponLsh = SeqGenerator.GetSeq("HYK_YHQCLJL");
                            DbTransaction trans = Conn.BeginTransaction();
                            try
                            {
                                cmd.Transaction = trans;
                                cmd.Parameters.Clear();

                                // The coupon object goes to ProcGiftPointExChange as the last
                                // argument with iWXtype set to 6, along with the rule's JFCLFS,
                                // the static StoreId, the rule's own store and
                                // Coupon.ExchangePoint as the points to deduct.
                                WeiXinBase_Proc.ProcGiftPointExChange(out msg, couponLsh, 1,Coupon.iJFCLFS, StoreId, Coupon.storeId, Coupon.billId, cmd, vipId, vipType, Coupon.ExchangePoint, "微信积分兑换电子券", JFLsh, djbdlsh, Global_Variables.PointBJ_Coupon, serverTime, 0, 0, Coupon);
                                if (msg.Length > 0)
                                {
                                    trans.Rollback();
                                }
                                else
                                {
                                    // The success text joins the coupon name and the amount
                                    // already rounded to two decimals.
                                    sTS = "恭喜您成功兑换" + Coupon.CouponName + Coupon.CouponMoney + "元";
                                    trans.Commit();
                                }
                            }
                            catch (Exception err)
                            {
                                trans.Rollback();
                                throw err;
                            }
                        }
                    }
                    else
                    {
                        msg = "可兑换金额为0元！";
                        return false;
                    }
                    // The balance is re-read after the commit so the page shows the reduced
                    // points. A store-bound rule reads that store here as well, for this call only.
                    if (msg.Length == 0)
                    {
                        Int32 storeId = StoreId;
                        if(Coupon.storeId>0)
                        {
                            storeId = Coupon.storeId;
                        }
                        ProcAccount(out msg, Coupon.iJFCLFS, storeId, cmd, vipId, out MyPoint);
                        // Without isSure nothing was written, and sTS lists the requested points,
                        // the points that would be deducted, the amount and the coupon name, for
                        // example 1250 requested and 1200 deducted for 170.
                        if (!isSure)
                        {
                        sTS = "兑换积分：" + Point + "分；实际兑换积分："+Coupon.ExchangePoint+"分；兑换金额："+Coupon.CouponMoney+"元；兑换券名称："+Coupon.CouponName;
                        }
                    }
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;

        }
        #endregion

        /// <summary>
        /// 获取会员礼品发放
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="openId"></param>
        /// <param name="giftList"></param>
        /// <returns></returns>
        public static Boolean GetPromGiftPrizeItem(out String msg, out String ErrorMsg, String openId, out List<GiftList> giftList)
        {
            // Lists every WX_JFFLJL_LP redemption of the member joined with HYK_JFFHLPXX for the
            // gift name, in the order the database returns them; no date or status filter is
            // applied.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;
            msg = String.Empty;
            ErrorMsg = String.Empty;
            giftList = new List<GiftList>();
            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipId = 0;
                    TmpStr.Length = 0;
                    //获取会员ID
                    TmpStr.Append(" select HYID from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipId = DbUtils.GetInt(TmpReader, 0);
                    }
                    TmpReader.Close();
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }

                    cmd.Parameters.Clear();
                    TmpStr.Length = 0;

                    TmpStr.Append("select c.LPMC,a.LPSL,a.STATUS,a.LJYXQ ");
                    // Both branches append the same join and differ only in spacing, so the query
                    // text means the same on either database type.
                    if (DbUtils.GetDbSystemName(Conn) == "SYBASE")
                    {
                        TmpStr.Append(" from WX_JFFLJL_LP a,HYK_JFFHLPXX c where a.LPID=c.LPID ");
                    }
                    else
                    {
                        TmpStr.Append(" from  WX_JFFLJL_LP a,HYK_JFFHLPXX c where a.LPID=c.LPID ");
                    }
                    //添加查询条件
                    TmpStr.Append(" and HYID = ").Append(vipId);
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    while (TmpReader.Read())
                    {
                        GiftList gift = new GiftList();
                        // The entry is added before its fields are set; it is a reference, so the
                        // list holds the values filled in below.
                        giftList.Add(gift);
                        gift.GiftName = DbUtils.GetString(TmpReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                        gift.GiftNumber = DbUtils.GetInt(TmpReader, 1);
                        gift.iStauts = DbUtils.GetInt(TmpReader, 2);
                        gift.VailDate = DbUtils.GetDateTime(TmpReader, 3);
                    }
                    TmpReader.Close();
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// 获取礼品活动列表
        /// </summary>
        /// <returns></returns>
        public static Boolean GetPromGiftBillByType(out String msg, out String ErrorMsg,string openId, out MyPoint GiftList)
        {
            // Builds the categorised gift page: member and card type name, the balance over all
            // stores through ProcAccount mode 3, the active WX_JFLPDYD rule with its note, the
            // rule's gifts ordered by INX with details from HYK_JFFHLPXX, and every category in
            // WX_JFLPFL. Unlike GetPromGiftBill it sets no isok or LimitNote, so every item keeps
            // isok false.
            StringBuilder TmpStr = new StringBuilder();
            DbConnection Conn;
            DbCommand cmd;
            DbDataReader TmpReader = null;

            msg = String.Empty;
            ErrorMsg = String.Empty;

            GiftList = new MyPoint();
            // Both lists are created up front so they are not null even when the method stops part
            // way.
            GiftList.item = new List<GiftItem>();
            GiftList.typeitem = new List<WXGiftType>();

            Conn = CyDbConnManager.GetDbConnection("CRMDB");
            cmd = Conn.CreateCommand();

            try
            {
                Conn.Open();
            }
            catch (Exception err)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + err.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    //获取db服务器时间
                    DateTime serverTime = DbUtils.GetDbServerTime(cmd);
                    Int32 vipType = 0;
                    Int32 vipId = 0;
                    #region 获取VIP
                    String vipName = String.Empty;
                    TmpStr.Length = 0;

                    TmpStr.Append(" select HYKTYPE,HYID,HY_NAME from HYK_HYXX where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        vipType = DbUtils.GetInt(TmpReader, 0);
                        vipId = DbUtils.GetInt(TmpReader, 1);
                        vipName = DbUtils.GetString(TmpReader, 2, V_CrmDbCharSetIsNotChinese, 40);
                    }
                    if (vipId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                        return false;
                    }
                    #endregion
                    #region 判断卡类型活动
                    GiftList.vipName = vipName;
                    GiftList.vipType = vipType;
                    TmpStr.Length = 0;
                    cmd.Parameters.Clear();

                    // The card type name comes from HYKDEF; without a row vipTypeName stays empty.
                    TmpStr.Append(" SELECT HYKNAME FROM HYKDEF WHERE HYKTYPE= ").Append(vipType);
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    if (TmpReader.Read())
                    {
                        GiftList.vipTypeName = DbUtils.GetString(TmpReader, 0, V_CrmDbCharSetIsNotChinese, 20);
                    }

                    Double countPoint = 0;
                    // Mode 3 sums every store, so the StoreId passed here does not change the
                    // result.
                    ProcAccount(out msg, 3, StoreId, cmd, vipId, out countPoint);
                    GiftList.Point = countPoint;
                    #endregion
                    TmpReader.Close();
                    TmpStr.Length = 0;
                    cmd.Parameters.Clear();
                    TmpStr.Append("SELECT GZID,NOTE FROM WX_JFLPGZ WHERE GZID=(SELECT GZID FROM  WX_JFLPDYD WHERE STATUS=2)");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    // The same active-rule subquery as in WXPromProcFL; without a row billId stays
                    // 0.
                    if (TmpReader.Read())
                    {
                        GiftList.billId = DbUtils.GetInt(TmpReader, 0);
                        GiftList.Note = DbUtils.GetString(TmpReader, 1, V_CrmDbCharSetIsNotChinese, 500);
                    }
                    TmpReader.Close();
                    TmpStr.Length = 0;
                    cmd.Parameters.Clear();
                    // Gifts come back in INX order, and only id and price are taken here; the
                    // details are filled per gift below.
                    TmpStr.Append("SELECT LPID,LPJF FROM  WX_JFLPGZITEM WHERE GZID=").Append(GiftList.billId).Append(" ORDER BY INX ASC");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    while (TmpReader.Read())
                    {
                        GiftItem gift = new GiftItem();
                        gift.GiftId = DbUtils.GetInt(TmpReader, 0);
                        gift.GiftPoint = DbUtils.GetInt(TmpReader, 1);
                        GiftList.item.Add(gift);
                    }
                    TmpReader.Close();
                    for (int i = 0; i < GiftList.item.Count; i++)
                    {
                        TmpStr.Length = 0;
                        cmd.Parameters.Clear();
                        // One query per gift; a gift missing from HYK_JFFHLPXX keeps the empty
                        // defaults of GiftItem.
                        TmpStr.Append("SELECT FLID,LPMC,PIC_URL,IMG,LPDJ,LPJS FROM HYK_JFFHLPXX WHERE LPID=").Append(GiftList.item[i].GiftId);
                        cmd.CommandText = TmpStr.ToString();
                        TmpReader = cmd.ExecuteReader();
                        if (TmpReader.Read())
                        {
                            // FLID is stored as GiftType, and the same FLID values come back below
                            // as typeId, linking each gift to a category.
                            GiftList.item[i].GiftType = DbUtils.GetInt(TmpReader, 0);
                            GiftList.item[i].GiftName = DbUtils.GetString(TmpReader, 1, V_CrmDbCharSetIsNotChinese, 20);
                            GiftList.item[i].SmallPicture = DbUtils.GetString(TmpReader, 2);
                            GiftList.item[i].Picture = DbUtils.GetString(TmpReader, 3);
                            GiftList.item[i].lpje = DbUtils.GetDouble(TmpReader, 4);
                            GiftList.item[i].GiftNote = DbUtils.GetString(TmpReader, 5, V_CrmDbCharSetIsNotChinese, 200); 
                        }
                        TmpReader.Close();
                    }
                   
                    TmpStr.Length = 0;
                    cmd.Parameters.Clear();
                    // All categories are returned, whether or not a listed gift uses them.
                    TmpStr.Append("SELECT FLID,FLMC FROM WX_JFLPFL");
                    cmd.CommandText = TmpStr.ToString();
                    TmpReader = cmd.ExecuteReader();
                    while (TmpReader.Read())
                    {
                        WXGiftType type = new WXGiftType();
                        type.typeId = DbUtils.GetInt(TmpReader, 0);
                        type.typeName = DbUtils.GetString(TmpReader, 1, V_CrmDbCharSetIsNotChinese, 20);
                        GiftList.typeitem.Add(type);
                    }
                    TmpReader.Close();
                }
                catch (Exception err)
                {
                    msg = "微信服务处理出错";
                    if (err is MyDbException)
                    {
                        ErrorMsg = msg + " " + err.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return msg.Length == 0;
        }
    }
}
