/*
 * Converts a member's unprocessed points into coupon value under the rule active today for the
 * member's card type. ExchangeCoupon finds the member by openid and asks GetPointExchangeRule for
 * the rule's result as a CouponNews. GetStorePoint then spreads the points to deduct across the
 * member's stores. One transaction then writes the rebate header and item, lets ProcVipPoint take
 * the points off the account and the stores, and lets ProcVipCoupon credit the coupon balance. The
 * helpers share the caller's open CyQuery and clear its SQL and parameters before each statement,
 * so they run one after another on one connection; Get_WX_ExchangeCoupon only checks whether an
 * active rule exists.
 */
using System;
using System.Collections.Generic;
using System.Configuration;


using BravaLia.Pub;
using System.Data.Common;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// 积分兑换礼品
    /// </summary>
    ///    
    public class TGiftItem
    {
        /// <summary>
        /// 礼品ID
        /// </summary>
        public int Gift_id;
        /// <summary>
        /// 兑换积分
        /// </summary>
        public double 
            Gift_Price;
        
        /// <summary>
        /// 兑换积分
        /// </summary>
        public double Gift_Point;
        /// <summary>
        /// 兑换数量
        /// </summary>
        public int Gift_Num;
        /// <summary>
        /// 储存位置
        /// </summary>
        public string 
            Gift_Location="";   
        /// <summary>
        /// 礼品名称
        /// </summary>
        public string Gift_Name="";  
    }

    /// <summary>
    /// Has no instance fields; the only shared state is the static flag below, and each public
    /// method opens and closes its own CRMDB connection.
    /// </summary>
    public class HYK_JFLP
    {
        /// <summary>
        /// Read once when the type initializes; a missing setting gives false because
        /// Convert.ToBoolean returns false for a null string, while text other than true or false
        /// throws during type initialization. It is passed to each
        /// DbUtils.AddStrInputParameterAndValue call that adds a text parameter.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = 
            Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings
            ["CrmDbCharSetIsNotChinese"]);


        /// <summary>
        /// One store's part of the member's points: storePoint is the store's unprocessed balance,
        /// kept only when above zero, and storeExchangePoint is the share of the request to deduct
        /// from it, filled by GetStorePoint's proportional split.
        /// </summary>
        private class StorePoint
        {
            public int storeId;
            public decimal storePoint;
            public decimal storeExchangePoint;
        }
        /// <summary>
        /// Result of GetPointExchangeRule carried through the rest of the exchange: RuleId is the
        /// rule's JLBH, CouponId its YHQID, CouponMoney the summed value and ExchangePoint the
        /// points actually deducted.
        /// </summary>
        private class CouponNews
        {
            public int RuleId;
            public int CouponId;
            public decimal CouponMoney;
            public decimal ExchangePoint;
            /// <summary>
            /// Stays DateTime.MinValue until GetPointExchangeRule sets it from the rule's fixed end
            /// date or from today plus a day count.
            /// </summary>
            public DateTime CouponValidDate = DateTime.MinValue;
            /// <summary>
            /// Empty unless the rule's BJ_GXSH is 1; an empty code makes GetStorePoint use all of
            /// the member's stores.
            /// </summary>
            public string gxshdm = "";
            public int bj_gxsh;
        }

        /// <summary>
        /// Reports only whether the member's card type has a rule with STATUS 2 whose KSRQ to JSRQ
        /// range covers today's database date, returning true with an empty msg when one exists.
        /// The member lookup here has no STATUS filter, and an unknown openid leaves the card type
        /// at 0, which is still queried.
        /// </summary>
        public
            bool Get_WX_ExchangeCoupon(out string msg,string openid)
        {

            msg = "";
            DbConnection conn;
            conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception error)
            {
                // Open failures are rethrown as MyDbException before the try whose finally closes
                // the connection.
                throw new MyDbException(error.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(conn);
                // Dates are compared with the database server's clock, not the web server's, so
                // the rule window follows the database date.
                DateTime serverTime = CyDbSystem.GetDbServerTime(query);
                int vipType;
                int vipId;
                int cygzbh;
                vipType = 0;
                vipId = 0;
                cygzbh = 0;
                query.SQL.Clear();

                query.Params.Clear();
                query.SQL.Add("select HYKTYPE,HYID from HYK_HYXX where OPENID=:OPENID");
                query.ParamByName("OPENID").AsString = openid;
                query.Open();
                if (!query.IsEmpty)
                {
                    vipType = query.FieldByName("HYKTYPE").AsInteger;
                    vipId = query.FieldByName("HYID").AsInteger;
                }
                query.SQL.Clear();

                query.Params.Clear();
                query.SQL.Add(" select A.JLBH,A.CLFS,A.BJ_KCDYJF,A.BJ_GXSH,A.GXSHDM,A.YHQFS,A.YHQID,A.SYJSRQ,A.SYDAY");
                query.SQL.AddLine(" from  WX_JFFLGZ A");
                query.SQL.AddLine(" where A.HYKTYPE=:HYKTYPE and A.KSRQ<=:RQ and A.JSRQ>=:RQ1 and A.STATUS=2");
                query.ParamByName("HYKTYPE").AsInteger = vipType;
                // Both bounds get the date part only, so a rule whose JSRQ holds today's date
                // without a time still matches for the whole day.
                query.ParamByName("RQ").AsDateTime = serverTime.Date;
                query.ParamByName("RQ1").AsDateTime = serverTime.Date;
                query.Open();
                if (!query.IsEmpty)
                {
                    // If several rules match, the first row returned is taken; the query has no
                    // ORDER BY.
                    cygzbh = query.FieldByName("JLBH").AsInteger;
                }
                query.Close();

                if (cygzbh <= 0)
                {
                    msg = "您的卡类型没有可以参与得返利活动！";
                    return false;
                }
            }
            finally
            {
                conn.Close();
            }
            // Reached only when a rule was found, since the no-rule path returns false above.
            return msg.Length == 0;
        }


        /// <summary>
        /// Collects the stores holding positive unprocessed points, limited to the stores mapped to
        /// gxshdm when that code has mappings and otherwise all of the member's stores. It checks
        /// that their total covers ExchangePoint, splits ExchangePoint across them in proportion to
        /// each store's balance, and returns the member's account balance from HYK_JFZH in Point.
        /// On failure msg explains and false is returned, with PointList possibly partly filled.
        /// </summary>
        private bool GetStorePoint(out string msg, out List<StorePoint> PointList, out decimal Point,
            CyQuery query, int vipId, decimal ExchangePoint, string gxshdm)
        {
            msg = string.Empty;
            Point = 0;
            decimal validPoint = 0;
            PointList = new List<StorePoint>();
           

            // An empty code skips the mapping lookup; a code with no mapped stores also leaves
            // PointList empty, so both fall through to the all-stores branch below.
            if (gxshdm.Length != 0)
            {
                query.SQL.Clear();
                query.Params.Clear();
                query.SQL.Add("select MDID from MDDY_GXSH ");
                query.SQL.AddLine(" where GXSHDM=:GXSHDM order by MDID");
                query.ParamByName("GXSHDM").AsString = gxshdm;
                query.Open();
                while (!query.Eof)
                {
                    StorePoint storePoint = new StorePoint();
                    storePoint.storeId = query.FieldByName("MDID").AsInteger;
                    PointList.Add(storePoint);
                    query.Next();
                }

            }
            if (PointList.Count > 0)
            {

                // Stores with no HYK_MDJF row, or with a balance of zero or less, are removed in
                // place; the i-- after RemoveAt keeps the index on the element that moved into
                // slot i. Example: balances 5, 0, 7 become 5, 7 with validPoint 12.
                for (int i = 0; i < PointList.Count; i++)
                {

                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" select WCLJF from HYK_MDJF where HYID=:HYID and MDID=:MDID");
                    query.ParamByName("HYID").AsInteger = vipId;
                    query.ParamByName("MDID").AsInteger = PointList[i].storeId;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        decimal tmpPoint = query.FieldByName("WCLJF").AsDecimal;
                        if (tmpPoint > 0)
                        {
                            PointList[i].storePoint = tmpPoint;
                            validPoint = validPoint + tmpPoint;
                        }
                        else
                        {
                            PointList.RemoveAt(i);
                            i--;
                        }
                    }
                    else
                    {
                        PointList.RemoveAt(i);
                        i--;
                    }
                }
            }
            else
            {
                // The same rule as the branch above, applied while reading: only rows with WCLJF
                // above zero are kept, in MDID order.
                query.SQL.Clear();
                query.Params.Clear();
                query.SQL.Add(" select WCLJF,MDID from HYK_MDJF where HYID=:HYID  order by MDID");
                query.ParamByName("HYID").AsInteger = vipId;
                query.Open();
                while (!query.Eof)
                {
                    decimal tmpPoint = query.FieldByName("WCLJF").AsDecimal;
                    if (tmpPoint > 0)
                    {
                        StorePoint storePoint = new StorePoint();
                        storePoint.storeId = query.FieldByName("MDID").AsInteger;
                        storePoint.storePoint = tmpPoint;
                        PointList.Add(storePoint);
                        validPoint = validPoint +
                            query.FieldByName("WCLJF").AsDecimal;
                    }
                    query.Next();
                }
            }
            query.Close();
            // Both checks use the stores' total, not the account balance read afterwards; the
            // account balance is checked later in ProcVipPoint.
            if (validPoint <= 0)
            {
                msg = "可用积分小于等于0！";
                return false;
            }

            if (validPoint < ExchangePoint)
            {
                msg = "可用积分小于兑换积分！";
                return false;
            }

            // Each store gets ExchangePoint times its balance over the total, rounded to 2
            // decimals, and the last store takes whatever is left, so the shares add up exactly to
            // ExchangePoint. Example: 10 points over three stores of 10 each give 3.33, 3.33, then
            // 10 − 6.66 = 3.34.
            int cnt = PointList.Count;
            int i1 = 1;
            decimal restPoint = 0;
            decimal exchangePoint = 0;
            decimal sumExchange = 0;
            exchangePoint = 0;

            for (int i = 0; i < PointList.Count; i++)
            {
                exchangePoint = ExchangePoint * PointList[i].storePoint / validPoint;
                exchangePoint = Math.Round(exchangePoint, 2);
                //验算误差用的
                restPoint = Math.Round(ExchangePoint - sumExchange, 2);
                // restPoint is recomputed on every pass, but only its value at the last store,
                // where i1 equals cnt, is used.
                if (i1 == cnt)
                {
                    exchangePoint = restPoint;
                }
                PointList[i].storeExchangePoint = exchangePoint;
                sumExchange = sumExchange + exchangePoint;
                i1 = i1 + 1;
            }
            query.SQL.Clear();
            query.Params.Clear();
            // Point is the account-level unprocessed balance, left at 0 when the member has no
            // HYK_JFZH row; ExchangeCoupon passes it on to ProcVipPoint as ValidPoint.
            query.SQL.Add(" select WCLJF from HYK_JFZH where HYID=:HYID");
            query.ParamByName("HYID").AsInteger = vipId;
            query.Open();
            if (!query.IsEmpty)
            {
                Point = query.FieldByName("WCLJF").AsDecimal;
            }
            query.Close();
            return msg.Length == 0;
        }

        /// <summary>
        /// Reads today's active rule for the card type and works out the coupon value and the
        /// points actually used. The method codes are 1 (tiered), 2 (single band) and 3 (repeated
        /// bands). With bj_kcdyjf set, the whole request is deducted.
        /// </summary>
        private bool GetPointExchangeRule
            (out string msg, out CouponNews Coupon, CyQuery query, int vipType,
            decimal ExchangePoint, DateTime serverTime)
        {
            msg = string.Empty;
            Coupon = null;
            string gxshdm = "";
            int cygzbh;
            int clfs;
            int bj_kcdyjf;
            int bj_gxsh;
            int yhqfs;
            int yhqid;
            DateTime syjsrq = DateTime.MinValue;
            int syday;

            cygzbh = 0;
            clfs = 0;
            bj_kcdyjf = 0;
            bj_gxsh = 0;
            yhqfs = 0;

            yhqid = 0;
            syjsrq = DateTime.MinValue;
            syday = 0;
            // restPoint tracks the points not yet matched to a band; whatever is left after the
            // switch is the unused remainder.
            decimal restPoint = ExchangePoint;
            query.SQL.Clear();
            query.Params.Clear();
            query.SQL.Add(" select A.JLBH,A.CLFS,A.BJ_KCDYJF,A.BJ_GXSH,A.GXSHDM,A.YHQFS,A.YHQID,A.SYJSRQ,A.SYDAY");
            query.SQL.AddLine(" from  WX_JFFLGZ A");
            query.SQL.AddLine(" where A.HYKTYPE=:HYKTYPE and A.KSRQ<=:RQ and A.JSRQ>=:RQ1 and A.STATUS=2");
            query.ParamByName("HYKTYPE").AsInteger = vipType;
            query.ParamByName("RQ").AsDateTime = serverTime.Date;
            query.ParamByName("RQ1").AsDateTime = serverTime.Date;
            query.Open();
            if (!query.IsEmpty)
            {
                cygzbh = query.FieldByName("JLBH").AsInteger;
                clfs = query.FieldByName("CLFS").AsInteger;
                bj_kcdyjf = query.FieldByName("BJ_KCDYJF").AsInteger;
                bj_gxsh = query.FieldByName("BJ_GXSH").AsInteger;
                gxshdm = query.FieldByName("GXSHDM").AsString;
                yhqfs = query.FieldByName("YHQFS").AsInteger;
                yhqid = query.FieldByName("YHQID").AsInteger;
                syjsrq = query.FieldByName("SYJSRQ").AsDateTime;
                syday = query.FieldByName("SYDAY").AsInteger;
            }
            query.Close();

            // No active rule, or a JLBH of zero or less, ends the exchange before any band is
            // read.
            if (cygzbh <= 0)
            {
                msg = "您的卡类型没有可以参与得返利活动！";
                return false;
            }
            decimal couponMoney=0;
            decimal nowPoint=0;
            decimal endPoint=0;
            decimal Ratio=0;
            decimal sumMoney=0;
            switch (clfs)
            {
                case 1:
                        query.SQL.Clear();
                        query.Params.Clear();
                        // FLJE is computed in SQL as the band width times its ratio, rounded to a
                        // whole amount; only bands whose lower bound JFXX is at or below the
                        // request are returned.
                        query.SQL.Add(" select JFXX,JFSX,FLBL,ROUND((JFSX-JFXX)*FLBL,0) FLJE from WX_JFFLGZITEM");
                        query.SQL.AddLine("where JLBH=:JLBH and JFXX<=:CLJF order by JFXX ");
                        query.ParamByName("CLJF").AsDecimal = ExchangePoint;
                        query.ParamByName("JLBH").AsInteger = cygzbh;
                        query.Open();
                        while (!query.Eof)
                        {
                            couponMoney = query.FieldByName("FLJE").AsDecimal;
                            endPoint = query.FieldByName("JFSX").AsDecimal;
                            nowPoint = query.FieldByName("JFXX").AsDecimal;
                            Ratio = query.FieldByName("FLBL").AsDecimal;

                            // Bands ascend. A band counts only if the points left cover its width.
                            // The first band also pays its lower bound times the ratio, and it
                            // needs and subtracts the full upper bound instead of the width.
                            // Example: bands 0–100 at 0.1 and 100–200 at 0.2 with 250 points give
                            // 0+10, then 30, leaving 50 points.
                            if (restPoint > 0 && restPoint >= (sumMoney == 0 ? endPoint : endPoint - nowPoint))
                            {
                                if (sumMoney == 0)
                                {
                                    sumMoney = nowPoint * Ratio + couponMoney;
                                    restPoint = restPoint - endPoint;
                                }
                                else
                                {
                                    sumMoney = sumMoney + couponMoney;
                                    restPoint = restPoint - (endPoint - nowPoint);
                                }
                            }
                            query.Next();
                        }
                            
                    break;
                case 2:
                        query.SQL.Clear();
                        query.Params.Clear();
                        // Method 2 takes the single band with the highest lower bound not above
                        // the request, and its FLJE is the whole request times that band's ratio,
                        // rounded to a whole amount. Example: 250 points in a band at 0.2 give 50,
                        // and restPoint stays unchanged.
                        query.SQL.Add(" select JFXX,JFSX,FLBL,ROUND(:CLJF *FLBL,0) FLJE from WX_JFFLGZITEM ");
                        query.SQL.AddLine("where JLBH=:JLBH and JFXX<=:CLJF1  order by JFXX desc ");
                        query.ParamByName("CLJF").AsDecimal = ExchangePoint;
                        query.ParamByName("CLJF1").AsDecimal = ExchangePoint;
                        query.ParamByName("JLBH").AsInteger = cygzbh;
                        query.Open();
                        if (!query.IsEmpty)
                        {
                            couponMoney = query.FieldByName("FLJE").AsDecimal;
                            sumMoney = couponMoney;
                        }
                    break;
                case 3:
                        query.SQL.Clear();
                        query.Params.Clear();
                        query.SQL.Add(" select JFXX,JFSX,FLBL,ROUND((JFSX-JFXX)*FLBL,0) FLJE from WX_JFFLGZITEM");
                        query.SQL.AddLine("where JLBH=:JLBH and JFXX<=:CLJF order by JFXX desc ");
                        query.ParamByName("CLJF").AsDecimal = ExchangePoint;
                        query.ParamByName("JLBH").AsInteger = cygzbh;
                        query.Open();
                        while (!query.Eof)
                        {
                            // couponMoney ends as the FLJE of the last band read, here the one
                            // with the lowest lower bound, while sumMoney is built from lower
                            // bound times ratio and never from FLJE.
                            couponMoney = query.FieldByName("FLJE").AsDecimal;
                            endPoint = query.FieldByName("JFSX").AsDecimal;
                            nowPoint = query.FieldByName("JFXX").AsDecimal;
                            Ratio = query.FieldByName("FLBL").AsDecimal;

                            // Method 3 walks bands from the highest lower bound down and subtracts
                            // that lower bound repeatedly. A band with lower bound 0 adds nothing.
                            while (restPoint >= nowPoint && nowPoint > 0)
                            {
                                // Example: lower bounds 200 at 0.3 and 100 at 0.2 with 550 points
                                // add 60 twice, leaving 350 and then 150, then add 20 once, giving
                                // 140 with 50 points left over.
                                sumMoney = sumMoney + (nowPoint * Ratio);
                                restPoint = restPoint - nowPoint;
                            }
                            query.Next();
                        }

                    break;
                // Unknown method codes leave couponMoney at 0, so the check below replaces this
                // message with the zero-amount one and returns false.
                default:
                        msg = "没有有效的积分处理方法";
                    break;
            }
            query.Close();

            // The check uses couponMoney, the last band's FLJE, while the coupon carries sumMoney.
            if (couponMoney > 0)
            {
                // Except for method 2 or a rule that deducts the whole request (BJ_KCDYJF), the
                // unused remainder is taken off so only points that earned value are deducted.
                if (bj_kcdyjf == 0 && clfs!=2)
                {
                    // Example: method 1 with 250 requested and 50 left over deducts 200 points.
                    ExchangePoint = ExchangePoint - restPoint;
                }
                Coupon = new CouponNews();

                Coupon.RuleId = cygzbh;
                Coupon.CouponId = yhqid;
                Coupon.CouponMoney = sumMoney;
                Coupon.ExchangePoint = ExchangePoint;

                // With YHQFS 1 the coupon ends SYDAY days after today's database date; any other
                // value takes the rule's fixed SYJSRQ.
                if (yhqfs == 1)
                {
                    Coupon.CouponValidDate = serverTime.Date.AddDays(syday);
                }
                else
                {
                    Coupon.CouponValidDate = syjsrq;
                }
                if (bj_gxsh == 1)
                {
                    Coupon.gxshdm = gxshdm;
                }
            }
            else
            {
                msg = "可兑换金额为0";
                return false;
            }
            // msg is still empty on this path, so this returns true.
            return msg.Length == 0;
        }

        /// <summary>
        /// Deducts Coupon.ExchangePoint from the member's account and logs it in HYK_JFBDJLMX under
        /// a new transaction number. It then deducts each store's share and logs a per-store detail
        /// row under the same number. It runs inside the caller's transaction and returns false on
        /// the first shortfall, leaving the rollback to the caller; cllx is written as the change
        /// type and ValidPoint into the balance column of every log row.
        /// </summary>
        private bool ProcVipPoint(out string msg, CyQuery query, int vipId, int seq,
            CouponNews Coupon, DateTime serverTime, List<StorePoint> StorePointList,int cllx,decimal ValidPoint)
        {
            // Requires the storeId appSetting, recorded as the operating store of the log row.
            int storeId = Convert.ToInt32(ConfigurationManager.AppSettings["storeId"].ToString());
            msg = "";
            if (Coupon.ExchangePoint <= 0)
            {
                msg = "处理积分不能小于或等于0";
                return false;
            }

            // ValidPoint here is the account balance that GetStorePoint read before the
            // transaction began.
            if (Coupon.ExchangePoint > ValidPoint)
            {
                msg = "积分不够";
                return false;
            }

            query.SQL.Clear();

            query.Params.Clear();
            // The WCLJF>=:JF1 guard makes the update conditional, so zero affected rows means the
            // balance does not cover the deduction or the account row is missing, and nothing is
            // changed.
            query.SQL.Add("update HYK_JFZH set WCLJF = round(WCLJF - :JF,4) ");
            query.SQL.AddLine("where HYID = ").Add(vipId);
            query.SQL.AddLine(" and WCLJF>=:JF1");
            query.ParamByName("JF").AsDecimal = Coupon.ExchangePoint;
            query.ParamByName("JF1").AsDecimal = Coupon.ExchangePoint;
            if (query.ExecSQL() == 0)
            {
                msg = "可扣除积分不足！";
                query.Close();
                return false;
            }

            int jybh;
            // The sequence value is offset by 100000000, and the same jybh ties the account row to
            // each per-store row inserted below.
            jybh = SeqGenerator.GetSeq("HYK_JFBDJLMX") + 100000000;

            query.SQL.Clear();

            query.Params.Clear();
            query.SQL.Add("insert into HYK_JFBDJLMX(JYBH,CZMD,SKTNO,JLBH,HYID,CLSJ,ZY,CLLX,WCLJFBD,WCLJF,CRMJZRQ) ");
            query.SQL.AddLine("values(:JYBH,:CZMD,'WX',:JLBH,:HYID,:CLSJ,:ZY,:CLLX,:WCLJFBD,:WCLJF,:CRMJZRQ)");
            query.ParamByName("JYBH").AsInteger = jybh;
            query.ParamByName("CZMD").AsInteger = storeId;
            query.ParamByName("JLBH").AsInteger = seq;
            query.ParamByName("HYID").AsInteger = vipId;
            query.ParamByName("CLSJ").AsDateTime = serverTime;
            DbUtils.AddStrInputParameterAndValue(query.Command, 40, "ZY", "微信积分返券", V_CrmDbCharSetIsNotChinese);
            query.ParamByName("CLLX").AsInteger = cllx;
            // Changes are logged as negatives: deducting 120 points writes -120.
            query.ParamByName("WCLJFBD").AsDecimal = Coupon.ExchangePoint * -1;
            query.ParamByName("WCLJF").AsDecimal = ValidPoint;
            query.ParamByName("CRMJZRQ").AsDateTime = serverTime.Date;
            query.ExecSQL();

            foreach (StorePoint store in StorePointList)
            {
                query.SQL.Clear();

                query.Params.Clear();
                query.SQL.Add(" update HYK_MDJF set WCLJF=WCLJF-:JF where HYID=:HYID and MDID=:MDID");
                query.SQL.AddLine(" and WCLJF>=:JF1");
                query.ParamByName("HYID").AsInteger = vipId;
                query.ParamByName("MDID").AsInteger = store.storeId;
                // Each store is reduced by its storeExchangePoint share under the same conditional
                // guard as the account; the first store that cannot cover its share fails the
                // whole call.
                query.ParamByName("JF").AsDecimal = store.storeExchangePoint;
                query.ParamByName("JF1").AsDecimal = store.storeExchangePoint;
                if (query.ExecSQL() == 0)
                {
                    msg = "可扣除积分不足！";
                    query.Close();
                    return false;
                }

                query.SQL.Clear();

                query.Params.Clear();
                query.SQL.Add("insert into HYK_JFBDJLMX_MD(JYBH,MDID,WCLJFBD,WCLJF) ");
                query.SQL.AddLine("values(:JYBH,:MDID,:WCLJFBD,:WCLJF)");
                query.ParamByName("HYID").AsInteger = vipId;
                query.ParamByName("JYBH").AsInteger = jybh;
                query.ParamByName("WCLJFBD").AsDecimal = store.storeExchangePoint * -1;
                query.ParamByName("MDID").AsInteger = store.storeId;
                query.ParamByName("WCLJF").AsDecimal = ValidPoint;
                query.ExecSQL();
            }

            return msg.Length == 0;
        }

        /// <summary>
        /// Credits Coupon.CouponMoney to the member's coupon balance for this coupon, end date and
        /// store scope, adding to an existing balance row or creating one. It then logs the credit
        /// with the resulting balance in HYK_YHQCLJL. It needs the storeId appSetting and a
        /// matching MDDY row; missing either returns false with a numbered error message.
        /// </summary>
        private bool ProcVipCoupon(out string msg, CyQuery query, int vipId, int seq,
            CouponNews Coupon, DateTime serverTime)
        {
            msg = "";
            if (Coupon.CouponMoney <= 0)
            {
                msg = "兑换金额不能小于或等于0";
                return false;
            }

            //增加优惠券
            string storeIdSetting = ConfigurationManager.AppSettings["storeId"];
            if (storeIdSetting == null || storeIdSetting.Length == 0)
            {
                msg = "处理出错 错误代码：2017 ";
                return false;
            }
            int storeId = Convert.ToInt32(storeIdSetting);
            query.SQL.Clear();
            query.Params.Clear();
            query.SQL.Add(" select SHDM,MDDM from MDDY where MDID = ").Add(storeId);
            query.Open();
            if (query.IsEmpty)
            {
                query.Close();
                msg = "处理出错 错误代码：2018 ";
                return false;
            }
            string shdm = query.FieldByName("SHDM").AsString;
            string mddm = query.FieldByName("MDDM").AsString;
            query.Close();

            string mdfwdm = "";
            query.SQL.Clear();
            query.Params.Clear();
            query.SQL.Add("select FS_YQMDFW from YHQDEF where YHQID= :YHQID ");
            query.ParamByName("YHQID").AsInteger = Coupon.CouponId;
            query.Open();
            if (!query.IsEmpty)
            {
                // The scope code follows the coupon definition: FS_YQMDFW 2 takes the store's
                // SHDM, 3 its MDDM, anything else a single space; with no definition row it stays
                // empty.
                switch (query.FieldByName("FS_YQMDFW").AsInteger)
                {
                    case 2:
                        mdfwdm = shdm;
                        break;
                    case 3:
                        mdfwdm = mddm;
                        break;
                    default:
                        mdfwdm = " ";
                        break;

                }
            }

            query.Close();
            query.SQL.Clear();
            query.Params.Clear();
            // Update first and insert only when no row matched, so repeated exchanges with the
            // same coupon, end date and scope add up in one balance row; amounts are rounded to 2
            // decimals in SQL.
            query.SQL.AddLine("update HYK_YHQZH set JE=round(JE + :JE,2) ");
            query.SQL.AddLine("where HYID=:pHYID and YHQID=:YHQID and JSRQ=:JSRQ and MDFWDM=:MDFWDM");
            query.ParamByName("pHYID").AsInteger = vipId;
            query.ParamByName("YHQID").AsInteger = Coupon.CouponId;
            query.ParamByName("JSRQ").AsDateTime = Coupon.CouponValidDate;
            query.ParamByName("MDFWDM").AsString = mdfwdm;
            query.ParamByName("JE").AsDecimal = Coupon.CouponMoney;

            if (query.ExecSQL() == 0)
            { 
                query.SQL.Clear();
                query.Params.Clear();
                query.SQL.AddLine("insert into HYK_YHQZH(HYID,YHQID,MDFWDM,JSRQ,JE)");
                query.SQL.AddLine("values(:pHYID,:YHQID,:MDFWDM,:JSRQ,round(:JE,2))");
                query.ParamByName("pHYID").AsInteger = vipId;
                query.ParamByName("YHQID").AsInteger = Coupon.CouponId;
                query.ParamByName("JSRQ").AsDateTime = Coupon.CouponValidDate;
                query.ParamByName("MDFWDM").AsString = mdfwdm;
                query.ParamByName("JE").AsDecimal = Coupon.CouponMoney;

                query.ExecSQL();
            }

            double ye = 0;

            query.SQL.Clear();
            query.Params.Clear();
            // The read-back wraps the parameter in the database's null-replacement function with '
            // ' as default, so ye is the balance after this credit; it stays 0 when no row
            // matches.
            query.SQL.AddLine("select JE from HYK_YHQZH where HYID=:HYID and YHQID=:YHQID and JSRQ=:JSRQ and MDFWDM=")
                .Add(CyDbSystem.GetIsNullFuncName(query.Command.Connection) + "(:MDFWDM,' ')");
            query.ParamByName("HYID").AsInteger = vipId;
            query.ParamByName("YHQID").AsInteger = Coupon.CouponId;
            query.ParamByName("JSRQ").AsDateTime = Coupon.CouponValidDate;
            query.ParamByName("MDFWDM").AsString = mdfwdm;
            query.Open();
            if (!query.IsEmpty)
            {
                ye = query.FieldByName("JE").AsFloat;
            }

            int jybh;
            jybh = SeqGenerator.GetSeq("HYK_YHQCLJL");

            query.SQL.Clear();
            query.Params.Clear();
            // CLLX is fixed at 1 and DFJE at 0; JFJE is the credited amount and YE the balance
            // read above.
            query.SQL.Add("insert into HYK_YHQCLJL(JYBH,HYID,CLSJ,CLLX,JLBH,YHQID,JSRQ,MDFWDM,MDID,JFJE,DFJE,YE) ");
            query.SQL.AddLine("values(:JYBH,:HYID,:CLSJ,1,:JLBH,:YHQID,:JSRQ,")
                .Add(CyDbSystem.GetIsNullFuncName(query.Command.Connection) + "(:MDFWDM,' '),:MDID,:JFJE,0,:YE)");
            query.ParamByName("JYBH").AsInteger = jybh;
            query.ParamByName("HYID").AsInteger = vipId;
            query.ParamByName("CLSJ").AsDateTime = serverTime;
            query.ParamByName("JSRQ").AsDateTime = Coupon.CouponValidDate;
            query.ParamByName("MDFWDM").AsString = mdfwdm;
            query.ParamByName("JLBH").AsInteger = seq;
            query.ParamByName("YHQID").AsInteger = Coupon.CouponId;
            query.ParamByName("MDID").AsInteger = storeId;
            query.ParamByName("JFJE").AsDecimal = Coupon.CouponMoney;
            query.ParamByName("YE").AsFloat = ye;
            query.ExecSQL();
            return msg.Length == 0;
        }

        /// <summary>
        /// 积分兑换优惠券
        /// </summary>
        /// <param name="msg">错误原因</param>
        /// <param name="openid">会员的openid</param>
        /// <param name="ExchangePoint">兑换积分</param>
        /// <returns></returns>
        public bool ExchangeCoupon(out string msg, string openid, decimal ExchangePoint)
        {
            // Lookups run on the open connection before the transaction, and all writes happen
            // between BeginTransaction and Commit, so any failure after BeginTransaction is rolled
            // back.
            msg = "";
            DbConnection conn;
            conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception error)
            {
                throw new MyDbException(error.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(conn);
                DateTime serverTime = CyDbSystem.GetDbServerTime(query);
                int vipType;
                int vipId;
                
                vipType = 0;
                vipId = 0;
                query.SQL.Clear();
                query.Params.Clear();
                
                
                // Only members with STATUS zero or above are accepted; no match leaves vipId at 0
                // and fails below.
                query.SQL.Add("select HYKTYPE,HYID from HYK_HYXX where OPENID=:OPENID and STATUS>=0");
                query.ParamByName("OPENID").AsString = openid;
                query.Open();
                if (!query.IsEmpty)
                {
                    vipType = query.FieldByName("HYKTYPE").AsInteger;
                    vipId = query.FieldByName("HYID").AsInteger;
                }
                query.Close();
                if (vipId <= 0)
                {
                    msg = "您不是会员或您得会员卡无效！";
                    return false;
                }

                // This instance is replaced through the out parameter; on success Coupon is
                // non-null because GetPointExchangeRule builds it only when the amount is above
                // zero.
                CouponNews Coupon = new CouponNews();
                if (!GetPointExchangeRule(out msg, out Coupon, query, vipType, ExchangePoint, serverTime))
                {
                    return false;
                }

                if (Coupon.CouponMoney <= 0)
                {
                    msg = "可兑换金额为0元！";
                    return false;
                }

                // GetStorePoint gets the points the rule decided to deduct, not the requested
                // amount, and the shop code only when the rule set BJ_GXSH.
                List<StorePoint> StorePointList = new List<StorePoint>();
                decimal ValidPoint;
                ValidPoint = 0;
                //得到换分的店铺和积分的情况
                if (!GetStorePoint(out msg, out StorePointList, out ValidPoint, query, vipId, 
                    Coupon.ExchangePoint, Coupon.gxshdm))
                {
                    query.Close();
                    return false;
                }
                string czdd;
                int userid;
                string username;
                int newjlbh;
                // The rebate record number is taken before the transaction and reused as JLBH in
                // the header, the item and the logs written by ProcVipPoint and ProcVipCoupon.
                newjlbh = SeqGenerator.GetSeq("HYK_JFFLJL");
                DbTransaction tran;
                tran = conn.BeginTransaction();
                try
                {
                    query.SetTrans(tran);
                    // The czdd, userid and username settings are read here, and userid must parse
                    // as an integer; an exception from these lines is caught below and rolled
                    // back.
                    czdd = ConfigurationManager.AppSettings["czdd"].ToString();
                    userid = Convert.ToInt32(ConfigurationManager.AppSettings["userid"].ToString());
                    username = ConfigurationManager.AppSettings["username"];

                    query.SQL.Clear();
                    query.Params.Clear();
                    // The same user is recorded as both entering and approving, with the database
                    // time and date; WCLJF_OLD is the account balance before the deduction.
                    query.SQL.Add("insert into HYK_JFFLJL(JLBH,HBFS,DJR,DJRMC,DJSJ,SHR,SHRMC,SHRQ,FLJE,CLJF,CZDD,DYCS,DJLX,WCLJF_OLD,ZY,BJ_GXSH,BJ_WX)");
                    query.SQL.AddLine("values(:NEWJLBH,1,:DJR,:DJRMC,:DJSJ,:SHR,:SHRMC,:SHRQ,:FLJE,:CLJF,:CZDD,0,1,:WCLJF_OLD,:ZY,:BJ_GXSH,1)");
                    query.ParamByName("NEWJLBH").AsInteger = newjlbh;
                    query.ParamByName("DJR").AsInteger = userid;
                    DbUtils.AddStrInputParameterAndValue(query.Command, 40, "DJRMC", username, V_CrmDbCharSetIsNotChinese);
                    query.ParamByName("DJSJ").AsDateTime = serverTime; 
                    query.ParamByName("SHR").AsInteger = userid;
                    DbUtils.AddStrInputParameterAndValue(query.Command, 40, "SHRMC", username, V_CrmDbCharSetIsNotChinese);
                    query.ParamByName("SHRQ").AsDateTime = serverTime.Date;
                    query.ParamByName("FLJE").AsDecimal = Coupon.CouponMoney;
                    query.ParamByName("CLJF").AsDecimal = Coupon.ExchangePoint;
                    query.ParamByName("CZDD").AsString = czdd;
                    query.ParamByName("WCLJF_OLD").AsDecimal = ValidPoint;
                    DbUtils.AddStrInputParameterAndValue(query.Command, 40, "ZY", "微信返券", V_CrmDbCharSetIsNotChinese);
                    query.ParamByName("BJ_GXSH").AsInteger = Coupon.bj_gxsh;
                    query.ExecSQL();


                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add("insert into HYK_JFFLJLITEM(JLBH,HYID,SHDM,FLGZBH,CLJF,FLJE,WCLJF_OLD,YHQID,YHQJSRQ)");
                    query.SQL.AddLine("values(:NEWJLBH,:HYID,:GXSHDM,:FLGZBH,:CLJF,:FLJE,:WCLJF_OLD,:YHQID,:YHQJSRQ)");
                    query.ParamByName("NEWJLBH").AsInteger = newjlbh;
                    query.ParamByName("HYID").AsInteger = vipId;
                    query.ParamByName("GXSHDM").AsString = Coupon.gxshdm;
                    query.ParamByName("FLGZBH").AsInteger = Coupon.RuleId;
                    query.ParamByName("CLJF").AsDecimal = Coupon.ExchangePoint;
                    query.ParamByName("FLJE").AsDecimal = Coupon.CouponMoney;
                    query.ParamByName("WCLJF_OLD").AsDecimal = ValidPoint;
                    query.ParamByName("YHQID").AsInteger = Coupon.CouponId;
                    query.ParamByName("YHQJSRQ").AsDateTime = Coupon.CouponValidDate;
                    query.ExecSQL();

                    // Points are deducted before the coupon is credited; a false from either rolls
                    // back the header and item inserted above.
                    if (!ProcVipPoint(out msg, query, vipId, newjlbh, Coupon, serverTime, 
                        StorePointList,Global_Variables.PointCLLX_JFFLZX_CZ,ValidPoint))
                    {
                        query.Close();
                        tran.Rollback();
                        return false;
                    }

                    if (!ProcVipCoupon(out msg, query, vipId, newjlbh, Coupon, serverTime))
                    {
                        query.Close();
                        tran.Rollback();
                        return false;
                    }
                    query.Close();
                    tran.Commit();
                }
                catch (Exception error)
                {
                    // Any exception rolls back; a MyDbException is rethrown as is, and other
                    // errors are wrapped together with the SQL text last run.
                    tran.Rollback();
                    if (error is MyDbException)
                    {
                        throw error;
                    }
                    throw new MyDbException(error.Message, query.SqlText);
                }

              }  
            
            finally
            {
                conn.Close();
            }
            // Reached only after a commit, since every failure path above returns false or throws
            // first.
            return true;
        }


    }
}
