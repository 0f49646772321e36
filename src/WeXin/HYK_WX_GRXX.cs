/*
 * Saves a WeChat follower's subscribe time in HYK_WX_GRXX, keyed by OpenID, on a connection opened
 * and closed within each call: it tries an update first and inserts only when no row matched.
 */
using System.Data.Common;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom
{
    //===============================
    // 微信关注用户转存到 CRM：HYK_WX_GRXX，每个 OPENID 一行，关注时间为 Unix 秒
    //===============================

    public class HYK_WX_GRXX
    {
        public void Set_WX_GRXX(string openid, string subscribeTime)
        {
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            conn.Open();
            try
            {
                CyQuery qy = new CyQuery(conn);
                qy.SQL.Add("update HYK_WX_GRXX set GZSJ=:GZSJ where OPENID=:OPENID");
                qy.ParamByName("GZSJ").AsString = subscribeTime;
                qy.ParamByName("OPENID").AsString = openid;
                // ExecSQL returns the number of rows changed, so 0 means this OpenID has no row
                // yet; the insert reuses both parameters already set.
                if (qy.ExecSQL() == 0)
                {
                    qy.SQL.Clear();
                    qy.SQL.Add("insert into HYK_WX_GRXX (OPENID,GZSJ) values (:OPENID,:GZSJ)");
                    qy.ExecSQL();
                }
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
