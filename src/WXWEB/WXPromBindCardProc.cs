/*
 * Binds a WeChat openid to an existing membership card and, when an open-card promotion applies,
 * grants the rule's first gift item inside the same database transaction. PromOpenCard is the
 * entry point: it limits concurrent callers through PromRuleSearcher.clientCount, validates the
 * request with Check_BindCard_In and looks up the card and its owner. It then calls checkLimit
 * before the transaction and conformLimit inside it. All SQL runs on one shared DbCommand, with
 * SqlText escaping quoted values and DbUtils adding named datetime and string parameters. Requests
 * that reach the end of PromOpenCard are written to a daily log through WXServerPlatform.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;


namespace  BravaLia.CrmWeb.Prom.WXWEB
{
    public class WXPromBindCardProc
    {
        /// <summary>
        /// Request data for one bind attempt. Every field starts as an empty string, so the length
        /// and equality checks meet no null unless a caller assigns one.
        /// </summary>
        public class BindCard
        {
            public string openid = string.Empty;    //微信号
            public string idno = string.Empty;
            public string phone = string.Empty;
            public string cardno = string.Empty;
            /// <summary>
            /// cardno is matched as a suffix of HYK_NO. qdm is parsed with int.TryParse and must
            /// equal the card's HYKTYPE; a non-numeric qdm becomes 0.
            /// </summary>
            public string qdm = string.Empty;
        }

        /// <summary>
        /// Read once when the type is initialised. A missing key gives false through
        /// Convert.ToBoolean, while text other than true or false throws and makes the type
        /// unusable. The value is passed on when the operator-name parameter for HYK_GRXX is added.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Doubles every single quote so a value stays inside its surrounding '...' literal, e.g.
        /// a'b becomes a''b. Null is returned as null, which then appends nothing.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Checks the fields in the order openid, idno, phone and stops at the first failure,
        /// leaving its message in msg. idno and phone must be non-empty and pass the CrmBaseFc
        /// format checks; cardno and qdm are not examined here.
        /// </summary>
        private static bool Check_BindCard_In(out string msg, BindCard if1_in)
        {
            msg = string.Empty;
            CrmBaseFc fc = new CrmBaseFc();
            if (fc.IsNull(if1_in.openid))
            {
                msg = "微信号不能为空！";
                return false;
            }
            //会员信息
            if (!fc.IsNull(if1_in.idno))
            {
                if (!fc.IsIDCard(if1_in.idno))
                {
                    msg = "身份证号不符合规则";
                    return false;
                }
            }
            else
            {
                msg = "身份证号不能为空";
                return false;
            }
            if (!fc.IsNull(if1_in.phone))
            {
                if (!fc.IsTelePhone(if1_in.phone))
                {
                    msg = "手机号不符合规则";
                    return false;
                }
            }
            else
            {
                msg = "手机号不能为空";
                return false;
            }
            return true;
        }

        private static byte[] DesKey = { 0, 0, 0, 0, 0, 0, 0, 0 };

        /**
         * 检查是否满足活动的条件
         */
        private static bool checkLimit(out string msg,DbCommand cmd, int vipId, string openId, DateTime serverTime,WeiXinOpenCardRuleBill CardBill)
        {
            msg = string.Empty;
            StringBuilder sb = new StringBuilder();
            DbDataReader dr = null;
            // Parameters are cleared because the command is shared with the caller and may still
            // hold parameters from earlier statements.
            cmd.Parameters.Clear();
            int yffsl = 0;
            sb.Length = 0;
            // Reads the issued count YFFSL for this promotion bill. When no WX_CARDZX row exists
            // yet, yffsl stays 0.
            sb.Append("select YFFSL from WX_CARDZX where JLBH = ").Append(CardBill.BillId);
            cmd.CommandText = sb.ToString();
            dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                yffsl = DbUtils.GetInt(dr, 0);
            }
            dr.Close();

             //如果超过活动设定的人数，那么返回参加活动失败的消息
            if (CardBill.LimitNumber > 0 && CardBill.LimitNumber <= yffsl)
            {
                msg = "本次活动参与人数已达上限，敬请期待下次活动！";
                return false;
            }

            //如果指定的微信号已经参加过该活动，那么返回参加活动失败的消息,这里分两种情况，绑定了会员卡和未绑定会员卡，这里特殊处理
         
            cmd.Parameters.Clear();
            sb.Length = 0;
            // One earlier gift record for either the member id or the openid blocks the promotion.
            // A member binding with a new openid, or an openid seen on another card, is therefore
            // refused.
            sb.Append("select 1 from WX_CARD_LPFFJL where HYID=").Append(vipId);
            sb.Append(" or OPENID='").Append(SqlText(openId)).Append("'");
            cmd.CommandText = sb.ToString();
            dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                dr.Close();
                msg = "已经参加过活动了！";
                return false;
            }
            dr.Close();
            // msg is still empty here, so reaching this line always returns true.
            return msg.Length == 0;
        }

        /**
         * 参加活动成功之后，更新参与活动的人数，创建预发礼品或表的记录
         * 
         */
        private static bool conformLimit(out string msg,out DateTime couponValidDate,DbCommand cmd,string openId,int VipId,DateTime serverTime,WeiXinOpenCardRuleBill wxRulePromBill)
        {
            msg = string.Empty;
            // Only the rule's first gift item is used, here and in every later reference, so item
            // must hold at least one entry.
            couponValidDate = wxRulePromBill.item[0].CouponValidDate;
            StringBuilder sb = new StringBuilder();
            // With a positive cap, the counter is raised by a conditional update that changes
            // nothing once the cap is reached. Because of this, two concurrent binds cannot both
            // take the last slot.
            if (wxRulePromBill.LimitNumber > 0)
            {
                 
                 cmd.Parameters.Clear();
                 sb.Length = 0;
                 sb.Append("update WX_CARDZX set YFFSL = YFFSL + 1 where JLBH=").Append(wxRulePromBill.BillId);
                  sb.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumber);
                 cmd.CommandText = sb.ToString();

                 // Zero rows means the counter row is either missing or already at the cap, and
                 // the no-op update below tells the two apart. If it matches a row, the cap has
                 // been reached; if not, the row is inserted with YFFSL 1. Example: with
                 // LimitNumber 100 and YFFSL 100, the test 101 <= 100 is false, the no-op update
                 // matches one row, and false is returned.
                 if (cmd.ExecuteNonQuery() == 0)
                 {
                     cmd.Parameters.Clear();
                     sb.Length = 0;
                     sb.Append("update WX_CARDZX set YFFSL = YFFSL where JLBH=").Append(wxRulePromBill.BillId);
                     cmd.CommandText = sb.ToString();
                     if (cmd.ExecuteNonQuery() == 0)
                     {
                         //如果更新不到，说明这条记录还没有插入
                         cmd.Parameters.Clear();
                         sb.Length = 0;
                         sb.Append("insert into WX_CARDZX(JLBH,YFFSL)");
                         sb.Append(" values(").Append(wxRulePromBill.BillId);
                         sb.Append(" ,1");
                         sb.Append(")");
                         cmd.CommandText = sb.ToString();
                         cmd.ExecuteNonQuery();
                     }
                     else
                     {
                         // This message reaches only the caller's ErrInfo, so the bind itself
                         // still commits, just without a gift.
                         msg = "本次活动参与人数已达上限，敬请期待下次活动！";
                         return false;
                     }
                 }
            }

            //如果券的有效期年份小于100,就表明使用的是活动中设定的时间
            if (couponValidDate.Year < 100)
            {
                couponValidDate = serverTime;
            }

            // JsSj is written into STATUS. It is 1 when the gift type is positive, in which case
            // LJSJ is also filled with the server time; otherwise it is 0 and LJSJ is left out.
            int JsSj = 0;
            cmd.Parameters.Clear();
            sb.Length = 0;
            sb.Append(" insert into WX_CARD_LPFFJL");
            sb.Append(" (OPENID,HYID,DJSJ,DJJLBH");
            sb.Append(" ,LPID,LPLX,JSRQ,JE,LJYXQ");
            if (wxRulePromBill.item[0].GiftType>0)
            {
                sb.Append(",LJSJ");
            }
            sb.Append(" ,STATUS)values(");
            sb.Append(" '").Append(SqlText(openId)).Append("'");
            sb.Append(",").Append(VipId);
            // SpellSqlParameter writes a named placeholder into the text. Each placeholder needs a
            // parameter of the same name, added after the text is built below.
            DbUtils.SpellSqlParameter(cmd.Connection, sb, ",", "DJSJ", "");
            sb.Append(",").Append(wxRulePromBill.BillId);
            sb.Append(",").Append(wxRulePromBill.item[0].GiftId);
            sb.Append(",").Append(wxRulePromBill.item[0].GiftType);
            DbUtils.SpellSqlParameter(cmd.Connection, sb, ",", "JSRQ", "");
            sb.Append(",").Append(wxRulePromBill.item[0].CouponMoney);  
            DbUtils.SpellSqlParameter(cmd.Connection, sb, ",", "LJYXQ", "");
            if (wxRulePromBill.item[0].GiftType > 0)
            {
                JsSj = 1;
                DbUtils.SpellSqlParameter(cmd.Connection, sb, ",", "LJSJ", "");
            }
            sb.Append(",").Append(JsSj);
            sb.Append(")");

            cmd.CommandText = sb.ToString();

            // JSRQ carries the coupon expiry worked out above, while LJYXQ takes the rule's
            // PrizeValidDate.
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ",couponValidDate);
            DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", wxRulePromBill.PrizeValidDate);
            if (wxRulePromBill.item[0].GiftType > 0)
            {
                DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJSJ", serverTime);
            }
            cmd.ExecuteNonQuery();
            return msg.Length == 0;
        }

        /*
         *  微信开卡-针对已经存在的会员卡而言
         *  先发卡，生成会员信息再开通会员卡
         */
        public static bool PromOpenCard(out string msg, out string wxms,BindCard if_in)
        {
            // msg holds the outcome and the user message, wxms the text shown after a successful
            // bind, and webms the detail that goes only to the log.
            msg = string.Empty;
            wxms = string.Empty;
            int vipId = 0;
            DateTime beginTime = DateTime.Now;
            string webms = string.Empty;

            // Counts active requests across callers. When the value returned by Inc exceeds the
            // configured maxpool, the request is refused and its slot is given back at once;
            // accepted requests release their slot in the finally below.
            if (PromRuleSearcher.clientCount.Inc(1) > Convert.ToInt32(ConfigurationManager.AppSettings["maxpool"]))
            {
                msg = "系统繁忙，请稍后再试！";
                PromRuleSearcher.clientCount.Dec(1);
            }

            if (msg.Length == 0)
            {
                try
                {
                    DbConnection Conn = CyDbConnManager.GetDbConnection("CRMDB");
                    DbCommand Cmd = Conn.CreateCommand();
                    StringBuilder sb = new StringBuilder();
                    DbDataReader dr = null;

                    try
                    {
                        Conn.Open();
                    }
                    catch (Exception e)
                    {
                        msg = "数据库连接出错";
                        webms = msg + " " + e.Message;
                    }

                    // From here on, a return inside the try still runs the finally blocks, so the
                    // connection is closed and the counter decremented. The log at the end of the
                    // method is not written for these returns.
                    if (msg.Length == 0)
                    {
                        try
                        {
                            //01.***************菜单参数的读取及锁定系统时间*************************
                            DateTime serverTime = DbUtils.GetDbServerTime(Cmd);
                            //读取参数
                            int userId = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
                            //此userid是指定的操作员编号
                            string userName = ConfigurationManager.AppSettings["username"];
                            //此username是指定的操作员
                            int mdId = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
                            //此mdid是指定的门店id
                            string czdd = ConfigurationManager.AppSettings["czdd"];  //操作地点
                            string customserphone = ConfigurationManager.AppSettings["CustomPhone"].ToString();
                            string not_allow_klx = ConfigurationManager.AppSettings["not_allow_klx"].ToString();
                            // serverTime, read once from the database above, stamps every record
                            // this request writes.
                            if (!Check_BindCard_In(out msg, if_in))
                            {
                                return false;
                            }
                            sb.Length = 0;
                            // An openid already stored on any member record ends the request
                            // before the card lookup.
                            sb.Append("select HYID from HYK_HYXX where OPENID='").Append(SqlText(if_in.openid)).Append("'");
                            Cmd.CommandText = sb.ToString();
                            dr = Cmd.ExecuteReader();
                            if (dr.Read())
                            {
                                vipId = DbUtils.GetInt(dr, 0);
                            }
                            dr.Close();
                            if (vipId > 0)
                            {
                                msg = "代码001. 微信号已经被绑定!";
                                return false;
                            }


                            //根据卡号查看是否有未绑定的会员卡
                            //如果存在，先绑定
                            //如果不存在，那么返回操作失败
                            int klx = 0;            //卡类
                            string hykno = string.Empty;        //会员卡号
                            string sfzbh = string.Empty;        //身份证号
                            string sjhm = string.Empty;          //手机号码
                            int bj_bd = 0;
                            string resOpenId = string.Empty;
                            int qdmValue = 0;
                            int.TryParse(if_in.qdm, out qdmValue);
                            Cmd.Parameters.Clear();
                            sb.Length = 0;
                            // Only members with STATUS of 0 or more and a matching HYK_GRXX row
                            // are found. The card number matches by suffix, so card 12345678 is
                            // found by cardno 5678. If several rows match, only the first returned
                            // row is read, and an empty cardno matches every card of the type.
                            sb.Append(" select A.HYID,A.HYK_NO,B.SJHM,B.SFZBH,A.BJ_BD,A.HYKTYPE,A.OPENID  from HYK_HYXX A , HYK_GRXX B where A.HYID=B.HYID and A.STATUS>=0");
                            sb.Append(" and  A.HYKTYPE=").Append(qdmValue).Append(" and A.HYK_NO like '%").Append(SqlText(if_in.cardno)).Append("'");
                            Cmd.CommandText = sb.ToString();
                            dr = Cmd.ExecuteReader();
                            if (dr.Read())
                            {
                                vipId = DbUtils.GetInt(dr, 0);
                                hykno = DbUtils.GetString(dr, 1);
                                sjhm = DbUtils.GetString(dr, 2);
                                sfzbh = DbUtils.GetString(dr, 3);
                                bj_bd = DbUtils.GetInt(dr, 4);
                                klx = DbUtils.GetInt(dr, 5);
                                resOpenId = DbUtils.GetString(dr, 6);
                            }
                            dr.Close();
                            // A card that already carries an openid is refused before any identity
                            // check.
                            if (resOpenId.Length>0)
                            {
                                msg = "代码002. 此会员卡已经绑定微信了，请联系" + customserphone + "!";
                                return false;
                            }
                            // vipId and klx stay 0 when no row was read, which leads to the
                            // no-member message.
                            if (vipId <= 0 || klx <= 0)
                            {
                                msg = "无此会员!";
                                return false;
                            }
                            // The configured text lists the refused card types, separated by commas.
                            if (Array.IndexOf(not_allow_klx.Split(','), klx.ToString()) >= 0)
                            {
                                msg = "代码005. 卡类型不符规则，请联系" + customserphone + "!";
                                return false;
                            }
                            // Both comparisons are exact, ordinal and case-sensitive. An ID number
                            // ending in a lower-case x does not match one stored with X, and extra
                            // spaces also fail.
                            if (sfzbh != if_in.idno)
                            {
                                msg = "代码003. 身份证号与预留信息不符，请联系" + customserphone + "!";
                                return false;
                            }
                            if (sjhm != if_in.phone)
                            {
                                msg = "代码004. 手机号与预留信息不符，请联系" + customserphone + "!";
                                return false;
                            }

                            // msg is always empty at this point, because every failing check above
                            // returns.
                            if (msg.Length == 0)   //绑定会员卡
                            {
                                #region 检查是否满足活动
                                string ErrInfo = string.Empty;
                                WeiXinOpenCardRuleBill wxRulePromBill = null;
                                // A rule that is found is then tested by checkLimit. Any failure
                                // only turns off the gift and leaves ErrInfo unread, so the bind
                                // still goes ahead.
                                bool mayPromOpenCard = PromRuleSearcher.LookupPromOpenCardRule(out wxRulePromBill, Cmd,
                                    2, klx, serverTime);
                                if (mayPromOpenCard)     //满足活动的话继续检查是否满足条件
                                {
                                    mayPromOpenCard = checkLimit(out ErrInfo, Cmd, vipId, if_in.openid, serverTime, wxRulePromBill);
                                }
                                #endregion
                                // A card with BJ_BD of 1 or more never receives the promotion
                                // gift, though it can still be bound.
                                if (bj_bd >= 1)
                                    mayPromOpenCard = false;
                                //根据不同的礼品类型生成唯一单号
                                int billIdG1 = 0;
                                int billIdG21 = 0;
                                int billIdG22 = 0;
                                // Sequence numbers are drawn before the transaction opens: one for
                                // a coupon gift and two for a points gift.
                                if (mayPromOpenCard)
                                {
                                    if (wxRulePromBill.item[0].GiftType == 1)
                                        billIdG1 = SeqGenerator.GetSeq("HYK_YHQCLJL");
                                    if (wxRulePromBill.item[0].GiftType == 2)
                                    {
                                        billIdG21 = SeqGenerator.GetSeq("HYK_JFBDD");
                                        billIdG22 = SeqGenerator.GetSeq("HYK_JFBDJLMX");
                                    }
                                }
                            

                                // jybh keys the WX_BINDCARDJL row written for every bind that gets
                                // past the member update.
                                int jybh = SeqGenerator.GetSeq("WX_BINDCARDJL");


                                // Every write from the member update through to the gift shares
                                // this transaction. It commits only when msg is still empty at the
                                // end, so a gift procedure that sets msg undoes the bind as well.
                                DbTransaction tran = Conn.BeginTransaction();
                                try
                                {
                                    Cmd.Transaction = tran;

                                    Cmd.Parameters.Clear();
                                    sb.Length = 0;
                                    sb.Append("update HYK_HYXX set BJ_BD=");
                                    sb.Append("2");
                                    sb.Append(" ,OPENID = '").Append(SqlText(if_in.openid)).Append("'");
                                    DbUtils.SpellSqlParameter(Conn, sb, ",", "BINDCARDTIME", "=");
                                    sb.Append(" where HYID=").Append(vipId);
                                    DbUtils.AddDatetimeInputParameterAndValue(Cmd, "BINDCARDTIME", serverTime);
                                    Cmd.CommandText = sb.ToString();
                                    // Zero rows means the member row no longer matches since the
                                    // lookup. The message set here rolls the transaction back
                                    // below.
                                    if (Cmd.ExecuteNonQuery() == 0)
                                    {//if false
                                        msg = "无此会员!";
                                    }
                                    else
                                    {//if2
                                        #region update HYK_GRXX
                                        Cmd.Parameters.Clear();
                                        sb.Length = 0;
                                        int result = 0;
                                        sb.Append(" select 1 from HYK_GRXX");
                                        sb.Append(" where HYID=").Append(vipId);
                                        Cmd.CommandText = sb.ToString();
                                        // select 1 yields 1 when the personal row exists. result
                                        // stays 0 only when the row is missing, and then a minimal
                                        // row is inserted.
                                        dr = Cmd.ExecuteReader();
                                        if (dr.Read())
                                        {
                                            result = DbUtils.GetInt(dr, 0);
                                        }
                                        dr.Close();
                                        if (result <= 0)
                                        {
                                            //insert  HYK_GRXX
                                            Cmd.Parameters.Clear();
                                            sb.Length = 0;
                                            sb.Append(" insert into HYK_GRXX");
                                            sb.Append(" (HYID,DJSJ,DJR,DJRMC");
                                            sb.Append(" )");
                                            sb.Append(" values");
                                            sb.Append(" (").Append(vipId);
                                            DbUtils.SpellSqlParameter(Conn, sb, ",", "DJSJ", "");
                                            sb.Append(" ,").Append(userId);
                                            DbUtils.SpellSqlParameter(Conn, sb, ",", "DJRMC", "");
                                            sb.Append(" )");
                                            Cmd.CommandText = sb.ToString();
                                            DbUtils.AddDatetimeInputParameterAndValue(Cmd, "DJSJ", serverTime);
                                            DbUtils.AddStrInputParameterAndValue(Cmd, 40, "DJRMC", userName, V_CrmDbCharSetIsNotChinese);
                                            Cmd.ExecuteNonQuery();
                                        }
                                        #endregion
                                        #region update WX_BINDCARDJL
                                        Cmd.Parameters.Clear();
                                        sb.Length = 0;
                                        sb.Append(" insert into WX_BINDCARDJL");
                                        sb.Append(" (JYBH, HYID,OPENID, HYK_NO,HYKTYPE,LX,MDID, CZDD, DJSJ)");
                                        sb.Append(" values");
                                        sb.Append(" (").Append(jybh);
                                        sb.Append(" ,").Append(vipId);
                                        sb.Append(" ,'").Append(SqlText(if_in.openid)).Append("'");
                                        sb.Append(" ,'").Append(SqlText(hykno)).Append("'");
                                        sb.Append(" ,").Append(klx);
                                        sb.Append(" ,2");
                                        sb.Append(" ,").Append(mdId);
                                        sb.Append(" ,'").Append(SqlText(czdd)).Append("'");
                                        DbUtils.SpellSqlParameter(Conn, sb, ",", "DJSJ", "");
                                        sb.Append(" )");
                                        Cmd.CommandText = sb.ToString();
                                        DbUtils.AddDatetimeInputParameterAndValue(Cmd, "DJSJ", serverTime);
                                        Cmd.ExecuteNonQuery();
                                        #endregion
                                        //如果限制在这里返回的话，从页面返回是没什么意义的
                                        wxms = "微信绑卡成功！";
                                        DateTime couponValidDate;
                                        // conformLimit runs only when the promotion still applies.
                                        // If it returns false, the gift is skipped but the bind
                                        // still commits, because its message goes to ErrInfo.
                                        if (mayPromOpenCard && conformLimit(out ErrInfo, out couponValidDate, Cmd, if_in.openid, vipId, serverTime, wxRulePromBill))
                                        {
                                            //送优惠券-绑卡
                                            if (wxRulePromBill.item[0].GiftType == 1)
                                            {
                                                // The coupon procedure writes its own message into
                                                // msg, so a non-empty result rolls back the whole
                                                // bind.
                                                WeiXinBase_Proc.ProcSetCoupon(out msg, "微信绑卡送券", Global_Variables.CouponWXBindCardType, vipId, wxRulePromBill.item[0].GiftId, billIdG1,
                                                    wxRulePromBill.BillId,
                                                   mdId, mdId, serverTime, couponValidDate, wxRulePromBill.item[0].CouponMoney, Cmd);
                                            }
                                           
                                            if (wxRulePromBill.item[0].GiftType == 2)
                                            {
                                                //送积分-绑卡
                                                WeiXinBase_Proc.ProcPointExchangeBill(out msg, 0, mdId, Cmd, vipId, klx,
                                                  wxRulePromBill.item[0].CouponMoney, "微信绑卡送积分", billIdG21, billIdG22, Global_Variables.PointCLLX_JFBDD, Global_Variables.PointBJ_BindCard
                                                  , hykno, serverTime);
                                            }
                                            // When a gift is granted, the rule's note replaces the
                                            // success text.
                                            wxms = wxRulePromBill.BillNote;
                                        }
                                    }//if2
                                    if (msg.Length > 0)
                                        tran.Rollback();
                                    else
                                        tran.Commit();
                                }
                                catch (Exception e)
                                {
                                    // Rolls back, then rethrows to the outer catch, which turns
                                    // the exception into the general service error.
                                    tran.Rollback();
                                    throw e;
                                }
                            }
                        
                        }
                        catch (Exception e)
                        {
                            // For exceptions other than MyDbException, the failing SQL text is
                            // added to the log detail; the user sees only the generic message.
                            msg = "微信服务处理出错";
                            if (e is MyDbException)
                                webms = msg + " " + e.Message;
                            else
                                webms = msg + " " + e.Message + " " + Cmd.CommandText;
                           
                        }
                        finally
                        {
                            Conn.Close();
                        }
                    }
                }
                finally
                {
                    PromRuleSearcher.clientCount.Dec(1);
                }
            }
            // The log entry is built for busy refusals, connection failures, caught errors and
            // successes. Failures whose msg was set without webms, such as the busy refusal or a
            // failed member update, log an empty detail line.
            DateTime endTime = DateTime.Now;
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append("\r\n").Append(beginTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" BindCard Request, ");
            sbLog.Append("\r\n    openId = ").Append(if_in.openid);
            if (msg.Length == 0)
            {
                sbLog.Append("\r\n").Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" Response ok, ").Append(endTime.Subtract(beginTime).TotalMilliseconds).Append(" ms:");
                sbLog.Append("\r\n    hyid =(").Append(vipId).Append(")");
                sbLog.Append("\r\n ");
            }
            else
            {
                sbLog.Append("\r\n").Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" Response error, ").Append(endTime.Subtract(beginTime).TotalMilliseconds).Append(" ms:");
                sbLog.Append("\r\n    ").Append(webms);
            }
            sbLog.Append("\r\n");
            // Log entries are grouped by the yyyy-MM-dd of the start time, so a request that
            // crosses midnight is logged under the day it began.
            WXServerPlatform.WriteDataLog(beginTime.ToString("yyyy-MM-dd"), sbLog.ToString());
            // Returns true only when msg stayed empty; wxms then holds the text for the user.
            return msg.Length == 0;
        }

    }
}
