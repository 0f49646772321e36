/*
 * Caches WX_MENU rows in memory and finds them either by NBDM for event menus or by URL for view
 * menus. Both lookups search the same list under its lock. On a miss, they query the database over
 * their own connection and add the row if one exists. A row cached by one lookup therefore also
 * answers the other. A value that matches no row is not cached and is queried again on every call,
 * and cached rows are never refreshed by this class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;
using System.Data.Common;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WeiXinMenuPool
    {
        /// <summary>
        /// The list is also the lock object; the database query on a miss runs while the lock is
        /// held, so every other lookup waits for it.
        /// </summary>
        private List<WeiXinMenu> MenuList = new List<WeiXinMenu>();

        public WeiXinMenu GetMenu_Event(string nbdm)
        {
            lock (MenuList)
            {
                WeiXinMenu menu;
                foreach (WeiXinMenu item in MenuList)
                {
                    // String == compares ordinally and case-sensitively, so nbdm must match the
                    // stored value exactly.
                    if (item.nbdm == nbdm)
                    {
                        return item;
                    }
                }
                // Only a found row is cached; a null result is passed to the caller as it is.
                menu = CreateMenu_Event(nbdm);
                if (menu != null)
                {
                    MenuList.Add(menu);
                }
                return menu;
            }
        }
        public WeiXinMenu GetMenu_View(string url)
        {
            lock (MenuList)
            {
                WeiXinMenu menu;
                foreach (WeiXinMenu item in MenuList)
                {
                    if (item.url == url)
                    {
                        return item;
                    }
                }
                menu = CreateMenu_View(url);
                if (menu != null)
                {
                    MenuList.Add(menu);
                }
                return menu;
            }
        }

        private WeiXinMenu CreateMenu_Event(string nbdm)
        {
            WeiXinMenu menu = null;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            // An open failure is rethrown before the try/finally, so no close is attempted on a
            // connection that never opened.
            try { conn.Open(); }
            catch (Exception E) { throw new MyDbException(E.Message, true); }
            try
            {
                CyQuery Qy = new CyQuery(conn);
                try
                {
                    Qy.SQL.Clear(); Qy.Params.Clear();
                    // NBDM is bound as a named parameter; if several rows match, only the first
                    // one returned is used.
                    Qy.SQL.Add("select DM,TYPE,NAME,NBDM,URL from WX_MENU  where NBDM=:NBDM");
                    Qy.ParamByName("NBDM").AsString = nbdm;
                    Qy.Open();
                    if (!Qy.IsEmpty)
                    {
                        menu = new WeiXinMenu();
                        menu.dm = Qy.FieldByName("DM").AsString;
                        menu.type = Qy.FieldByName("TYPE").AsInteger;
                        // NAME is read by column index 2, which relies on it being the third
                        // column of the select.
                        menu.name = DbUtils.GetString(Qy.DataReader, 2, V_CrmDbCharSetIsNotChinese, 100);
                        menu.nbdm = Qy.FieldByName("NBDM").AsString;
                        menu.url = Qy.FieldByName("URL").AsString;
                    }
                    Qy.Close();
                    return menu;
                }
                catch (Exception E)
                {
                    // A MyDbException passes through; other errors are wrapped with the query's
                    // SQL text.
                    if (E is MyDbException)
                    {
                        throw E;
                    }
                    throw new MyDbException(E.Message, Qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
        }

        private WeiXinMenu CreateMenu_View(string url)
        {
            WeiXinMenu menu = null;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try { conn.Open(); }
            catch (Exception E) { throw new MyDbException(E.Message, true); }
            try
            {
                CyQuery Qy = new CyQuery(conn);
                try
                {
                    Qy.SQL.Clear(); Qy.Params.Clear();
                    // Same steps as CreateMenu_Event, but the row is matched on URL.
                    Qy.SQL.Add("select DM,TYPE,NAME,NBDM,URL from WX_MENU  where URL=:URL");
                    Qy.ParamByName("URL").AsString = url;
                    Qy.Open();
                    if (!Qy.IsEmpty)
                    {
                        menu = new WeiXinMenu();
                        menu.dm = Qy.FieldByName("DM").AsString;
                        menu.type = Qy.FieldByName("TYPE").AsInteger;
                        menu.name = DbUtils.GetString(Qy.DataReader, 2, V_CrmDbCharSetIsNotChinese, 100);
                        menu.nbdm = Qy.FieldByName("NBDM").AsString;
                        menu.url = Qy.FieldByName("URL").AsString;
                    }
                    Qy.Close();
                    return menu;
                }
                catch (Exception E)
                {
                    if (E is MyDbException)
                    {
                        throw E;
                    }
                    throw new MyDbException(E.Message, Qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Read from the CrmDbCharSetIsNotChinese app setting; Convert.ToBoolean gives false when
        /// the setting is missing.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
    }
}
