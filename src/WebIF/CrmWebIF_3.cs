/*
 * Turns a member's profile update, sent as an '&'-separated list of key=value pairs, into a
 * card-type and profile change in the CRM database. The constructor fills the input fields through
 * Get_Content. Check_Class then tests them in a fixed order and reports the first failure as a
 * message and a code. InterFace_3 does not repeat those checks, so unchecked values reach its SQL
 * unless Check_Class ran first. In one transaction it finds the member by openid, writes the new
 * card type, name and personal details, logs the card-type change and reads back the card data,
 * keeping the result for Get_InterFace_3.
 */
using System;
using System.Linq;
using BravaLia.Pub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Security.Cryptography;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    public class CrmWebIF_3
    {
        /// <summary>
        /// Filled once by the constructor; the null that Get_Content returns for a missing key
        /// replaces the empty-string defaults below.
        /// </summary>
        private IF3_In if3_in = new IF3_In();
        /// <summary>
        /// Replaced only when InterFace_3 completes; until then Get_InterFace_3 returns this empty
        /// instance, whose card is null.
        /// </summary>
        private IF3_Out if3_out = new IF3_Out();

        /// <summary>
        /// Raw text values as parsed from the request; the constructor neither trims nor decodes
        /// them.
        /// </summary>
        public class IF3_In
        {
            public string openid = string.Empty;
            public string cardid = string.Empty;
            public string wshno = string.Empty;
            public string name = string.Empty;
            public string gender = string.Empty;
            public string birthday = string.Empty;
            public string phone = string.Empty;
            public string email = string.Empty;
            public string idno = string.Empty;

        }
        public class IF3_Out
        {
            public string openid = string.Empty;
            public string cardid = string.Empty;
            /// <summary>
            /// Stays null unless the closing read in InterFace_3 finds the member row.
            /// </summary>
            public IF3_Out_Card card;
            
        }
        public class IF3_Out_Card
        {
            public string level = string.Empty;
            public string no = string.Empty;
            public string credit = string.Empty;
            public string balance = string.Empty;
        }
        /// <summary>
        /// Every field is read with combine false, so each gets one value: the exact key's value if
        /// present, else the last key that holds the name after its first character, else null.
        /// </summary>
        public CrmWebIF_3(string content)
        {
            if3_in.openid = Get_Content(content, "openid", false);
            if3_in.cardid = Get_Content(content, "cardid", false);
            if3_in.wshno = Get_Content(content, "wshno", false);
            if3_in.name = Get_Content(content, "name", false);
            if3_in.gender = Get_Content(content, "gender", false);
            if3_in.birthday = Get_Content(content, "birthday", false);
            if3_in.phone = Get_Content(content, "phone", false);
            if3_in.email = Get_Content(content, "email", false);
            if3_in.idno = Get_Content(content, "idno", false);
        }

        /// <summary>
        /// The last matching pair wins. With combine false, a key that contains name after its
        /// first character also matches when no pair has exactly that key: "xopenid=5" matches
        /// "openid", but "openidx=5" does not.
        /// With combine true, every whole "key=value" pair whose key starts with name is appended,
        /// and an exact match in a later pair replaces them. A value keeps only the text between
        /// the first and second '=', so "a=b=c" gives "b". A matching key with no '=' gives "".
        /// </summary>
        public string Get_Content(string Content, string name, bool combine)
        {
            // Stays null when no pair matches, so the caller sees null rather than an empty
            // string.
            string temp = null;
            bool exact = false;
            // An empty Content still yields one empty element, which matches no non-empty name; a
            // null Content throws NullReferenceException here.
            string[] strsArray = Content.Split('&');
           
            for (int idx = 0; idx <= strsArray.Count() - 1; idx++)
            {
                if (strsArray[idx].Split('=')[0] == name)
                {
                    // Appending '=' guarantees a second element: "openid" becomes "openid=", which
                    // splits into "openid" and "", so index 1 is never out of range.
                    temp = (strsArray[idx] + "=").Split('=')[1];
                    // Once set, exact blocks the partial-match branch for the rest of the loop, so
                    // "openid=7&xopenid=5" still returns 7.
                    exact = true;
                }
                else if (combine)
                {
                    // With combine true this branch takes every non-exact key, so the
                    // partial-match branch below is never reached in that mode.
                    if (strsArray[idx].Split('=')[0].StartsWith(name))
                    {
                        // Appends the whole pair, key included, onto the running text:
                        // "openid1=a&openid2=b" gives "openid1=aopenid2=b", and
                        // "openid=a&openidx=b" gives "a" then "aopenidx=b".
                        temp += strsArray[idx];
                    }
                }
                else if (!exact && strsArray[idx].Split('=')[0].IndexOf(name) >= 1)
                {
                    temp = (strsArray[idx] + "=").Split('=')[1];
                }

            }
            return temp;
        }
        /// <summary>
        /// Stops at the first failed rule, in field order, so msg and msgcode describe one problem
        /// only; both stay "" when it returns true. Email and idno are optional and tested only
        /// when present; every other field is required.
        /// </summary>
        public bool Check_Class(out string msg, out string msgcode)
        {
            CrmBaseFc Fc = new CrmBaseFc();
            msg = "";
            msgcode = "";
            if (Fc.IsNull(if3_in.openid))
            {
                msgcode = "1001";
                msg = "用户id不能为空";
                return false;
            }
            if (Fc.IsNull(if3_in.cardid))
            {
                msgcode = "1001";
                msg = "品牌id不能为空";
                return false;
            }
            if (Fc.IsNull(if3_in.wshno))
            {
                msgcode = "1001";
                msg = "用户id不能为空";
                return false;
            }
            if (Fc.IsNull(if3_in.name))
            {
                msgcode = "1001";
                msg = "用户名字不能为空";
                return false;
            }
            else
            {
                if (!Fc.IsValidString(if3_in.name))
                {
                    msgcode = "1001";
                    msg = "用户名字不符合规则";
                    return false;
                }
            }
            if (!Fc.IsNull(if3_in.gender))
            {
                // Only "0", "1" and "2" pass; "0" passes here but adds no sex column in
                // InterFace_3, so the stored value stays as it was.
                if (if3_in.gender != "0" && if3_in.gender != "1" && if3_in.gender != "2")
                {
                    msgcode = "1008";
                    msg = "性别不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1008";
                msg = "性别不能为空";
                return false;
            }
            if (!Fc.IsNull(if3_in.birthday))
            {
                // InterFace_3 later parses this text with to_date and the pattern yyyy-MM-dd, as
                // in 1990-05-20.
                if (!Fc.IsDate(if3_in.birthday))
                {
                    msgcode = "1007";
                    msg = "生日不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1007";
                msg = "生日不能为空";
                return false;
            }
            if (!Fc.IsNull(if3_in.phone))
            {
                if (!Fc.IsTelePhone(if3_in.phone))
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
            if (!Fc.IsNull(if3_in.email))
            {
                if (!Fc.IsEMail(if3_in.email))
                {
                    msgcode = "1003";
                    msg = "电邮不符合规则";
                    return false;
                }
            }
            if (!Fc.IsNull(if3_in.idno))
            {
                if (!Fc.IsIDCard(if3_in.idno))
                {
                    msgcode = "1004";
                    msg = "身份证号不符合规则";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs every read and write on one connection and transaction. A missing member returns
        /// null with code 1000 before anything is written; any other failure rolls back and throws
        /// MyDbException.
        /// </summary>
        public IF3_Out InterFace_3(out string msgcode, out string msg,
                                   string hyktype, string userid, string username, string mdid)
        {
            msgcode = "";
            msg = "";
            IF3_Out if3_Out = new IF3_Out();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                msgcode = "1000";
                msg = ex.Message;
                throw new MyDbException(ex.Message, true);
            }
            DbTransaction trans = conn.BeginTransaction();
            try
            {
                CyQuery query = new CyQuery(conn);
                try
                {
                    query.SetTrans(trans);
                    // Placeholders only: an empty result returns before they are used, so both
                    // always come from the found row.
                    int hyid = 1;
                    int old_hyktype = 1;
                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" SELECT hyid,hyktype FROM HYK_HYXX ");
                    query.SQL.AddLine(" WHERE openid=:pOPENID ");
                    query.ParamByName("pOPENID").AsString = if3_in.openid;
                    query.Open();
                    if (query.IsEmpty)
                    {
                        msgcode = "1000";
                        msg = "无此会员!";
                        // Leaves through the try, so the finally closes the connection and
                        // this.if3_out keeps its earlier value.
                        return null;
                    }
                    else
                    {
                        hyid = query.FieldByName("hyid").AsInteger;
                        // Read before the UPDATE below changes hyktype, so the change log records
                        // the card type the member had before this call.
                        old_hyktype = query.FieldByName("hyktype").AsInteger;
                    }
                    
                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" UPDATE HYK_HYXX");
                    query.SQL.AddLine(" SET GXSJ=SYSDATE ,  hyktype=:pHYKTYPE");
                    // HY_NAME is written only when the name key was present; an empty value still
                    // overwrites the stored name.
                    if (if3_in.name != null)
                        query.SQL.AddLine(" , HY_NAME=:pHY_NAME ");
                    query.SQL.AddLine(" WHERE hyid='" + hyid + "' ");
                    query.ParamByName("pHYKTYPE").AsString = hyktype;
                    // The parameter exists only when the line above was added, so both tests have
                    // to stay alike.
                    if (if3_in.name != null)
                        query.ParamByName("pHY_NAME").AsString = if3_in.name;
                    query.ExecSQL();
                    
                    query.SQL.Clear();
                    query.Params.Clear();
                    // Makes sure a HYK_GRXX row exists; without it the UPDATE below would match no
                    // row and change nothing.
                    query.SQL.Add(" SELECT 1 FROM HYK_GRXX ");
                    query.SQL.AddLine(" WHERE hyid='" + hyid + "' ");
                    query.Open();
                    if (query.IsEmpty)
                    {
                        query.SQL.Clear();
                        // Params were cleared just above, so this statement runs with none; it
                        // sets only hyid, a zero djr and the time, and the UPDATE fills in the
                        // rest.
                        query.SQL.Add("insert into hyk_grxx (hyid,djr,djsj) values ('" + hyid + "',0,sysdate)");
                        query.ExecSQL();
                    }
                    
                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" UPDATE HYK_GRXX ");
                    query.SQL.AddLine(" SET GXR=:pGXR ");
                    query.SQL.AddLine(" , GXRMC=:pGXRMC ");
                    query.SQL.AddLine(" , GXSJ=sysdate ");
                    // Maps gender "1" to sex '0' and "2" to sex '1'; "0" or a null gender adds
                    // nothing, and "" sets sex to an empty string.
                    if (if3_in.gender != "")
                    {
                        if (if3_in.gender == "1")
                            query.SQL.AddLine(" , sex='0' ");
                        if (if3_in.gender == "2")
                            query.SQL.AddLine(" , sex='1' ");
                    }
                    else
                    {
                        query.SQL.AddLine(" , sex='' ");
                    }
                    // A null field is not equal to "", so an absent birthday or phone key still
                    // adds its column here; an absent email or idno key leaves its column as is.
                    if (if3_in.birthday != "")
                    {
                        // to_date reads the text as year-month-day, so "1990-05-20" is stored as
                        // that date.
                        query.SQL.AddLine(" , CSRQ=to_date(:pCSRQ,'yyyy-MM-dd') ");
                    }
                    if (if3_in.phone != "")
                    {
                        query.SQL.AddLine(" , SJHM=:pPHONE ");
                    }
                    if (!string.IsNullOrEmpty(if3_in.email))
                    {
                        query.SQL.AddLine(" , E_MAIL=:pE_MAIL ");
                    }
                    if (!string.IsNullOrEmpty(if3_in.idno))
                    {
                        query.SQL.AddLine(" , sfzbh=:pSFZBH ");
                    }
                    query.SQL.AddLine(" WHERE hyid='" + hyid + "' ");
                    query.ParamByName("pGXR").AsString = userid;
                    query.ParamByName("pGXRMC").AsString = username;
                    // These tests repeat the ones that built the SQL, so each parameter is set
                    // only when its column was added.
                    if (if3_in.birthday != "")
                        query.ParamByName("pCSRQ").AsString = if3_in.birthday;
                    if (if3_in.phone != "")
                        query.ParamByName("pPHONE").AsString = if3_in.phone;
                    if (!string.IsNullOrEmpty(if3_in.email))
                        query.ParamByName("pE_MAIL").AsString = if3_in.email;
                    if (!string.IsNullOrEmpty(if3_in.idno))
                        query.ParamByName("pSFZBH").AsString = if3_in.idno;
                    query.ExecSQL();

                    //插入会员卡提报记录
                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" insert into HYK_KZTBDJL ");
                    query.SQL.AddLine(" (JLBH,HYID,OLD_HYKTYPE,NEW_HYKTYPE,DJR,DJRMC,DJSJ) ");
                    query.SQL.AddLine("  VALUES ");
                    query.SQL.AddLine(" (:pJLBH,:pHYID,:pOLD_HYKTYPE,:pNEW_HYKTYPE,:pDJR,:pDJRMC,sysdate) ");
                    // The record number comes from the HYK_KZTBDJL sequence. Old and new types are
                    // stored even when they are equal, so each successful call adds one row.
                    query.ParamByName("pJLBH").AsInteger = SeqGenerator.GetSeq("HYK_KZTBDJL");
                    query.ParamByName("pHYID").AsInteger = hyid;
                    query.ParamByName("pOLD_HYKTYPE").AsInteger = old_hyktype;
                    query.ParamByName("pNEW_HYKTYPE").AsString = hyktype;
                    query.ParamByName("pDJR").AsString = userid;
                    query.ParamByName("pDJRMC").AsString = username;
                    query.ExecSQL();


                    query.SQL.Clear();
                    query.Params.Clear();
                    // The (+) outer join keeps the member row when no hyk_jfzh account exists;
                    // credit comes from that table's wcljf column.
                    query.SQL.Add(" select * from hyk_hyxx a , hyk_jfzh b where a.hyid=b.hyid(+)");
                    query.SQL.AddLine(" and a.HYID='" + hyid + "'");
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        if3_Out.openid = query.FieldByName("openid").AsString;
                        if3_Out.cardid = query.FieldByName("cardid").AsString;
                        IF3_Out_Card card = new IF3_Out_Card();
                        // The card type as integer text, for example 2 gives "2"; after the UPDATE
                        // above this is the new hyktype.
                        card.level = query.FieldByName("hyktype").AsInteger.ToString();
                        card.no = query.FieldByName("hyk_no").AsString;
                        card.credit = query.FieldByName("wcljf").AsDecimal.ToString();
                        if3_Out.card = card;
                    }
                    // Commits everything written above as one unit; a failure in any earlier
                    // statement goes to the catch, and none of it is kept.
                    trans.Commit();
                    query.Close();
                }
                catch (Exception ex)
                {
                    // MyDbException passes through unchanged; any other error sets code 1000 and
                    // is wrapped together with the text of the statement that was running.
                    trans.Rollback();
                    //如果已经是 MyDbException 类型，不需要处理和转化，直接重新抛出
                    if (ex is MyDbException)
                        throw ex;

                    msgcode = "1000";
                    msg = ex.Message;

                    throw new MyDbException(ex.Message, query.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            // Stored only on success, so Get_InterFace_3 reflects the last completed update.
            this.if3_out = if3_Out;
            return if3_Out;
        }

        public IF3_Out Get_InterFace_3()
        {
            return this.if3_out;
        }

        /// <summary>
        /// Returns the cardid sent in the request, not a value read from the database.
        /// </summary>
        public string Get_InterFace_3_Cardid()
        {
            return this.if3_in.cardid;
        }

    }
}
