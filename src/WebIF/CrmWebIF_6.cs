/*
 * Finds a member by physical card number, phone and ID number and returns the name, web id and
 * card number. Check_Class requires all four input fields and reports the first failed rule.
 * InterFace_6 then queries with the three identifying values, keeps the result for Get_InterFace_6
 * and returns null when nothing matches.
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
    public class CrmWebIF_6
    {
        private IF6_In if6_in = new IF6_In();
        private IF6_Out if6_out = new IF6_Out();

        public class IF6_In
        {
            public string webid = string.Empty;
            public string phone = string.Empty;
            public string idno = string.Empty;
            public string cardno = string.Empty;
        }
        /// <summary>
        /// no stays null and the others empty until InterFace_6 fills them from a found row.
        /// </summary>
        public class IF6_Out
        {
            public string no;
            public string name = string.Empty;
            public string webid = string.Empty;
        }

        public CrmWebIF_6(IF6_In content)
        {
            if6_in = content;
        }


        /// <summary>
        /// All four fields are required. A failure returns false with one code: 1002 covers webid
        /// and phone, 1004 covers idno and cardno.
        /// </summary>
        public bool Check_Class(out string msg, out string msgcode)
        {
            CrmBaseFc Fc = new CrmBaseFc();
            msg = "";
            msgcode = "";

            if (!Fc.IsNull(if6_in.webid))
            {
                if (!Fc.IsValidString(if6_in.webid))
                {
                    msgcode = "1002";
                    msg = "网络ID不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1002";
                msg = "网络ID不能为空";
                return false;
            }

            if (!Fc.IsNull(if6_in.phone))
            {
                if (!Fc.IsTelePhone(if6_in.phone))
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

            if (!Fc.IsNull(if6_in.idno))
            {
                if (!Fc.IsIDCard(if6_in.idno))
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

            if (!Fc.IsNull(if6_in.cardno))
            {
                if (!Fc.IsInt(if6_in.cardno))
                {
                    msgcode = "1004";
                    msg = "用户实体卡号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1004";
                msg = "用户实体卡号不能为空";
                return false;
            }


            return true;
        }

        /// <summary>
        /// Opens its own connection and transaction; a database error rolls back and throws
        /// MyDbException, after setting code 1000 and the error text in the outputs.
        /// </summary>
        public IF6_Out InterFace_6(out string msgcode, out string msg)
        {
            msgcode = "";
            msg = "";
            IF6_Out if6_Out = new IF6_Out();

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
                    // The inner join needs a HYK_GRXX row, so a member without one is never found;
                    // the filter uses card number, phone and ID number only.
                    query.SQL.Add(" select * from HYK_HYXX A ,HYK_GRXX B WHERE A.HYID=B.HYID ");
                    query.SQL.Add(" AND A.HYK_NO=:pHYK_NO AND B.SJHM=:pSJHM AND B.SFZBH=:pSFZBH ");
                    query.Params.ParamByName("pHYK_NO").AsString = if6_in.cardno;
                    query.Params.ParamByName("pSJHM").AsString = if6_in.phone;
                    query.Params.ParamByName("pSFZBH").AsString = if6_in.idno;
                    query.Open();
                    if (query.IsEmpty)
                    {
                        msgcode = "1000";
                        msg = "无此会员!";
                        // Returns inside the try, so the finally closes the connection and if6_out
                        // keeps its earlier value.
                        return null;
                    }
                    else
                    {
                        // Stored names are URL-decoded, so "a%20b" is returned as "a b".
                        if6_Out.name = System.Uri.UnescapeDataString(query.FieldByName("HY_NAME").AsString);
                        if6_Out.webid = query.FieldByName("WEBID").AsString;
                        //返回会员卡号
                        if6_Out.no = query.FieldByName("HYK_NO").AsString;
                    }
                    // Only reads were made, so the commit changes no data.
                    trans.Commit();
                    query.Close();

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

            this.if6_out = if6_Out;
            return if6_Out;
        }

        /// <summary>
        /// Returns the last found result, or the initial empty instance before any successful call.
        /// </summary>
        public IF6_Out Get_InterFace_6()
        {
            return this.if6_out;
        }

        public string Get_InterFace_6_Cardid()
        {
            // Returns the input webid, not a card id.
            return this.if6_in.webid;
        }

    }
}
