/*
 * Loads the member-benefit list from WX_HYQY, with its detail rows from WX_HYQYITEM, and keeps it
 * in memory for the life of the pool instance. GetQyList and GetQyDetail lock the list, load it on
 * first use while it is empty, and afterwards serve it from memory. Nothing here reloads a list
 * that already has entries. GetNewQYList works apart from this cache: on each call it checks that
 * an openid belongs to a member and reads the benefit headers, with QYNR, into the nested result
 * classes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;
using System.Data.Common;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WXPromHyQyPool
    {
        /// <summary>
        /// The list is also the lock object, so a load and every read through the getters run one
        /// at a time.
        /// </summary>
        private List<WeiXinHyQy> HyQyList = new List<WeiXinHyQy>();
        //会员权益名单
        public List<WeiXinHyQy> GetQyList()
        {
            lock (HyQyList)
            {
                // If the table has no rows, the list stays empty and every later call queries the
                // database again.
                if (HyQyList.Count <= 0)  //未创建 
                {
                    CreateQyList();
                }
                // Returns the shared list itself, so callers read it outside the lock once this
                // returns.
                return HyQyList;
            }
        }
        //会员权益名单
        public WeiXinHyQy GetQyDetail(int Type)
        {
            lock (HyQyList)
            {
                if (HyQyList.Count <= 0)  //未创建 
                {
                    CreateQyList();
                }
                // Returns the first entry with a matching Type, or null when no entry has it.
                foreach (WeiXinHyQy item in HyQyList)
                    if (item.Type == Type)
                        return item;
                return null;
            }
        }
        /// <summary>
        /// Appends to HyQyList without clearing it first; the getters call it only while the list
        /// is empty and while they hold the lock. It opens and closes its own CRMDB connection.
        /// </summary>
        public void CreateQyList()
        {
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand Cmd = conn.CreateCommand();
            StringBuilder SqlText = new StringBuilder();
            try
            {
                try
                {
                    conn.Open();
                }
                catch (Exception E)
                {
                    // A failed open is rethrown as MyDbException, and the finally below still
                    // closes the connection.
                    throw new MyDbException(E.Message, true);
                }
                try
                {
                    SqlText.Length = 0;
                    SqlText.Append("select TYPE,NAME,LOGO,HEAD,IMG from WX_HYQY order by TYPE ");
                    Cmd.CommandText = SqlText.ToString();
                    DbDataReader reader = Cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        WeiXinHyQy Hyqy = new WeiXinHyQy();
                        Hyqy.Type = DbUtils.GetInt(reader, 0);
                        Hyqy.Name = DbUtils.GetString(reader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        Hyqy.LittleImg = DbUtils.GetString(reader, 2);
                        Hyqy.HeadMsg = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        Hyqy.Img = DbUtils.GetString(reader, 4);
                        HyQyList.Add(Hyqy);
                    }
                    // The header reader is closed before the item queries, so only one reader is
                    // open on the connection at a time.
                    reader.Close();
                    for (int index = 0; index < HyQyList.Count; index++)
                    {
                        if (HyQyList[index].item == null)
                        {
                            HyQyList[index].item = new List<WeiXinHyQyItem>();
                        }
                        //建立子项
                        SqlText.Length = 0;
                        // Runs one query per benefit type, ordered by XH; with three types this
                        // makes four round trips in all.
                        SqlText.Append("select TYPE,XH,NR,IMG from WX_HYQYITEM where TYPE=").Append(HyQyList[index].Type).Append(" order by XH ");
                        Cmd.CommandText = SqlText.ToString();
                        reader = Cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            WeiXinHyQyItem hyqyitem = new WeiXinHyQyItem();
                            hyqyitem.Type = DbUtils.GetInt(reader, 0);
                            hyqyitem.Xh = DbUtils.GetInt(reader, 1);
                            hyqyitem.Nr = DbUtils.GetString(reader, 2, V_CrmDbCharSetIsNotChinese, 1000);
                            hyqyitem.Img = DbUtils.GetString(reader, 3);

                            HyQyList[index].item.Add(hyqyitem);
                        }
                        reader.Close();
                    }
                }
                catch (Exception E)
                {
                    // A half-loaded list is dropped, so the next call loads it again.
                    HyQyList.Clear();
                    // A MyDbException is passed on as it is; any other error is wrapped with the
                    // SQL text that was running.
                    if (E is MyDbException)
                    {
                        throw E;
                    }
                    throw new MyDbException(E.Message, Cmd.CommandText);
                }
            }
            finally
            {
                conn.Close();
            }
        }
        //-----------------------------------
        public class HYQYList
        {
            public List<WXPromHyQyPool.QYList> QYList;
        }
        /// <summary>
        /// Result shape for GetNewQYList; unlike WeiXinHyQy it also carries QYNR.
        /// </summary>
        public class QYList
        {
            public int Type;
            public string Name = string.Empty;
            public string HeadMsg = string.Empty;
            public string Img = string.Empty;
            public string LittleImg = string.Empty;
            public string QYNR = string.Empty;
            public List<WXPromHyQyPool.QYListItem> item;
        }
        public class QYListItem
        {
            public int Type;
            public int Xh;
            public string Nr = string.Empty;
            public string Img = string.Empty;
            public string MC = string.Empty;
        }

        //会员权益名单
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
        /// <summary>
        /// Returns true only when the connection opens, the openid belongs to a member row in
        /// HYK_HYXX and the benefit headers load. msg holds the text meant for the user and
        /// ErrorMsg the detail. HYQYList is never null, and its QYList is a list whenever the
        /// connection opened.
        /// </summary>
        public static bool GetNewQYList(out string msg, out string ErrorMsg, out WXPromHyQyPool.HYQYList HYQYList, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            HYQYList = new WXPromHyQyPool.HYQYList();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");

            DbCommand Cmd = conn.CreateCommand();
            StringBuilder SqlText = new StringBuilder();
            DbDataReader reader = null;
            // A failed open only sets msg, so the query block below is skipped.
            try { conn.Open(); }
            catch (Exception E) { msg = "数据库连接出错"; ErrorMsg = msg + " " + E.Message; }
            if (msg.Length == 0)
            {
                try
                {
                    if (HYQYList.QYList == null) { HYQYList.QYList = new List<WXPromHyQyPool.QYList>(); }

                    int HyId = 0;
                    SqlText.Length = 0;
                    SqlText.Append("select HYID,HYKTYPE from HYK_HYXX where ");
                    DbUtils.SpellSqlParameter(Cmd.Connection, SqlText, "OPENID = ", "OPENID", "");
                    Cmd.CommandText = SqlText.ToString();
                    DbParameter openIdParam = Cmd.CreateParameter();
                    openIdParam.ParameterName = "OPENID";
                    // A null openid is sent as DBNull, which no OPENID = comparison matches, so
                    // the caller is reported as not a member.
                    openIdParam.Value = (object)openId ?? DBNull.Value;
                    Cmd.Parameters.Add(openIdParam);
                    reader = Cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        HyId = DbUtils.GetInt(reader, 0);
                    }
                    reader.Close();
                    Cmd.Parameters.Clear();
                    // The not-member message is set, but the benefit list is still loaded, so the
                    // caller gets the list along with a false return.
                    if (HyId <= 0)
                    {
                        msg = "您还不是会员，请开通微信会员卡p";
                    }
                    SqlText.Length = 0;
                    SqlText.Append("select TYPE,NAME,LOGO,HEAD,IMG,QYNR from WX_HYQY order by TYPE ");
                    Cmd.CommandText = SqlText.ToString();
                    reader = Cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        WXPromHyQyPool.QYList hyqy = new WXPromHyQyPool.QYList();
                        hyqy.Type = DbUtils.GetInt(reader, 0);
                        hyqy.Name = DbUtils.GetString(reader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        hyqy.LittleImg = DbUtils.GetString(reader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        hyqy.HeadMsg = DbUtils.GetString(reader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        hyqy.Img = DbUtils.GetString(reader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        // QYNR is read with a 10000 limit; the other text columns use 200.
                        hyqy.QYNR = DbUtils.GetString(reader, 5, V_CrmDbCharSetIsNotChinese, 10000);
                        HYQYList.QYList.Add(hyqy);
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    // For errors other than MyDbException, ErrorMsg also gets the SQL text that
                    // was running.
                    if (ex is MyDbException) { ErrorMsg = msg + " " + ex.Message; }
                    else { ErrorMsg = msg + " " + ex.Message + " " + Cmd.CommandText; }
                }
                finally { conn.Close(); }
            }
            return msg.Length == 0;
        }
    }
}
