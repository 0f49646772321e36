/*
 * Creates a new membership card for an openid, or returns the card already bound to one, using the
 * CRMDB database. InterFace_1 does not validate its input itself; Check_IF1_In holds those checks.
 * InterFace_1 rejects an openid, ID number or phone number already on record. It then creates the
 * card, its points account and personal record in one transaction, and reads the new card back.
 * InterFace_FindHyxx returns the bound card's details and balances as a one-row table of strings.
 * Both methods use DesKey for the card track and the static charset flag for Chinese text.
 */
using System;
using System.Text;
using BravaLia.Pub;
using System.Configuration;

using System.Data.Common;
using System.Data;
using System.Web;
using BravaLia.CrmWeb.Prom;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;
using System.Xml.Serialization;
using BravaLia.CrmWeb.Prom.WebIF;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    public class CrmWebIF_0001
    {
        /// <summary>
        /// Request for a new card. Every field defaults to an empty string or 0, so an unset field
        /// fails the empty checks in Check_IF1_In instead of being null.
        /// </summary>
        public class IF1_In
        {
            #region 公共内元素
            /// <summary>
            /// The key the new card is bound to. InterFace_1 refuses it when a bound member already
            /// carries it.
            /// </summary>
            public string openid = string.Empty;
            #endregion

            /// <summary>
            /// InterFace_1 reads the birth date and sex from fixed positions in this value, so it
            /// must be 18 characters long.
            /// </summary>
            public string idno = string.Empty;      //身份证
            
            public string phone = string.Empty;    //手机号码
            public string cardfrom = string.Empty;      //卡来源
            /// <summary>
            /// Written unchanged to CANSMS in the personal record.
            /// </summary>
            public int cansms= 0;                //是否接受短信
            public string name = string.Empty;
        }

        /// <summary>
        /// Checks the fields in a fixed order and stops at the first failure: openid, ID number,
        /// phone, then name. It returns false with a code and a text. An empty ID number or phone
        /// and a malformed one share the same code (1004 or 1002) but have different texts. A
        /// missing name also reports 1002.
        /// </summary>
        public bool Check_IF1_In(out string msg, out string msgcode, IF1_In if1_in)
        {
            msg = "";
            msgcode = "";
            CrmBaseFc
            myFc = new CrmBaseFc();
            if (myFc.IsNull(if1_in.openid))
            {
                msgcode = "1001";
                msg = "品牌id不能为空";
                return false;
            }
            if (!myFc.IsNull(if1_in.idno))
            {
                if (!myFc.IsIDCard(if1_in.idno))
                {
                    msgcode = "1004";
                    msg = "身份证号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1004";
                msg = "身份证号不能为空";
                return false;
            }
            if (!myFc.IsNull(if1_in.phone))
            {
                if (!myFc.IsTelePhone(if1_in.phone))
                {
                    msgcode = "1002";
                    msg = "手机号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1002";
                msg = "手机号不能为空";
                return false;
            }
            if (myFc.IsNull(if1_in.name))
            {
                msgcode = "1002";
                msg = "名称，必需";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only name, vipid and no are filled by InterFace_1; hyktype, status and validdate stay
        /// empty.
        /// </summary>
        public class IF1_Out_Card
        {
            public string name = string.Empty;
            public string vipid = string.Empty;
            public string no = string.Empty;
            public string hyktype = string.Empty;
            public string status = string.Empty;
            public string validdate = string.Empty;
        }

        public class IF1_Out
        {
            #region 公共内元素
            public string openid = string.Empty;
            public IF1_Out_Card card;
            /// <summary>
            /// Database server time as whole seconds since 1970-01-01 in local time, from
            /// ConvertDateTimeInt.
            /// </summary>
            public int ts;
            #endregion
        }

        /// <summary>
        /// Returns null with msg set when a duplicate is found or the transaction is rolled back.
        /// It throws MyDbException when the connection fails or any database step fails. nzy is the
        /// card-number prefix. It also selects which sequence numbers the card and which existing
        /// cards are listed in duplicate messages.
        /// </summary>
        public IF1_Out InterFace_1(out string msgcode, out string msg, string hyktype, int userid, string username, string mdid, string czdd, IF1_In if1_in, string txdz, string nzy)
        {
            msgcode = "";
            msg = "";
            IF1_Out d = new IF1_Out();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                // A failed open sets msgcode and msg, but the caller only sees the thrown
                // exception.
                conn.Open();
            }
            catch (Exception e)
            {
                msgcode = "1000";
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }

            try
            {
                CyQuery qry = new CyQuery(conn);
                // Server time, not local time, is used for rule dates, record timestamps and later
                // comparisons.
                DateTime nowTime = CyDbSystem.GetDbServerTime(qry);
                qry.SQL.Clear();
                // The join with HYK_GRXX means only members that also have a personal record count
                // as already bound.
                qry.SQL.Add(" select A.HYID from HYK_HYXX A , HYK_GRXX B where A.HYID=B.HYID ");
                qry.SQL.AddLine(" and A.OPENID=:OPENID");
                qry.ParamByName("OPENID").AsString = if1_in.openid;
                qry.Open();
                if (!qry.IsEmpty)
                {
                    msg = "代码001. 微信号已经被绑定!";
                    return null;
                }
                qry.SQL.Clear();
                qry.SQL.Add(" select A.HYID,A.HYK_NO from HYK_HYXX A , HYK_GRXX B where A.HYID=B.HYID");
                qry.SQL.AddLine(" and B.SFZBH=:SFZBH ");
                // Only cards with a non-negative status count as duplicates.
                qry.SQL.AddLine(" and A.STATUS>=0 order by HYK_NO");
                qry.ParamByName("SFZBH").AsString = if1_in.idno;
                qry.Open();
                if (!qry.IsEmpty)
                {
                    msgcode = "1000";
                    string cardNos = "";
                    while (!qry.Eof)
                    {
                        // Only cards whose number starts with nzy are listed. For example, with
                        // nzy "8" and cards 8001 and 9002, the message names only 8001. When no
                        // card matches, the message omits the list.
                        if (qry.FieldByName("HYK_NO").AsString.StartsWith(nzy))
                        {
                            cardNos += "," + qry.FieldByName("HYK_NO").AsString;
                        }
                        qry.Next();
                    }
                    if (cardNos != "")
                        msg = "已有贵宾卡(" + cardNos.TrimStart(',') + ")请返回选择绑定会员卡！eg:身份证重复";
                    else
                        msg = "已有贵宾卡请返回选择绑定会员卡！eg:身份证重复";
                    return null;
                }
                qry.Close();
                qry.SQL.Clear();
                qry.SQL.Add(" select A.HYID,A.HYK_NO from HYK_HYXX A , HYK_GRXX B where A.HYID=B.HYID");
                qry.SQL.AddLine(" and B.SJHM=:SJHM ");
                qry.SQL.AddLine(" and A.STATUS>=0 order by HYK_NO");
                qry.ParamByName("SJHM").AsString = if1_in.phone;
                qry.Open();
                if (!qry.IsEmpty)
                {
                    msgcode = "1000";
                    string cardNos = "";
                    while (!qry.Eof)
                    {
                        if (qry.FieldByName("HYK_NO").AsString.StartsWith(nzy))
                        {
                            cardNos += "," + qry.FieldByName("HYK_NO").AsString;
                        }
                        qry.Next();
                    }
                    if (cardNos != "")
                        msg = "已有贵宾卡(" + cardNos.TrimStart(',') + ")请选择绑定！eg:手机号码重复";
                    else
                        msg = "已有贵宾卡请选择绑定！eg:手机号码重复";
                    return null;
                }
                int gzjlbh = 0; //规则记录编号
                qry.SQL.Clear();
                qry.Params.Clear();
                // Looks for a sign-up rule of type 1 and status 2 whose date range covers today.
                // gzjlbh stays 0 when there is none.
                qry.SQL.Add("select JLBH from WX_SIGN_GZ where " + " KSRQ<=:RQ and JSRQ>=:RQ1 and LX=1 and STATUS = 2");
                qry.ParamByName("RQ").AsDateTime = nowTime.Date;
                qry.ParamByName("RQ1").AsDateTime = nowTime.Date;
                qry.Open();
                if (!qry.IsEmpty)
                    gzjlbh = qry.FieldByName("JLBH").AsInteger;
                // hyktype must be numeric here and below; Convert.ToInt32 throws otherwise, before
                // any transaction has begun.
                WeiXinSignRule rule = PromRuleSearcher.SignRule.GetRule(gzjlbh, Convert.ToInt32(hyktype));

                int bjCdnrJm = 0;
                qry.SQL.Clear();
                qry.Params.Clear();
                // BJ_CDNRJM on the card type decides whether the stored track content is encrypted
                // (non-zero) or is the plain card number (0).
                qry.SQL.Add("select BJ_CDNRJM from HYKDEF where HYKTYPE=:pHYKTYPE");
                qry.ParamByName("pHYKTYPE").AsInteger = Convert.ToInt32(hyktype);
                qry.Open();
                if (!qry.IsEmpty)
                    bjCdnrJm = qry.FieldByName("BJ_CDNRJM").AsInteger;

                // Prepended to the encrypted track. A missing zkey setting makes ToString throw
                // here.
                string trackPrefix = ConfigurationManager.AppSettings["zkey"].ToString();
                // Both numbers are taken before the transaction opens. hyid is the member key;
                // cardSeq becomes the numeric part of the card number.
                int hyid = SeqGenerator.GetSeq("HYK_HYXX");
                int cardSeq = SeqGenerator.GetSeq("HYK_HYXX" + nzy);

                //开启CRM服务器上的数据库事务
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    qry.SetTrans(trans);

                    qry.SQL.Clear();
                    qry.Params.Clear();
                    // Clearing BJ_BD doubles as a final bound check inside the transaction. A new
                    // card is inserted only when no row carries this openid; otherwise the else
                    // branch rolls back.
                    qry.SQL.Add("update HYK_HYXX set BJ_BD=0 where OPENID=:OPENID");
                    qry.ParamByName("OPENID").AsString = if1_in.openid;
                    if (qry.ExecSQL() == 0)
                    {
                        qry.SQL.Clear();
                        qry.Params.Clear();
                        qry.SQL.Text = " insert into HYK_HYXX    ";
                        qry.SQL.AddLine(" (HYID, HYKTYPE,MDID, HYK_NO,CDNR, JKRQ, BJ_PSW,YXQ");
                        qry.SQL.AddLine(" ,DJSJ,DJR,DJRMC,STATUS,FFSX,HY_NAME,YBGDD,BJ_BD");
                        qry.SQL.AddLine(" ,OPENID)");
                        qry.SQL.AddLine(" values");
                        // Issue date and registration time come from the server time function in
                        // SQL rather than a parameter.
                        qry.SQL.AddLine(" (:pHYID,:pHYKTYPE,:pMDID,:pHYK_NO,:pCDNR,").Add(CyDbSystem.GetDbServerTimeFuncSql(conn)).Add(",:pBJ_PSW,:pYXQ");
                        qry.SQL.AddLine(" ,").Add(CyDbSystem.GetDbServerTimeFuncSql(conn)).Add(",:pDJR,:pDJRMC,:pSTATUS,:pFFSX,:pHY_NAME,:YBGDD,1");
                        qry.SQL.AddLine(" ,:pOPENID)");
                        qry.ParamByName("pHYID").AsInteger = hyid;
                        qry.ParamByName("pHYKTYPE").AsInteger = Convert.ToInt32(hyktype);
                        qry.ParamByName("pMDID").AsInteger = Convert.ToInt32(mdid);
                        CrmBaseFc base_fc = new CrmBaseFc();
                        int cardNoLength = base_fc.Get_HYKDEF_HMCD(hyktype);
                        // Pads the sequence with zeros to the card type's number length. For
                        // example, nzy "88", length 10 and sequence 123 give "88" + "00000123" =
                        // "8800000123". If the sequence already fills the width, PadLeft adds
                        // nothing.
                        string cardNo = nzy + cardSeq.ToString().PadLeft(cardNoLength - nzy.Length, '0');
                        qry.ParamByName("pHYK_NO").AsString = cardNo;
                        if (bjCdnrJm == 0)
                        {
                            qry.ParamByName("pCDNR").AsString = cardNo;
                        }
                        else
                        {
                            qry.ParamByName("pCDNR").AsString = trackPrefix
                                + EncryptUtils.DesEncryptCardTrack15(cardNo, DesKey);
                        }
                        // This call can write msg through its out parameter, and a non-empty msg
                        // later causes a rollback.
                        qry.ParamByName("pYXQ").AsDateTime = base_fc.Get_HYK_YXQ(out msg, hyktype);
                        qry.ParamByName("pBJ_PSW").AsInteger = 0;
                        qry.ParamByName("pDJR").AsInteger = userid;
                        // Chinese text parameters go through DbUtils with a 40-character size and
                        // the charset flag instead of ParamByName.
                        DbUtils.AddStrInputParameterAndValue(qry.Command, 40, "pDJRMC", username, V_CrmDbCharSetIsNotChinese);
                        qry.ParamByName("pSTATUS").AsInteger = 0;
                        qry.ParamByName("pFFSX").AsInteger = 0;
                        DbUtils.AddStrInputParameterAndValue(qry.Command, 40, "pHY_NAME", if1_in.name, V_CrmDbCharSetIsNotChinese);
                        qry.ParamByName("pOPENID").AsString = if1_in.openid;
                        qry.ParamByName("YBGDD").AsString = czdd;
                        qry.ExecSQL();

                        qry.SQL.Clear();
                        qry.Params.Clear();
                        // Opens the points account with every amount at zero. The read-back after
                        // commit joins on this table.
                        qry.SQL.Text = " INSERT INTO HYK_JFZH    ";
                        qry.SQL.AddLine(" (HYID, WCLJF,XFJE, ZKJE,BQJF)");
                        qry.SQL.AddLine(" VALUES");
                        qry.SQL.AddLine(" (:pHYID, 0,0, 0,0)");
                        qry.ParamByName("pHYID").AsInteger = hyid;
                        qry.ExecSQL();

                        qry.SQL.Clear();
                        qry.Params.Clear();
                        // The personal record is inserted only if none exists for the new hyid.
                        // The update below then fills it in either way.
                        qry.SQL.Add(" SELECT 1 FROM HYK_GRXX ");
                        qry.SQL.AddLine(" WHERE HYID=:pHYID ");
                        qry.ParamByName("pHYID").AsInteger = hyid;
                        qry.Open();
                        if (qry.IsEmpty)
                        {
                            qry.SQL.Clear();
                            qry.Params.Clear();
                            qry.SQL.Add("insert into HYK_GRXX (HYID,DJR,DJRMC,DJSJ) values (:pHYID,:pDJR,:pDJRMC,:DJSJ)");
                            qry.ParamByName("pHYID").AsInteger = hyid;
                            qry.ParamByName("pDJR").AsInteger = userid;
                            DbUtils.AddStrInputParameterAndValue(qry.Command, 40, "pDJRMC", username, V_CrmDbCharSetIsNotChinese);
                            qry.ParamByName("DJSJ").AsDateTime = nowTime;
                            qry.ExecSQL();
                        }

                        string csrq = if1_in.idno;
                        // Reads the birth date from positions 6 to 13 of an 18-character ID. For
                        // example, "19900215" at those positions gives "1990-02-15". A shorter
                        // value makes Substring throw, and the catch below rolls back.
                        csrq = csrq.Substring(6, 4) + "-" + csrq.Substring(10, 2) + "-" + csrq.Substring(12, 2);
                        string sexcode = if1_in.idno.Substring(16, 1);
                        string sex = "";
                        // The 17th character decides sex: even gives "1", odd gives "0". For
                        // example, a 3 gives "0".
                        if (int.Parse(sexcode) % 2 == 0)
                        {
                            sex = "1";
                        }
                        else
                        {
                            sex = "0";
                        }

                        qry.SQL.Clear();
                        qry.Params.Clear();
                        qry.SQL.Add(" UPDATE HYK_GRXX ");
                        qry.SQL.AddLine(" SET GXR=:pDJR ");
                        qry.SQL.AddLine(" , GXRMC=:pDJRMC ");
                        qry.SQL.AddLine(" , GXSJ=:GXSJ,CANSMS=:pCANSMS,CSRQ=:pCSRQ,SEX=:pSEX ");
                        // Optional columns are added to the SQL only when their value is
                        // non-empty. The matching parameters below use the same conditions, so
                        // text and parameters stay in step.
                        if (if1_in.phone != "")
                            qry.SQL.AddLine(" , SJHM=:pSJHM ");
                        if (txdz != "")
                            qry.SQL.AddLine(" , TXDZ=:pTXDZ ");
                        if (if1_in.idno != "")
                            qry.SQL.AddLine(" , SFZBH=:pSFZBH ");
                        qry.SQL.AddLine(" WHERE HYID=:pHYID ");
                        qry.ParamByName("pHYID").AsInteger = hyid;
                        qry.ParamByName("pDJR").AsInteger = userid;
                        DbUtils.AddStrInputParameterAndValue(qry.Command, 40, "pDJRMC", username, V_CrmDbCharSetIsNotChinese);
                        qry.ParamByName("GXSJ").AsDateTime = nowTime;
                        qry.ParamByName("pCANSMS").AsInteger = if1_in.cansms;
                        qry.ParamByName("pCSRQ").AsDateTime = Convert.ToDateTime(csrq);
                        qry.ParamByName("pSEX").AsString = sex;
                        if (if1_in.phone != "")
                        {
                            qry.ParamByName("pSJHM").AsString = if1_in.phone;
                        }
                        if (txdz != "")
                            DbUtils.AddStrInputParameterAndValue(qry.Command, 40, "pTXDZ", txdz, V_CrmDbCharSetIsNotChinese);
                        if (if1_in.idno != "")
                        {
                            qry.ParamByName("pSFZBH").AsString = if1_in.idno;
                        }
                        qry.ExecSQL();
                    }
                    else
                    {
                        msg = "代码001. 微信号已经被绑定!";
                    }

                    // msg is non-empty either from the already-bound branch or from Get_HYK_YXQ.
                    // Either way, nothing from this call is kept and the method returns null.
                    if (msg.Length == 0)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        qry.Close();
                        trans.Rollback();//更新失败，回滚所有未提交的操作
                        return null;
                    }
                }
                catch (Exception e)
                {
                    // MyDbException passes through unchanged; any other error is wrapped together
                    // with the SQL text that was running.
                    trans.Rollback();//遇到程序错误时，回滚所有操作
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }

                qry.SQL.Clear();
                qry.Params.Clear();
                // Reads the card back by openid after commit. TS is the server time, and the (+)
                // join keeps the row even without a points account.
                qry.SQL.Add(" select A.OPENID,A.HY_NAME,A.HYID,HYK_NO,").Add(CyDbSystem.GetDbServerTimeFuncSql(conn) + "as TS");
                qry.SQL.Add(" from HYK_HYXX A , HYK_JFZH B where A.HYID=B.HYID(+)");
                qry.SQL.AddLine(" and OPENID=:OPENID");
                qry.ParamByName("OPENID").AsString = if1_in.openid;
                qry.Open();
                if (!qry.IsEmpty)
                {
                    d.openid = qry.FieldByName("OPENID").AsString;
                    d.ts = ConvertDateTimeInt(qry.FieldByName("TS").AsDateTime);
                    IF1_Out_Card card = new IF1_Out_Card();
                    // Ordinal 1 is HY_NAME in the select list above, read with the charset flag
                    // and at most 100 characters.
                    card.name = DbUtils.GetString(qry.DataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                    card.vipid = qry.FieldByName("HYID").AsInteger.ToString();
                    card.no = qry.FieldByName("HYK_NO").AsString;
                    d.card = card;
                }
                qry.Close();
            }
            finally
            {
                conn.Close();
            }
            // The last result is also kept in the if1_out field.
            if1_out = d;
            return d;
        }
        
        private IF1_Out if1_out = new IF1_Out();
        private int ConvertDateTimeInt(DateTime time)
        {
            // TimeZone.ToLocalTime treats the unspecified 1970-01-01 as UTC, so startTime is the
            // epoch in local time. In a UTC+8 zone it is 1970-01-01 08:00, and 1970-01-02 08:00
            // returns 86400.
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        /// <summary>
        /// Returns false for any length other than 15 or 18. Any exception is caught, for example a
        /// null argument or a non-digit sex character, and also returns false. The out values are
        /// left empty or partly filled in that case.
        /// </summary>
        public bool SfzbhToCsrqAndSex(string identityCard, out string birthday, out string sex)
        {
            birthday = "";
            sex = "";
            try
            {
                if (identityCard.Length != 15 && identityCard.Length != 18)
                    return false;
                string sexcode = "0";
                if (identityCard.Length == 18)
                {
                    birthday = identityCard.Substring(6, 4) + "-" + identityCard.Substring(10, 2) + "-" + identityCard.Substring(12, 2);
                    sexcode = identityCard.Substring(16, 1);
                }
                if (identityCard.Length == 15)
                {
                    // A 15-character number has a two-digit year, which is always put in the
                    // 1900s. For example, "850312" at positions 6 to 11 gives "1985-03-12". Its
                    // sex digit is the 15th character.
                    birthday = "19" + identityCard.Substring(6, 2) + "-" + identityCard.Substring(8, 2) + "-" + identityCard.Substring(10, 2);
                    sexcode = identityCard.Substring(14, 1);
                }
                // Uses the same parity rule as InterFace_1: even gives "1", odd gives "0".
                if (int.Parse(sexcode) % 2 == 0)
                    sex = "1";
                else
                    sex = "0";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Every column is typed as string, and numbers are formatted before they are stored. The
        /// table is empty when the openid has no card. Only the first matching row is read, even if
        /// several cards carry the openid.
        /// </summary>
        public DataTable InterFace_FindHyxx(string openid)
        {
            #region 表头
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("HYK_NO");            //会员卡卡号
            dataTable.Columns.Add("HY_NAME");      //姓名
            dataTable.Columns.Add("HYKNAME");    //会员卡财务类型名称
            dataTable.Columns.Add("STATUS");     //卡状态 0--正常 1--挂失 2--退卡
            dataTable.Columns.Add("YXQ");        //过期时间
            dataTable.Columns.Add("CDNR");        //磁道
            dataTable.Columns.Add("TS");     //时间
            dataTable.Columns.Add("HYKTYPE");     //类型
            
            dataTable.Columns.Add("YE");     //余额
            dataTable.Columns.Add("BNLJJF");     //本年累积积分
            dataTable.Columns.Add("WCLJF");     //完成积分
            dataTable.Columns.Add("LJXFJE");     //累计消费总额
            dataTable.Columns.Add("HYID");     //HYID
            dataTable.Columns.Add("CJJE");     //消费金额
            dataTable.Columns.Add("LJXFJE_JF");     //积分消费累计
            dataTable.Columns.Add("OPENID");
            #endregion

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");

            ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"].ToString();

            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            
           
            try
            {
                CyQuery qry = new CyQuery(conn);
                try
                {
                    qry.SQL.Clear();
                    qry.Params.Clear();
                    // Ordinals 3 and 4 used below are HY_NAME and HYKNAME in this select order.
                    qry.SQL.Add("  select A.HYID,A.OPENID,A.HYK_NO,A.HY_NAME, B.HYKNAME,A.STATUS,A.YXQ,A.CDNR,A.HYKTYPE,").Add(CyDbSystem.GetDbServerTimeFuncSql(conn)+"as TS");
                    // The points (C) and balance (D) tables are outer-joined, and their nulls
                    // become 0, so a card without accounts still yields a row with zero amounts.
                    qry.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(D.YE,0) as YE,").Add(CyDbSystem.GetIsNullFuncName(conn)+"(C.BNLJJF,0) as BNLJJF");
                    qry.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn)+"(C.WCLJF,0) as WCLJF");
                    qry.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(C.LJXFJE,0) as LJXFJE,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(C.LJXFJE_JF,0) as LJXFJE_JF");
                    // CJJE is the opening balance minus the current one. For example, 500 and
                    // 320.5 give "179.50".
                    qry.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(D.QCYE,0)").Add("-").Add(CyDbSystem.GetIsNullFuncName(conn) + "(D.YE,0) as CJJE");
                    qry.SQL.AddLine(" from HYK_HYXX A , HYKDEF B,HYK_JFZH C,HYK_JEZH D where A.HYKTYPE=B.HYKTYPE and A.HYID=C.HYID(+) and A.HYID=D.HYID(+)");
                    qry.SQL.AddLine(" and A.OPENID=:OPENID");
                    qry.ParamByName("OPENID").AsString = openid;
                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        DataRow dw = dataTable.NewRow();
                        HYK_Proc hyk_proc = new HYK_Proc();
                        dw["OPENID"] = qry.FieldByName("OPENID").AsString;
                        dw["HYK_NO"] = qry.FieldByName("HYK_NO").AsString;
                        dw["HY_NAME"] = DbUtils.GetString(qry.DataReader, 3, V_CrmDbCharSetIsNotChinese, 100);
                        dw["HYKNAME"] = DbUtils.GetString(qry.DataReader, 4, V_CrmDbCharSetIsNotChinese, 100);
                        dw["STATUS"] = qry.FieldByName("STATUS").AsInteger.ToString();
                        dw["YXQ"] = qry.FieldByName("YXQ").AsDateTime.ToShortDateString();
                        try
                        {
                            // Any decryption failure keeps the stored value as it is, which also
                            // covers cards saved with a plain track when BJ_CDNRJM is 0.
                            dw["CDNR"] = EncryptUtils.DesDecryptCardTrackSecondly(qry.FieldByName("CDNR").AsString, DesKey);
                        }
                        catch
                        {
                            dw["CDNR"] = qry.FieldByName("CDNR").AsString;
                        }
                        dw["TS"] = qry.FieldByName("TS").AsDateTime.ToString();
                        dw["HYKTYPE"] = qry.FieldByName("HYKTYPE").AsInteger.ToString();
                        dw["YE"] = qry.FieldByName("YE").AsDecimal.ToString("f2");
                        dw["BNLJJF"] = qry.FieldByName("BNLJJF").AsDecimal.ToString("f2");
                        dw["WCLJF"] = qry.FieldByName("WCLJF").AsDecimal.ToString("f2");
                        dw["LJXFJE"] = qry.FieldByName("LJXFJE").AsDecimal.ToString("f2");
                        // "N" adds group separators by the current culture, unlike the fixed "f2"
                        // used for the other amounts.
                        dw["LJXFJE_JF"] = qry.FieldByName("LJXFJE_JF").AsDecimal.ToString("N");
                        dw["HYID"] = qry.FieldByName("HYID").AsInteger.ToString();
                        dw["CJJE"] = qry.FieldByName("CJJE").AsDecimal.ToString("f2");
                        dataTable.Rows.Add(dw);
                    }



                    qry.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
            return dataTable;
        }
        /// <summary>
        /// Shared by the track encryption in InterFace_1 and the decryption in InterFace_FindHyxx,
        /// so both must use the same key.
        /// </summary>
        byte[] DesKey = new byte[] {
			0,
			0,
			0,
			0,
			0,
			0,
			0,
			0
		};
        /// <summary>
        /// Read once for the whole type. A missing setting gives false, since Convert.ToBoolean
        /// returns false for a null string. It tells the DbUtils helpers how to read and write
        /// Chinese text.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
    }
}
