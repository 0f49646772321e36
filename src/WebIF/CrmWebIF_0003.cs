/*
 * Reads one member's CRM data by open id or by member id: the member id, track content, points
 * balances, coupons, purchase detail and a stored-value balance. Each query method takes a CRMDB
 * connection from CyDbConnManager, opens it, builds parameterized SQL in a CyQuery and copies the
 * result into a scalar or a string-columned DataTable. The connection is closed in a finally
 * block. Errors surface as MyDbException, with msg set to the error text just before the throw.
 * Get_CYCRM_Z003 merges several lookups into one text reply, and Get_TCZHYE resolves the card
 * content through Get_CDNR before querying again.
 */
using BravaLia.Pub;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    /// <summary>
    /// Holds no fields. Every method gets its own connection and query, so calls share no state and
    /// can run in any order.
    /// </summary>
    public class CrmWebIF_0003
    { //微信-会员积分信息
        /// <summary>
        /// Returns the HYID of the HYK_HYXX row whose OPENID matches, or -1 when none matches. If
        /// several rows match, the first row the query yields wins.
        /// </summary>
        public decimal Get_HYID(out string msg,String openid)
        {
            // msg stays "" on every normal return. It becomes non-empty only immediately before a
            // MyDbException is thrown.
            msg = "";
            // The connection is obtained per call, and the finally block below closes it on every
            // exit path, including the early return.
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                // An open failure is wrapped with the flag overload of MyDbException, unlike query
                // failures below, which carry the SQL text instead.
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();
                    QueryX.SQL.Add(" select HYID  from HYK_HYXX");
                    // The open id is bound as a named parameter rather than spliced into the SQL
                    // text.
                    QueryX.SQL.AddLine(" WHERE OPENID=:pOPENID ");
                    QueryX.ParamByName("pOPENID").AsString = openid;
                    QueryX.Open();
                    
                    // Returning inside the try still runs the outer finally, so the connection is
                    // closed even though QueryX.Close is skipped on this path.
                    if (!QueryX.IsEmpty)
                    {
                        return QueryX.FieldByName("HYID").AsDecimal;
                    }
                    QueryX.Close();

                }
                catch (Exception e)
                {
                    // Exceptions that are already MyDbException pass through unchanged. Any other
                    // exception is rewrapped with the query's SQL text, so the caller sees which
                    // statement failed.
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


            // Reached only when the lookup found no row. -1 is the not-found result.
            return -1;
        }
        /// <summary>
        /// Returns the track content (CDNR) for a member id, or "" when the id has no row. Get_TCZHYE
        /// relies on "" to mean "no card".
        /// </summary>
        public string Get_CDNR(out string msg, decimal hyid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();
                    // Same open/query/close pattern as Get_HYID, but keyed by the numeric member
                    // id.
                    QueryX.SQL.Add(" select CDNR  from HYK_HYXX");
                    QueryX.SQL.AddLine(" WHERE HYID=:pHYID ");
                    QueryX.ParamByName("pHYID").AsDecimal = hyid;
                    QueryX.Open();
                    
                    if (!QueryX.IsEmpty)
                    {
                        return QueryX.FieldByName("CDNR").AsString;
                    }
                    QueryX.Close();

                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


            // The empty string, not null, is the no-row result.
            return "";
        }
        /// <summary>
        /// Sums WCLJF from HYK_MDJF for this open id's member, counting only stores in MDDY whose
        /// SHDM is 'BH'. Only WCLJF is filled; the other three columns keep the shape of Get_JFZH's
        /// table but stay empty.
        /// </summary>
        public DataTable Get_JFZH_BH(out string msg, string openid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    // All columns are added untyped, so they hold strings. Values are formatted
                    // before they are stored.
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("WCLJF");
                    dt1.Columns.Add("BQJF");
                    dt1.Columns.Add("LJJF");
                    dt1.Columns.Add("BNLJJF");

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    // sum without group by yields exactly one row even when nothing matches, and
                    // nvl turns the resulting null into 0. So an unknown open id still gives one
                    // row with WCLJF "0.00".
                    QueryX.SQL.Add(" select  nvl(sum(A.WCLJF),0) WCLJF from HYK_MDJF A,HYK_HYXX B,MDDY C where A.MDID=C.MDID AND C.SHDM='BH'AND B.HYID=A.HYID(+) ");
                    QueryX.SQL.AddLine(" AND B.OPENID=:pOPENID");
                    QueryX.ParamByName("pOPENID").AsString = openid;

                    QueryX.Open();
                    // F2 fixes two decimals. For example, a sum of 12.5 is stored as "12.50".
                    if (!QueryX.IsEmpty)
                    {
                        DataRow dr1 = dt1.NewRow();
                        dr1["WCLJF"] = QueryX.FieldByName("WCLJF").AsDecimal.ToString("F2");

                        dt1.Rows.Add(dr1);
                    }
                    
                    QueryX.Close();

                    // The table is returned from inside the try, so the finally still closes the
                    // connection.
                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }
        /// <summary>
        /// Same query as Get_JFZH_BH except the store filter is SHDM 'CC'. It also yields one row
        /// with only WCLJF filled.
        /// </summary>
        public DataTable Get_JFZH_CC(out string msg, string openid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("WCLJF");
                    dt1.Columns.Add("BQJF");
                    dt1.Columns.Add("LJJF");
                    dt1.Columns.Add("BNLJJF");

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    // Apart from the SHDM literal, this statement matches the one in Get_JFZH_BH,
                    // so any change to the sum should be made in both.
                    QueryX.SQL.Add(" select  nvl(sum(A.WCLJF),0) WCLJF from HYK_MDJF A,HYK_HYXX B,MDDY C where A.MDID=C.MDID AND C.SHDM='CC'AND B.HYID=A.HYID(+) ");
                    QueryX.SQL.AddLine(" AND B.OPENID=:pOPENID");
                    QueryX.ParamByName("pOPENID").AsString = openid;

                    QueryX.Open();
                    // Always true for this aggregate query. One row is added, holding "0.00" when
                    // no rows matched.
                    if (!QueryX.IsEmpty)
                    {
                        DataRow dr1 = dt1.NewRow();
                        dr1["WCLJF"] = QueryX.FieldByName("WCLJF").AsDecimal.ToString("F2");

                        dt1.Rows.Add(dr1);
                    }
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }
        /// <summary>
        /// Looks up the points account by open id and fills all four columns, each formatted with
        /// two decimals.
        /// </summary>
        public DataTable Get_JFZH(out string msg, string openid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("WCLJF");
                    dt1.Columns.Add("BQJF");
                    dt1.Columns.Add("LJJF");
                    dt1.Columns.Add("BNLJJF");

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    QueryX.SQL.Add(" select nvl(WCLJF,0) WCLJF ,nvl(BQJF,0) BQJF,nvl(LJJF,0) LJJF,nvl(BNLJJF,0) BNLJJF ");
                    // The (+) outer join keeps a member who has no HYK_JFZH row, and nvl then
                    // turns all four values to 0. A known open id without an account yields one
                    // row of "0.00" values, while an unknown open id yields an empty table.
                    QueryX.SQL.AddLine(" from HYK_JFZH A,HYK_HYXX B  WHERE  B.HYID=A.HYID(+) AND B.OPENID=:pOPENID");
                    QueryX.ParamByName("pOPENID").AsString = openid;

                    QueryX.Open();
                    // If the open id is on several HYK_HYXX rows, only the first result row is
                    // copied.
                    if (!QueryX.IsEmpty)
                    {
                        DataRow dr1 = dt1.NewRow();
                        dr1["WCLJF"] = QueryX.FieldByName("WCLJF").AsDecimal.ToString("F2");
                        dr1["BQJF"] = QueryX.FieldByName("BQJF").AsDecimal.ToString("F2");
                        dr1["LJJF"] = QueryX.FieldByName("LJJF").AsDecimal.ToString("F2");
                        dr1["BNLJJF"] = QueryX.FieldByName("BNLJJF").AsDecimal.ToString("F2");
                        dt1.Rows.Add(dr1);
                    }
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }
        /// <summary>
        /// Member-id variant of the points lookup. It reads HYK_JFZH directly without a join, so a
        /// member with no account row gets an empty table instead of a row of zeros.
        /// </summary>
        public DataTable Get_JFZH(out string msg, decimal hyid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            DBCnn.BeginTransaction();
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("WCLJF");
                    dt1.Columns.Add("BQJF");
                    dt1.Columns.Add("LJJF");
                    dt1.Columns.Add("BNLJJF");

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    QueryX.SQL.Add(" select nvl(WCLJF,0) WCLJF ,nvl(BQJF,0) BQJF,nvl(LJJF,0) LJJF,nvl(BNLJJF,0) BNLJJF ");
                    // No outer join here: nvl only covers null columns on an existing account row.
                    QueryX.SQL.AddLine(" from HYK_JFZH WHERE HYID=:pHYID ");
                    QueryX.ParamByName("pHYID").AsDecimal = hyid;

                    QueryX.Open();
                    // At most the first result row is copied. All four values are formatted with
                    // two decimals, as in the open-id overload.
                    if (!QueryX.IsEmpty)
                    {
                        DataRow dr1 = dt1.NewRow();
                        dr1["WCLJF"] = QueryX.FieldByName("WCLJF").AsDecimal.ToString("F2");
                        dr1["BQJF"] =QueryX.FieldByName("BQJF").AsDecimal.ToString("F2");
                        dr1["LJJF"] = QueryX.FieldByName("LJJF").AsDecimal.ToString("F2");
                        dr1["BNLJJF"] = QueryX.FieldByName("BNLJJF").AsDecimal.ToString("F2");
                        dt1.Rows.Add(dr1);
                    }
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }
        /// <summary>
        /// Lists the coupons of the member with this open id whose JSRQ has not passed. One row is
        /// produced per coupon, with the end date as yyyy-MM-dd and the amount and member id as
        /// plain decimal strings.
        /// </summary>
        public DataTable Get_YHQZH(out string msg, string openid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("YHQMC");
                    dt1.Columns.Add("JSRQ");
                    dt1.Columns.Add("JE");
                    dt1.Columns.Add("HYID");

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    QueryX.SQL.Add(" select B.YHQMC,A.JSRQ,A.JE,A.HYID from HYK_YHQZH A,YHQDEF B,HYK_HYXX C");
                    // JSRQ-sysdate>=0 keeps coupons whose end date is now or later. The member-id
                    // overload below has no such filter.
                    QueryX.SQL.AddLine(" where A.YHQID=B.YHQID and JSRQ-sysdate>=0 AND A.HYID=C.HYID AND C.OPENID=:pOPENID ");
                    QueryX.ParamByName("pOPENID").AsString = openid;

                    QueryX.Open();
                    // The IsEmpty guard only skips the loop. An empty result still returns the
                    // four-column table with no rows.
                    if (!QueryX.IsEmpty)
                    {
                        while (!QueryX.Eof)
                        {
                            DataRow dr1 = dt1.NewRow();
                            dr1["YHQMC"] = QueryX.FieldByName("YHQMC").AsString;
                            // Only the date part is kept. For example, an end date with a time of
                            // day is reduced to its yyyy-MM-dd form.
                            dr1["JSRQ"] = QueryX.FieldByName("JSRQ").AsDateTime.ToString("yyyy-MM-dd");
                            dr1["JE"] = QueryX.FieldByName("JE").AsDecimal.ToString();
                            dr1["HYID"] = QueryX.FieldByName("HYID").AsDecimal.ToString();
                            dt1.Rows.Add(dr1);
                            QueryX.Next();
                        }
                        
                    }
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }

        /// <summary>
        /// Member-id variant of the coupon list. It joins only HYK_YHQZH and YHQDEF, so it returns
        /// every coupon row for the member regardless of JSRQ.
        /// </summary>
        public DataTable Get_YHQZH(out string msg, decimal hyid)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("YHQMC");
                    dt1.Columns.Add("JSRQ");
                    dt1.Columns.Add("JE");
                    dt1.Columns.Add("HYID");

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    QueryX.SQL.Add(" select B.YHQMC,A.JSRQ,A.JE,A.HYID from HYK_YHQZH A,YHQDEF B");
                    // Unlike the open-id overload, HYK_HYXX is not joined, so the member id need
                    // not exist there.
                    QueryX.SQL.AddLine(" where A.YHQID=B.YHQID  AND A.HYID=:pHYID ");
                    QueryX.ParamByName("pHYID").AsDecimal = hyid;

                    QueryX.Open();
                    // Without an IsEmpty check, the loop relies on Eof alone. An empty result
                    // leaves the table with no rows.
                    while (!QueryX.Eof)
                        {
                            DataRow dr1 = dt1.NewRow();
                            // The coupon name is read through GetChineseString(200) here, while
                            // the open-id overload uses AsString.
                            dr1["YHQMC"] = QueryX.FieldByName("YHQMC").GetChineseString(200);
                            dr1["JSRQ"] = QueryX.FieldByName("JSRQ").AsDateTime.ToString("yyyy-MM-dd");
                            dr1["JE"] = QueryX.FieldByName("JE").AsDecimal.ToString();
                            dr1["HYID"] = QueryX.FieldByName("HYID").AsDecimal.ToString();
                            dt1.Rows.Add(dr1);
                            QueryX.Next();
                        }
                        
                    
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }
        /// <summary>
        /// Builds a single text reply for an open id. The parts are a greeting with the member
        /// name, a points section and a numbered coupon list, each added only when its lookup
        /// returns rows. Errors from the points and coupon queries propagate as MyDbException
        /// rather than being folded into the text.
        /// </summary>
        public string Get_CYCRM_Z003(String openid)//微信-Z003会员账户查询
        {
            DataTable HYXX_dt = new DataTable();
            string msg = "";
            string message = "";
            CrmWebIF_0001 c001 = new CrmWebIF_0001();
            // InterFace_FindHyxx is in CrmWebIF_0001. Only HY_NAME from its first row is used.
            HYXX_dt = c001.InterFace_FindHyxx(openid);
            // The greeting is skipped for a null or empty result, which leaves message empty
            // unless later sections add text.
            if (HYXX_dt != null && HYXX_dt.Rows.Count >= 1)
            {
                message += "亲爱的：会员" + HYXX_dt.Rows[0]["HY_NAME"].ToString() + "欢迎进行账户查询！";
            }

            // The same HYXX_dt variable is reused for each lookup. Each result is fully consumed
            // before the next call replaces it.
            HYXX_dt = Get_JFZH(out msg, openid);
            // For a known open id, Get_JFZH returns a row even without an account, so this section
            // appears with "0.00" values.
            if (msg == "" && HYXX_dt != null && HYXX_dt.Rows.Count >= 1)
            {
                message += "\n您的积分账户：";
                message += "\n未处理积分" + HYXX_dt.Rows[0]["WCLJF"].ToString();
                message += "\n本期积分" + HYXX_dt.Rows[0]["BQJF"].ToString();
                message += "\n累计积分" + HYXX_dt.Rows[0]["LJJF"].ToString();
                message += "\n本年累计积分" + HYXX_dt.Rows[0]["BNLJJF"].ToString();
            }

            //会员优惠券账户
            HYXX_dt = Get_YHQZH(out msg, openid);
            // Uses the open-id overload, so only coupons whose end date has not passed are listed.
            if (msg == "" && HYXX_dt != null && HYXX_dt.Rows.Count >= 1)
            {
                message += "\n您的优惠券账户：";
                // Coupons are numbered from 1: row index 0 becomes the first entry, index 1 the
                // second, and so on.
                for (int i = 0; i <= HYXX_dt.Rows.Count - 1; i++)
                {
                    // Each entry puts the name in angle brackets, followed by the yyyy-MM-dd end
                    // date and the amount exactly as the coupon table formatted them.
                    message += "\n" + "第" + (i + 1).ToString() + "张:<" + HYXX_dt.Rows[i]["YHQMC"].ToString() + ">有效期至" + HYXX_dt.Rows[i]["JSRQ"].ToString() + "金额" + HYXX_dt.Rows[i]["JE"].ToString();
                }

            }



            // message is empty only when all three sections found nothing, that is, the open id
            // matched no member data at all.
            if (message != "")
            {
                return message;
            }
            else
            {
                // The fixed reply for an open id that produced no member data.
                return "亲爱的，您还不是会员呦！速度点击。。。。。";
            }

        }
        /// <summary>
        /// Lists purchase lines for a member id between two times. It combines two pairs of record
        /// tables with union all and orders the result newest first.
        /// </summary>
        public DataTable Get_HYXFMX(out string msg, decimal hyid, DateTime time1, DateTime time2)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    // Eight string columns. Dates become yyyy-MM-dd and amounts become plain
                    // decimal strings in the loop below.
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("MDMC");
                    dt1.Columns.Add("SKTNO");
                    dt1.Columns.Add("JLBH");
                    dt1.Columns.Add("XFSJ");
                    dt1.Columns.Add("BMMC");
                    dt1.Columns.Add("SPMC");
                    dt1.Columns.Add("XSJE");
                    dt1.Columns.Add("JF");

                  
                   //会员消费明细:已经上传到crm的2014年10月1号的会员中心记录
                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();
                    //SKTNO小票号为字符
                    QueryX.SQL.Add(" select Y.MDMC,L.SKTNO,L.JLBH,L.XFSJ,M.BMMC,X.SPMC,P.XSJE,P.JF ");
                    QueryX.SQL.AddLine("  from HYK_XFJL L,HYK_XFJL_SP P,MDDY Y,SHSPXX X,SHBM M ");
                    QueryX.SQL.AddLine(" where L.XFJLID=P.XFJLID ");
                    QueryX.SQL.AddLine("   and L.MDID=Y.MDID ");
                    QueryX.SQL.AddLine("   and P.SHSPID=X.SHSPID ");
                    QueryX.SQL.AddLine("   and P.BMDM=M.BMDM ");
                    QueryX.SQL.AddLine("   and Y.SHDM=M.SHDM ");
                    // Only this first branch filters on STATUS=1. Rows from HYXFJL are taken
                    // without a status filter.
                    QueryX.SQL.AddLine("   and L.STATUS=1  ");//STATUS对应的应该是上传，而CRMSTATUS对应的应该是同意。
                    QueryX.SQL.AddLine("   and L.HYID=:pHYID ");
                    // Both bounds are strict: a record exactly at time1 or exactly at time2 is
                    // excluded.
                    QueryX.SQL.AddLine("   and L.XFSJ>:pXFSJ1 and L.XFSJ<:pXFSJ2 ");

                    //添加会员在CRM之外的消费记录，表名为HYXFJL,HYXFJL_SP
                    //会员在CRM之外的消费记录的MDID是未加密的，所以关联表MDDY时不需要SUBSTR
                    QueryX.SQL.AddLine(" union all ");
                    // union all keeps duplicates, so a purchase present in both table pairs
                    // appears twice.
                    QueryX.SQL.AddLine(" select Y.MDMC,L.SKTNO,L.JLBH,L.XFSJ,M.BMMC,X.SPMC,P.XSJE,P.JF  ");
                    QueryX.SQL.AddLine("  from HYXFJL L,HYXFJL_SP P,MDDY Y,SHSPXX X,SHBM M ");
                    QueryX.SQL.AddLine(" where L.XFJLID=P.XFJLID  ");
                    QueryX.SQL.AddLine("   and L.MDID=Y.MDID  ");
                    QueryX.SQL.AddLine("   and P.SHSPID=X.SHSPID ");
                    QueryX.SQL.AddLine("   and P.BMDM=M.BMDM ");
                    QueryX.SQL.AddLine("   and Y.SHDM=M.SHDM ");
                    // The second branch uses its own parameter names, so each must be bound
                    // separately below with the same values.
                    QueryX.SQL.AddLine("   and L.HYID=:pHYID1  ");
                    QueryX.SQL.AddLine("   and L.XFSJ>:pXFSJ11 and L.XFSJ<:pXFSJ12 ");


                   // 排序按HYXFJL的消费时间排序，由于联合查询后XFSJ列号不变，所以可以直接使用XFSJ
                    QueryX.SQL.AddLine(" ORDER BY XFSJ desc ");
                    // Parameters are bound after the full SQL text is assembled, so every name
                    // used in the text exists when ParamByName runs.
                    QueryX.ParamByName("pHYID").AsDecimal = hyid;
                    QueryX.ParamByName("pXFSJ1").AsDateTime = time1;
                    QueryX.ParamByName("pXFSJ2").AsDateTime = time2;

                    //会员在CRM之外的消费记录，表名为HYXFJL,HYXFJL_SP
                    QueryX.ParamByName("pHYID1").AsDecimal = hyid;
                    // Bound to the same values as pXFSJ1 and pXFSJ2, so both branches cover the
                    // same time window.
                    QueryX.ParamByName("pXFSJ11").AsDateTime = time1;
                    QueryX.ParamByName("pXFSJ12").AsDateTime = time2;

                    QueryX.Open();
                    // The loop copies every row in the query's order, so the table stays sorted by
                    // XFSJ descending.
                    while (!QueryX.Eof)
                    {
                        DataRow dr1 = dt1.NewRow();
                        dr1["MDMC"] = QueryX.FieldByName("MDMC").GetChineseString(200);
                        dr1["SKTNO"] = QueryX.FieldByName("SKTNO").AsString.ToString();//类型为字符串
                        dr1["JLBH"] = QueryX.FieldByName("JLBH").AsDecimal.ToString();
                        // Only the date is kept, so purchases on the same day show the same XFSJ
                        // text even though the rows were ordered by full time.
                        dr1["XFSJ"] = QueryX.FieldByName("XFSJ").AsDateTime.ToString("yyyy-MM-dd");
                        dr1["BMMC"] = QueryX.FieldByName("BMMC").GetChineseString(200);
                        dr1["SPMC"] = QueryX.FieldByName("SPMC").GetChineseString(200);
                        dr1["XSJE"] = QueryX.FieldByName("XSJE").AsDecimal.ToString();
                        dr1["JF"] = QueryX.FieldByName("JF").AsDecimal.ToString();
                        dt1.Rows.Add(dr1);
                        QueryX.Next();
                    }
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }
        /// <summary>
        /// Open-id variant of the purchase detail. It reads only HYK_XFJL and HYK_XFJL_SP, joined
        /// to HYK_HYXX to resolve the open id, and has no union with HYXFJL.
        /// </summary>
        public DataTable Get_HYXFMX(out string msg, string openid, DateTime time1, DateTime time2)
        {
            msg = "";
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {
                    
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("MDMC");
                    dt1.Columns.Add("SKTNO");
                    dt1.Columns.Add("JLBH");
                    dt1.Columns.Add("XFSJ");
                    dt1.Columns.Add("BMMC");
                    dt1.Columns.Add("SPMC");
                    dt1.Columns.Add("XSJE");
                    dt1.Columns.Add("JF");

                    //会员消费明细:已经上传到crm的2014年10月1号的会员中心记录
                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();
                    //SKTNO小票号为字符
                    QueryX.SQL.Add(" select Y.MDMC,L.SKTNO,L.JLBH,L.XFSJ,M.BMMC,X.SPMC,P.XSJE,P.JF ");
                    // HYK_HYXX is joined only to filter by OPENID. None of its columns are
                    // selected.
                    QueryX.SQL.AddLine("  from HYK_XFJL L,HYK_XFJL_SP P,MDDY Y,SHSPXX X,SHBM M,HYK_HYXX A ");
                    QueryX.SQL.AddLine(" where L.XFJLID=P.XFJLID ");
                    QueryX.SQL.AddLine("   and L.MDID=Y.MDID ");
                    QueryX.SQL.AddLine("   and P.SHSPID=X.SHSPID ");
                    QueryX.SQL.AddLine("   and P.BMDM=M.BMDM ");
                    QueryX.SQL.AddLine("   and Y.SHDM=M.SHDM  ");
                    QueryX.SQL.AddLine("   and L.HYID=A.HYID  ");                    
                    QueryX.SQL.AddLine("   and L.STATUS=1  ");//STATUS对应的应该是上传，而CRMSTATUS对应的应该是同意。
                    // The placeholder is named pHYID but receives the open id string, bound with
                    // AsString below.
                    QueryX.SQL.AddLine("   and A.OPENID=:pHYID ");
                    QueryX.SQL.AddLine("   and L.XFSJ>:pXFSJ1 and L.XFSJ<:pXFSJ2 ");
                    QueryX.SQL.AddLine(" ORDER BY L.XFSJ desc ");
                    // The time bounds are strict, as in the member-id overload.
                    QueryX.ParamByName("pHYID").AsString = openid;
                    QueryX.ParamByName("pXFSJ1").AsDateTime = time1;
                    QueryX.ParamByName("pXFSJ2").AsDateTime = time2;

                    QueryX.Open();
                    while (!QueryX.Eof)
                    {
                        DataRow dr1 = dt1.NewRow();
                        dr1["MDMC"] = QueryX.FieldByName("MDMC").GetChineseString(200);
                        dr1["SKTNO"] = QueryX.FieldByName("SKTNO").AsString.ToString();//类型为字符串
                        dr1["JLBH"] = QueryX.FieldByName("JLBH").AsDecimal.ToString();
                        dr1["XFSJ"] = QueryX.FieldByName("XFSJ").AsDateTime.ToString("yyyy-MM-dd");
                        dr1["BMMC"] = QueryX.FieldByName("BMMC").GetChineseString(200);
                        dr1["SPMC"] = QueryX.FieldByName("SPMC").GetChineseString(200);
                        dr1["XSJE"] = QueryX.FieldByName("XSJE").AsDecimal.ToString();
                        dr1["JF"] = QueryX.FieldByName("JF").AsDecimal.ToString();
                        dt1.Rows.Add(dr1);
                        QueryX.Next();
                    }
                    
                    QueryX.Close();

                    return dt1;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


        }

        /// <summary>
        /// Returns the stored-value balance for a member id as a decimal string. It returns "" when
        /// the member has no CDNR and null when the balance lookup finds no row, so callers must
        /// handle three outcomes.
        /// </summary>
        public string Get_TCZHYE(out string msg, decimal hyid)
        {
            msg = "";
            // Get_CDNR uses its own connection, which is closed before this method opens a second
            // one.
            string sCDNR = Get_CDNR(out msg, hyid);
            if (msg != "")
            {
                throw new MyDbException(msg, true);
            }
            // An empty CDNR is treated as no card, and the method returns before touching the
            // database again.
            if (sCDNR == "")
            {
                return "";
            }

            // A fresh connection is used for the procedure call and the read after it, so both run
            // on the same connection.
            DbConnection DBCnn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                DBCnn.Open();
            }
            catch (Exception e)
            {
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery QueryX = new CyQuery(DBCnn);
                try
                {//检查是否会员卡并调用储值卡余额接口获得余额
                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();

                    // The procedure name is set with its argument placeholder. The value is
                    // supplied through AddInputParam on the next line.
                    QueryX.StoreProcName = "GetCardYE1(@sCDNR)";

                    // Passed as a string parameter of size 50.
                    QueryX.AddInputParam("sCDNR", DbType.String, 50, sCDNR);


                    // Runs the procedure before the select, and the select then reads the TEMPDATA
                    // row keyed by the same card content.
                    QueryX.ExecSQL();

                    QueryX.SQL.Clear();
                    QueryX.Params.Clear();
                    // The table is schema-qualified with CRM_WEB, and its vipCard column is
                    // matched against the card content passed to the procedure.
                    QueryX.SQL.Add(" select JE from CRM_WEB.TEMPDATA where vipCard=:pvipCard");
                    QueryX.ParamByName("pvipCard").AsString = sCDNR;
                    QueryX.Open();
                    // Only the first matching row's JE is used.
                    if (!QueryX.IsEmpty)
                    {
                        // JE is returned with default decimal formatting, not F2, so for example
                        // 100 becomes "100" and 12.5 becomes "12.5".
                        return QueryX.FieldByName("JE").AsDecimal.ToString();
                    }
                    QueryX.Close();

                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    msg = e.Message;
                    throw new MyDbException(e.Message, QueryX.SqlText);
                }
            }
            finally
            {
                DBCnn.Close();
            }


            // Reached when TEMPDATA had no row for the card. null here differs from the ""
            // returned for a member without a card.
            return null;
        }
    }
}
