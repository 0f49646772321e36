/*
 * Loads the menu categories of one restaurant, or of all restaurants, from the CRMDB database into
 * a list of WXCaiPin rows. GetMenuList opens a connection, builds a query that joins the category
 * table to the restaurant table, and turns each row read into one WXCaiPin. Connection and query
 * failures do not escape as exceptions: they set msg and ErrorMsg, and the method returns false.
 */
using System;
using System.Collections.Generic;
using System.Text;

using DbUtils = BravaLia.Pub.DbUtils;
using CyQuery = BravaLia.Pub.CyQuery;
using MyDbException = BravaLia.Pub.MyDbException;
using CyDbConnManager = BravaLia.Pub.CyDbConnManager;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    /// <summary>
    /// Menu category row; GetMenuList returns one per category.
    /// </summary>
    public class WXCaiPin
    {
        /// <summary>
        /// Read once, when the type is first used, and passed to DbUtils.GetString for text
        /// columns; Convert.ToBoolean turns a missing setting (null) into false.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);//数据库是否采用非中文字符集

        public int iCPLXID;
        public int iCTID;
        public string sCPLXNAME = String.Empty;

        public static bool GetMenuList(out string msg, out string ErrorMsg, out List<WXCaiPin> menuList, string CTID)
        {
            msg = String.Empty;
            ErrorMsg = String.Empty;
            menuList = new List<WXCaiPin>();
            // int.Parse runs before any try block, so a non-numeric CTID throws instead of giving
            // a false return; the value -1 means no restaurant filter.
            int ctId = int.Parse(CTID);
            System.Data.Common.DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            System.Data.Common.DbCommand comm = conn.CreateCommand();
            StringBuilder strSql = new StringBuilder();

            System.Data.Common.DbDataReader dr = null;

            try
            {
                conn.Open();
            }
            catch (Exception exc)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + exc.Message;
            }

            // msg is non-empty here only if Open failed, in which case the query is skipped and
            // the method returns false.
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;

                    strSql.Append(" select A.CPLXID,A.CPLXNAME,A.CTID from CY_CTXXDY B,CY_CPLXDY A where A.CTID=B.CTID ");
                    if (ctId != -1)
                    {
                        // ctId is an int, so only digits are appended; for example CTID "7" adds "
                        // and A.CTID=7", and "-1" leaves the filter off so categories of every
                        // restaurant in CY_CTXXDY are returned.
                        strSql.Append(" and A.CTID=").Append(ctId);
                    }
                    strSql.Append(" order by A.CPLXID");
                    comm.CommandText = strSql.ToString();
                    dr = comm.ExecuteReader();

                    // One entry per category in CPLXID order; with no rows the list stays empty.
                    while (dr.Read())
                    {
                        WXCaiPin item = new WXCaiPin();
                        menuList.Add(item);
                        item.iCPLXID = DbUtils.GetInt(dr, 0);
                        item.sCPLXNAME = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                        item.iCTID = DbUtils.GetInt(dr, 2);
                    }
                    dr.Close();
                }
                catch (Exception exc)
                {
                    msg = "微信服务处理出错";
                    // A MyDbException's message is reported on its own; for any other exception
                    // the SQL text is appended as well, to help locate the failing statement.
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + comm.CommandText;
                    }
                }
                finally
                {
                    // Runs on success and on failure alike, so the connection opened above is
                    // always released once the query step has started.
                    conn.Close();
                }
            }

            // Success is judged only by msg being empty; on failure menuList may still hold the
            // rows read before the error.
            return msg.Length == 0;
        }
    }
}
