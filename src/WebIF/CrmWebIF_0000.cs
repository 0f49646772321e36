/*
 * Checks whether a given openid is bound to a member card and, if so, returns the card number and
 * card type. Database errors are raised as MyDbException after msgcode is set to 1000 and msg to
 * the error text.
 */
using System;
using System.Data.Common;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    //=================================
    // WEB引用的微信绑卡、和页面显示
    //=================================

    //检查该微信帐户是否已绑定会员卡
    public class CrmWebIF_0000
    {
        public IF0000_Out InterFace_0000(out string msgcode, out string msg, string openid)
        {
            msgcode = "";
            msg = "";
            IF0000_Out Out = new IF0000_Out();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                msgcode = "1000";
                msg = e.Message;
                throw new MyDbException(e.Message, true);
            }

            try
            {
                CyQuery query = new CyQuery(conn);
                try
                {
                    query.SQL.Clear();
                    query.SQL.Add(" SELECT A.HYID,A.HYK_NO,A.HYKTYPE FROM HYK_HYXX A ,HYK_GRXX B WHERE A.HYID=B.HYID(+)");
                    // The outer join keeps cards that have no HYK_GRXX row. Quotes in openid are
                    // doubled, and a null openid is treated as empty.
                    query.SQL.AddLine(" and A.OPENID='" + (openid ?? "").Replace("'", "''") + "'");
                    query.Open();
                    // When several cards share the openid, the first row returned is used; the
                    // query has no ordering.
                    if (query.IsEmpty)
                        Out.ishyid = false;
                    else
                    {
                        Out.ishyid = true;
                        Out.hykno = query.FieldByName("HYK_NO").AsString;
                        Out.hyktype = query.FieldByName("HYKTYPE").AsInteger.ToString();
                    }
                    query.Close();
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;

                    msgcode = "1000";
                    msg = e.Message;
                    throw new MyDbException(e.Message, query.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            // On no match, ishyid is false and hykno and hyktype stay empty.
            return Out;
        }


        /// <summary>
        /// Result carrier; ishyid defaults to false.
        /// </summary>
        public class IF0000_Out
        {
            public bool ishyid;
            public string hykno="";
            public string hyktype = string.Empty;
        }
    }
}
