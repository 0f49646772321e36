/*
 * Looks up a member by card number and WeChat ID, returns the point balance, and finds the nearest
 * gift point levels on either side of that balance. The caller builds IF8_In, may validate it with
 * Check_Class, then calls InterFace_8 with a minimum gift-point threshold. Inside one transaction
 * on a CRMDB connection, InterFace_8 reads the member row and then runs two pairs of queries on
 * the gift table; each pair first finds a point level and then reads the gift at that level. A
 * successful result is also stored for Get_InterFace_8. A missing member returns null with msgcode
 * set, and database errors are thrown as MyDbException.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;

using BravaLia.Pub;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    /// <summary>
    /// 会员可兑换礼品
    /// </summary>
    public class CrmWebIF_8
    {
        /// <summary>
        /// 输入字段
        /// </summary>
        public class IF8_In
        {
            /// <summary>
            /// 网站ID
            /// </summary>
            public string webid = string.Empty;

            /// <summary>
            /// 微信ID
            /// </summary>
            public string openid = string.Empty;

            /// <summary>
            ///  卡号
            /// </summary>
            public string cardno = string.Empty;
        }
        /// <summary>
        /// 输出字段
        /// </summary>
        public class IF8_Out_LPXX
        {
            public string mqlpname;
            public string mqlpid;
            public string mqlpjf;

        }
        /// <summary>
        /// 输出字段
        /// </summary>
        public class IF8_Out_LPXXNEXT
        {
            public string mqlpid;
            public string mqlpjf;
            public string mqlpname;
        }
        /// <summary>
        /// 输出字段
        /// </summary>
        public class IF8_Out
        {
            public string webid = string.Empty;
            public decimal jf;
            public string no;
            /// <summary>
            /// Name of the gift at the highest point level not above jf; stays null when no gift
            /// passes the filters.
            /// </summary>
            public string mqlp;
            /// <summary>
            /// Point level of the gift at the lowest level above jf; stays 0 when there is none.
            /// </summary>
            public decimal xydjf;
            /// <summary>
            /// Percent-decoded name of that next gift; stays null when there is none.
            /// </summary>
            public string Xydlp;
        }
        /// <summary>
        /// 输入
        /// </summary>
        private IF8_In if8_in = new IF8_In();
        /// <summary>
        /// 输出
        /// </summary>
        private IF8_Out if8_out = new IF8_Out();

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="content"></param>
        public CrmWebIF_8(IF8_In content)
        {
            if8_in = content;
        }

        /// <summary>
        /// 合法性检查
        /// </summary>
        public bool Check_Class(out string msg, out string msgcode)
        {
            CrmBaseFc fc = new CrmBaseFc();
            msg = "";
 
            msgcode = "";

            if (!fc.IsNull(if8_in.cardno))
            {
                if (!fc.IsInt(if8_in.cardno))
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

            if (!fc.IsNull(if8_in.webid))
            {
                if (!fc.IsInt(if8_in.webid))
                {
                    msgcode = "1004";
                    msg = "网站ID不符合规则"; 
                    return false;
                }
            }
            else
            {
                msgcode = "1004";
                msg = "网站ID不能为空";
                return false;
            }
            // Unlike cardno and webid, openid is checked with IsValidString instead of IsInt. It
            // is checked last, so its message appears only when the first two fields pass.
            if (!fc.IsNull(if8_in.openid))
            {
                if (!fc.IsValidString(if8_in.openid))
                {
                    msgcode = "1004";
                    msg = "微信ID不符合规则"; 
                    return false;
                }
            }
            else
            {
                msgcode = "1004";
                msg = "微信ID不能为空";
                return false;
            }
            return true;
        }
        /// <summary>
        /// 调用接口
        /// </summary>
        /// <returns></returns>
        public IF8_Out InterFace_8(out string msgcode, out string msg, string upscore)
        {
            // upscore is a lower bound on gift points for all four gift queries and is passed as
            // text. Gifts below it are never reported, even if the member's points would cover
            // them.
            msgcode = "";
            msg = "";
            IF8_Out if8_out = new IF8_Out();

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
                throw new MyDbException(e.Message, true);
            }
            trans = conn.BeginTransaction();
            try
            { 
                CyQuery cyQuery = new CyQuery(conn);
                try
                {
                    string strCardInfo = @" 
                    select * from HYK_HYXX A ,HYK_JFZH B WHERE A.HYID=B.HYID(+) ";

                    cyQuery.SetTrans(trans);
                    cyQuery.SQL.Clear();
                    cyQuery.Params.Clear();
                    //2015.06.27 修改查询会员信息，以前只是HYXX直接和JFZH直接关联 ，这样会员没开通积分账户的时候就关联不到数据 修改成左连接
                    cyQuery.SQL.Add(strCardInfo);
                    // The card number and the openid must match the same member row. A card paired
                    // with a different openid is reported as no member.
                    cyQuery.SQL.Add(" AND A.HYK_NO=:pHYK_NO  AND A.OPENID=:pOPENID ");
                    cyQuery.Params.ParamByName("pHYK_NO").AsString = if8_in.cardno; 
                    cyQuery.Params.ParamByName("pOPENID").AsString = if8_in.openid;
                    cyQuery.Open();
                    if (cyQuery.IsEmpty)
                    {
                        msgcode = "1000";
                        msg = "无此会员或没有开通jf账户!";
                        // The outer finally still closes the connection on this early return, so
                        // callers must test for null.
                        return null;
                    }
                    if (cyQuery.FieldByName("WCLJF").IsNull)
                    {
                        if8_out.jf = 0;
                    }
                    else
                    {

                        if8_out.jf = cyQuery.FieldByName("WCLJF").AsDecimal;
                    }
                    // webid is read as an integer and turned back into text, so the output carries
                    // the numeric form and not the raw column text.
                    if8_out.webid = cyQuery.FieldByName("webid").AsInteger.ToString();
                    if8_out.no = cyQuery.FieldByName("HYK_NO").AsString;

                    //2015.06.27 查询礼品名称以及礼品积分


                    cyQuery.SQL.Clear();
                    // The SQL text and parameters are cleared because the same query object is
                    // reused for each of the four gift queries that follow.
                    cyQuery.Params.Clear();

                    #region 查询小于但最接近当前积分的礼品
                    // The first row of this descending distinct list is the highest gift level
                    // between upscore and the member's points. Example: 350 points, levels 100,
                    // 300, 500 and 800, and upscore 200 give 300. With upscore 400 nothing
                    // qualifies and mqlp stays null. Rows with bj_del other than 0 are skipped.
                    cyQuery.SQL.Add(" select distinct(lpjf) from HYK_JFFHLPXX where lpjf<=:pLPJF and lpjf>=:pLPJF2 and bj_del=0 order by lpjf  desc");
                    cyQuery.Params.ParamByName("pLPJF").AsString = if8_out.jf.ToString();
                    cyQuery.Params.ParamByName("pLPJF2").AsString = upscore;
                    cyQuery.Open();
                    if (!cyQuery.IsEmpty)
                    {
                        string strLpjf = cyQuery.FieldByName("lpjf").AsDecimal.ToString();

                        cyQuery.SQL.Clear();
                        cyQuery.Params.Clear();
                        // Several gifts can share one level. Ordering by lpid descending means the
                        // gift with the highest lpid supplies the name.
                        cyQuery.SQL.Add(" SELECT * FROM HYK_JFFHLPXX where lpjf=:pLPJF and lpjf>=:pLPJF2 and bj_del=0 order by lpid desc");
                        cyQuery.Params.ParamByName("pLPJF").AsString = strLpjf;
                        cyQuery.Params.ParamByName("pLPJF2").AsString = upscore;
                        cyQuery.Open();
                        if (cyQuery.IsEmpty == false)
                        {
                            DataTable dt = cyQuery.GetDataTable();
                            // LPMC is percent-decoded by Uri.UnescapeDataString before it is
                            // returned.
                            if8_out.mqlp = System.Uri.UnescapeDataString(dt.Rows[0]["LPMC"].ToString());
                        }
                    }
                    #endregion

                    #region 查询大于当前积分最接近的礼品
                    cyQuery.SQL.Clear();
                    cyQuery.Params.Clear();
                    // Ascending order makes the first row the lowest level strictly above the
                    // points and not below upscore. With the example above (350 points, upscore
                    // 200) this gives 500, and 800 is ignored.
                    cyQuery.SQL.Add(" select distinct(lpjf) from HYK_JFFHLPXX where lpjf>:pLPJF and lpjf>=:pLPJF2 and bj_del=0 order by lpjf  ");
                    cyQuery.Params.ParamByName("pLPJF").AsString = if8_out.jf.ToString();
                    cyQuery.Params.ParamByName("pLPJF2").AsString = upscore;
                    cyQuery.Open();
                    if (!cyQuery.IsEmpty)
                    {
                        string strLpjf = cyQuery.FieldByName("lpjf").AsDecimal.ToString();

                        cyQuery.SQL.Clear();
                        cyQuery.Params.Clear();
                        cyQuery.SQL.Add(" SELECT * FROM HYK_JFFHLPXX where lpjf=:pLPJF and lpjf>=:pLPJF2 and bj_del=0 order by lpid desc");
                        cyQuery.Params.ParamByName("pLPJF").AsString = strLpjf;
                        cyQuery.Params.ParamByName("pLPJF2").AsString = upscore;
                        cyQuery.Open();
                        if (cyQuery.IsEmpty == false)
                        {
                            // xydjf is read from the gift row itself, which has the same value as
                            // the level found just above.
                            if8_out.xydjf = cyQuery.FieldByName("lpjf").AsDecimal;
                            DataTable dt = cyQuery.GetDataTable();
                            if8_out.Xydlp = System.Uri.UnescapeDataString(dt.Rows[0]["LPMC"].ToString()); 
                        }
                    }
                    #endregion

                    // The transaction wraps only reads here; it is committed before the query is
                    // closed on the success path.
                    trans.Commit();
                    cyQuery.Close();

                }
                catch (Exception e)
                {
                    trans.Rollback();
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
            this.if8_out = if8_out;
            return if8_out;
        }

        /// <summary>
        /// 得到输出
        /// </summary>
        /// <returns></returns>
        public IF8_Out Get_InterFace_8()
        {
            // Returns the result of the last successful InterFace_8 call, or an empty IF8_Out if
            // no call has succeeded.
            return this.if8_out;
        }
        /// <summary>
        /// 得到网站ID
        /// </summary>
        /// <returns></returns>
        public string Get_InterFace_8_Cardid()
        {
            // Returns the webid exactly as the caller supplied it in the input.
            return this.if8_in.webid;
        }
    }

}
