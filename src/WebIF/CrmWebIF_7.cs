/*
 * Looks up one member's point balance (WCLJF) by card number. A caller builds IF7_In, passes it to
 * the constructor, may validate it with Check_Class, then calls InterFace_7. InterFace_7 opens a
 * CRMDB connection, runs one parameterized query inside a transaction and returns an IF7_Out. A
 * successful call also stores that result in the instance, where Get_InterFace_7 reads it later. A
 * missing member returns null with msgcode and msg set, and database errors are thrown as
 * MyDbException.
 */
using System;
using System.Linq;
using System.Data.Common;

using BravaLia.Pub;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WebIF
{
        /// <summary>
    /// 会员余额  根据卡号查询积分
    /// </summary>
    public class CrmWebIF_7
    {
        /// <summary>
        /// 输入字段
        /// </summary>
        public class IF7_In
        {
            /// <summary>
            /// 网站ID
            /// </summary>
            public string webid = string.Empty;

            /// <summary>
            ///  卡号
            /// </summary>
            public string cardno = string.Empty;
        }
        /// <summary>
        /// 输出字段
        /// </summary>
        public class IF7_Out
        {
            /// <summary>
            /// 网站ID
            /// </summary>
            public string webid = string.Empty;

            /// <summary>
            /// 会员积分
            /// </summary>
            public decimal jf;

            /// <summary>
            /// 卡号
            /// </summary>
            public string no;
        }
        /// <summary>
        /// 输入
        /// </summary>
        private IF7_In if7_in = new IF7_In();
        /// <summary>
        /// 输出
        /// </summary>
        private IF7_Out if7_out = new IF7_Out();

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="content"></param>
        public CrmWebIF_7(IF7_In content)
        {
            // The object is kept by reference, so changes the caller later makes to content are
            // seen by Check_Class and InterFace_7.
            if7_in = content;
        } 

        /// <summary>
        /// 合法性检查
        /// </summary>
        public bool Check_Class(out string msg, out string msgcode)
        {
            CrmBaseFc fc = new CrmBaseFc();

            msg = "";
            msgcode = "";

            // The card number is checked before webid, so when both are wrong only the card number
            // message comes back. Every failure uses msgcode 1004, and a missing value gets a
            // different message from a value that fails IsInt.
            if (!fc.IsNull(if7_in.cardno))
            {
                if (!fc.IsInt(if7_in.cardno))
                {
                    msgcode = "1004";
                    msg="用户实体卡号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1004";
                msg = "用户实体卡号不能为空";
                return false;
            }

            if (!fc.IsNull(if7_in.webid))
            {
                if (!fc.IsInt(if7_in.webid))
                {
                    msgcode = "1004";
                    msg="网站ID不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1004";
                msg = "网站ID不能为空";
                return false;
            }
            return true;
        }
        /// <summary>
        /// 调用接口
        /// </summary>
        /// <returns></returns>
        public IF7_Out InterFace_7(out string msgcode, out string msg)
        {
            msgcode = "";
            msg = "";
            // A fresh local result is filled here, and the instance field is replaced only after
            // the query succeeds. A failed call therefore leaves Get_InterFace_7 returning the
            // previous result, or the empty default if no call has succeeded.
            IF7_Out if7_out = new IF7_Out();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbTransaction trans = null; 
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                msgcode = "1000";
                msg = e.Message;  
                // A connection failure does not come back as a code; it leaves the method as
                // MyDbException.
                throw new MyDbException(e.Message, true); 
            }
            trans = conn.BeginTransaction();
            try
            {
                CyQuery cyQuery = new CyQuery(conn);
                try
                {
                    string strCardInfo = @" 
                    select A.HYID,B.WCLJF,A.HYK_NO,A.WEBID from HYK_HYXX A ,HYK_JFZH B WHERE A.HYID=B.HYID(+) ";

                    cyQuery.SetTrans(trans);
                    cyQuery.SQL.Clear();
                    cyQuery.Params.Clear();

                    //2015.06.27 修改查询会员信息，以前只是HYXX直接和JFZH直接关联 ，这样会员没开通积分账户的时候就关联不到数据 修改成左连接
                    cyQuery.SQL.Add(strCardInfo); 
                    // The card number is bound as a string parameter. If several rows match, only
                    // the first row the query returns is read below.
                    cyQuery.SQL.Add(" AND A.HYK_NO=:pHYK_NO");
                    cyQuery.Params.ParamByName("pHYK_NO").AsString = if7_in.cardno;

                    cyQuery.Open();
                    if (cyQuery.IsEmpty)
                    {
                        msgcode = "1000";
                        msg = "无此会员!"; 
                        // The outer finally still closes the connection on this early return, so
                        // callers must test for null before using the result.
                        return null;
                    }
                    // The outer join leaves WCLJF null for a member who has no points account row,
                    // and that case is reported as 0 points.
                    if (!cyQuery.FieldByName("WCLJF").IsNull)
                    {
                        if7_out.jf = cyQuery.FieldByName("WCLJF").AsDecimal;
                    }
                    else
                    {
                        if7_out.jf = 0;
                    }
                    if7_out.webid = cyQuery.FieldByName("WEBID").AsString;
                    if7_out.no = cyQuery.FieldByName("HYK_NO").AsString;

                    trans.Commit();
                    cyQuery.Close();

                }
                catch (Exception e)
                {
                    trans.Rollback();
                    // After the rollback, an exception that is already a MyDbException passes
                    // through unchanged; any other exception is wrapped together with the SQL text
                    // of the failing query.
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msgcode = "1000";
                    msg = e.Message;
                    throw new MyDbException(e.Message, cyQuery.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
            this.if7_out = if7_out;
            return if7_out;
        }

        /// <summary>
        /// 得到输出
        /// </summary>
        /// <returns></returns>
        public IF7_Out Get_InterFace_7()
        {
            return this.if7_out;
        }
        /// <summary>
        /// 得到网站ID
        /// </summary>
        /// <returns></returns>
        public string Get_InterFace_7_Cardid()
        {
            // Returns the webid exactly as the caller supplied it in the input; nothing is read
            // from the database.
            return this.if7_in.webid;
        }
    }

}
