/*
 * Supplies data for the WeChat navigation page and the new-goods list, each read from CRMDB on a
 * connection opened and closed within the call. GetNavigation takes one WX_NAVIGATIONDEF row with
 * BJ_TY=0 and the requested LX. By that row's ID it fills three lists, each ordered by INX: large
 * images from WX_NAVIGATIONDEFITEM, small tiles from WX_NAVIGATIONDEF_DETAIL and sale images from
 * WX_NAVIGATIONDEF_SHOW. GetNewGoods returns the WX_SP rows with BJ_SHOW=1 in INX order. Both
 * report errors through msg and ErrorMsg and return true only when msg stays empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using BravaLia.Pub;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class WXPromNAVIGATIONProc
    {
        /// <summary>
        /// 导航数据
        /// </summary>
        public class NAVIGATION
        {
            public int ID;
            public string Name = string.Empty;

            /// <summary>
            /// 类型
            /// </summary>
            public int LX;

            /// <summary>
            /// 个性化导航大图
            /// </summary>
            public List<NAVIGATIONItem> item;

            /// <summary>
            /// 个性化导航小图
            /// </summary>
            public List<NAVIGATIONDETAIL> itemDetail;

            /// <summary>
            /// 特卖导航图
            /// </summary>
            public List<NAVIGATIONSHOW> itemShow;
        }

        /// <summary>
        /// One large-image row from WX_NAVIGATIONDEFITEM, filled from TURNID, INX, IMG and URL.
        /// </summary>
        public class NAVIGATIONItem
        {
            public int ID;

            /// <summary>
            /// 链接类型
            /// </summary>
            public int TurnID;

            /// <summary>
            /// 序号
            /// </summary>
            public int Inx;

            /// <summary>
            /// 图片图片
            /// </summary>
            public string Img = string.Empty;

            /// <summary>
            /// 链接
            /// </summary>
            public string Url = string.Empty;

        }

        /// <summary>
        /// One small tile from WX_NAVIGATIONDEF_DETAIL, filled from NAVIID, INX, NAME, VIEWNAME,
        /// IMG and URL.
        /// </summary>
        public class NAVIGATIONDETAIL
        {
            public int ID;

            /// <summary>
            /// 导航编号
            /// </summary>
            public int NaviId;

            /// <summary>
            /// 序号
            /// </summary>
            public int Inx;

            public string Name = string.Empty;
            
            /// <summary>
            /// 一级模块标题
            /// </summary>
            public  string ViewName=string.Empty;

            public string Img = string.Empty;

            public string Url = string.Empty;
        }

        /// <summary>
        /// One sale-image row from WX_NAVIGATIONDEF_SHOW, filled from SHOWID, INX, SHOWNAME, IMG
        /// and URL.
        /// </summary>
        public class NAVIGATIONSHOW
        {
            public int ID;
            /// <summary>
            /// 导航编号
            /// </summary>
            public int ShowId;

            /// <summary>
            /// 序号
            /// </summary>
            public int Inx;

            public string ShowName = string.Empty;
            
            public string Img = string.Empty;

            public string Url = string.Empty;
        }

        public static bool GetNavigation(out string msg, out string ErrorMsg, out NAVIGATION NavigationList, string LX)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            NavigationList = new NAVIGATION();
            // LX must be integer text. int.Parse runs before any try block, so a null or
            // non-numeric value throws to the caller instead of setting msg. The string itself,
            // not the parsed number, is what is appended to the SQL below.
            NavigationList.LX = int.Parse(LX);
            DbConnection Conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbCommand = Conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader dbReader = null; //数据读取器  
            try
            {
                Conn.Open();
            }
            catch (Exception error)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + error.Message;
            }
            if (msg.Length == 0)
            {
                try
                {    
                    //取数据
                    if (NavigationList.item == null)
                    {
                        NavigationList.item = new List<NAVIGATIONItem>();
                    }
                    if (NavigationList.itemDetail == null)
                    {
                        NavigationList.itemDetail = new List<NAVIGATIONDETAIL>();
                    }
                    if (NavigationList.itemShow == null)
                    {
                        NavigationList.itemShow = new List<NAVIGATIONSHOW>();
                    }
                    sb.Length = 0;
                    sb.Append(" select ID,NAME from WX_NAVIGATIONDEF where BJ_TY=0 and LX=").Append(LX);
                    // rownum<=1 is an Oracle row limit applied without an ORDER BY, so when
                    // several rows match, this query does not fix which one is used.
                    sb.Append(" and rownum<=1");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    // If no definition row matches, ID stays 0 and Name stays empty, and the three
                    // detail queries below run with ID=0.
                    while (dbReader.Read())
                    {
                        NavigationList.ID = DbUtils.GetInt(dbReader, 0);
                        NavigationList.Name = DbUtils.GetString(dbReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                    }
                    dbReader.Close();
                    //1大图
                    sb.Length = 0;
                    sb.Append(" select TURNID,INX,IMG,URL from WX_NAVIGATIONDEFITEM where ID=").Append(NavigationList.ID);
                    sb.Append(" order by INX");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    while (dbReader.Read())
                    {
                        NAVIGATIONItem item = new NAVIGATIONItem();
                        // The item is added before its fields are set; the list holds the
                        // reference, so the values filled in afterwards still appear in it.
                        NavigationList.item.Add(item);
                        item.TurnID = DbUtils.GetInt(dbReader, 0);
                        item.Inx = DbUtils.GetInt(dbReader, 1);
                        item.Img = DbUtils.GetString(dbReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        item.Url = DbUtils.GetString(dbReader, 3, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dbReader.Close();
                    //2小图
                    sb.Length = 0;
                    // Detail rows are selected by the definition's ID; NAVIID is only copied into
                    // NaviId.
                    sb.Append(" select NAVIID,INX,NAME,VIEWNAME,IMG,URL from WX_NAVIGATIONDEF_DETAIL where ID=").Append(NavigationList.ID);
                    sb.Append(" order by INX");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    while (dbReader.Read())
                    {
                        NAVIGATIONDETAIL detail = new NAVIGATIONDETAIL();
                        NavigationList.itemDetail.Add(detail);
                        detail.NaviId = DbUtils.GetInt(dbReader, 0);
                        detail.Inx = DbUtils.GetInt(dbReader, 1);
                        detail.Name = DbUtils.GetString(dbReader, 2, V_CrmDbCharSetIsNotChinese, 100);
                        detail.ViewName = DbUtils.GetString(dbReader, 3, V_CrmDbCharSetIsNotChinese, 100);
                        detail.Img = DbUtils.GetString(dbReader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Url = DbUtils.GetString(dbReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dbReader.Close();
                    //特卖
                    sb.Length = 0;
                    // Sale images use the same ID key, with SHOWID copied into ShowId.
                    sb.Append(" select SHOWID,INX,SHOWNAME,IMG,URL from WX_NAVIGATIONDEF_SHOW where ID=").Append(NavigationList.ID);
                    sb.Append(" order by INX");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    while (dbReader.Read())
                    {
                        NAVIGATIONSHOW detail = new NAVIGATIONSHOW();
                        NavigationList.itemShow.Add(detail);
                        detail.ShowId = DbUtils.GetInt(dbReader, 0);
                        detail.Inx = DbUtils.GetInt(dbReader, 1);
                        detail.ShowName = DbUtils.GetString(dbReader, 2, V_CrmDbCharSetIsNotChinese, 100);
                        detail.Img = DbUtils.GetString(dbReader, 3, V_CrmDbCharSetIsNotChinese, 100);
                        detail.Url = DbUtils.GetString(dbReader, 4, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dbReader.Close();
                }
                catch (Exception error)
                {
                    msg = "微信服务处理出错";
                    if (error is MyDbException)
                    {
                        ErrorMsg = msg + " " + error.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + error.Message + " " + dbCommand.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
             
            // Returns true even when nothing matched; in that case callers see ID 0 and empty
            // lists.
            return (msg.Length == 0);
        }

        /// <summary>
        /// Wrapper for the GetNewGoods result; itemGoods is created only after the connection
        /// opens, so it is null when Open fails.
        /// </summary>
        public class NEWGOODS
        {
            public List<GOODSItem> itemGoods;
        }

        /// <summary>
        /// One WX_SP row. SPMC is filled from the SPJC column through the alias in the query.
        /// </summary>
        public class GOODSItem
        {
            public int WX_MDID;
            public int SPID;
            public string SPDM = string.Empty;
            public string SPMC = string.Empty;
            public string SPJG = string.Empty;
            public string LOGO = string.Empty;
        }

        /// <summary>
        /// 新品推荐ds
        /// </summary>
        public static bool GetNewGoods(out string msg, out string ErrorMsg, out NEWGOODS NEWGOODSList)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            NEWGOODSList = new NEWGOODS();
            DbConnection Conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbCommand = Conn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            DbDataReader dbReader = null; //数据读取器  
            try
            {
                Conn.Open();
            }
            catch (Exception error)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + error.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (NEWGOODSList.itemGoods == null)
                    {
                        NEWGOODSList.itemGoods = new List<GOODSItem>();
                    }
                    sb.Length = 0;
                    // The select order is SPDM, SPMC, SPJG, WX_MDID, LOGO, SPID; the reader
                    // indexes 0 to 5 below follow this order, not the field order of GOODSItem.
                    sb.Append(" select SPDM,SPJC SPMC,SPJG,WX_MDID,LOGO,SPID from WX_SP where BJ_SHOW=1");
                    sb.Append(" order by INX");
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    while (dbReader.Read())
                    {
                        GOODSItem item = new GOODSItem();
                        NEWGOODSList.itemGoods.Add(item);
                        item.SPDM = DbUtils.GetString(dbReader, 0, V_CrmDbCharSetIsNotChinese, 200);
                        item.SPMC = DbUtils.GetString(dbReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        item.SPJG = DbUtils.GetString(dbReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        item.WX_MDID = DbUtils.GetInt(dbReader, 3);
                        item.LOGO = DbUtils.GetString(dbReader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        item.SPID = DbUtils.GetInt(dbReader, 5);
                    }
                    dbReader.Close();
                }
                catch (Exception error)
                {
                    msg = "微信服务处理出错";
                    if (error is MyDbException)
                    {
                        ErrorMsg = msg + " " + error.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + error.Message + " " + dbCommand.CommandText;
                    }
                }
                finally
                {
                    Conn.Close();
                }
            }
            return (msg.Length == 0);
        }
        /// <summary>
        /// This class reads its own copy of the same app setting, once at type initialization,
        /// under the same Convert.ToBoolean rules as WXPromMovieProc.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

    }
}
