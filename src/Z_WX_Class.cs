/*
 * Plain data classes nested in Z_WX_Class that describe payloads and settings for the messaging
 * integration. They cover menu reply content with news articles, account settings with event keys,
 * a user's profile fields and question-and-answer keyword lists. They also cover media and
 * menu-creation results, menu definitions with sub-buttons, and white and black lists keyed by
 * openid. None holds logic; with Newtonsoft.Json, which the file imports, members map to JSON keys
 * by name, so renaming one changes the key it reads or writes.
 */
using System.Collections.Generic;
using BravaLia.Pub;
using System.Data.Common;

using System.Web.UI.HtmlControls;
using System.Web;
using Newtonsoft.Json;




namespace BravaLia.CrmWeb.Prom
{
    /// <summary>
    /// Only a container: its constructor does nothing, and every nested class can be created
    /// without an instance of it.
    /// </summary>
    public class Z_WX_Class
    {
        public Z_WX_Class()
        {
        }
        public class Menu_Out
        {

            public string dm = string.Empty;
            public string wx_msgtype = string.Empty;
            public string text = string.Empty;
            public string wx_musicid = string.Empty;
            public string wx_title = string.Empty;
            public string wx_description = string.Empty;
            public string music_url = string.Empty;
            public int gzjlbh;
            /// <summary>
            /// Reuses the news item shape, so a menu reply can carry the same articles list as
            /// WX_ResponseType_News.
            /// </summary>
            public List<WX_ResponseType_NewsItem> Articles;
            


        }
        public class WX_DA
        {
            public string pic_ip=string.Empty;
            public string ser_ip=string.Empty;
            public string subscribe=string.Empty;
            public bool menu_while;
            public string menu_while_pw=string.Empty;
            public string menu_while_content=string.Empty;
            public bool menu_black;
            public List<WX_EventKey> EventKey;
        }
        public class WX_EventKey
        {
            public string nbdm=string.Empty;
            public string ishtml=string.Empty;
        }
        /// <summary>
        /// Every member is a string, sex and subscribe_time included, so numeric JSON values are
        /// kept as text; errmsg lets an error reply fill the same object.
        /// </summary>
        public class WX_GRXX_JSON
        {
            public string subscribe
            {
                get;
                set;
            }
            public string openid
            {
                get;
                set;
            }
            public string nickname
            {
                get;
                set;
            }
            public string  sex
            {
                get;
                set;
            }
            public string language
            {
                get;
                set;
            }
            public string  city
            {
                get;
                set;
            }
            public string province
            {
                get;
                set;
            }
            public string country
            {
                get;
                set;
            }
            public string headimgurl
            {
                get;
                set;
            }
            public string subscribe_time
            {
                get;
                set;
            }

            public string unionid
            {
                get;
                set;
            }

            public string errmsg
            {
                get;
                set;
            }

        }
        public class WX_AskList
        {
            public  List<WX_AskItem> keyword;
            
        }
        public class WX_AskItem
        {
            public string askid = string.Empty;
            public string ask = string.Empty;
            public string answer = string.Empty;
            public Menu_Out item;
        }
        /// <summary>
        /// Only Articles is public; under Newtonsoft.Json's default settings the private count and
        /// msgtype fields are skipped, so serializing this writes just the articles.
        /// </summary>
        public class WX_ResponseType_News
        {
            int count;
            private string msgtype = "news";
            public List<WX_ResponseType_NewsItem> Articles;
            

        }
        public class WX_ResponseType_NewsItem
        {
            public string title = string.Empty;
            public string description = string.Empty;
            public string picurl = string.Empty;
            public string url = string.Empty;
        }
        public class WX_Mediaid
        {
            public string type = string.Empty;
            public string media_id = string.Empty;
            public string created_at = string.Empty;
            public string errcode = string.Empty;
            public string errmsg = string.Empty;
            public string thumb_media_id = string.Empty;
        }
        /// <summary>
        /// 返回的错误码为40014不合法的access_token，
        /// 否则为操作失败
        /// </summary>
        public class WX_MenuCreat
        {
            public string errcode = string.Empty;
            public string errmsg = string.Empty;
        }
        public class WX_MenuContent
        {
            /// <summary>
            /// Top-level buttons; each may hold a sub_button list of WX_MenuContentListItem, which
            /// has the same fields except sub_button, so menus nest at most two levels.
            /// </summary>
            public List<WX_MenuContentList> button { get; set; }
        }

        public class WX_MenuContentList
        {
            public string name { get; set; }
            public string type { get; set; }
            public string key { get; set; }
            public string url { get; set; }
            public List<WX_MenuContentListItem> sub_button 
            { get; set; }

        }
        public class WX_MenuContentListItem
        {
            public string type { get; set; }
            public string name { get; set; }
            public string key { get; set; }
            public string url { get; set; }
        }


        /// <summary>
        /// Groups a whole menu, one button and one sub-button in a single object.
        /// </summary>
        public class RootObject
        {
            public WX_MenuContent menu { get; set; }
            public WX_MenuContentList menulist { get; set; }
            public WX_MenuContentListItem menulistitem { get; set; }
        }

        public class WX_QX
        {
            public List<WX_QXWhile> White;
            public List<WX_QXBlack> Black;
        }
        /// <summary>
        /// WX_QXWhile and WX_QXBlack have the same shape, an openid with a qx string, and differ
        /// only in which list of WX_QX holds them.
        /// </summary>
        public class WX_QXWhile
        {
            public string openid = string.Empty;
            public string qx = string.Empty;
        }
        public class WX_QXBlack
        {
            public string openid = string.Empty;
            public string qx = string.Empty;
        }

    }
}
