/*
 * Supplies store information for WeChat pages in two ways. An instance caches the whole WX_MDDY
 * store table in StoreList: the list is loaded on the first GetStoreList or GetStoreDetail call,
 * under a lock on the list itself, and kept for the life of the instance. CreateStoreList does
 * that load and throws MyDbException on failure. The static GetCityList and GetCityMDList instead
 * query on every call, fill the nested CityList and CityMDList types, and report failures through
 * msg, ErrorMsg and a false return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DbUtils = BravaLia.Pub.DbUtils;
using CyQuery = BravaLia.Pub.CyQuery;
using MyDbException = BravaLia.Pub.MyDbException;
using CyDbConnManager = BravaLia.Pub.CyDbConnManager;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WXPromStorePool
    {
        /// <summary>
        /// Read once per type and passed to DbUtils.GetString to decide how text columns are
        /// decoded.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);//数据库是否采用非中文字符集
        /// <summary>
        /// Cache for this instance and also the lock object. An empty list means "not loaded", so
        /// if the table has no rows it is queried again on every call.
        /// </summary>
        List<WeiXinStoreInformation> StoreList = new List<WeiXinStoreInformation>();
        /// <summary>
        /// 微信门店列表
        /// </summary>
        /// <returns></returns>
        public List<WeiXinStoreInformation> GetStoreList()
        {
            // Holding the lock across the check and the load keeps two concurrent first callers
            // from both loading and appending every store twice.
            lock (StoreList)
            {
                if (StoreList.Count <= 0)
                {
                    CreateStoreList();
                }

                // Returns the cached list itself rather than a copy, so changes made by a caller
                // are seen by later callers.
                return StoreList;
            }
        }

        /// <summary>
        /// 微信门店详细信息。
        /// </summary>
        /// <param name="StoreId"></param>
        /// <returns></returns>
        public WeiXinStoreInformation GetStoreDetail(int StoreId)
        {
            lock (StoreList)
            {
                if (StoreList.Count <= 0)
                {
                    CreateStoreList();
                }
                // Linear scan under the lock; the first store with a matching id is returned, and
                // null when none matches, for example StoreId 12 with no such row.
                foreach (WeiXinStoreInformation Item in StoreList)
                {
                    if (Item.StoreId == StoreId)
                    {
                        return Item;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Appends to StoreList without clearing it and takes no lock of its own. GetStoreList and
        /// GetStoreDetail call it only while holding the lock and only when the list is empty, so a
        /// direct call on a loaded list adds a second copy of every row.
        /// </summary>
        public void CreateStoreList()
        {
            System.Data.Common.DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            System.Data.Common.DbCommand comm = conn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            try
            {
                conn.Open();
            }
            catch (Exception exc)
            {
                // An Open failure is rethrown as MyDbException, so callers of the getters see that
                // type for connection problems too.
                throw new MyDbException(exc.Message, true);
            }

            try
            {
                strSql.Length = 0;
                // No WHERE or ORDER BY, so every store is loaded, in whatever order the database
                // returns the rows.
                strSql.Append("select WX_MDID,MDMC,IMG,ADDRESS,SUBWAY,DRIVE,BUS,TIME,PHONE,PARK,YHXX,PAY,IP,MDNR,LAT,LEN,TITLE,CONTENT from WX_MDDY ");

                comm.CommandText = strSql.ToString();
                // Rows are added as they are read; if a read fails midway the partial list is
                // dropped below, so the next call loads it again.
                System.Data.Common.DbDataReader dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    WeiXinStoreInformation item = new WeiXinStoreInformation();
                    // Reader indexes follow the select list: 0 is WX_MDID, 1 is MDMC, and so on up
                    // to 17 for CONTENT. Reordering the columns requires renumbering every read.
                    item.StoreId = DbUtils.GetInt(dr, 0);
                    item.StoreName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                    // IMG (index 2) and IP (index 12) are read without the charset flag or a
                    // length, unlike the other text columns.
                    item.Picture = DbUtils.GetString(dr, 2);
                    item.Address = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 200);
                    item.Subway = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 200);
                    item.Drive = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                    item.Bus = DbUtils.GetString(dr, 6, V_CrmDbCharSetIsNotChinese, 200);
                    item.Times = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 200);
                    item.Phone = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 200);
                    item.Park = DbUtils.GetString(dr, 9, V_CrmDbCharSetIsNotChinese, 200);
                    item.Yhxx = DbUtils.GetString(dr, 10, V_CrmDbCharSetIsNotChinese, 200);
                    item.Pay = DbUtils.GetString(dr, 11, V_CrmDbCharSetIsNotChinese, 200);
                    item.Ip = DbUtils.GetString(dr, 12);
                    // MDNR is read with a limit of 400, while the other limited text columns use
                    // 200.
                    item.Content = DbUtils.GetString(dr, 13, V_CrmDbCharSetIsNotChinese, 400);
                    // LAT and LEN are read as doubles into MapLat and MapLen.
                    item.MapLat = DbUtils.GetDouble(dr, 14);
                    item.MapLen = DbUtils.GetDouble(dr, 15);
                    item.MapTitle = DbUtils.GetString(dr, 16, V_CrmDbCharSetIsNotChinese, 200);
                    item.MapContent = DbUtils.GetString(dr, 17, V_CrmDbCharSetIsNotChinese, 200);
                    StoreList.Add(item);
                }
                dr.Close();
            }
            catch (Exception exc)
            {
                StoreList.Clear();
                // A MyDbException is passed on as it is; any other exception is wrapped together
                // with the SQL text that was running.
                if (exc is MyDbException)
                {
                    throw exc;
                }
                throw new MyDbException(exc.Message, comm.CommandText);
            }
            finally
            {
                conn.Close();
            }
        }


        #region 门店菜单

        /// <summary>
        /// Result types for the city and store menus. Their lists start null and are filled by the
        /// static methods below.
        /// </summary>
        public class CityList
        {
            public List<CityDetailList> CityDetailList;
        }


        public class CityDetailList
        {
            public int ID;
            public string NAME = String.Empty;
        }


        public class CityMDList
        {
            public List<CityMDDetailList> CityMDDetailList;
        }

        /// <summary>
        /// Carries the same fields as WeiXinStoreInformation plus CSMC, which takes the city NAME
        /// from the join in GetCityMDList.
        /// </summary>
        public class CityMDDetailList
        {
            public int StoreId;
            public string StoreName = String.Empty;
            public string Picture = String.Empty;//门店图片
            public string Address = String.Empty;
            public string Subway = String.Empty;
            public string Drive = String.Empty;
            public string Bus = String.Empty;
            public string Times = String.Empty;
            public string Phone = String.Empty;
            public string Park = String.Empty;
            public string Yhxx = String.Empty;
            public string Pay = String.Empty;
            public string Ip = String.Empty;
            public string Content = String.Empty;
            public double MapLat;
            public double MapLen;
            public string MapContent = String.Empty;
            public string MapTitle = String.Empty;
            public string CSMC = String.Empty;

        }


        /// <summary>
        /// Returns every CITY row ordered by ID. Nothing is cached, so each call queries the
        /// database.
        /// </summary>
        public static bool GetCityList(out string msg, out string ErrorMsg, out CityList CityList)
        {
             msg = String.Empty;
             ErrorMsg = String.Empty;
             // Created before connecting, so the out value is never null; its CityDetailList stays
             // null, however, if Open fails.
             CityList = new CityList();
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

            if (msg.Length == 0)
            {
                try
                {
                    // Always true here because CityList was just created, so the list is created
                    // on every successful connection.
                    if (CityList.CityDetailList == null)
                    {
                        CityList.CityDetailList = new List<CityDetailList>();
                    }

                    strSql.Length = 0;
                    // The "1=1" has no further conditions after it, so every city is selected.
                    strSql.Append(" select ID,NAME from CITY where 1=1 ");
                    strSql.Append(" order by ID");

                    comm.CommandText = strSql.ToString();
                    dr = comm.ExecuteReader();

                    while (dr.Read())
                    {
                        CityDetailList city = new CityDetailList();
                        CityList.CityDetailList.Add(city);

                        city.ID = DbUtils.GetInt(dr, 0);
                        city.NAME = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);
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
                        ErrorMsg = msg + " " + exc.Message + " " + comm.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }

            // True only when neither the connection step nor the query step set msg.
            return msg.Length == 0;
        }

        /// <summary>
        /// Returns stores joined to their city name, for one city or for all. CITYID goes through
        /// int.Parse outside any try, so non-numeric text throws, and -1 means no city filter.
        /// </summary>
        public static bool GetCityMDList(out string msg, out string ErrorMsg, out CityMDList CityMDList,string CITYID)
        {
            msg = String.Empty;
            ErrorMsg = String.Empty;
            CityMDList = new CityMDList();
            int cityId=int.Parse(CITYID);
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

            if (msg.Length == 0)
            {
                try
                {
                    if (CityMDList.CityMDDetailList == null)
                    {
                        CityMDList.CityMDDetailList = new List<CityMDDetailList>();
                    }

                    strSql.Length = 0;
                    // An inner join on A.CITYID=B.ID, so stores whose CITYID matches no CITY row
                    // are left out, unlike CreateStoreList, which reads every WX_MDDY row.
                    strSql.Append(" select A.WX_MDID,A.MDMC,A.IMG,A.ADDRESS,A.SUBWAY,A.DRIVE,A.BUS,A.TIME,A.PHONE,A.PARK,A.YHXX,A.PAY,A.IP,A.MDNR,A.LAT,A.LEN,A.TITLE,A.CONTENT,B.NAME as CSMC from WX_MDDY A,CITY B where A.CITYID=B.ID");
                    if (cityId != -1)
                    {
                        // cityId is an int, so only digits are appended; for example CITYID "3"
                        // adds " and A.CITYID=3".
                        strSql.Append(" and A.CITYID=").Append(cityId);
                    }
                    strSql.Append(" order by A.WX_MDID");

                    comm.CommandText = strSql.ToString();
                    dr = comm.ExecuteReader();

                    while (dr.Read())
                    {
                        CityMDDetailList store = new CityMDDetailList();
                        CityMDList.CityMDDetailList.Add(store);

                        store.StoreId = DbUtils.GetInt(dr, 0);
                        store.StoreName = DbUtils.GetString(dr, 1, V_CrmDbCharSetIsNotChinese, 200);
                        store.Picture = DbUtils.GetString(dr, 2);
                        store.Address = DbUtils.GetString(dr, 3, V_CrmDbCharSetIsNotChinese, 200);
                        store.Subway = DbUtils.GetString(dr, 4, V_CrmDbCharSetIsNotChinese, 200);
                        store.Drive = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, 200);
                        store.Bus = DbUtils.GetString(dr, 6, V_CrmDbCharSetIsNotChinese, 200);
                        store.Times = DbUtils.GetString(dr, 7, V_CrmDbCharSetIsNotChinese, 200);
                        store.Phone = DbUtils.GetString(dr, 8, V_CrmDbCharSetIsNotChinese, 200);
                        store.Park = DbUtils.GetString(dr, 9, V_CrmDbCharSetIsNotChinese, 200);
                        store.Yhxx = DbUtils.GetString(dr, 10, V_CrmDbCharSetIsNotChinese, 200);
                        store.Pay = DbUtils.GetString(dr, 11, V_CrmDbCharSetIsNotChinese, 200);
                        store.Ip = DbUtils.GetString(dr, 12);
                        store.Content = DbUtils.GetString(dr, 13, V_CrmDbCharSetIsNotChinese, 400);
                        store.MapLat = DbUtils.GetDouble(dr, 14);
                        store.MapLen = DbUtils.GetDouble(dr, 15);
                        store.MapTitle = DbUtils.GetString(dr, 16, V_CrmDbCharSetIsNotChinese, 200);
                        store.MapContent = DbUtils.GetString(dr, 17, V_CrmDbCharSetIsNotChinese, 200);
                        // Index 18 is B.NAME, aliased as CSMC in the select list.
                        store.CSMC = DbUtils.GetString(dr, 18, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dr.Close();
                }
                catch (Exception exc)
                {
                    // Same reporting as GetCityList: the SQL text is added only for exceptions
                    // that are not MyDbException.
                    msg = "微信服务处理出错";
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
                    conn.Close();
                }
            }

            return msg.Length == 0;
        }
        #endregion
    }
}
