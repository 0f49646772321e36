/*
 * Reads stored send records by their JLBH. Get_WX_SendMsg returns every recipient OPENID from
 * WX_SENDMSGITEM, and Get_WX_SendMsgGZ returns TEXT and NAME from WX_SENDMSG. Each call opens its
 * own CRMDB connection and fills a DataTable whose columns are added before the query runs. Any
 * failure becomes a MyDbException, and the connection is closed in a finally block.
 */
using System;
using System.Data;
using System.Data.Common;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom
{
    /// <summary>
    /// Z_WX_SendMsg
    /// </summary>
    public class Z_WX_SendMsg
    {

        /*用JLBH获取群发发送人员列表*/
        public DataTable Get_WX_SendMsg(String jlbh)
        {
            // The table is returned even when nothing matches, with its OPENID column and no rows.
            // jlbh must be numeric text, and null converts to 0.
            DataTable dt = new DataTable();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qy = new CyQuery(conn);
                try
                {
                    dt.Columns.Add("OPENID");
                    qy.SQL.Clear();
                    qy.Params.Clear();
                    qy.SQL.Add("    select OPENID from WX_SENDMSGITEM  where JLBH=:JLBH");
                    qy.ParamByName("JLBH").AsInteger = Convert.ToInt32(jlbh);
                    qy.Open();
                    // Eof and Next walk every row, so the result holds one row per WX_SENDMSGITEM
                    // entry, duplicates included.
                    while (!qy.Eof)
                    {
                        DataRow row = dt.NewRow();
                        row["OPENID"] = qy.FieldByName("OPENID").AsString;
                        dt.Rows.Add(row);
                        qy.Next();
                    }
                    qy.Close();
                }
                catch (Exception ex)
                {
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return dt;
        }
        /*用JLBH获取群发记录*/
        public DataTable Get_WX_SendMsgGZ(String jlbh)
        {
            // Returns TEXT and NAME in a table of at most one row. When no record matches, the
            // table has the two columns and no rows.
            DataTable dt = new DataTable();

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qy = new CyQuery(conn);
                try
                {
                    dt.Columns.Add("TEXT");
                    dt.Columns.Add("NAME");

                    qy.SQL.Clear();
                    qy.Params.Clear();
                    qy.SQL.Add("    select TEXT,NAME from WX_SENDMSG where JLBH=:JLBH");
                    qy.ParamByName("JLBH").AsInteger = Convert.ToInt32(jlbh);
                    qy.Open();
                    // Only the current row is copied, so when several rows share the JLBH, only
                    // the first one the query yields is returned.
                    if (!qy.IsEmpty)
                    {
                        DataRow row = dt.NewRow();
                        row["TEXT"] = qy.FieldByName("TEXT").AsString;
                        row["NAME"] = qy.FieldByName("NAME").AsString;
                        dt.Rows.Add(row);
                    }
                    qy.Close();
                }
                catch (Exception ex)
                {
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return dt;
        }
    }
}
