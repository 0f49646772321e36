/*
 * Removes the WeChat binding from a member record after checking that the caller knows the
 * member's stored details. The constructor takes a ready IF5_In, and Check_Class tests its fields
 * in order and reports the first failure. InterFace_5 loads the member by hyid and compares the
 * stored openid, webid, card number and ID number with the input. Only when all four agree does it
 * log the old binding and clear OPENID and WEBID, in one transaction. The outcome is kept in
 * if5_out and read back as text through Get_InterFace_5.
 */
using System;
using System.Linq;
using BravaLia.Pub;
using System.Data.Common;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    class CrmWebIF_5
    {
        private IF5_In if5_in = new IF5_In();
        /// <summary>
        /// Stays false unless InterFace_5 clears at least one row; a failed check or a missing
        /// member leaves it false.
        /// </summary>
        private bool if5_out;//删除状态
        public class IF5_In
        {
            public string openid = string.Empty;
            public string webid = string.Empty;
            public string vipid = string.Empty;/* hyid */
            public string cardno = string.Empty;
            public string idno = string.Empty;
            public string phone = string.Empty;
        }
        public CrmWebIF_5(IF5_In content)
        {
            if5_in = content;
        }

        /// <summary>
        /// The last match wins, and a key containing name after its first character also matches,
        /// even when another pair has exactly that key.
        /// </summary>
        public string Get_Content(string Content, string name, bool combine)
        {
            // Null when no pair matches.
            string temp = null;
            string[] strsArray = Content.Split('&');

            for (int idx = 0; idx <= strsArray.Count() - 1; idx++)
            {
                if (strsArray[idx].Split('=')[0] == name)
                {
                    // A matching pair with no '=' splits into one element, so index 1 is out of
                    // range and IndexOutOfRangeException is thrown; "a=b=c" gives "b".
                    temp = strsArray[idx].Split('=')[1];
                }
                else if (combine)
                {
                    if (strsArray[idx].Split('=')[0].StartsWith(name))
                    {
                        // Appends the whole pair, key included: with combine true and name "id",
                        // "id1=a&id2=b" gives "id1=aid2=b".
                        temp += strsArray[idx];
                    }
                }
                else if (strsArray[idx].Split('=')[0].IndexOf(name) >= 1)
                {
                    temp = strsArray[idx].Split('=')[1];
                }

            }
            return temp;
        }
        /// <summary>
        /// Requires openid, webid, vipid, an integer cardno and a phone; idno is optional here and
        /// is tested for form only when given.
        /// </summary>
        public bool Check_Class(out string msg, out string msgcode)
        {
            msg = "";
            msgcode = "";
            CrmBaseFc Fc = new CrmBaseFc();
            //检查无参数格式
            if (Fc.IsNull(if5_in.openid))
            {
                msgcode = "1001";
                msg = "用户id不能为空";
                return false;
            }

            if (Fc.IsNull(if5_in.webid))
            {
                msgcode = "1001";
                msg = "品牌id不能为空";
                return false;
            }

            if (Fc.IsNull(if5_in.vipid))
            {
                msgcode = "1001";
                msg = "用户卡不能为空";
                return false;
            }

            if (!Fc.IsNull(if5_in.cardno))
            {
                if (!Fc.IsInt(if5_in.cardno))
                {
                    msgcode = "1005";
                    msg = "实体卡号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1005";
                msg = "实体卡号不能为空";
                return false;
            }

            if (!Fc.IsNull(if5_in.idno))
            {
                // Passing here does not settle idno: InterFace_5 still compares it with the stored
                // SFZBH.
                if (!Fc.IsIDCard(if5_in.idno))
                {
                    msgcode = "1004";
                    msg = "身份证号不符合规则";
                    return false;
                }
            }

            if (!Fc.IsNull(if5_in.phone))
            {
                if (!Fc.IsTelePhone(if5_in.phone))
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
            return true;
        }
        /// <summary>
        /// On a missing member or any mismatch it sets msgcode 1000 and a message and returns
        /// without writing; on a database error it rolls back and throws MyDbException.
        /// </summary>
        public void InterFace_5(out string msgcode, out string msg,
                                 string hyktype, string userid, string username, string mdid)
        {
            msgcode = "";
            msg = "";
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
                    query.SQL.Clear();
                    query.Params.Clear();
                    // The (+) outer join keeps members with no HYK_GRXX row; for them SJHM and
                    // SFZBH come back null.
                    query.SQL.Add(" select A.openid,A.webid,A.hyid,A.hyk_no,B.SJHM,B.SFZBH from hyk_hyxx a , HYK_GRXX b where a.hyid=b.hyid(+)");
                    query.SQL.AddLine(" and A.hyid=:pvipid");
                    query.ParamByName("pvipid").AsString = if5_in.vipid;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        // Each mismatch returns before any write, so the open transaction holds no
                        // changes when the finally closes the connection.
                        if (query.FieldByName("openid").AsString != if5_in.openid)
                        {
                            msgcode = "1000";
                            msg = "微信ID错误,删除绑定失败.";
                            return;
                        }
                        if (query.FieldByName("webid").AsString != if5_in.webid)
                        {
                            msgcode = "1000";
                            msg = "网站ID错误,删除绑定失败.";
                            return;
                        }
                        if (query.FieldByName("HYK_NO").AsString != if5_in.cardno)
                        {
                            msgcode = "1000";
                            msg = "用户实体卡号错误,删除绑定失败.";
                            return;
                        }
                        // Compares even when idno was left empty, so an empty input matches only a
                        // stored value that reads as empty text.
                        if (query.FieldByName("SFZBH").AsString != if5_in.idno)
                        {
                            msgcode = "1000";
                            msg = "身份证号错误,删除绑定失败.";
                            return;
                        }
                        if (msgcode == "")
                        {
                            int jlbh = SeqGenerator.GetSeq("HYK_WX_FZMX");
                            query.SQL.Clear();
                            query.Params.Clear();
                            query.SQL.Text = " INSERT INTO HYK_WX_FZMX    ";
                            query.SQL.AddLine(" (JLBH,HYID,OLD_OPENID,OLD_WEBID");
                            query.SQL.AddLine(" ,DJSJ,DJR,DJRMC)");
                            query.SQL.AddLine(" VALUES");
                            query.SQL.AddLine(" (:pJLBH,:pHYID,:pOLD_OPENID,:pOLD_WEBID");
                            query.SQL.AddLine(" ,sysdate,:pDJR,:pDJRMC)");
                            query.ParamByName("pJLBH").AsInteger = jlbh;
                            // The input values can be logged as the old binding because the checks
                            // above proved they equal the stored ones.
                            query.ParamByName("pHYID").AsString = if5_in.vipid;
                            query.ParamByName("pOLD_OPENID").AsString = if5_in.openid;
                            query.ParamByName("pOLD_WEBID").AsString = if5_in.webid;
                            query.ParamByName("pDJR").AsString = userid;
                            query.ParamByName("pDJRMC").AsString = username;
                            query.ExecSQL();

                            query.SQL.Clear();
                            query.Params.Clear();
                            query.SQL.Text = " update HYK_HYXX    ";
                            query.SQL.AddLine(" set OPENID=null , WEBID=null");
                            query.SQL.AddLine(" where HYID=:pHYID");
                            query.ParamByName("pHYID").AsString = if5_in.vipid;
                            // ExecSQL returns the affected row count here; one or more rows sets
                            // if5_out to true.
                            if (query.ExecSQL() >= 1)
                            {
                                this.if5_out = true;
                            }
                            else
                            {
                                this.if5_out = false;
                            }
                        }
                    }
                    else
                    {
                        // Nothing was written, yet the code still commits and closes, returning
                        // normally with this message.
                        msgcode = "1000";
                        msg = "贵宾卡内ID错误,删除绑定失败.";
                    }
                    query.Close();
                    trans.Commit();

                    return;
                }
                catch (Exception ex)
                {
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
        }

        public string Get_InterFace_5()
        {
            // bool.ToString gives "True" or "False", capitalised.
            return this.if5_out.ToString();
        }

        /// <summary>
        /// Returns the input webid, not a card number.
        /// </summary>
        public string Get_InterFace_5_Cardid()
        {
            return this.if5_in.webid;
        }


    }
}
