/*
 * Builds one menu page for the WeChat site: a page id, a description, an image and a list of
 * entries, each with sequence, name, image, link and description. The page is first looked up in a
 * JSON file under /WX_DATA/. Only when that file's content is empty does it read WX_HTML and
 * WX_HTMLITEM from CRMDB. The two classes double as the JSON shape of that file and the result
 * handed to callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;
using System.Configuration;
using System.Data;
using System.Web;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// JSON shape of one page in WX_SetMenu.TXT and the result of GetPage_Kind; item stays null
    /// until a page is filled.
    /// </summary>
    public class html
    {
        public int pageid;
        public List<htmlitem> item;
        public string DESCRIBE = string.Empty;
        public string img = string.Empty;

        public html()
        {
        }
    }
    /// <summary>
    /// One menu entry; xh is its sequence number, used as the sort key when entries come from the
    /// database.
    /// </summary>
    public class htmlitem
    {
        public int xh;
        public string name = string.Empty;
        public string describe = string.Empty;
        public string img = string.Empty;
        public string url = string.Empty;

        public htmlitem()
        {
        }
    }
    /// <summary>
    /// Static lookup only; the charset flag is read once from configuration at first use, with a
    /// missing setting giving false.
    /// </summary>
    public class WXPromTriMenuDef
    {
        static bool V_CrmDbCharSetIsNotChinese =
           Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Returns the page whose pageid matches. When the file has content but no page matches,
        /// the result is an empty page with a null item list, and the method returns true without
        /// touching the database.
        /// </summary>
        public static bool GetPage_Kind(out string msg, out string ErrorMsg, out  html MenuList, int pageid)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            MenuList = new html();

            LogFileReader read = new LogFileReader();
            //先读取本地文件中已经写入的数据
            string path = HttpContext.Current.Server.MapPath("/WX_DATA/");
            // The file is read as GB2312 text from /WX_DATA/ under the site root, which MapPath
            // resolves through the current request.
            string reStr = read.readFilestr_GB2312(path + "WX_SetMenu.TXT");
            List<html> MemList = new List<html>();
            // Any non-empty file content is trusted as the source; the database is consulted only
            // when the read returns an empty string.
            if (reStr.Length > 0)
            {
                MemList = JsonConvert.DeserializeObject<List<html>>(reStr);
                for (int i = 0; i < MemList.Count; i++)
                {
                    if (MemList[i].pageid == pageid)
                    {
                        MenuList.pageid = MemList[i].pageid;
                        MenuList.DESCRIBE = MemList[i].DESCRIBE;
                        MenuList.img = MemList[i].img;
                        MenuList.item = new List<htmlitem>();
                        // Entries are copied field by field into new objects, so the returned page
                        // shares no item objects with the parsed list.
                        for (int j = 0; MemList[i].item.Count > j; j++)
                        {
                            htmlitem item = new htmlitem();
                            item.xh = MemList[i].item[j].xh;
                            item.name = MemList[i].item[j].name;
                            item.img = MemList[i].item[j].img;
                            item.url = MemList[i].item[j].url;
                            item.describe = MemList[i].item[j].describe;
                            MenuList.item.Add(item);
                        }
                        // The first page with a matching pageid wins, and any later duplicates in
                        // the file are ignored.
                        break;
                    }
                }
            }
            else
            {
                // Database fallback; msg, ErrorMsg and MenuList are reset before it starts.
                msg = string.Empty;
                ErrorMsg = string.Empty;
                MenuList = new html();

                DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
                DbCommand cmd = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                DbDataReader myReader = null;
                try
                {
                    conn.Open();
                }
                catch (System.Exception err)
                {
                    msg = "系统繁忙，请稍后再试！";
                    ErrorMsg = "数据库连接出错" + err.Message;
                }
                if (msg.Length == 0)
                {
                    try
                    {
                        sql.Length = 0;
                        // When no WX_HTML row matches, pageid stays 0 and img stays empty, but
                        // entries are still loaded below. DESCRIBE is not read on this path and
                        // stays empty.
                        sql.Append(" select PAGEID,IMG from WX_HTML ");
                        sql.Append(" where PAGEID=").Append(pageid).Append("");
                        cmd.CommandText = sql.ToString();
                        myReader = cmd.ExecuteReader();
                        if (myReader.Read())
                        {
                            MenuList.pageid = DbUtils.GetInt(myReader, 0);
                            MenuList.img = DbUtils.GetString(myReader, 1);
                        }
                        myReader.Close();

                        MenuList.item = new List<htmlitem>();
                        sql.Length = 0;
                        sql.Append(" select XH,NAME,IMG,URL,DESCRIBE from WX_HTMLITEM ");
                        // Entries come back sorted by XH, which fixes their display order.
                        sql.Append(" where PAGEID=").Append(pageid).Append(" order by XH");
                        cmd.CommandText = sql.ToString();
                        myReader = cmd.ExecuteReader();
                        while (myReader.Read())
                        {
                            htmlitem item = new htmlitem();
                            item.xh = DbUtils.GetInt(myReader, 0);
                            // Only the entry name uses the charset-aware read; image, link and
                            // description are read as stored.
                            item.name = DbUtils.GetString(myReader, 1, V_CrmDbCharSetIsNotChinese, 20);
                            item.img = DbUtils.GetString(myReader, 2);
                            item.url = DbUtils.GetString(myReader, 3);
                            item.describe = DbUtils.GetString(myReader, 4);
                            MenuList.item.Add(item);
                        }
                        myReader.Close();
                    }
                    catch (System.Exception err)
                    {
                        msg = "微信服务处理出错";
                        if (err is BravaLia.Pub.MyDbException)
                        {
                            ErrorMsg = msg + " " + err.Message;
                        }
                        else
                        {
                            ErrorMsg = msg + " " + err.Message + " " + cmd.CommandText;
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
            // True unless the connection or a query failed on the database path; the file path
            // cannot set msg.
            return (msg.Length == 0);
        }
    }
}
