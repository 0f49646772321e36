/*
 * Reads and writes CRM records keyed mostly by openid: store names, WX_ZLOG log rows, member ids,
 * card-type codes, yearly points, HYK_DJSQGZ rows, WX_WXTS texts and unbinding. Every method
 * except ChangeStrToPw gets a connection named "CRMDB" from CyDbConnManager, opens it, runs
 * parameterized statements through one CyQuery, copies the result into a value, string or
 * DataTable, and closes the connection in a finally block. No instance state is kept; the only
 * shared value is the static charset flag. Set_WX_ZLOG writes the rows that Find_WX_ZLOG counts.
 * Each out msg is only set to empty, so failures arrive as exceptions.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using BravaLia.Pub;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class HYK_Proc
    {
        /// <summary>
        /// Read once when the type is first used. Convert.ToBoolean turns a missing key (null) into
        /// false, but text that is not a boolean throws at that point. The flag is passed to every
        /// DbUtils string helper below.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// 门店名称（自建门店）
        /// </summary>
        /// <returns></returns>
        public DataTable FindTable_MDDY(out string msg)
        {
            msg = "";
            // The columns are added without a type, which a DataTable treats as string columns.
            DataTable dt = new DataTable();
            dt.Columns.Add("MDID");
            dt.Columns.Add("MDMC");
            //"CRMDB"对应web.config配置文件中的<add name="CRMDB" connectionString=""连接字符串" providerName="" />
            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                // An open failure is wrapped as MyDbException with the flag true and no SQL text.
                // Query failures later carry the statement instead.
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();
                    // Rows with MDID of zero or below are left out, and the rest come in ascending
                    // id order.
                    query.SQL.Add(" SELECT MDID,MDMC FROM MDDY where MDID>0 order by MDID");
                    query.Open();
                    // Eof/Next cursor loop that adds one DataRow per result row.
                    while (!query.Eof)
                    {
                        DataRow dr = dt.NewRow();
                        dr["MDID"] = query.FieldByName("MDID").AsInteger;
                        // MDMC is read by ordinal 1, the second selected column, so reordering the
                        // SELECT list would change which column is read here.
                        dr["MDMC"] = DbUtils.GetString(query.DataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        dt.Rows.Add(dr);
                        query.Next();
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    // A MyDbException passes through as it is. Any other exception is wrapped
                    // together with query.SqlText, so the failing statement travels with the
                    // error.
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                // Runs on success and on failure, so the connection is never left open after the
                // method returns.
                crmDbConn.Close();
            }
            return dt;
        }

        public bool Set_WX_ZLOG(out string msg,string openid, string dm)
        {
            msg = "";//接收返回的sql错误
            DataTable dt = new DataTable("UserDefNameTable");

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            // The WX_MENU lookup and the WX_ZLOG insert both run inside this one transaction.
            DbTransaction trans = crmDbConn.BeginTransaction();
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SetTrans(trans);
                    query.SQL.Clear();
                    query.Params.Clear();
                    // Resolves the code dm to its NBDM. If dm has no WX_MENU row, nothing is
                    // inserted, yet the transaction is still committed and the method returns
                    // true.
                    query.SQL.Add(" select NBDM from WX_MENU");
                    query.SQL.AddLine("where DM=:DM");
                    query.ParamByName("DM").AsString = dm;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        string nbdm = query.FieldByName("NBDM").AsString;
                        // The new row id comes from SeqGenerator under the key "WX_ZLOG".
                        int iId = SeqGenerator.GetSeq("WX_ZLOG");
                        query.SQL.Clear();
                        query.Params.Clear();
                        query.SQL.Add(" insert into WX_ZLOG");
                        query.SQL.AddLine(" (ID,NBDM,DJSJ,OPENID");                        
                        query.SQL.AddLine(" )values(");
                        // DJSJ takes the database's sysdate, the same clock Find_WX_ZLOG truncates
                        // when it counts today's rows.
                        query.SQL.AddLine(" :ID,:NBDM,sysdate,:OPENID)");
                       
                        query.ParamByName("ID").AsInteger = iId;
                        query.ParamByName("NBDM").AsString = nbdm;
                        query.ParamByName("OPENID").AsString = openid;
                        query.ExecSQL();
                    }

                    // Commits whether or not a row was inserted.
                    trans.Commit();
                    query.Close();
                }
                catch (Exception e)
                {
                    // Any failure, including a failed insert, undoes the transaction before the
                    // exception is rethrown.
                    trans.Rollback();
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            // Reached on every path that does not throw, so the result is always true.
            return true;
        }

        public bool Find_WX_ZLOG(out string msg, string openid, string dm)
        {
            msg = "";//接收返回的sql错误
            DataTable dt = new DataTable("UserDefNameTable");

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
           
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {

                    query.SQL.Clear();
                    query.Params.Clear();
                    // Same dm to NBDM lookup as Set_WX_ZLOG. An unknown dm skips straight to
                    // returning false.
                    query.SQL.Add(" select NBDM from WX_MENU");
                    query.SQL.AddLine("where DM=:DM");
                    query.ParamByName("DM").AsString = dm;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        string nbdm = query.FieldByName("NBDM").AsString;

                        query.SQL.Clear();
                        query.Params.Clear();
                        query.SQL.Add(" select count(*) as SL from WX_ZLOG");
                        // trunc on both sides compares calendar days, so only rows logged on the
                        // database server's current day are counted.
                        query.SQL.AddLine("where NBDM=:NBDM and OPENID=:OPENID and trunc(DJSJ)=trunc(sysdate)");

                        query.ParamByName("NBDM").AsString = nbdm;
                        query.ParamByName("OPENID").AsString = openid;

                        query.Open();
                        if (!query.IsEmpty)
                        {
                            int iCount = query.FieldByName("SL").AsInteger;
                            // True only for a count of exactly one. For example, no row today
                            // gives 0 and returns false, and two Set_WX_ZLOG calls on the same day
                            // give 2 and also return false.
                            if (iCount == 1)
                            {
                                return true;
                            }
                        }
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            // Reached when dm is unknown or the day's count is not 1.
            return false;
        }


        //查找会员id
        public int Find_HYID(out string msg,string openid)
        {
            msg = "";
            // -1 is returned when no HYK_HYXX row has this openid.
            int hyid = -1;
            DataTable dt = new DataTable("UserDefNameTable");

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();
                   
                    query.SQL.Add(" select HYID from HYK_HYXX where  OPENID=:OPENID");
                    query.ParamByName("OPENID").AsString = openid;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        hyid = query.FieldByName("HYID").AsInteger;
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return hyid;
        }

        public DateTime Find_SeverDate(out string msg)
        {
            msg = "";
            DateTime dt;
            // Stays default(DateTime), that is DateTime.MinValue, if the query returns no row.
            dt = new DateTime();
            DataTable dt1 = new DataTable("UserDefNameTable");

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();
                    // Oracle's sysdate from dual gives the database server's clock, not the web
                    // server's.
                    query.SQL.Add(" select sysdate as ts from dual ");
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        dt = query.FieldByName("ts").AsDateTime;
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return dt;
        }

        /// <summary>
        /// Masks the middle of a string with asterisks and keeps its length.
        /// </summary>
        public string ChangeStrToPw(string str)
        {
            //截取字符串变密码,由c#代理直接调用
            //逻辑隐藏大于4位字符串的中间几位
            if (str == null)
            {
                // Null comes back unchanged.
                return str;
            }
            if (str == "")
            {
                // The empty string comes back unchanged.
                return str;
            }
            string headstr = "";
            string endstr = "";
            string middlestr = "";
            int slength = str.Length;
            // Strings of 1 to 4 characters are not masked at all.
            if (slength <= 4)
            {
                return str;
            }
            // Strings of 5 to 10 characters keep 2 characters at each end. The loop runs slength-4
            // times, so "ABCDEFGH" (8) becomes "AB****GH".
            if (slength <= 10)
            {
                headstr = str.Substring(0, 2);
                endstr = str.Substring(str.Length - 2, 2);
                for (int i = 0; i <= slength - 4 - 1; i++)
                {
                    middlestr = middlestr + "*";
                }
            }
            else
            {
                // Strings over 10 characters keep 4 characters at each end with slength-8 stars.
                // For example, "ABCDEFGHIJKL" (12) becomes "ABCD****IJKL".
                headstr = str.Substring(0, 4);
                endstr = str.Substring(str.Length - 4, 4);
                for (int i = 0; i <= slength - 8 - 1; i++)
                {
                    middlestr = middlestr + "*";
                }
            }
            return headstr + middlestr + endstr;
        }


        //查询会员卡类型编码
        public string Find_HykNoQdm(out string msg,string hyktype)
        {
            msg = "";
            // Empty when HYKDEF has no row for the type.
            string qdm = "";

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" SELECT KHQDM FROM HYKDEF WHERE HYKTYPE=:HYKTYPE ");
                    // Convert.ToInt32 turns null into 0 and throws on non-numeric text. That throw
                    // happens inside the try, so it surfaces as a MyDbException carrying the SQL
                    // text.
                    query.ParamByName("HYKTYPE").AsInteger = Convert.ToInt32(hyktype);
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        qdm = query.FieldByName("KHQDM").AsString;
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return qdm;
        }


        //查询会员卡类型号字码
        public string Find_HykNoHZM(out string msg,string hyktype)
        {
            msg = "";
            // Same lookup as Find_HykNoQdm, but it returns KHHZM. It is empty when the type has no
            // row.
            string hzm = "";

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();
                    query.Params.Clear();
                    query.SQL.Add(" SELECT KHHZM FROM HYKDEF WHERE HYKTYPE=:HYKTYPE");
                    query.ParamByName("HYKTYPE").AsInteger = Convert.ToInt32(hyktype);
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        hzm = query.FieldByName("KHHZM").AsString;
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return hzm;
        }

        public string FindWX_no(string openid)
        {
            // Empty when WX_USER has no row for the openid.
            string wx_no = "";
            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            // The single SELECT runs in a transaction that is committed once the value is read and
            // rolled back on failure.
            DbTransaction trans = crmDbConn.BeginTransaction();
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SetTrans(trans);
                    query.SQL.Clear();
                    query.SQL.Add(" select WX_NO from WX_USER WHERE OPENID=:OPENID");
                    query.ParamByName("OPENID").AsString = openid;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        wx_no = query.FieldByName("WX_NO").AsString;
                    }

                    trans.Commit();
                    query.Close();
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return wx_no;
        }

        //查找消费金额
        public decimal Find_XFJE_Today(out string msg,string hyid)
        {
            msg = "";
            decimal dje;
            dje = 0;

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();
 
                    // Sums S.JE over HYK_XFJL rows with STATUS=1 for the member, joined to their
                    // HYK_XFJL_ZFFS lines whose SHZFFS entry has TYPE 11. The WHERE clause has no
                    // date condition.
                    query.SQL.Add(" select sum(S.JE) JE from HYK_XFJL L,HYK_XFJL_ZFFS S,SHZFFS F  ");
                    query.SQL.AddLine(" where L.XFJLID=S.XFJLID and S.ZFFSID=F.SHZFFSID and L.STATUS=1 and L.HYID=:HYID and F.TYPE = 11");
                    // hyid is bound as a string parameter.
                    query.ParamByName("HYID").AsString = hyid;
                    query.Open();

                    
                    // An aggregate without GROUP BY always yields one row, so this branch runs
                    // even when no records match and JE is NULL.
                    if (!query.IsEmpty)
                    {
                        dje = query.FieldByName("JE").AsDecimal;

                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return dje;
        }

        public DataTable FindTable_SJCJJE(out string msg,string hyktype, decimal xfje)
        {
            msg = "";
            DataTable dt = new DataTable();

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();

                    // SJCJJE is computed in SQL as SJQDJE minus xfje, with xfje's text put
                    // directly into the statement. For example, SJQDJE 5000 and xfje 1200.50 give
                    // 3799.50.
                    query.SQL.Add(" select A.HYKTYPE,A.HYKTYPE_NEW,A.SJYJJE,A.SJQDJE,A.SJQDJE-"+xfje+" AS SJCJJE");
                    query.SQL.AddLine(" ,B.HYKNAME ");
                    query.SQL.AddLine(" from HYK_DJSQGZ A,HYKDEF B ");
                    // Joins each HYK_DJSQGZ row for the given HYKTYPE to the HYKDEF row of its
                    // HYKTYPE_NEW to fetch that type's HYKNAME.
                    query.SQL.AddLine(" where A.HYKTYPE_NEW=B.HYKTYPE AND A.HYKTYPE=:HYKTYPE");
                    query.SQL.AddLine(" order by A.HYKTYPE ,A.HYKTYPE_NEW");
                    query.ParamByName("HYKTYPE").AsString = hyktype;
                    
                    query.Open();

                    // With no rows, the DataTable returned is the one created above, which has no
                    // columns.
                    if (!query.IsEmpty)
                    {
                        dt = query.GetDataTable();
                        
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return dt;
        }


        //查找会员年度积分
        public DataTable FindTable_YEAR_JF(out string msg,string hyid,string nd)
        {
            msg = "";
            DataTable dt = new DataTable();
            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    dt.Columns.Add("Y_JF");
                    dt.Columns.Add("Y_LJJF");
                    dt.Columns.Add("XFJE");
                    query.SQL.Clear();
                    // Y_JF adds CLJF_JS and CLJF_JS_LS with NULL treated as 0. For example, 120
                    // and NULL give 120. In Y_LJJF only CLJF_JS is defaulted, so a NULL CLJF makes
                    // Y_LJJF NULL.
                    query.SQL.Add("select (nvl(CLJF_JS,0)+nvl(CLJF_JS_LS,0)) as Y_JF,(CLJF+nvl(CLJF_JS,0)) as Y_LJJF,XFJE ");
                    query.SQL.AddLine("from HYK_JFYEAR where HYID=:HYID and ND=:ND");
                    query.ParamByName("HYID").AsString = hyid;
                    query.ParamByName("ND").AsString = nd;
                    query.Open();
                    // Adds at most one row, taken from the current row after Open.
                    if (!query.IsEmpty)
                    {

                        DataRow dr = dt.NewRow();
                        // Values are stored as "N"-formatted display strings in the current
                        // culture. Under en-US, 1234.5 becomes "1,234.50".
                        dr["Y_JF"] = query.FieldByName("Y_JF").AsDecimal.ToString("N");
                        dr["Y_LJJF"] = query.FieldByName("Y_LJJF").AsDecimal.ToString("N");
                        dr["XFJE"] = query.FieldByName("XFJE").AsDecimal.ToString("N");
                        dt.Rows.Add(dr);

                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return dt;
        }

        //解绑
        public bool CancelBind_ByOpenid(out string msg, string openid)
        {
            // isSucceed becomes true only after the OPENID update hits a row and the WX_CANCELHYXX
            // insert runs. hyid stays 0 when no member is found.
            msg = ""; bool isSucceed = false; int hyid = 0; string openidln = ""; string hyk_no = ""; int Hyktype = 0;
            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                // The logged DJSJ is fetched from the database server before any transaction
                // starts.
                DateTime DJSJ = CyDbSystem.GetDbServerTime(query);
                // The operator id and name come from appSettings. A missing "userid" converts to
                // 0, while non-numeric text throws outside the inner try, unwrapped, although
                // finally still closes the connection.
                int dJR = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["userid"]);
                string dJrMc = System.Configuration.ConfigurationManager.AppSettings["username"];
                /***查找要解绑的openid***/
                query.SQL.Clear();
                query.Params.Clear();
                // Captures the member's fields before OPENID is cleared, because the log row needs
                // them afterwards.
                query.SQL.Add(" select HYID,OPENID,HYK_NO,HYKTYPE from HYK_HYXX WHERE OPENID=:OPENID");
                query.ParamByName("OPENID").AsString = openid;
                query.Open();
                if (!query.IsEmpty)
                {
                    hyid = query.FieldByName("HYID").AsInteger;
                    openidln = query.FieldByName("OPENID").AsString;
                    hyk_no = query.FieldByName("HYK_NO").AsString;
                    Hyktype = query.FieldByName("HYKTYPE").AsInteger;
                }
                /***执行解绑操作操作***/
                if (hyid > 0)
                {
                    // A transaction is started only when a member with HYID above 0 was found.
                    // Otherwise the method returns false without writing anything.
                    DbTransaction trans = crmDbConn.BeginTransaction();
                    try
                    {
                        query.SetTrans(trans);
                        /***解除会员绑定信的动作***/
                        query.SQL.Clear();
                        query.Params.Clear();
                        // Clears OPENID on every HYK_HYXX row with this openid, not just the row
                        // read above. The affected-row count decides whether the log row is
                        // written.
                        query.SQL.Add(" UPDATE HYK_HYXX SET OPENID=NULL WHERE OPENID=:OPENID");
                        query.ParamByName("OPENID").AsString = openid;
                        if (query.ExecSQL() >= 1 )
                        {
                            /***写取消微信过信息的表***/
                            int jlbh = SeqGenerator.GetSeq("WX_CANCELHYXX");
                            query.SQL.Clear();
                            query.Params.Clear();
                            // Assigning SQL.Text replaces the whole statement before the remaining
                            // lines are appended.
                            query.SQL.Text = " insert into WX_CANCELHYXX    ";
                            query.SQL.AddLine(" (JLBH,HYID,OPENID, DJSJ, DJR, DJRMC,HYK_NO,HYKTYPE");
                            query.SQL.AddLine(" )VALUES(");
                            query.SQL.AddLine(" :pJLBH,:pHYID,:pOPENID,:DJSJ,:pDJR,:pDJRMC,:pHYK_NO,:pHYKTYPE)");
                            query.ParamByName("pJLBH").AsInteger = jlbh;
                            query.ParamByName("pHYID").AsInteger = hyid;
                            query.ParamByName("pOPENID").AsString = openidln;
                            query.ParamByName("DJSJ").AsDateTime = DJSJ;
                            query.ParamByName("pDJR").AsInteger = dJR;
                            // DJRMC is bound through DbUtils with the charset flag and 40, not
                            // through ParamByName.
                            DbUtils.AddStrInputParameterAndValue(query.Command, 40, "pDJRMC", dJrMc, V_CrmDbCharSetIsNotChinese);
                            query.ParamByName("pHYK_NO").AsString = hyk_no;
                            query.ParamByName("pHYKTYPE").AsInteger = Hyktype;

                            query.ExecSQL();
                            isSucceed = true;

                        }
                        // If the update touched no row, the empty transaction is rolled back and
                        // false is returned.
                        if (isSucceed) { trans.Commit(); }
                        else { trans.Rollback(); }
                    }

                    catch (Exception e)
                    {
                        trans.Rollback();
                        if (e is MyDbException)
                        {
                            throw e;
                        }
                        throw new MyDbException(e.Message, query.SqlText);
                    }
                }
                query.Close();
            }
            finally
            {
                crmDbConn.Close();
            }
            return isSucceed;
        }


        //查找微信提示信息
        public string FindString_WenXinTiShi(int type)
        {
            string wxts = ""; 

            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();

                    query.SQL.Add(" select WXTS from WX_WXTS WHERE  TYPE=:TYPE");
                    query.ParamByName("TYPE").AsInteger = type;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        // Reads ordinal 0 through DbUtils.GetString with the charset flag and 300.
                        // It returns empty when TYPE has no row.
                        wxts = DbUtils.GetString(query.DataReader, 0, V_CrmDbCharSetIsNotChinese, 300);
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return wxts;
        }

        //查询标识名称
        public string Find_NBDM(string key)
        {
            string resultstr = "";
            DbConnection crmDbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDbConn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDbConn);
                try
                {
                    query.SQL.Clear();

                    query.SQL.Add(" select MC from WX_NBDMDEF where  NBDM=:NBDM");
                    query.ParamByName("NBDM").AsString = key;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        // Same read as FindString_WenXinTiShi, but on WX_NBDMDEF.MC.
                        resultstr = DbUtils.GetString(query.DataReader, 0, V_CrmDbCharSetIsNotChinese, 300);
                    }
                    else
                    {
                        // A missing key returns this fixed message rather than an empty string.
                        resultstr = "未定义此内部代码";

                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                crmDbConn.Close();
            }
            return resultstr;
        }
    }
}
