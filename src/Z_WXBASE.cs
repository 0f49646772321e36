/*
 * Reads WeChat menu configuration from the CRMDB database and produces two outputs: reply XML for
 * one menu key, and a JSON menu tree. Get_WX_MenuItem_Xml looks up one item by its NBDM through
 * Get_WX_Menu and renders it with Send_WX_Menu_Nbdm, which calls Get_WX_MenuItem_News for news
 * replies. Get_WX_PostMenu builds the button tree from two-character parent DM codes and
 * four-character child codes, and Get_WX_PostMenu_Json serializes that tree. Each query method
 * opens and closes its own connection. The only shared state is the charset flag read once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Data.Common;
using Newtonsoft.Json;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom
{
    public class Z_WXBASE
    {
        /// <summary>
        /// This flag is passed with every text column to DbUtils.GetString, together with the
        /// column index and a number (200 or 100), so one object reads all its text with the same
        /// setting.
        /// </summary>
        private bool V_CrmDbCharSetIsNotChinese;//Oracle与CRM系统的字符集是否中文
        public Z_WXBASE()
        { 
            // Convert.ToBoolean parses the appSettings value. A missing key gives null and
            // therefore false, and "true" or "False" parse without regard to case. Any other text,
            // such as "1", throws FormatException, so the object cannot be constructed.
            V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        }
        /// <summary>
        /// 获取微信响应默认值
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="nbdm"></param>
        /// <param name="type">类型：text，image，voice，video，music，news</param>
        /// <returns></returns>
        public string Get_WX_MenuItem_Xml(out string msg, string nbdm, string type)
        {
            // The XML kind is chosen inside Send_WX_Menu_Nbdm from the TYPE column read for this
            // NBDM. The result can be an empty string (unknown type) or null (news with no
            // articles), so a caller has to handle both.
            Z_WX_Class.Menu_Out menu_out = Get_WX_Menu(out msg, nbdm);
            return Send_WX_Menu_Nbdm(menu_out);
        }

        /// <summary>
        /// 获取查询的菜单
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="nbdm"></param>
        /// <returns></returns>
        public Z_WX_Class.Menu_Out Get_WX_Menu(out string msg, string nbdm)
        {
            msg = string.Empty;//输出信息
            Z_WX_Class.Menu_Out menu_out = new Z_WX_Class.Menu_Out();
            // The connection is opened in its own try, so an open failure becomes
            // MyDbException(message, true) before the outer try/finally is entered. The Close in
            // that finally therefore runs only for a connection that opened.
            DbConnection crmDb = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDb.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDb);
                try
                {
                    query.SQL.Clear();
                    query.Params.Clear();
                    // The join requires matching rows in all three tables. WX_MENU and WX_MENUITEM
                    // are joined on DM, and WX_ASKDEF on B.GZJLBH = C.JLBH. NBDM is bound as a
                    // parameter, not spliced into the SQL text.
                    query.SQL.Add(" select A.DM,B.GZJLBH,B.TEXT,B.MUSICURL,C.TYPE,B.TITLE,B.DESCRIPTION,B.WX_MID from WX_MENU A,WX_MENUITEM B,WX_ASKDEF C where A.DM=B.DM and C.JLBH=B.GZJLBH and A.NBDM=:NBDM");
                    query.ParamByName("NBDM").AsString = nbdm;
                    query.Open();
                    // Only the first row is copied, even if the join returns several. With no row,
                    // menu_out is returned as constructed, with none of these fields assigned.
                    if (!query.IsEmpty)
                    {
                        menu_out.dm = query.FieldByName("DM").AsString;
                        menu_out.gzjlbh = query.FieldByName("GZJLBH").AsInteger;
                        // DbUtils.GetString reads by column position, so these indexes must follow
                        // the select list: 2 is TEXT, 5 is TITLE and 6 is DESCRIPTION. Reordering
                        // the SQL columns without changing the numbers would read the wrong
                        // fields.
                        menu_out.text = DbUtils.GetString(query.DataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        menu_out.music_url = query.FieldByName("MUSICURL").AsString;
                        menu_out.wx_description = DbUtils.GetString(query.DataReader, 6, V_CrmDbCharSetIsNotChinese, 100);
                        menu_out.wx_msgtype = query.FieldByName("TYPE").AsString;
                        menu_out.wx_musicid = query.FieldByName("WX_MID").AsString;
                        menu_out.wx_title = DbUtils.GetString(query.DataReader, 5, V_CrmDbCharSetIsNotChinese, 100);
                    }
                    query.Close();
                    return menu_out;
                }
                catch (Exception err)
                {
                    if (err is MyDbException)
                    {
                        throw err;
                    }
                    // Any error that is not already a MyDbException is wrapped together with the
                    // query's SQL text, so the failing statement is reported.
                    throw new MyDbException(err.Message, query.SqlText);
                }
            }
            finally
            {
                // The finally runs on every exit, including the return inside the inner try, so
                // the connection is closed before the reply is rendered.
                crmDb.Close();
            }
        }

        /// <summary>
        /// Concatenates the reply XML according to menu_out.wx_msgtype, with one body each for
        /// text, image, voice, video, music and news. A null menu_out or any other type value
        /// returns an empty string, and news with no article rows returns null.
        /// </summary>
        private string Send_WX_Menu_Nbdm(Z_WX_Class.Menu_Out menu_out)
        {
            string msg = string.Empty;
            string sendContent = "";
            if (menu_out == null)
            {
                return "";
            }

            switch (menu_out.wx_msgtype)
            {
                case "text":
                    sendContent += " <xml>";
                    // The addresses and time stay as tokens in the returned string. ToUserName
                    // holds <zy>fromusername</zy>, FromUserName holds <zy>tousername</zy> and
                    // CreateTime holds <zy>tp_time</zy>. The swap puts the incoming sender in
                    // ToUserName, which is how a WeChat reply is addressed back to its sender.
                    sendContent += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                    sendContent += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                    sendContent += "<CreateTime><zy>tp_time</zy></CreateTime>";
                    sendContent += " <MsgType><![CDATA[text]]></MsgType>";
                    sendContent += " <Content><![CDATA[" + menu_out.text + "]]></Content>";
                    sendContent += " </xml>";
                    break;
                case "image":
                    sendContent += " <xml>";
                    sendContent += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                    sendContent += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                    sendContent += "<CreateTime><zy>tp_time</zy></CreateTime>";
                    sendContent += " <MsgType><![CDATA[image]]></MsgType>";
                    sendContent += "<Image><MediaId><![CDATA[" + menu_out.wx_musicid + "]]></MediaId></Image>";
                    sendContent += " </xml>";
                    break;
                case "voice":
                    sendContent += " <xml>";
                    sendContent += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                    sendContent += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                    sendContent += "<CreateTime><zy>tp_time</zy></CreateTime>";
                    sendContent += " <MsgType><![CDATA[voice]]></MsgType>";
                    sendContent += "<Voice><MediaId><![CDATA[" + menu_out.wx_musicid + "]]></MediaId></Voice>";
                    sendContent += " </xml>";
                    break;
                case "video":
                    sendContent += " <xml>";
                    sendContent += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                    sendContent += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                    sendContent += "<CreateTime><zy>tp_time</zy></CreateTime>";
                    sendContent += " <MsgType><![CDATA[video]]></MsgType>";
                    sendContent += "<Video><MediaId><![CDATA[" + menu_out.wx_musicid + "]]></MediaId>";
                    sendContent += "<Title><![CDATA[" + menu_out.wx_title + "]]></Title>";
                    sendContent += "<Description><![CDATA[" + menu_out.wx_description + "]]></Description>";
                    sendContent += "</Video>";
                    sendContent += " </xml>";
                    break;
                case "music":
                    sendContent += " <xml>";
                    sendContent += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                    sendContent += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                    sendContent += "<CreateTime><zy>tp_time</zy></CreateTime>";
                    sendContent += " <MsgType><![CDATA[music]]></MsgType>";
                    sendContent += "<Music>";
                    sendContent += "<Title><![CDATA[" + menu_out.wx_title + "]]></Title>";
                    sendContent += "<Description><![CDATA[" + menu_out.wx_description + "]]></Description>";
                    sendContent += "<MusicUrl><![CDATA["+menu_out.music_url+"]]></MusicUrl>";
                    // HQMusicUrl is always written empty, and MusicUrl comes from music_url.
                    // ThumbMediaId reuses wx_musicid (WX_MID), the same field that image, voice
                    // and video send as MediaId.
                    sendContent += "<HQMusicUrl><![CDATA[]]></HQMusicUrl>";
                    sendContent += "<ThumbMediaId><![CDATA[" + menu_out.wx_musicid + "]]></ThumbMediaId>";
                    sendContent += "</Music>";
                    sendContent += " </xml>";
                    break;
                case "news":
                    // News is the only kind that needs a second query. Its article rows are
                    // fetched by menu_out.dm on a fresh connection, because the connection used by
                    // Get_WX_Menu has already been closed.
                    Z_WX_Class.WX_ResponseType_News wmNews = Get_WX_MenuItem_News(out msg, menu_out.dm);
                    if (wmNews.Articles.Count <= 0)
                    {
                        // Unlike the unknown-type case, which returns an empty string, a news item
                        // with zero detail rows returns null.
                        return null;
                    }
                    sendContent += " <xml>";
                    sendContent += " <ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName>";
                    sendContent += " <FromUserName><![CDATA[<zy>tousername</zy>]]></FromUserName>";
                    sendContent += "<CreateTime><zy>tp_time</zy></CreateTime>";
                    sendContent += " <MsgType><![CDATA[news]]></MsgType>";
                    // Caps the articles at ten. With 3 rows, Articles_Num becomes 3 and the loop
                    // writes rows 0 to 2 in INX order. Rows past the tenth are never written.
                    int Articles_Num = 10;//默认10
                    if (wmNews.Articles.Count < Articles_Num)
                    {
                        Articles_Num = wmNews.Articles.Count;
                    }
                    // ArticleCount gives the number of items written below: with 12 rows, 10.
                    sendContent += "<ArticleCount>" + Articles_Num + "</ArticleCount>";
                    sendContent += "<Articles>";
                    for (int i = 0; i <= Articles_Num - 1; i++)
                    {
                        sendContent += "<item>";
                        sendContent += "<Title><![CDATA[" + wmNews.Articles[i].title + "]]></Title> ";
                        sendContent += "<Description><![CDATA[" + wmNews.Articles[i].description + "]]></Description>";
                        sendContent += "<PicUrl><![CDATA[" + wmNews.Articles[i].picurl + "]]></PicUrl>";
                        sendContent += "<Url><![CDATA[" + wmNews.Articles[i].url + "]]></Url>";
                        sendContent += "</item>";
                    }
                    sendContent += "</Articles>";
                    sendContent += " </xml>";
                    break;

            }
            return sendContent;
        }

        /// <summary>
        /// 从数据库查出记录
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="dm"></param>
        /// <returns></returns>
        private Z_WX_Class.WX_ResponseType_News Get_WX_MenuItem_News(out string msg, string dm)
        {
            msg = string.Empty;//输出信息
            Z_WX_Class.WX_ResponseType_News wmNews = new Z_WX_Class.WX_ResponseType_News();
            List<Z_WX_Class.WX_ResponseType_NewsItem> list = new List<Z_WX_Class.WX_ResponseType_NewsItem>();
            // Articles is attached before any row is read, so items added in the loop already
            // belong to wmNews. A DM with no rows yields an empty list rather than null, which
            // Send_WX_Menu_Nbdm relies on when it reads Articles.Count.
            wmNews.Articles = list;
            DbConnection crmDb = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDb.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery query = new CyQuery(crmDb);
                try
                {
                    query.SQL.Clear();
                    query.Params.Clear();
                    // Ordering by INX fixes the article order in the reply and decides which ten
                    // rows survive the cap in Send_WX_Menu_Nbdm.
                    query.SQL.Add(" select NAME,DESCRIBE,URL,IMG from WX_MENUITEMDETAIL where DM=:DM  order by INX");
                    query.ParamByName("DM").AsString = dm;
                    query.Open();
                    // Each row becomes one item. NAME (position 0) and DESCRIBE (position 1) are
                    // read by index through DbUtils.GetString, and IMG and URL are read by name.
                    while (!query.Eof)
                    {
                        Z_WX_Class.WX_ResponseType_NewsItem WMNewsItem = new Z_WX_Class.WX_ResponseType_NewsItem();
                        WMNewsItem.title = DbUtils.GetString(query.DataReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                        WMNewsItem.description = DbUtils.GetString(query.DataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        WMNewsItem.picurl = query.FieldByName("IMG").AsString;
                        WMNewsItem.url = query.FieldByName("URL").AsString;
                        list.Add(WMNewsItem);
                        query.Next();
                    }
                    query.Close();
                    return wmNews;
                }
                catch (Exception err)
                {
                    if (err is MyDbException)
                    {
                        throw err;
                    }
                    throw new MyDbException(err.Message, query.SqlText);
                }
            }
            finally
            {
                crmDb.Close();
            }
        }

        /// <summary>
        /// 发布微信菜单
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public Z_WX_Class.WX_MenuContent Get_WX_PostMenu(out string msg)
        {
            msg = string.Empty;//输出信息
            Z_WX_Class.WX_MenuContent wmClass = new Z_WX_Class.WX_MenuContent();
            DbConnection crmDb = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                crmDb.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery mydbc = new CyQuery(crmDb);
                List<Z_WX_Class.WX_MenuContentList> WMList = new List<Z_WX_Class.WX_MenuContentList>();
                wmClass.button = WMList;
                // The parent rows are buffered into WXMlist and the query is closed before any
                // child is read. This is needed because the same CyQuery, mydbc, is cleared and
                // reopened for every child query in the second loop.
                List<WX_Menu> WXMlist = new List<WX_Menu>();
                try
                {
                    mydbc.SQL.Clear();
                    mydbc.Params.Clear();
                    // Parent menus are the WX_MENU rows whose DM is exactly two characters. The
                    // length function name comes from CyDbSystem.GetDataLengthFuncName for the
                    // connected database, and ordering by DM sets the button order.
                    mydbc.SQL.Add("select NAME,NBDM,DM,TYPE,URL  from WX_MENU where ").Add(CyDbSystem.GetDataLengthFuncName(crmDb)).Add("(DM)=2 order by DM");
                    mydbc.Open();
                    while (!mydbc.Eof)
                    {
                        WX_Menu wx = new WX_Menu();
                        // wx is added to the list before its fields are set. Because WX_Menu is a
                        // class, the list holds the same object that the following lines fill.
                        WXMlist.Add(wx);
                        wx.name = DbUtils.GetString(mydbc.DataReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                        wx.key = mydbc.FieldByName("NBDM").AsString;
                        wx.dm = mydbc.FieldByName("DM").AsString;
                        wx.type = mydbc.FieldByName("TYPE").AsInteger;
                        wx.url = mydbc.FieldByName("URL").AsString;
                        mydbc.Next();
                    }
                    mydbc.Close();
                    for (int i = 0; i < WXMlist.Count; i++)
                    {
                        Z_WX_Class.WX_MenuContentList button = new Z_WX_Class.WX_MenuContentList();
                        WMList.Add(button);
                        button.name = WXMlist[i].name;
                        // TYPE decides the button kind. 0 makes a parent with sub_button children,
                        // 1 makes a click button keyed by NBDM (the column Get_WX_Menu filters
                        // on), and 2 makes a view button with URL. Any other value leaves only
                        // name set.
                        if (WXMlist[i].type == 0)
                        {
                            List<Z_WX_Class.WX_MenuContentListItem> subButtons = new List<Z_WX_Class.WX_MenuContentListItem>();
                            button.sub_button = subButtons;
                            mydbc.SQL.Clear();
                            mydbc.Params.Clear();
                            // Children are the four-character DM rows that start with the parent's
                            // DM. For parent "01" the pattern is "01%", which matches "0101" and
                            // "0102" but neither the parent nor longer codes. A type-0 parent with
                            // no such rows keeps an empty sub_button list.
                            mydbc.SQL.Add("select NAME,TYPE,NBDM,DM,URL from WX_MENU where ").Add(CyDbSystem.GetDataLengthFuncName(crmDb)).Add("(DM)=4 and DM LIKE :DM order by DM");
                            mydbc.ParamByName("DM").AsString = WXMlist[i].dm + "%";
                            mydbc.Open();
                            while (!mydbc.Eof)
                            {
                                Z_WX_Class.WX_MenuContentListItem subButton = new Z_WX_Class.WX_MenuContentListItem();
                                subButtons.Add(subButton);
                                subButton.name = DbUtils.GetString(mydbc.DataReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                                int type = mydbc.FieldByName("TYPE").AsInteger;
                                // Child types follow the parent rules without a 0 case: 2 gives
                                // view with URL and 1 gives click with NBDM as key. Other values
                                // leave type, key and url unassigned.
                                if (type == 2)
                                {
                                    subButton.type = "view";
                                    subButton.url = mydbc.FieldByName("URL").AsString;
                                }
                                if (type == 1)
                                {
                                    subButton.type = "click";
                                    subButton.key = mydbc.FieldByName("NBDM").AsString;
                                }
                                mydbc.Next();
                            }
                            mydbc.Close();
                        }
                        else if (WXMlist[i].type == 1)
                        {
                            button.type = "click";
                            button.key = WXMlist[i].key;
                        }
                        else if (WXMlist[i].type == 2)
                        {
                            button.type = "view";
                            button.url = WXMlist[i].url;
                        }
                    }
                    return wmClass;
                }
                catch (Exception err)
                {
                    if (err is MyDbException)
                    {
                        throw err;
                    }
                    throw new MyDbException(err.Message, mydbc.SqlText);
                }
            }
            finally
            {
                crmDb.Close();
            }
        }

        /// <summary>
        /// 做成读取微信菜单的类
        /// </summary>
        public class WX_Menu
        {
            public string name
            {
                get;
                set;
            }
            /// <summary>
            /// dm is a plain field initialised to an empty string, unlike the auto-properties
            /// around it. Get_WX_PostMenu fills it from DM and uses it as the prefix for the child
            /// LIKE pattern.
            /// </summary>
            public string dm = string.Empty;
            public int type
            {
                get;
                set;
            }
            public string key
            {
                get;
                set;
            }
            public string url
            {
                get;
                set;
            }
        }

        /// <summary>
        /// 把微信菜单做成JSON格式
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get_WX_PostMenu_Json(out string msg)
        {
            // Uses Json.NET default settings, so msg and any MyDbException pass straight through
            // from Get_WX_PostMenu.
            return JsonConvert.SerializeObject(Get_WX_PostMenu(out msg));
        }
    }
}
