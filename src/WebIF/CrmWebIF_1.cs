/*
 * Registers a member card for a WeChat user in the CRMDB database and reads card details back by
 * openid. Check_IF1_In validates an IF1_In before InterFace_1 runs. InterFace_1 then works in one
 * transaction: if a card is already bound to the openid it returns that card, and if not it checks
 * that no active card shares the ID number and phone, creates the member, points-account and
 * personal-info rows, and reads the new card back. InterFace_FindHyid and InterFace_FindHyxx are
 * read-only lookups by openid. Get_Content is a standalone helper that pulls one value out of an
 * '&'-separated key=value string.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.Common;

using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    /// <summary>
    /// Each method opens and closes its own connection, so calls share no database state; the only
    /// instance state is if1_out and DesKey.
    /// </summary>
    public class CrmWebIF_1
    {
        /// <summary>
        /// Set to the result of InterFace_1 only after its transaction has committed.
        /// </summary>
        private IF1_Out if1_out = new IF1_Out();
        /// <summary>
        /// Eight-byte key passed to EncryptUtils.DesEncryptCardTrackSecondly when InterFace_1
        /// builds the CDNR value of a new card; DES keys are eight bytes long.
        /// </summary>
        private byte[] DesKey = new byte[] { (byte)'K', (byte)'E', (byte)'Y', (byte)'_', (byte)'H', (byte)'E', (byte)'R', (byte)'E' };
        public CrmWebIF_1()
        {
        }

        /// <summary>
        /// Input to InterFace_1, with every field defaulting to an empty string. Check_IF1_In
        /// requires openid, idno, phone and name but not cardfrom. name is percent-decoded before
        /// it is stored.
        /// </summary>
        public class IF1_In
        {
            public string openid = string.Empty;   //微信id
            public string idno = string.Empty;     //身份证
            public string phone = string.Empty;    //手机
            public string cardfrom = string.Empty; //卡发放地
            public string name = string.Empty;
        }

        /// <summary>
        /// Splits Content on '&amp;' and takes each part's key as the text before its first '='. An
        /// exact key match sets the result and stops later partial matches from overwriting it.
        /// Otherwise, with combine set, whole parts whose key starts with name are appended to the
        /// result. Without combine, a part whose key contains name after position 0 supplies the
        /// value, unless an exact match came earlier. Returns null when no part matches.
        /// </summary>
        public string Get_Content(string Content, string name, bool combine)
        {
            string ret = null;
            bool exact = false;
            string[] arrParts;
            arrParts = Content.Split('&');
            for (int i = 0; i <= arrParts.Count() - 1; i++)
            {
                if (arrParts[i].Split('=')[0] == name)
                {
                    // Appending '=' keeps index 1 valid for a part with no '=': 'a' becomes 'a='
                    // and yields an empty value, while 'a=x=y' yields 'x'.
                    ret = (arrParts[i] + "=").Split('=')[1];
                    exact = true;
                }
                else
                {
                    if (combine)
                    {
                        if (arrParts[i].Split('=')[0].StartsWith(name))
                        {
                            // Appends the raw part with its key: 'a=1&ab=2&ac=3' with name 'a'
                            // gives '1ab=2ac=3'. An exact match later in the string replaces all
                            // of this.
                            ret += arrParts[i];
                        }
                    }
                    else
                    {
                        // IndexOf finds the first occurrence, so key 'xa' matches name 'a' (index
                        // 1) but key 'aa' does not (index 0). Later partial matches overwrite
                        // earlier ones.
                        if (!exact && arrParts[i].Split('=')[0].IndexOf(name) >= 1)
                        {
                            ret = (arrParts[i] + "=").Split('=')[1];
                        }
                    }
                }

            }
            return ret;
        }


        /// <summary>
        /// Checks run in a fixed order (openid, ID number, phone, name) and stop at the first
        /// failure, setting msgcode and msg. On success both stay empty and true is returned. The
        /// ID number and phone are required and must also pass CrmBaseFc.IsIDCard and IsTelePhone.
        /// </summary>
        public bool Check_IF1_In(out string msg, out string msgcode, IF1_In if1_in)
        {
            msg = "";
            msgcode = "";

            CrmBaseFc basefc = new CrmBaseFc();
            #region 必需信息：微信id
            if (basefc.IsNull(if1_in.openid))
            {
                msgcode = "1001";
                msg = "品牌id不能为空";
                return false;
            }
            #endregion

            #region 身份证号
            if (!basefc.IsNull(if1_in.idno))
            {
                if (!basefc.IsIDCard(if1_in.idno))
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
            #endregion

            #region 手机
            if (!basefc.IsNull(if1_in.phone))
            {
                if (!basefc.IsTelePhone(if1_in.phone))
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
            #endregion

            #region 必需信息：名称
            // The name failure uses code 1002, the same code as the phone checks, so only msg
            // tells them apart.
            if (basefc.IsNull(if1_in.name))
            {
                msgcode = "1002";
                msg = "名称，必需";
                return false;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// card stays null when the final lookup by openid finds no row.
        /// </summary>
        public class IF1_Out
        {
            public IF1_Out_Card card;
            public string openid = string.Empty;   //微信id
        }
        /// <summary>
        /// vipid carries the member's HYID and no the card number HYK_NO, both as strings.
        /// </summary>
        public class IF1_Out_Card
        {
            public string name = string.Empty;
            public string vipid = string.Empty;
            public string no = string.Empty;
        }

        #region interface 1
        /// <summary>
        /// 办理贵宾卡
        /// </summary>
        /// <param name="msgcode"></param>
        /// <param name="msg"></param>
        /// <param name="hyktype"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <param name="mdid"></param>
        /// <param name="if1_in"></param>
        /// <returns></returns>
        public IF1_Out InterFace_1(out string msgcode, out string msg, string hyktype, string userid, string username, string mdid, IF1_In if1_in)
        {
            // Outputs start empty. msgcode is set only before returning null or throwing. msg can
            // also be written by Get_HYK_YXQ on the success path.
            msgcode = "";
            msg = "";
            IF1_Out tpout = new IF1_Out();
            // A failure to open sets code 1000 and rethrows as MyDbException before any
            // transaction exists. Once a transaction has begun, the outer finally closes the
            // connection on every path.
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbConn.Open();
            }
            catch (Exception exp)
            {
                msgcode = "1000";
                msg = exp.Message;
                throw new MyDbException(exp.Message, true);
            }
            // Every statement below runs on this transaction, so the member, points and
            // personal-info rows are committed together or rolled back together.
            DbTransaction dbTrans = dbConn.BeginTransaction();
            try
            {
                CyQuery Q = new CyQuery(dbConn);
                try
                {
                    Q.SetTrans(dbTrans);

                    Q.SQL.Clear();
                    // Looks for a member already bound to this openid. If one exists, all creation
                    // is skipped and control falls through to the final lookup, which returns the
                    // existing card with empty codes.
                    Q.SQL.Add(" select a.hyid from hyk_hyxx a , hyk_grxx b where a.hyid=b.hyid(+)");
                    Q.SQL.AddLine(" and a.openid=:popenid");
                    Q.ParamByName("popenid").AsString = if1_in.openid;
                    Q.Open();
                    if (Q.IsEmpty)
                    {
                        //判断该身份证，手机号是否已经办理过贵宾卡.
                        Q.SQL.Clear();
                        // Drops the openid parameter bound for the previous statement before the
                        // new ones are bound.
                        Q.Params.Clear();
                        Q.SQL.Add(" select a.hyid,a.hyk_no from hyk_hyxx a , hyk_grxx b where a.hyid=b.hyid(+)");
                        Q.SQL.AddLine(" and b.sfzbh=:psfzbh");
                        // Only cards with status >= 0 count, and the ID number and phone must both
                        // match the same personal-info row.
                        Q.SQL.AddLine(" and b.sjhm=:psjhm and  a.status>=0 order by hyk_no");
                        Q.ParamByName("psfzbh").AsString = if1_in.idno;
                        Q.ParamByName("psjhm").AsString = if1_in.phone;
                        Q.Open();
                        if (!Q.IsEmpty)
                        {
                            msgcode = "1000";

                            string hyk_no = "";
                            while (!Q.Eof)
                            {

                                // Only card numbers starting with 300, the prefix given to cards
                                // created below, are listed. Rows 3000000012, 4000000001 and
                                // 3000000020 give ',3000000012,3000000020', which is trimmed to
                                // '3000000012,3000000020' in the message.
                                if (Q.FieldByName("hyk_no").AsString.StartsWith("300"))
                                {
                                    hyk_no = hyk_no + "," + Q.FieldByName("hyk_no").AsString;
                                }
                                Q.Next();
                            }

                            if (hyk_no != "")
                            {
                                msg = "已有贵宾卡(" + hyk_no.TrimStart(',') + ")请选择绑定！";
                            }
                            else
                            {
                                msg = "已有贵宾卡请选择绑定！";
                            }



                            // Returns before Commit with code 1000; nothing has been written yet,
                            // and the finally block still closes the connection.
                            return null;
                        }


                        // Both values are drawn from named sequences before any insert. hyid keys
                        // every row written below, and cardid becomes the card number.
                        int hyid = SeqGenerator.GetSeq("HYK_HYXX");//主键
                        int cardid = SeqGenerator.GetSeq("HYK_HYXX300");//主键

                        //新增加一条hyk_hyxx.
                        {
                            Q.SQL.Clear();
                            Q.Params.Clear();
                            Q.SQL.Text = " INSERT INTO HYK_HYXX    ";
                            Q.SQL.AddLine(" (HYID, HYKTYPE,MDID, HYK_NO,CDNR, JKRQ, BJ_PSW,YXQ");
                            Q.SQL.AddLine(" ,DJSJ,DJR,DJRMC,STATUS,FFSX,HY_NAME");
                            Q.SQL.AddLine(" ,openid)");
                            Q.SQL.AddLine(" VALUES");
                            Q.SQL.AddLine(" (:pHYID,:pHYKTYPE,:pMDID,:pHYK_NO,:pCDNR,sysdate,:pBJ_PSW,:pYXQ");
                            Q.SQL.AddLine(" ,sysdate,:pDJR,:pDJRMC,:pSTATUS,:pFFSX,:pHY_NAME");
                            Q.SQL.AddLine(" ,:popenid)");
                            Q.ParamByName("pHYID").AsInteger = hyid;
                            Q.ParamByName("pHYKTYPE").AsString = hyktype;
                            Q.ParamByName("pMDID").AsString = mdid;
                            // The card number is '300' plus cardid left-padded to seven digits, so
                            // cardid 42 gives '3000000042'. PadLeft never truncates, so a cardid
                            // above 9999999 yields a longer number.
                            string cardnoStr = "300" + cardid.ToString().PadLeft(7, '0');
                            Q.ParamByName("pHYK_NO").AsString = cardnoStr;
                            // CDNR stores the card number encrypted with DesKey.
                            Q.ParamByName("pCDNR").AsString = EncryptUtils.DesEncryptCardTrackSecondly(cardnoStr, DesKey);
                            CrmBaseFc basefc = new CrmBaseFc();

                            // The expiry date depends on the card type. Get_HYK_YXQ also writes
                            // msg, so a successful call may return with msg set by it.
                            Q.ParamByName("pYXQ").AsDateTime = basefc.Get_HYK_YXQ(out msg, hyktype);
                            Q.ParamByName("pBJ_PSW").AsString = "0";
                            Q.ParamByName("pDJR").AsString = userid;
                            Q.ParamByName("pDJRMC").AsString = username;
                            Q.ParamByName("pSTATUS").AsInteger = 0;
                            Q.ParamByName("pFFSX").AsString = if1_in.cardfrom;
                            // name is percent-decoded before storing, so 'A%20B' is saved as 'A
                            // B'.
                            Q.ParamByName("pHY_NAME").AsString = Uri.UnescapeDataString(if1_in.name);
                            Q.ParamByName("popenid").AsString = if1_in.openid;
                            Q.ExecSQL();
                        }

                        //插入hyk_jfzh.
                        {
                            Q.SQL.Clear();
                            Q.Params.Clear();
                            Q.SQL.Text = " INSERT INTO HYK_JFZH    ";
                            Q.SQL.AddLine(" (HYID, WCLJF,XFJE, ZKJE)");
                            Q.SQL.AddLine(" VALUES");
                            // The new points account for this hyid starts with WCLJF, XFJE and
                            // ZKJE all at zero.
                            Q.SQL.AddLine(" (:HYID, 0,0, 0)");
                            Q.ParamByName("HYID").AsInteger = hyid;
                            Q.ExecSQL();
                        }
                        //hyk_grxx如果没有记录则插入记录
                        {
                            Q.SQL.Clear();
                            Q.Params.Clear();
                            // Looks for an existing personal-info row first, so the insert cannot
                            // duplicate one for this hyid and the UPDATE below always finds a row.
                            Q.SQL.Add(" SELECT 1 FROM HYK_GRXX ");
                            Q.SQL.AddLine(" WHERE hyid=:pHYID ");
                            Q.ParamByName("pHYID").AsInteger = hyid;
                            Q.Open();
                            if (Q.IsEmpty)
                            {
                                Q.SQL.Clear();
                                Q.Params.Clear();
                                Q.SQL.Add("insert into hyk_grxx (hyid,djr,djrmc,djsj) values (:pHYID,:pDJR,:pDJRMC,sysdate)");
                                Q.ParamByName("pHYID").AsInteger = hyid;
                                Q.ParamByName("pDJR").AsString = userid;
                                Q.ParamByName("pDJRMC").AsString = username;
                                Q.ExecSQL();
                            }
                        }
                        //UPDATE hyk_grxx IF CAN
                        {
                            Q.SQL.Clear();
                            Q.Params.Clear();
                            Q.SQL.Add(" UPDATE HYK_GRXX ");
                            Q.SQL.AddLine(" SET GXR=:pDJR ");
                            Q.SQL.AddLine(" , GXRMC=:pDJRMC ");
                            Q.SQL.AddLine(" , GXSJ=sysdate ");
                            // Phone and ID number are written only when non-empty. The same
                            // conditions guard the bindings below, so every parameter in the SQL
                            // text gets a value.
                            if (if1_in.phone != "")
                            {
                                Q.SQL.AddLine(" , sjhm=:psjhm ");
                            }
                            if (if1_in.idno != "")
                            {
                                Q.SQL.AddLine(" , sfzbh=:psfzbh ");
                            }

                            Q.SQL.AddLine(" WHERE hyid=:pHYID ");
                            Q.ParamByName("pHYID").AsInteger = hyid;
                            Q.ParamByName("pDJR").AsString = userid;
                            Q.ParamByName("pDJRMC").AsString = username;
                            if (if1_in.phone != "")
                            {
                                Q.ParamByName("psjhm").AsString = if1_in.phone;
                            }
                            if (if1_in.idno != "")
                            {
                                Q.ParamByName("psfzbh").AsString = if1_in.idno;
                            }
                            Q.ExecSQL();
                        }
                    }




                    //send a out query.
                    Q.SQL.Clear();
                    Q.Params.Clear();
                    // The read-back runs inside the same transaction, so it sees the rows just
                    // inserted. The outer join keeps members with no points row, and only the
                    // first row is read.
                    Q.SQL.Add(" select * from hyk_hyxx a , hyk_jfzh b where a.hyid=b.hyid(+)");
                    Q.SQL.AddLine(" and openid=:popenid");
                    Q.ParamByName("popenid").AsString = if1_in.openid;
                    Q.Open();
                    if (!Q.IsEmpty)
                    {
                        tpout.openid = Q.FieldByName("openid").AsString;
                        IF1_Out_Card out_card = new IF1_Out_Card();
                        out_card.name = Q.FieldByName("HY_NAME").AsString;
                        out_card.vipid = Q.FieldByName("HYID").AsInteger.ToString();
                        // HYK_NO is read as a decimal before conversion, so any leading zeros in
                        // the stored text are lost.
                        out_card.no = Q.FieldByName("HYK_NO").AsDecimal.ToString();
                        tpout.card = out_card;
                    }
                    Q.Close();

                    dbTrans.Commit();
                }
                catch (Exception exp)
                {
                    // Any failure undoes all inserts and updates. A MyDbException passes through
                    // unchanged. Other exceptions set code 1000 and msg and are wrapped with the
                    // SQL text that was current when they occurred.
                    dbTrans.Rollback();
                    if (exp is MyDbException)
                    {
                        throw exp;
                    }
                    msgcode = "1000";
                    msg = exp.Message;
                    throw new MyDbException(exp.Message, Q.SqlText);
                }
            }
            finally
            {
                dbConn.Close();
            }
            // The early null return and thrown exceptions never reach here, so they leave if1_out
            // unchanged.
            if1_out = tpout;
            return tpout;

        }
        /// <summary>
        /// Returns the card number (hyk_no) of the first member row bound to openid, or the string
        /// '-1' when none is found. Errors roll back and are rethrown as MyDbException, and the
        /// connection is closed once it has been opened.
        /// </summary>
        public string InterFace_FindHyid(string openid)
        {
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbConn.Open();
            }
            catch (Exception exp)
            {
                throw new MyDbException(exp.Message, true);
            }
            DbTransaction dbTrans = dbConn.BeginTransaction();
            try
            {
                CyQuery Q = new CyQuery(dbConn);
                try
                {
                    Q.SetTrans(dbTrans);

                    Q.SQL.Clear();
                    Q.SQL.Add(" select a.hyid,a.hyk_no from hyk_hyxx a , hyk_grxx b where a.hyid=b.hyid(+)");
                    Q.SQL.AddLine(" and a.openid=:popenid");
                    Q.ParamByName("popenid").AsString = openid;
                    Q.Open();
                    if (!Q.IsEmpty)
                    {
                        return Q.FieldByName("hyk_no").AsString;
                    }
                    return "-1";

                }
                catch (Exception exp)
                {
                    dbTrans.Rollback();
                    if (exp is MyDbException)
                    {
                        throw exp;
                    }
                    throw new MyDbException(exp.Message, Q.SqlText);
                }
            }
            finally
            {
                dbConn.Close();
            }
        }
        /// <summary>
        /// Returns a DataTable with card number, member name, card type name (HYKNAME from HYKDEF)
        /// and WCLJF for members bound to openid, or null when there are none. The inner joins
        /// leave out any member without a matching HYKDEF type or HYK_JFZH row.
        /// </summary>
        public DataTable InterFace_FindHyxx(string openid)
        {
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbConn.Open();
            }
            catch (Exception exp)
            {
                throw new MyDbException(exp.Message, true);
            }
            DbTransaction dbTrans = dbConn.BeginTransaction();
            try
            {
                CyQuery Q = new CyQuery(dbConn);
                try
                {
                    Q.SetTrans(dbTrans);

                    Q.SQL.Clear();
                    Q.SQL.Add("  select A.HYK_NO,A.HY_NAME, B.HYKNAME,C.WCLJF");
                    Q.SQL.AddLine(" from HYK_HYXX A , HYKDEF B,HYK_JFZH C where A.HYKTYPE=B.HYKTYPE and A.HYID=C.HYID");
                    Q.SQL.AddLine(" and A.OPENID=:popenid");
                    Q.ParamByName("popenid").AsString = openid;
                    Q.Open();
                    if (!Q.IsEmpty)
                    {
                        return Q.GetDataTable();
                    }
                    else
                    {
                        return null;
                    }

                }
                catch (Exception exp)
                {
                    dbTrans.Rollback();
                    if (exp is MyDbException)
                    {
                        throw exp;
                    }
                    throw new MyDbException(exp.Message, Q.SqlText);
                }
            }
            finally
            {
                dbConn.Close();
            }
        }
        #endregion



    }
}
