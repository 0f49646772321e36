/*
 * Loads one multimedia showcase page for the WeChat front end from CRMDB. WeiXinMovie holds the
 * page header from WX_MOVIE, and each WeiXinMovieItem holds one slide from WX_MOVIEITEM.
 * GetWX_MovieProc reads the header by PageId and, only when the header exists, reads the slides
 * with the same ID in XH order. A missing header leaves Movie null and returns false with a
 * not-yet-online message.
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

    /// <summary>
    /// 魔力
    /// </summary>
    public class WeiXinMovie
    {
        public string Name = string.Empty;

        /// <summary>
        /// 描述
        /// </summary>
        public string Describe = string.Empty;

        /// <summary>
        /// 配图，小姿
        /// </summary>
        public string Img = string.Empty;

        /// <summary>
        /// 音乐
        /// </summary>
        public string Music = string.Empty;

        /// <summary>
        /// 列表
        /// </summary>
        public List<WeiXinMovieItem> item;
    }
    /// <summary>
    /// 列表
    /// </summary>
    public class WeiXinMovieItem
    {

        /// <summary>
        /// 背景图
        /// </summary>
        public string BackgroundImg = string.Empty;

        /// <summary>
        /// 类型
        /// </summary>
        public int Type;

        /// <summary>
        /// 指示图
        /// </summary>
        public string OnePic = string.Empty;

        /// <summary>
        /// 大图
        /// </summary>
        public string CenterPic = string.Empty;

        /// <summary>
        /// 进入内容
        /// </summary>
        public string LastText = string.Empty;

        /// <summary>
        /// 按钮类包括按钮类型
        /// </summary>
        public int ButtonType;

        /// <summary>
        /// 图片
        /// </summary>
        public string ButtonPic = string.Empty;

        /// <summary>
        /// 链接
        /// </summary>
        public string ButtonUrl = string.Empty;
    }
    #region 多媒体展示
    public class WXPromMovieProc
    {
        /// <summary>
        /// 取得多媒体展示页
        /// </summary>
        public static bool GetWX_MovieProc(out string msg, out string ErrorMsg, out WeiXinMovie Movie, int PageId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            // Movie stays null unless the header row is found, so callers must check the return
            // value before using it.
            Movie = null;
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
                // Here the user-facing msg is a generic busy message, while the connection error
                // text goes only to ErrorMsg.
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + error.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    sb.Length = 0;
                    sb.Append(" select NAME,DESCRIBE,IMG,MUSIC from WX_MOVIE ");
                    sb.Append(" where ID=").Append(PageId);
                    dbCommand.CommandText = sb.ToString();
                    dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        Movie = new WeiXinMovie();
                        // Text columns pass the charset setting and a length to DbUtils.GetString;
                        // image and music columns use the plain overload.
                        Movie.Name = DbUtils.GetString(dbReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                        Movie.Describe = DbUtils.GetString(dbReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        Movie.Img = DbUtils.GetString(dbReader, 2);
                        Movie.Music = DbUtils.GetString(dbReader, 3);
                    }
                    dbReader.Close();
                    // Slides are read only when the header exists, so an unknown PageId never
                    // produces an item list.
                    if (Movie != null)
                    {
                        if (Movie.item == null)
                        {
                            Movie.item = new List<WeiXinMovieItem>();
                        }
                        sb.Length = 0;
                        sb.Append(" select IMG,TYPE,ONEPIC,CENTERPIC,TEXT,BUTTONTYPE,PIC,URL from WX_MOVIEITEM ");
                        // Slides share the page's ID, and XH decides their order in Movie.item.
                        sb.Append(" where ID=").Append(PageId).Append(" order by XH");
                        dbCommand.CommandText = sb.ToString();
                        dbReader = dbCommand.ExecuteReader();
                        while (dbReader.Read())
                        {
                            WeiXinMovieItem item = new WeiXinMovieItem();
                            item.BackgroundImg = DbUtils.GetString(dbReader, 0);
                            item.Type = DbUtils.GetInt(dbReader, 1);
                            item.OnePic = DbUtils.GetString(dbReader, 2);
                            item.CenterPic = DbUtils.GetString(dbReader, 3);
                            item.LastText = DbUtils.GetString(dbReader, 4, V_CrmDbCharSetIsNotChinese, 100);
                            item.ButtonType = DbUtils.GetInt(dbReader, 5);
                            item.ButtonPic = DbUtils.GetString(dbReader, 6);
                            item.ButtonUrl = DbUtils.GetString(dbReader, 7);
                            Movie.item.Add(item);
                        }
                        dbReader.Close();
                    }
                    else
                    {
                        // Setting msg here makes the method return false even though no exception
                        // occurred.
                        msg = "暂未上线，敬请期待";
                    }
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
        /// Read once, when the type is initialized, from the CrmDbCharSetIsNotChinese app setting.
        /// Convert.ToBoolean gives false when the key is absent, accepts "true" or "false" in any
        /// letter case, and throws on any other text, which surfaces as a type initialization error
        /// on first use.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
    }
    #endregion
}
