/*
 * Loads a configured page and its list of entries from the WX_HTML tables of CRMDB, and caches
 * each page by PageId. GetHtml searches the cache under a lock and calls CreateHtml on a miss.
 * CreateHtml runs the header query and then the item query through one CyQuery with a bound PAGEID
 * parameter, and closes the connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub; 
using System.Data.Common;
using System.Configuration; 

namespace BravaLia.CrmWeb.Prom.WeXin
{
  public  class WeiXinHTMLListPool
    {
        /// <summary>
        /// Charset flag for DbUtils.GetString; a missing key gives false.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
             
        /// <summary>
        /// 页面池
        /// </summary>
        private List<WeiXinHTMLList> HtmlList = new List<WeiXinHTMLList>();
        /// <summary>
        /// 获取页面
        /// </summary>
        /// <param name="PageId"></param>
        /// <returns></returns>
        public WeiXinHTMLList GetHtml(int PageId)
        {
            // Lookup and load run under one lock, so a slow load delays every caller.
            lock (HtmlList)
            {
                foreach (WeiXinHTMLList hxpage in HtmlList)
                {
                    if (hxpage.PageId == PageId)
                    {
                        return hxpage;
                    }
                }
                WeiXinHTMLList page = CreateHtml(PageId);
                // A missing page comes back null and is not cached.
                if (page != null)
                {
                    HtmlList.Add(page);
                }
                return page;
            }
        }
        private WeiXinHTMLList CreateHtml(int PageId)
        {
            WeiXinHTMLList page = null;

            DbConnection conn = BravaLia.Pub.CyDbConnManager.GetDbConnection("CRMDB");
            // Open sits outside the try/finally, so a failed Open throws before the finally block
            // is entered.
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new BravaLia.Pub.MyDbException(e.Message, true);
            }

            try
            {
                CyQuery query = new CyQuery(conn);
                try
                {
                    // SQL and parameters are both cleared because the same query object runs the
                    // item query next.
                    query.SQL.Clear(); query.Params.Clear();
                    query.SQL.Add("select PAGEID,DESCRIBE,IMG from WX_HTML where PAGEID=:PAGEID");
                    // PageId is bound as a parameter rather than written into the SQL text.
                    query.ParamByName("PAGEID").AsInteger = PageId;
                    query.Open();
                    if (!query.IsEmpty)
                    {
                        page = new WeiXinHTMLList();
                        page.PageId = query.FieldByName("PAGEID").AsInteger;
                        // DESCRIBE is read by column index 1 through DbUtils.GetString, with the
                        // charset flag and a length of 40, while PAGEID and IMG are read by name.
                        page.describe = DbUtils.GetString(query.DataReader, 1, V_CrmDbCharSetIsNotChinese, 40);
                        page.img = query.FieldByName("IMG").AsString;
                    }
                    else
                    {
                        // No header row means no page; null goes back uncached.
                        query.Close(); return page;
                    }
                    if (page.item == null)
                    {
                        page.item = new List<WeiXinHTMLListitem>();
                    }
                    query.SQL.Clear(); query.Params.Clear();
                    // Items are ordered by XH so the page shows them in their configured sequence.
                    query.SQL.Add(" select NAME,DESCRIBE,URL,IMG from WX_HTMLITEM where PAGEID=:PAGEID  order by XH");
                    query.ParamByName("PAGEID").AsInteger = PageId;
                    query.Open();
                    while (!query.Eof)
                    {
                        WeiXinHTMLListitem item = new WeiXinHTMLListitem();
                        page.item.Add(item);
                        // NAME and DESCRIBE are read by index 0 and 1, so they must stay first in
                        // the select list; IMG and URL are read by name.
                        item.name = DbUtils.GetString(query.DataReader, 0, V_CrmDbCharSetIsNotChinese, 40);
                        item.describe = DbUtils.GetString(query.DataReader, 1, V_CrmDbCharSetIsNotChinese, 40);
                        item.img = query.FieldByName("IMG").AsString;
                        item.url = query.FieldByName("URL").AsString;
                        query.Next();
                    }
                    query.Close();

                    return page;

                }
                catch (Exception e)
                {
                    // MyDbException passes through; other errors are wrapped with the query's SQL
                    // text.
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    else
                    {
                        throw new MyDbException(e.Message, query.SqlText);
                    }
                }
            }
            finally
            {
                conn.Close();
            }
        }


    
    }
  /// <summary>
  /// Page header with its entries, handed out as the cached instance shared by all callers for the
  /// same PageId.
  /// </summary>
  public class WeiXinHTMLList
  {
      public int PageId;
      public string name=string.Empty;
      public string describe = string.Empty;
      public string img = string.Empty;
      public string url = string.Empty;      
      public List<WeiXinHTMLListitem> item;

  }
  /// <summary>
  /// One entry of a page, kept in XH order within the page's list.
  /// </summary>
  public class WeiXinHTMLListitem
  {
      public string name = string.Empty;
      public string describe = string.Empty;
      public string img = string.Empty;
      public string url = string.Empty;  
  }
}
