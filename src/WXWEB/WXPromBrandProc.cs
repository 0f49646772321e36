/*
 * Reads rows of the WX_SB table into BrandDetailList objects and hands them back through out
 * parameters in four shapes: every row ordered by INX, rows grouped under the upper-cased first
 * character of YWM, the first row flagged BJ_SHOW=1, and the row for one SBID. Each public method
 * opens its own "CRMDB" connection from CyDbConnManager, runs its queries one after another on a
 * single DbCommand and StringBuilder, and closes the connection in a finally block. A true return
 * comes with an empty msg. A failed open skips every query, and any later exception sets msg plus
 * an ErrorMsg carrying the exception text, with the SQL text added unless it is a MyDbException.
 * The two show methods also run a per-row count against WX_SBDYJL for the caller's openId and
 * store it in isLove.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Configuration;
using System.Collections.Generic;
using BravaLia.Pub;


namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class WXPromBrandProc
    {
        /// <summary>
        /// Read once, when the class is first used. Convert.ToBoolean turns a missing AppSettings
        /// key (null) into false and throws FormatException on text other than true or false, which
        /// would surface as a TypeInitializationException at first use. The value goes to every
        /// DbUtils.GetString call as its third argument.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Wrapper returned by GetBrandList, GetBrandShow and GetBrandShowOne. Each of them
        /// allocates BrandList only after the connection opens, so a true result gives a list that
        /// is possibly empty, while a failed open leaves it null.
        /// </summary>
        public class BrandProcList
        {
            public List<BrandDetailList> BrandList;
        }
        public class BrandProcLetter
        {
            public List<BrandProcListLetter> BrandListLetter;
        }
        /// <summary>
        /// One group built by GetBrandListByLetter. Letter comes from the first column of the group
        /// query and SL from its count column. BrandList is filled by a second query run for that
        /// letter.
        /// </summary>
        public class BrandProcListLetter
        {
            public string Letter = string.Empty;
            public int SL;
            public List<BrandDetailList> BrandList;
        }
        /// <summary>
        /// One WX_SB row. Fields are filled by SELECT position, 0 for SBID through 12 for YWM, so
        /// every query here must keep that column order. isLove is not a WX_SB column: it stays 0
        /// unless GetBrandShow or GetBrandShowOne sets it from a WX_SBDYJL count.
        /// </summary>
        public class BrandDetailList
        {
            public int Sbid;
            public int Flid;
            public string Sbmc = string.Empty;
            public string Img = string.Empty;
            public string Logo = string.Empty;
            public string Content = string.Empty;
            public string Dz = string.Empty;
            public string Phone = string.Empty;
            public string Ip = string.Empty;
            public int Inx;
            public int Bj_tj;
            public int BJ_SHOW;
            public string YWM = string.Empty;
            public int isLove;
            }
        #region "获取品牌列表清单"
        /// <summary>
        /// Returns every WX_SB row ordered by INX. On success BrandList holds all rows, or none if
        /// the table is empty. On a failed connection BrandList is left null and the method returns
        /// false.
        /// </summary>
        public static bool GetBrandList(out string msg, out string ErrorMsg, out BrandProcList BrandProcList)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            BrandProcList = new BrandProcList();
            BrandDetailList BrandDetailList = new BrandDetailList();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            try
            {
                conn.Open();
            }
            catch (Exception Exp)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + Exp.Message;
            }
            // A failed open leaves msg non-empty, so no query runs and the finally below is not
            // reached; the method falls through to return false.
            if (msg.Length == 0)
            {
                try
                {
                    if (BrandProcList.BrandList == null) BrandProcList.BrandList = new List<BrandDetailList>();

                    //品牌列表
                    sb.Length = 0;
                    // where 1=1 adds no filter, so the whole table is read.
                    sb.Append(" select SBID,FLID,SBMC,IMG,LOGO,CONTENT,DZ,PHONE,IP,INX,BJ_TJ,BJ_SHOW,YWM from WX_SB where 1=1");
                    sb.Append(" order by INX");
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    while (Reader.Read())
                    {
                        BrandDetailList = new BrandDetailList();
                        // Indexes must track the SELECT list above; inserting a column there
                        // shifts every later index.
                        BrandDetailList.Sbid = DbUtils.GetInt(Reader, 0);
                        BrandDetailList.Flid = DbUtils.GetInt(Reader, 1);
                        BrandDetailList.Sbmc = DbUtils.GetString(Reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Img = DbUtils.GetString(Reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Logo = DbUtils.GetString(Reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Content = DbUtils.GetString(Reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Dz = DbUtils.GetString(Reader, 6, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Phone = DbUtils.GetString(Reader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Ip = DbUtils.GetString(Reader, 8, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Inx = DbUtils.GetInt(Reader, 9);
                        BrandDetailList.Bj_tj = DbUtils.GetInt(Reader, 10);
                        BrandDetailList.BJ_SHOW = DbUtils.GetInt(Reader, 11);
                        BrandDetailList.YWM = DbUtils.GetString(Reader, 12, V_CrmDbCharSetIsNotChinese, 200);
                        BrandProcList.BrandList.Add(BrandDetailList);
                    }
                    Reader.Close();
                    
                }
                catch (Exception Exp)
                {
                    msg = "微信服务处理出错";
                    // Any failure after the connection opened lands here. msg keeps only the short
                    // text, while ErrorMsg gets the exception message and, for anything other than
                    // MyDbException, the failing SQL from cmd.CommandText.
                    if (Exp is MyDbException)
                    {
                        ErrorMsg = msg + " " + Exp.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + Exp.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    // Runs on success and failure alike, but only when the open succeeded, since
                    // it sits inside the msg check.
                    conn.Close();
                }
            }
                // True exactly when msg is still empty. Callers show msg to the user and use
                // ErrorMsg for detail.
                return (msg.Length == 0);
        }
        #endregion

        #region "获取品牌按照字母排序清单"
        /// <summary>
        /// Groups WX_SB by the upper-cased first character of YWM. A first query lists each group
        /// and its count in letter order. Then one query per group fetches that group's rows
        /// ordered by INX, so N distinct first characters cost N+1 queries on one connection. Each
        /// query reuses cmd, and each reader is closed before the next ExecuteReader.
        /// </summary>
        public static bool GetBrandListByLetter(out string msg, out string ErrorMsg, out BrandProcLetter BrandProcLetter)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            BrandProcLetter = new BrandProcLetter();
            BrandProcListLetter BrandProcListLetter = new BrandProcListLetter();
            BrandDetailList BrandDetailList = new BrandDetailList();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            try
            {
                conn.Open();
            }
            catch (Exception Exp)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + Exp.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (BrandProcLetter.BrandListLetter == null) BrandProcLetter.BrandListLetter = new List<BrandProcListLetter>();
                    if(BrandProcListLetter.BrandList==null)BrandProcListLetter.BrandList= new List<BrandDetailList>();

                    //品牌列表字母列表LELLTER
                    sb.Length = 0;
                    // substr(YWM,1,1) takes the first character, so YWM values starting 'a' and
                    // 'A' both land in group 'A'.
                    sb.Append(" select Upper(substr(YWM,1,1)) LETTER,count(*) from WX_SB ");
                    sb.Append(" group by Upper(substr(YWM,1,1))");
                    sb.Append(" order by Upper(substr(YWM,1,1))");
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    while (Reader.Read())
                    {
                        // Each group gets its BrandList in the loop below, not here.
                        BrandProcListLetter = new BrandProcListLetter();
                        BrandProcListLetter.Letter = DbUtils.GetString(Reader, 0, V_CrmDbCharSetIsNotChinese, 200);
                        BrandProcListLetter.SL = DbUtils.GetInt(Reader, 1);
                        BrandProcLetter.BrandListLetter.Add(BrandProcListLetter);
                    }
                    Reader.Close();

                    //详细清单
                    for (int i = 0; i < BrandProcLetter.BrandListLetter.Count; i++)
                    {
                        // Groups from the first loop carry a null BrandList, so it is allocated
                        // here before rows are added.
                        if (BrandProcLetter.BrandListLetter[i].BrandList == null) BrandProcLetter.BrandListLetter[i].BrandList = new List<BrandDetailList>();
                        //列表
                        string letter = BrandProcLetter.BrandListLetter[i].Letter;
                        sb.Length = 0;
                        // Doubling single quotes keeps a quote character inside the literal. The
                        // null-letter group, read as an empty letter, is matched by is null.
                        sb.Append(" select SBID,FLID,SBMC,IMG,LOGO,CONTENT,DZ,PHONE,IP,INX,BJ_TJ,BJ_SHOW,YWM from WX_SB where Upper(substr(YWM,1,1))").Append(string.IsNullOrEmpty(letter) ? " is null" : "='" + letter.Replace("'", "''") + "'");
                        // Inside a group, rows follow INX order, as in GetBrandList.
                        sb.Append(" order by INX");
                        cmd.CommandText = sb.ToString();
                        Reader = cmd.ExecuteReader();
                        while (Reader.Read())
                        {
                            BrandDetailList = new BrandDetailList();
                            BrandDetailList.Sbid = DbUtils.GetInt(Reader, 0);
                            BrandDetailList.Flid = DbUtils.GetInt(Reader, 1);
                            BrandDetailList.Sbmc = DbUtils.GetString(Reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Img = DbUtils.GetString(Reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Logo = DbUtils.GetString(Reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Content = DbUtils.GetString(Reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Dz = DbUtils.GetString(Reader, 6, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Phone = DbUtils.GetString(Reader, 7, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Ip = DbUtils.GetString(Reader, 8, V_CrmDbCharSetIsNotChinese, 200);
                            BrandDetailList.Inx = DbUtils.GetInt(Reader, 9);
                            BrandDetailList.Bj_tj = DbUtils.GetInt(Reader, 10);
                            BrandDetailList.BJ_SHOW = DbUtils.GetInt(Reader, 11);
                            BrandDetailList.YWM = DbUtils.GetString(Reader, 12, V_CrmDbCharSetIsNotChinese, 200);
                            // Rows go to the group at index i, so the letter order from the first
                            // query is kept.
                            BrandProcLetter.BrandListLetter[i].BrandList.Add(BrandDetailList);
                        }
                        Reader.Close();
                    }
                }
                catch (Exception Exp)
                {
                    msg = "微信服务处理出错";
                    if (Exp is MyDbException)
                    {
                        ErrorMsg = msg + " " + Exp.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + Exp.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }
        #endregion

        #region "获取品牌精选 单位展示"
        /// <summary>
        /// Returns at most one WX_SB row with BJ_SHOW=1 and sets its isLove from WX_SBDYJL for
        /// openId. With no order by, which flagged row comes first is up to the database. When no
        /// row is flagged, BrandList is empty and the method still returns true.
        /// </summary>
        public static bool GetBrandShow(out string msg, out string ErrorMsg, out BrandProcList BrandProcList, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            BrandProcList = new BrandProcList();
            BrandDetailList BrandDetailList = new BrandDetailList();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            try
            {
                conn.Open();
            }
            catch (Exception Exp)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + Exp.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (BrandProcList.BrandList == null) BrandProcList.BrandList = new List<BrandDetailList>();

                    //列表
                    sb.Length = 0;
                    sb.Append(" select SBID,FLID,SBMC,IMG,LOGO,CONTENT,DZ,PHONE,IP,INX,BJ_TJ,BJ_SHOW,YWM from WX_SB where BJ_SHOW=1");   
                    // rownum<=1 caps the result at one row, so a single Read below is enough.
                    sb.Append(" and rownum<=1");
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    if(Reader.Read())
                    {
                        BrandDetailList = new BrandDetailList();
                        BrandDetailList.Sbid = DbUtils.GetInt(Reader, 0);
                        BrandDetailList.Flid = DbUtils.GetInt(Reader, 1);
                        BrandDetailList.Sbmc = DbUtils.GetString(Reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Img = DbUtils.GetString(Reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Logo = DbUtils.GetString(Reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Content = DbUtils.GetString(Reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Dz = DbUtils.GetString(Reader, 6, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Phone = DbUtils.GetString(Reader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Ip = DbUtils.GetString(Reader, 8, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Inx = DbUtils.GetInt(Reader, 9);
                        BrandDetailList.Bj_tj = DbUtils.GetInt(Reader, 10);
                        BrandDetailList.BJ_SHOW = DbUtils.GetInt(Reader, 11);
                        BrandDetailList.YWM = DbUtils.GetString(Reader, 12, V_CrmDbCharSetIsNotChinese, 200);
                        BrandProcList.BrandList.Add(BrandDetailList);
                    }
                    Reader.Close();

                    // Runs at most once here, because BrandList holds zero or one row.
                    for (int i = 0; i < BrandProcList.BrandList.Count; i++)
                    {
                        //是否赞过 STATUS
                        sb.Length = 0;
                        // Counts WX_SBDYJL rows with STATUS=0 for this SBID and the caller's
                        // openId. The count goes straight into isLove, so 0 means no match and
                        // values above 1 appear if several rows match.
                        sb.Append(" select count(*) from WX_SBDYJL where STATUS=0 and SBID=").Append(BrandProcList.BrandList[i].Sbid);
                        // Single quotes in openId are doubled so they stay inside the literal. A
                        // null openId appends nothing, leaving OPENID=''.
                        sb.Append(" and OPENID='").Append(openId == null ? null : openId.Replace("'", "''")).Append("'");
                        cmd.CommandText = sb.ToString();
                        Reader = cmd.ExecuteReader();
                        if (Reader.Read())
                        {
                            // count(*) without group by always yields one row, so this Read
                            // succeeds whenever the query runs.
                            BrandProcList.BrandList[i].isLove = DbUtils.GetInt(Reader, 0);
                        }
                        Reader.Close();
                    }

                }
                catch (Exception Exp)
                {
                    msg = "微信服务处理出错";
                    if (Exp is MyDbException)
                    {
                        ErrorMsg = msg + " " + Exp.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + Exp.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }
        #endregion

        #region "展示产品"
        /// <summary>
        /// Loads the WX_SB rows whose SBID equals the parsed SBID and sets each one's isLove from
        /// WX_SBDYJL for openId. SBID must be a decimal integer string: Int32.Parse runs before any
        /// try block, so null, non-numeric or out-of-range input throws to the caller instead of
        /// returning false. No matching row gives an empty list and a true result.
        /// </summary>
        public static bool GetBrandShowOne(out string msg, out string ErrorMsg, out BrandProcList BrandProcList, string SBID,string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            BrandProcList = new BrandProcList();
            Int32 pSBID = Int32.Parse(SBID);
            BrandDetailList BrandDetailList = new BrandDetailList();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader Reader = null;
            try
            {
                conn.Open();
            }
            catch (Exception Exp)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + Exp.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (BrandProcList.BrandList == null) BrandProcList.BrandList = new List<BrandDetailList>();

                    //列表
                    sb.Length = 0;
                    // pSBID is an Int32, so appending it adds only digits and an optional minus
                    // sign to the SQL text.
                    sb.Append(" select SBID,FLID,SBMC,IMG,LOGO,CONTENT,DZ,PHONE,IP,INX,BJ_TJ,BJ_SHOW,YWM from WX_SB where SBID=").Append(pSBID);
                    cmd.CommandText = sb.ToString();
                    Reader = cmd.ExecuteReader();
                    // A while loop rather than an if, so every row with that SBID is returned, and
                    // each gets its own isLove count below.
                    while (Reader.Read())
                    {
                        BrandDetailList = new BrandDetailList();
                        BrandDetailList.Sbid = DbUtils.GetInt(Reader, 0);
                        BrandDetailList.Flid = DbUtils.GetInt(Reader, 1);
                        BrandDetailList.Sbmc = DbUtils.GetString(Reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Img = DbUtils.GetString(Reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Logo = DbUtils.GetString(Reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Content = DbUtils.GetString(Reader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Dz = DbUtils.GetString(Reader, 6, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Phone = DbUtils.GetString(Reader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Ip = DbUtils.GetString(Reader, 8, V_CrmDbCharSetIsNotChinese, 200);
                        BrandDetailList.Inx = DbUtils.GetInt(Reader, 9);
                        BrandDetailList.Bj_tj = DbUtils.GetInt(Reader, 10);
                        BrandDetailList.BJ_SHOW = DbUtils.GetInt(Reader, 11);
                        BrandDetailList.YWM = DbUtils.GetString(Reader, 12, V_CrmDbCharSetIsNotChinese, 200);
                        BrandProcList.BrandList.Add(BrandDetailList);
                    }
                    Reader.Close();

                    // Same per-row count as in GetBrandShow. It runs after the reader above is
                    // closed, so cmd can execute again.
                    for (int i = 0; i < BrandProcList.BrandList.Count; i++)
                    {
                        //是否赞过 STATUS
                        sb.Length = 0;
                        sb.Append(" select count(*) from WX_SBDYJL where STATUS=0 and SBID=").Append(BrandProcList.BrandList[i].Sbid);
                        sb.Append(" and OPENID='").Append(openId == null ? null : openId.Replace("'", "''")).Append("'");
                        cmd.CommandText = sb.ToString();
                        Reader = cmd.ExecuteReader();
                        if (Reader.Read())
                        {
                            BrandProcList.BrandList[i].isLove = DbUtils.GetInt(Reader, 0);
                        }
                        Reader.Close();
                    }

                }
                catch (Exception Exp)
                {
                    msg = "微信服务处理出错";
                    if (Exp is MyDbException)
                    {
                        ErrorMsg = msg + " " + Exp.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + Exp.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return (msg.Length == 0);
        }
        #endregion

    }
}
