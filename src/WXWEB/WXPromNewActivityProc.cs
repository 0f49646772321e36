/*
 * Reads activity, merchant, favorite and card-content records from the CRMDB database for a WeChat
 * micro-site, and records a member's favorite of a merchant. Each public method follows the same
 * steps: create a connection and command, open the connection, run one or more queries in order on
 * that same command, copy columns into a result object, and close the connection in finally.
 * Results come back through out parameters: msg holds a user-facing message, ErrorMsg adds the
 * exception text, and the bool return is true only when msg stayed empty. The list methods first
 * find the caller's store in WX_USER by openId; if none is found, they fall back to the lowest
 * store id in WX_MDDY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Data;
using System.Data.Common;
using BravaLia.Pub;
using System.Text;

using Newtonsoft.Json;

using BravaLia.CrmWeb.Prom.WeXin;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// All members are static, and the only field is the configuration flag below. Each call builds
    /// its own connection, command, SQL builder and reader, so calls hand nothing to each other
    /// through this class.
    /// </summary>
    public class WXPromNewActivityProc
    {
        /// <summary>
        /// Read once, when the class is first used. If the setting is missing,
        /// Convert.ToBoolean(null) gives false. Text other than "true" or "false" (in any letter
        /// case) throws, and that shows up as a type initialization failure. The flag is passed to
        /// DbUtils.GetString for the descriptive text columns, but not for the image, phone and IP
        /// columns.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        //基于微网站获取最新活动
        public static bool GetNewActivityList(out string msg, out string ErrorMsg, out NewActivity Activity, string openId)
        {
            // The out values are set before anything can fail, so callers get a non-null msg,
            // ErrorMsg and Activity even when the connection never opens.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            Activity = new NewActivity();


            // One command object is reused for every query in this method, so its CommandText and
            // Parameters must be reset between queries.
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                // A failure to open is caught here rather than thrown. msg becomes non-empty, the
                // whole query block is skipped, and the method returns false with the driver's
                // message in ErrorMsg.
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int storeId = 0;
                    //首先查找微代言人对应门店
                    strSql.Length = 0;
                    // Looks up the store tied to this openId. storeId stays 0 when no WX_USER row
                    // matches, and that triggers the fallback below.
                    strSql.Append(" select WX_MDID from WX_USER where OPENID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", " ");
                    dbQuery.CommandText = strSql.ToString();
                    // The value is bound under the same name that SpellSqlParameter wrote into the
                    // SQL just above; the two names must match.
                    AddStringInputParameter(dbQuery, "OPENID", openId);
                    dr = dbQuery.ExecuteReader();
                    if (dr.Read())
                    {
                        storeId = DbUtils.GetInt(dr, 0);
                    }
                    // The reader is closed before the command is run again for the next query.
                    dr.Close();
                    // Clears OPENID, so the fallback query, which has no placeholder, and the
                    // activity query run with only their own parameters.
                    dbQuery.Parameters.Clear();
                    //如果不存在，默认去最小门店ID
                    if (storeId == 0)
                    {
                        strSql.Length = 0;
                        // Rows are sorted ascending and only the first one is read, so the
                        // fallback is the smallest WX_MDID. For example, stores 3, 7 and 12 give
                        // 3. If WX_MDDY is empty, storeId stays 0 and the caller gets the "no
                        // store chosen" message.
                        strSql.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        dbQuery.CommandText = strSql.ToString();
                        dr = dbQuery.ExecuteReader();
                        if (dr.Read())
                        {
                            storeId = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                    }
                    //门店信息
                    if (storeId > 0)
                    {
                        // The DateTime returned by DbUtils.GetDbServerTime is used for both date
                        // bounds of the activity query.
                        DateTime sysDate = DbUtils.GetDbServerTime(dbQuery);
                        //根据门店ID获取门店对象
                        WeiXinStoreInformation storeInfo = PromRuleSearcher.WXStorePool.GetStoreDetail(storeId);
                        // If the pool has no entry for storeId, msg is set but the method goes on.
                        // The activity query still runs, so Activity can come back filled while
                        // the method returns false.
                        if (storeInfo != null)
                        {
                            Activity.StoreId = storeInfo.StoreId;
                            Activity.StoreName = storeInfo.StoreName;
                        }
                        else
                        {
                            msg = "您订阅的门店有误，请重新订阅门店p";
                        }

                        // Creates the list only when the NewActivity constructor left it null.
                        if (Activity.item == null)
                        {
                            Activity.item = new List<NewActivityItem>();
                        }
                        strSql.Length = 0;
                        // storeId is an int read from the database and is appended as a literal,
                        // so only the two date bounds are passed as parameters.
                        strSql.Append(" select ID,TYPE,NAME,DESCRIBE,TIMES,ADRESS,IMG,CONTENT from WX_NEWACTIVITYDEF where WX_MDID=").Append(storeId);
                        // Both ends are inclusive: an activity is listed when KSRQ <= sysDate and
                        // JSRQ >= sysDate. Two parameter names carry the same value because each
                        // placeholder has its own name.
                        strSql.Append(" and KSRQ<= ");
                        DbUtils.SpellSqlParameter(dbConn, strSql, "", "KSSJ", "");
                        strSql.Append(" and JSRQ>= ");
                        DbUtils.SpellSqlParameter(dbConn, strSql, "", "JSSJ", "");
                        // INX sets the display order of the returned items.
                        strSql.Append(" order by INX");
                        dbQuery.CommandText = strSql.ToString();

                        // The parameter collection holds only these two, since OPENID was cleared
                        // after the first query.
                        DbUtils.AddDatetimeInputParameterAndValue(dbQuery, "KSSJ", sysDate);
                        DbUtils.AddDatetimeInputParameterAndValue(dbQuery, "JSSJ", sysDate);


                        dr = dbQuery.ExecuteReader();
                        while (dr.Read())
                        {
                            // Columns are read by position, so the order of the SELECT list and
                            // these indexes must change together.
                            NewActivityItem item = new NewActivityItem();
                            item.Id = DbUtils.GetInt(dr, 0);
                            item.Type = DbUtils.GetInt(dr, 1);                            
                            item.Name = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 200);
                            item.Desctibe = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 200);
                            item.Times = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 200);
                            item.Address = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                            // Img is read without the charset flag or a size argument, unlike the
                            // text columns around it.
                            item.Img = DbUtils.GetString(dr, 6);
                            // Content gets a size argument of 10000; the other text columns here
                            // get 200.
                            item.Content = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 10000); 
                            Activity.item.Add(item);
                        }
                        dr.Close();

                    }
                    else
                    {
                        msg = "您目前还未选择门店，请先选择查看内容门店p";
                    }
                }
                catch (Exception exc)
                {
                    // Any failure after opening ends up here and shows a generic message. For
                    // MyDbException, ErrorMsg carries only the exception message; for other errors
                    // it also carries the last CommandText, for example the activity SQL if the
                    // third query failed. Items read before the failure stay in Activity.
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    // Runs on every path once the connection has opened.
                    dbConn.Close();
                }
            }
            // Returns true only if no message was set. A store-pool miss returns false with
            // ErrorMsg left empty.
            return (msg.Length == 0);
        }

        //活动详情
        public static bool GetNewActivityDetail(out string msg, out string ErrorMsg, out NewActivityItem Activity, string id)
        {
            // Loads one activity by ID, with no store or date filter. If no row matches, Activity
            // stays as constructed and the method still returns true, so callers have to inspect
            // its fields to tell.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            Activity = new NewActivityItem();


            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    // The id arrives as a string and is bound as a String parameter, exactly as
                    // the caller passed it.
                    strSql.Append(" select ID,TYPE,NAME,DESCRIBE,TIMES,ADRESS,IMG,CONTENT from WX_NEWACTIVITYDEF where ID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "ID", "");
                    // Only the first row is read, so if several rows share this ID, the one with
                    // the lowest INX is returned.
                    strSql.Append(" order by INX");
                    dbQuery.CommandText = strSql.ToString();
                    AddStringInputParameter(dbQuery, "ID", id);

                    dr = dbQuery.ExecuteReader();
                    // With no matching row, nothing is copied and msg stays empty.
                    if (dr.Read())
                    {
                        Activity.Id = DbUtils.GetInt(dr, 0);
                        Activity.Type = DbUtils.GetInt(dr, 1);                        
                        Activity.Name = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 200);
                        Activity.Desctibe = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 200);
                        Activity.Times = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 200);
                        Activity.Address = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                        Activity.Img = DbUtils.GetString(dr, 6);
                        Activity.Content = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 10000);
                    }
                    dr.Close();

                }
                catch (Exception exc)
                {
                    // Same error mapping as in the other methods: the SQL text is added to
                    // ErrorMsg only for exceptions that are not MyDbException.
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return (msg.Length == 0);
        }

        #region 优惠商户列表
        //基于微网站获取 优惠商户列表
        public static bool GetCompanyList(out string msg, out string ErrorMsg, out Company CompanyList,string openId)
        {
            // Lists the merchants of the caller's store. The store is found the same way as in
            // GetNewActivityList: first WX_USER by openId, then the lowest WX_MDID.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            CompanyList = new Company();


            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int storeId = 0;
                    //首先查找微代言人对应门店
                    strSql.Length = 0;
                    strSql.Append(" select WX_MDID from WX_USER where OPENID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", " ");
                    dbQuery.CommandText = strSql.ToString();
                    AddStringInputParameter(dbQuery, "OPENID", openId);
                    dr = dbQuery.ExecuteReader();
                    if (dr.Read())
                    {
                        storeId = DbUtils.GetInt(dr, 0);
                    }
                    dr.Close();
                    // Clears OPENID before the fallback and list queries, which use no parameters.
                    dbQuery.Parameters.Clear();
                    //如果不存在，默认去最小门店ID
                    if (storeId == 0)
                    {
                        strSql.Length = 0;
                        // As in the activity list, the first row of an ascending sort gives the
                        // smallest store id. An empty WX_MDDY leaves storeId at 0.
                        strSql.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        dbQuery.CommandText = strSql.ToString();
                        dr = dbQuery.ExecuteReader();
                        if (dr.Read())
                        {
                            storeId = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                    }
                    dr.Close();
                    //门店信息
                    if (storeId > 0)
                    {
                        //根据门店ID获取门店对象
                        WeiXinStoreInformation storeInfo = PromRuleSearcher.WXStorePool.GetStoreDetail(storeId);
                        
                        
                        // The same null check as in GetNewActivityList.
                        if (storeInfo != null)
                        {
                            CompanyList.StoreId = storeInfo.StoreId;
                            CompanyList.StoreName = storeInfo.StoreName;
                        }
                        else
                        {
                            // msg is set here, yet the merchant query below still runs, so
                            // CompanyList can hold items while the method returns false.
                            msg = "您订阅的门店有误，请重新订阅门店p";
                        }
                        

                        if (CompanyList.item == null)
                        {
                            // Creates the list only when the Company constructor left it null.
                            CompanyList.item = new List<CompanyItem>();
                        }
                        strSql.Length = 0;
                        // Has no parameters: storeId is appended as an integer. Unlike
                        // GetCompanyListNew, there is no BJ_SHOW or type filter, so every merchant
                        // of the store is returned in INX order.
                        strSql.Append(" select ID,SHMC,LOGO,IMG,CONTENT,DZ,PHONE,IP from WX_SH where WX_MDID=").Append(storeId).Append(" order by INX");
                        dbQuery.CommandText = strSql.ToString();

                        dr = dbQuery.ExecuteReader();
                        while (dr.Read())
                        {
                            // Columns are read by position and must match the SELECT list above.
                            CompanyItem item = new CompanyItem();
                            item.Id = DbUtils.GetInt(dr, 0);
                            // CompanyName gets a size argument of 100; Content gets 10000 and
                            // Address gets 200.
                            item.CompanyName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 100);
                            item.CompanyLittleImg = DbUtils.GetString(dr, 2);
                            item.Img = DbUtils.GetString(dr, 3);
                            item.Content = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 10000);
                            item.Address = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                            // Phone and Ip are read without the charset flag.
                            item.Phone = DbUtils.GetString(dr, 6);
                            item.Ip = DbUtils.GetString(dr, 7);
                            
                            CompanyList.item.Add(item);
                        }
                        dr.Close();

                    }
                    else
                    {
                        msg = "您目前还未选择门店，请先选择查看内容门店p";
                    }
                }
                catch (Exception exc)
                {
                    // Failures after opening are reported with a generic message; ErrorMsg adds
                    // the last SQL text only for exceptions that are not MyDbException.
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            // true only when msg stayed empty, whether or not any merchants were found.
            return (msg.Length == 0);
        }

        //基于微网站获取 优惠商户详情
        public static bool GetCompanyDetail(out string msg, out string ErrorMsg, out CompanyItem detail, string id)
        {
            // Loads one merchant by ID, together with the name of its store.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            detail = new CompanyItem();

            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {

                    strSql.Length = 0;
                    // An inner join with WX_MDDY supplies MDMC. A merchant whose WX_MDID has no
                    // WX_MDDY row returns no row, which leaves detail at its defaults while the
                    // method returns true.
                    strSql.Append("  select a.ID,a.SHMC,a.LOGO,a.IMG,a.CONTENT,a.DZ,a.PHONE,a.IP,b.MDMC from WX_SH a,WX_MDDY b where a.WX_MDID=b.WX_MDID and a.ID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "ID", " ");
                    dbQuery.CommandText = strSql.ToString();
                    // The id is bound as a String parameter under the name ID used in the SQL.
                    AddStringInputParameter(dbQuery, "ID", id);

                    dr = dbQuery.ExecuteReader();
                    if (dr.Read())
                    {
                        detail.Id = DbUtils.GetInt(dr, 0);
                        detail.CompanyName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 100);
                        detail.CompanyLittleImg = DbUtils.GetString(dr, 2);
                        detail.Img = DbUtils.GetString(dr, 3);
                        detail.Content = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 10000);
                        detail.Address = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);                                              
                        detail.Phone = DbUtils.GetString(dr, 6);
                        detail.Ip = DbUtils.GetString(dr, 7);
                        // StoreName comes from the joined column at index 8, after the eight WX_SH
                        // columns.
                        detail.StoreName = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dr.Close();

                }
                catch (Exception exc)
                {
                    // Same error mapping as the other methods.
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return (msg.Length == 0);
        }

        //基于微网站获取 优惠商户列表
        public static bool GetCompanyListNew(out string msg, out string ErrorMsg, out Company CompanyList, string openId,string lx)
        {
            // Extends GetCompanyList with a merchant-type filter, the BJ_SHOW visibility
            // condition, nine extra columns and a favorite count for each merchant.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            CompanyList = new Company();


            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int storeId = 0;
                    //首先查找微代言人对应门店
                    strSql.Length = 0;
                    strSql.Append(" select WX_MDID from WX_USER where OPENID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", " ");
                    dbQuery.CommandText = strSql.ToString();
                    // The OPENID value is bound here and then cleared after this query, before the
                    // fallback and list queries.
                    AddStringInputParameter(dbQuery, "OPENID", openId);
                    dr = dbQuery.ExecuteReader();
                    if (dr.Read())
                    {
                        storeId = DbUtils.GetInt(dr, 0);
                    }
                    dr.Close();
                    dbQuery.Parameters.Clear();
                    //如果不存在，默认去最小门店ID
                    if (storeId == 0)
                    {
                        strSql.Length = 0;
                        // Fallback to the smallest WX_MDID when the user has no store; an empty
                        // table leaves storeId at 0.
                        strSql.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        dbQuery.CommandText = strSql.ToString();
                        dr = dbQuery.ExecuteReader();
                        if (dr.Read())
                        {
                            storeId = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                    }
                    dr.Close();
                    //门店信息
                    if (storeId > 0)
                    {
                        //根据门店ID获取门店对象
                        WeiXinStoreInformation storeInfo = PromRuleSearcher.WXStorePool.GetStoreDetail(storeId);
                        if (storeInfo != null)
                        {
                            CompanyList.StoreId = storeInfo.StoreId;
                            CompanyList.StoreName = storeInfo.StoreName;
                        }
                        else
                        {
                            // msg is set but the list and count queries below still run.
                            msg = "您订阅的门店有误，请重新订阅门店p";
                        }

                        if (CompanyList.item == null)
                        {
                            CompanyList.item = new List<CompanyItem>();
                        }
                        strSql.Length = 0;
                        // Only merchants with BJ_SHOW=1 in the resolved store are listed.
                        strSql.Append(" select ID,SHMC,LOGO,IMG,CONTENT,DZ,PHONE,IP,SHLX,TITLE,HDZT,LAT,LEN,RJDJ,YYSJ,MAPTITLE,MAPCONTENT from WX_SH where BJ_SHOW=1 and WX_MDID=").Append(storeId);
                        // "-1" means no type filter. Any other value, including null, adds SHLX =
                        // parameter. A null lx is bound as DBNull, and under standard SQL
                        // comparison SHLX = NULL matches no rows.
                        if (lx != "-1")
                        {
                            strSql.Append(" and SHLX=");
                            DbUtils.SpellSqlParameter(dbConn, strSql, "", "SHLX", "");
                            // The parameter can be added before CommandText is set; all that
                            // matters is that it is present when the reader is executed.
                            AddStringInputParameter(dbQuery, "SHLX", lx);
                        }
                        strSql.Append(" order by INX");
                        dbQuery.CommandText = strSql.ToString();

                        dr = dbQuery.ExecuteReader();
                        while (dr.Read())
                        {
                            CompanyItem item = new CompanyItem();
                            item.Id = DbUtils.GetInt(dr, 0);
                            item.CompanyName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 100);
                            item.CompanyLittleImg = DbUtils.GetString(dr, 2);
                            item.Img = DbUtils.GetString(dr, 3);
                            item.Content = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 10000);
                            item.Address = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                            item.Phone = DbUtils.GetString(dr, 6);
                            item.Ip = DbUtils.GetString(dr, 7);
                            // shlx is read as an int; lat, len and rjdj are read through
                            // GetDouble.
                            item.shlx = DbUtils.GetInt(dr, 8);
                            item.title = DbUtils.GetString(dr, 9, V_CrmDbCharSetIsNotChinese, 200);
                            item.hdzt = DbUtils.GetString(dr, 10, V_CrmDbCharSetIsNotChinese, 200);
                            item.lat = DbUtils.GetDouble(dr, 11);
                            item.len = DbUtils.GetDouble(dr, 12);
                            item.rjdj = DbUtils.GetDouble(dr, 13);
                            item.yysj = DbUtils.GetString(dr, 14, V_CrmDbCharSetIsNotChinese, 200);
                            item.maptitle = DbUtils.GetString(dr, 15, V_CrmDbCharSetIsNotChinese, 200);
                            // Columns 9 to 16 exist only in this query, so the indexes here differ
                            // from those in GetCompanyList.
                            item.mapcontent = DbUtils.GetString(dr, 16, V_CrmDbCharSetIsNotChinese, 200);
                            
                            CompanyList.item.Add(item);
                        }
                        dr.Close();
                        // Clears the optional SHLX parameter, because the count query below uses
                        // no placeholders.
                        dbQuery.Parameters.Clear();

                        //获取商户的收藏次数
                       
                        for (int i = 0; i < CompanyList.item.Count; i++)
                        {
                            strSql.Length = 0;
                            // Runs one count query per merchant, with the merchant Id appended as
                            // an integer. For example, 5 merchants cost 5 extra queries after the
                            // store lookup and the list query.
                            strSql.Append(" select count(*) from WX_LMSH_LOVE where SHID=").Append(CompanyList.item[i].Id);
                            dbQuery.CommandText = strSql.ToString();

                            dr = dbQuery.ExecuteReader();
                            if (dr.Read())
                            {
                                // scrs is the number of WX_LMSH_LOVE rows for this merchant,
                                // counted across all users.
                                CompanyList.item[i].scrs = DbUtils.GetInt(dr, 0);
                            }
                            dr.Close();
                        }
                        
                    }
                    else
                    {
                        // Reached when neither WX_USER nor WX_MDDY yielded a store id above 0.
                        msg = "您目前还未选择门店，请先选择查看内容门店p";
                    }
                }
                catch (Exception exc)
                {
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return (msg.Length == 0);
        }
        //基于微网站获取 优惠商户详情
        public static bool GetCompanyDetailNew(out string msg, out string ErrorMsg, out CompanyItem detail, string id,string openId)
        {
            // Loads one merchant like GetCompanyDetail, and adds the extra columns, the merchant's
            // total favorite count and whether this openId has favorited it.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            detail = new CompanyItem();

            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {

                    strSql.Length = 0;
                    // Has 19 columns, which must stay in step with the indexes below; YHHDJS is
                    // last and gets a size argument of 10000.
                    strSql.Append("  select a.ID,a.SHMC,a.LOGO,a.IMG,a.CONTENT,a.DZ,a.PHONE,a.IP,b.MDMC,a.SHLX,a.TITLE,a.HDZT,a.LAT,a.LEN,a.RJDJ,a.YYSJ,a.MAPTITLE,a.MAPCONTENT,a.YHHDJS from WX_SH a,WX_MDDY b where a.WX_MDID=b.WX_MDID and a.ID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "ID", " ");
                    dbQuery.CommandText = strSql.ToString();
                    AddStringInputParameter(dbQuery, "ID", id);

                    dr = dbQuery.ExecuteReader();
                    // With no matching row, detail keeps its defaults, but the two count queries
                    // below still run.
                    if (dr.Read())
                    {
                        detail.Id = DbUtils.GetInt(dr, 0);
                        detail.CompanyName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 100);
                        detail.CompanyLittleImg = DbUtils.GetString(dr, 2);
                        detail.Img = DbUtils.GetString(dr, 3);
                        detail.Content = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 10000);
                        detail.Address = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Phone = DbUtils.GetString(dr, 6);
                        detail.Ip = DbUtils.GetString(dr, 7);
                        detail.StoreName = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 200);
                        detail.shlx = DbUtils.GetInt(dr, 9);
                        detail.title = DbUtils.GetString(dr, 10, V_CrmDbCharSetIsNotChinese, 200);
                        detail.hdzt = DbUtils.GetString(dr, 11, V_CrmDbCharSetIsNotChinese, 200);
                        detail.lat = DbUtils.GetDouble(dr, 12);
                        detail.len = DbUtils.GetDouble(dr, 13);
                        detail.rjdj = DbUtils.GetDouble(dr, 14);
                        detail.yysj = DbUtils.GetString(dr, 15, V_CrmDbCharSetIsNotChinese, 200);
                        detail.maptitle = DbUtils.GetString(dr, 16, V_CrmDbCharSetIsNotChinese, 200);
                        detail.mapcontent = DbUtils.GetString(dr, 17, V_CrmDbCharSetIsNotChinese, 200);
                        // yhhdjs gets a size argument of 10000, like Content.
                        detail.yhhdjs=DbUtils.GetString(dr, 18, V_CrmDbCharSetIsNotChinese, 10000);
                    }
                    dr.Close();
                    // Clears the ID parameter so that only SHID is bound to the count query.
                    dbQuery.Parameters.Clear();

                    //获取商户的收藏次数

                        strSql.Length = 0;
                        // Counts the favorites of this merchant across all users. An id with no
                        // favorites gives 0.
                        strSql.Append(" select count(*) from WX_LMSH_LOVE where SHID=");
                        DbUtils.SpellSqlParameter(dbConn, strSql, "", "SHID", "");
                        dbQuery.CommandText = strSql.ToString();
                        AddStringInputParameter(dbQuery, "SHID", id);

                        dr = dbQuery.ExecuteReader();
                        if (dr.Read())
                        {
                            detail.scrs = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                        // Must clear before SHID is added again below; otherwise the command would
                        // hold two parameters with that name.
                        dbQuery.Parameters.Clear();
                        strSql.Length = 0;
                        strSql.Append(" select count(*) from WX_LMSH_LOVE where SHID=");
                        DbUtils.SpellSqlParameter(dbConn, strSql, "", "SHID", "");
                        // Counts this user's favorites of this merchant: 0 means not favorited,
                        // and any positive value means favorited.
                        strSql.Append(" and OPENID=");
                        DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", "");
                        dbQuery.CommandText = strSql.ToString();
                        AddStringInputParameter(dbQuery, "SHID", id);
                        // Parameters are added in the same order as their placeholders, SHID then
                        // OPENID.
                        AddStringInputParameter(dbQuery, "OPENID", openId);

                        dr = dbQuery.ExecuteReader();
                        if (dr.Read())
                        {
                            // isLove stores the raw count, not a 0/1 flag.
                            detail.isLove = DbUtils.GetInt(dr, 0);
                        }
                        dr.Close();
                }
                catch (Exception exc)
                {
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return (msg.Length == 0);
        }
        #endregion

        //会员收藏操作
        public static bool SetWX_SHLovebyID(out string msg, out string ErrorMsg, string openId,string shid)
        {
            // Records that a member favorites a merchant. It requires a member row for the openId,
            // refuses a second favorite of the same merchant, and then inserts inside a
            // transaction.
            msg = string.Empty;
            ErrorMsg = string.Empty;

            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // The database time is read first; it becomes the DJSJ value of the inserted
                    // row.
                    DateTime sysDate = DbUtils.GetDbServerTime(dbQuery);

                    int hyid = 0;
                    strSql.Length = 0;
                    // Membership is looked up in HYK_HYXX by openId. No row, or a HYID of 0 or
                    // less, rejects the request.
                    strSql.Append("select HYID from HYK_HYXX");
                    strSql.Append(" where OPENID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", "");
                    dbQuery.CommandText = strSql.ToString();
                    AddStringInputParameter(dbQuery, "OPENID", openId);

                    dr = dbQuery.ExecuteReader();
                    if (dr.Read())
                    {
                        hyid = DbUtils.GetInt(dr, 0);
                    }
                    dr.Close();
                    dbQuery.Parameters.Clear();

                    if (hyid <= 0)
                    {
                        msg = "您不是会员，无法进行收藏操作，请前往我的会员卡进行开卡/绑卡操作";
                        // Returning from inside the try still runs the finally block, so the
                        // connection is closed. ErrorMsg stays empty, because this is a business
                        // rejection, not an error.
                        return false;
                    }

                    int savedCount = 0;
                    strSql.Length = 0;
                    // Checks whether the pair (SHID, OPENID) already exists. Its two parameters
                    // are left on the command until the insert clears them.
                    strSql.Append(" select count(*) from WX_LMSH_LOVE where  SHID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "SHID", "");
                    strSql.Append("  and OPENID=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", "");
                    dbQuery.CommandText = strSql.ToString();
                    AddStringInputParameter(dbQuery, "SHID", shid);
                    AddStringInputParameter(dbQuery, "OPENID", openId);

                    dr = dbQuery.ExecuteReader();
                    if (dr.Read())
                    {
                        savedCount = DbUtils.GetInt(dr, 0);
                    }
                    dr.Close();

                    if (savedCount > 0)
                    {
                        msg = "此联盟商户您已经收藏过";
                        // A repeated favorite returns false with only msg set.
                        return false;
                    }

                    if (msg.Length == 0)
                    {
                        // The transaction is started on the open connection. The command must be
                        // enlisted in it, as the next line does, before executing inside it.
                        DbTransaction sqlTrans = dbConn.BeginTransaction();
                        try
                        {
                            dbQuery.Transaction = sqlTrans;
                            // Required: SHID and OPENID from the duplicate check are still on the
                            // command, and the same names are added again below.
                            dbQuery.Parameters.Clear();
                            strSql.Length = 0;
                            strSql.Append("insert into WX_LMSH_LOVE(OPENID,SHID,DJSJ,HYID)");
                            strSql.Append("values(");
                            DbUtils.SpellSqlParameter(dbConn, strSql, "", "OPENID", "");
                            DbUtils.SpellSqlParameter(dbConn, strSql, ",", "SHID", "");
                            DbUtils.SpellSqlParameter(dbConn, strSql, ",", "DJSJ", "");
                            // hyid is an int read from the database and is appended as a literal,
                            // after the three bound values.
                            strSql.Append(",").Append(hyid);
                            strSql.Append(")");
                            dbQuery.CommandText = strSql.ToString();
                            AddStringInputParameter(dbQuery, "OPENID", openId);
                            AddStringInputParameter(dbQuery, "SHID", shid);
                            // DJSJ uses the time read at the start of this method.
                            DbUtils.AddDatetimeInputParameterAndValue(dbQuery, "DJSJ", sysDate);
                            dbQuery.ExecuteNonQuery();

                            if (msg.Length > 0)
                            {
                                sqlTrans.Rollback();
                            }
                            else
                            {
                                sqlTrans.Commit();
                            }
                        }
                        catch (Exception exp)
                        {
                            // Rolls back the insert and rethrows. The outer catch then sets msg
                            // and ErrorMsg, so the method returns false.
                            sqlTrans.Rollback();
                            throw exp;
                        }
                    }
                    
                }
                catch (Exception exc)
                {
                    // Same error mapping as the read methods: the SQL text is added only for
                    // exceptions that are not MyDbException.
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return (msg.Length == 0);
        }
        #region 大学生省钱卡详情
        //基于大学生省钱卡详情
        public static bool GetDXNKDetail(out string msg, out string ErrorMsg, out CompanyItem detail, string id,string openId)
        {
            // Loads a content record from WX_NKNRDEF. The id argument is matched against the TYPE
            // column, not ID. The result reuses CompanyItem but fills only Type, Name, Img_NK and
            // NR.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            detail = new CompanyItem();

            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbQuery = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dr = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception e)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + e.Message;
            }
            if (msg.Length == 0)
            {
                try
                {

                    strSql.Length = 0;
                    strSql.Append("SELECT TYPE,BT,IMG,NR FROM WX_NKNRDEF WHERE TYPE=");
                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "TYPE", " ");
                    dbQuery.CommandText = strSql.ToString();
                    // The value is bound as a String parameter under the name TYPE used in the
                    // SQL.
                    AddStringInputParameter(dbQuery, "TYPE", id);

                    dr = dbQuery.ExecuteReader();
                    // Reads only the first row. There is no ORDER BY, so if several rows share a
                    // TYPE, which one comes back is up to the database.
                    if (dr.Read())
                    {
                        detail.Type = DbUtils.GetInt(dr, 0);
                        detail.Name = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);                        
                        // Unlike the other image columns in this class, Img_NK is read with the
                        // charset flag and a size argument of 255.
                        detail.Img_NK = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, 255);                        
                        detail.NR = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 10000);                        
                    }
                    // With no matching row, detail keeps its defaults and the method returns true.
                    dr.Close();

                }
                catch (Exception exc)
                {
                    // Same error mapping as the other methods.
                    msg = "微信服务处理出错";
                    if (exc is MyDbException)
                    {
                        ErrorMsg = msg + " " + exc.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + exc.Message + " " + dbQuery.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return (msg.Length == 0);
        }
        #endregion

        //添加字符串输入参数
        private static void AddStringInputParameter(DbCommand dbQuery, string name, string value)
        {
            // The parameter is created through the command, so it is of the provider type that
            // matches the connection. Its DbType is always String, so numeric keys such as ID,
            // SHID and TYPE are passed as text too.
            DbParameter param = dbQuery.CreateParameter();
            param.ParameterName = name;
            param.DbType = DbType.String;
            // A null value is sent as DBNull.Value, which is how a database null is passed through
            // an ADO.NET parameter.
            param.Value = (object)value ?? DBNull.Value;
            // Added to the command's shared collection. Callers clear that collection between
            // queries because the same names, such as SHID and OPENID, are added again.
            dbQuery.Parameters.Add(param);
        }
    }
}
