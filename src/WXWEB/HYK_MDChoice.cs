/*
 * Saves and reads the store (MDID) chosen by a user identified by an OPENID, and reads LC rows of
 * WX_MDLCLIST by store or by LCID, all through the "CRMDB" connection. Each method gets and opens
 * its own connection, runs its statements through one CyQuery, and closes the connection in a
 * finally block, so the methods share no state and can be called in any order. A failure to open
 * is rethrown as MyDbException with the flag true; a query failure is wrapped with the SQL text
 * unless it is already a MyDbException. Only Set_WX_MDChoice writes, and it does so inside a
 * transaction.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class HYK_MDChoice
    {
        /// <summary>
        /// 设置门店
        /// </summary>
        /// <param name="openid">OPENID</param>
        /// <param name="mdid">门店ID</param>
        /// <returns></returns>
        public bool Set_WX_MDChoice(string openid, string mdid)
        {
            System.Data.Common.DbConnection conn = null;
            conn = BravaLia.Pub.CyDbConnManager.GetDbConnection("CRMDB");

            try
            {
                conn.Open();
            }
            catch (Exception E_ace)
            {
                // The transaction has not been started yet, so there is nothing to roll back when
                // opening fails.
                throw new MyDbException(E_ace.Message, true);
            }
            // One transaction covers the update and the insert that may follow it, so the user row
            // is committed or rolled back as a whole.
            System.Data.Common.DbTransaction tran = conn.BeginTransaction();
            try
            {
                CyQuery Qry = new CyQuery(conn);
                try
                {
                    Qry.SetTrans(tran);
                    Qry.SQL.Clear();
                    Qry.Params.Clear();
                    Qry.SQL.Add(" update WX_USER set MDID=:MDID where OPENID=:OPENID");
                    Qry.ParamByName("OPENID").AsString = openid;
                    // Convert.ToInt32 turns a null mdid into 0 and throws a FormatException for
                    // text that is not a number; that exception goes to the catch below, which
                    // rolls back and wraps it.
                    Qry.ParamByName("MDID").AsInteger = Convert.ToInt32(mdid);
                    // This is update-then-insert: if any row for this OPENID was changed, that is
                    // committed. Zero affected rows means there is no user row yet, so one is
                    // inserted.
                    if (Qry.ExecSQL() > 0)
                    {
                        tran.Commit();
                        Qry.Close();
                        return true;
                    }
                    else
                    {
                        int seqNo = SeqGenerator.GetSeq("WX_NO");
                        // The sequence number is padded with leading zeros to six characters, e.g.
                        // 42 becomes "000042". A longer number is kept whole, so 1234567 stays
                        // seven digits.
                        string wx_No = seqNo.ToString().PadLeft(6, '0');
                        Qry.SQL.Clear();
                        Qry.Params.Clear();
                        Qry.SQL.Add(" insert into WX_USER");
                        Qry.SQL.AddLine(" (OPENID,STATUS,MDID,WX_NO,DJSJ");
                        Qry.SQL.AddLine(" )values(");
                        // A new user always starts with STATUS 1, and DJSJ takes its time from the
                        // database server's sysdate, not from this machine's clock.
                        Qry.SQL.AddLine(" :OPENID,1,:MDID,:WX_NO,sysdate)");

                        Qry.ParamByName("OPENID").AsString = openid;
                        Qry.ParamByName("MDID").AsInteger = Convert.ToInt32(mdid);
                        Qry.ParamByName("WX_NO").AsString = wx_No;
                        Qry.ExecSQL();
                        tran.Commit();
                        Qry.Close();
                        return true;
                    }
                }
                catch (Exception E_e)
                {
                    // Rolling back here undoes whichever statement ran before the failure.
                    tran.Rollback();
                    if (E_e is MyDbException)
                    {
                        throw E_e;
                    }
                    // Other errors are wrapped together with the SQL text of the statement that
                    // failed.
                    throw new MyDbException(E_e.Message, Qry.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// 获取门店
        /// </summary>
        /// <param name="mdmc">门店名称</param>
        /// <param name="mdid">门店ID</param>
        /// <param name="openid">OPENID</param>
        /// <returns></returns>
        public bool Get_WX_MDChoice(out string mdmc, out int mdid, string openid)
        {
            // The out values are set first so that they are defined on every return, including the
            // false path.
            mdmc = "";
            mdid = 0;
            System.Data.Common.DbConnection conn = null;
            conn = BravaLia.Pub.CyDbConnManager.GetDbConnection("CRMDB");

            try
            {
                conn.Open();
            }
            catch (Exception E_ace)
            {
                throw new MyDbException(E_ace.Message, true);
            }
            try
            {
                CyQuery Qry = new CyQuery(conn);
                try
                {
                    Qry.SQL.Clear();
                    Qry.Params.Clear();
                    Qry.SQL.Add(" select * from WX_USER where OPENID=:OPENID");
                    Qry.ParamByName("OPENID").AsString = openid;
                    Qry.Open();
                    if (!Qry.IsEmpty)
                    {
                        // If there is no user row, mdid stays 0 and the store lookup below is
                        // skipped.
                        mdid = Qry.FieldByName("MDID").AsInteger;
                    }
                    // Only a positive MDID counts as a chosen store. True is returned even when
                    // WX_MDDY has no row with that ID; mdmc then stays "". For example, MDID 7
                    // with no WX_MDDY row gives true, mdid 7 and an empty mdmc.
                    if (mdid > 0)
                    {
                        Qry.SQL.Clear();
                        Qry.Params.Clear();
                        Qry.SQL.Add(" select * from WX_MDDY where ID=:ID");
                        Qry.ParamByName("ID").AsInteger = mdid;
                        Qry.Open();
                        if (!Qry.IsEmpty)
                        {
                            mdmc = Qry.FieldByName("MC").AsString;
                        }
                        Qry.Close();
                        return true;
                    }
                    Qry.Close();
                }
                catch (Exception E_e)
                {
                    if (E_e is MyDbException)
                    {
                        throw E_e;
                    }
                    throw new MyDbException(E_e.Message, Qry.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
            // This is reached when there is no user row for the OPENID or its MDID is 0 or below.
            return false;
        }
        /// <summary>
        /// 获取门店LC列表
        /// </summary>
        /// <param name="mdid">门店ID</param>
        /// <returns></returns>
        public DataTable Get_MDLCList(int mdid)
        {
            DataTable dt = new DataTable();
            System.Data.Common.DbConnection conn = null;
            conn = BravaLia.Pub.CyDbConnManager.GetDbConnection("CRMDB");

            try
            {
                conn.Open();
            }
            catch (Exception E_ace)
            {
                throw new MyDbException(E_ace.Message, true);
            }
            try
            {
                CyQuery Qry = new CyQuery(conn);
                try
                {
                    // The columns are added without a type, so they hold strings. The numeric
                    // fields are converted with ToString when each row is filled.
                    dt.Columns.Add("LCID");
                    dt.Columns.Add("NAME");
                    dt.Columns.Add("TYPE");
                    dt.Columns.Add("LC_IMG");
                    dt.Columns.Add("IMG");
                    Qry.SQL.Clear();
                    Qry.SQL.Add("  select LCID,NAME,TYPE,LC_IMG,IMG");
                    // Rows come back in INX order. If the store has no rows, the table is returned
                    // with its five columns and no rows.
                    Qry.SQL.AddLine(" from WX_MDLCLIST where MDID=:MDID order by INX ");
                    Qry.ParamByName("MDID").AsInteger = mdid;
                    Qry.Open();
                    while (!Qry.Eof)
                    {
                        DataRow newrow = dt.NewRow();
                        // Each field is read through CyQuery's typed accessors and copied as a
                        // string. Text fields are trimmed, so padding stored in the database does
                        // not reach the caller.
                        newrow["LCID"] = Qry.FieldByName("LCID").AsInteger.ToString();
                        newrow["NAME"] = Qry.FieldByName("NAME").AsString.Trim();
                        newrow["TYPE"] = Qry.FieldByName("TYPE").AsInteger.ToString();
                        newrow["LC_IMG"] = Qry.FieldByName("LC_IMG").AsString.Trim();
                        newrow["IMG"] = Qry.FieldByName("IMG").AsString.Trim();

                        dt.Rows.Add(newrow);
                        Qry.Next();
                    }
                    Qry.Close();
                }
                catch (Exception E_e)
                {
                    if (E_e is MyDbException)
                    {
                        throw E_e;
                    }
                    throw new MyDbException(E_e.Message, Qry.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
            return dt;
        }
        /// <summary>
        /// 获取门店LC详细
        /// </summary>
        /// <param name="lcid">LCID</param>
        /// <returns></returns>
        public DataTable Get_MDLCDetail(int lcid)
        {
            DataTable dt = new DataTable();
            System.Data.Common.DbConnection conn = null;
            conn = BravaLia.Pub.CyDbConnManager.GetDbConnection("CRMDB");

            try
            {
                conn.Open();
            }
            catch (Exception E_ace)
            {
                throw new MyDbException(E_ace.Message, true);
            }
            try
            {
                CyQuery Qry = new CyQuery(conn);
                try
                {
                    // The table is built with the same untyped string columns as the list, but
                    // with the NR text in place of the type and image fields.
                    dt.Columns.Add("LCID");
                    dt.Columns.Add("NAME");
                    dt.Columns.Add("NR");
                    Qry.SQL.Clear();
                    Qry.SQL.Add("  select LCID,NAME,NR");
                    Qry.SQL.AddLine(" from WX_MDLCLIST where LCID=:LCID ");
                    // Every row with this LCID is copied, in whatever order the database returns
                    // them, since there is no order clause. If the LCID is unknown, the result is
                    // an empty table.
                    Qry.ParamByName("LCID").AsInteger = lcid;
                    Qry.Open();
                    while (!Qry.Eof)
                    {
                        DataRow newrow = dt.NewRow();
                        newrow["LCID"] = Qry.FieldByName("LCID").AsInteger.ToString();
                        newrow["NAME"] = Qry.FieldByName("NAME").AsString.Trim();
                        newrow["NR"] = Qry.FieldByName("NR").AsString.Trim();
                        dt.Rows.Add(newrow);
                        Qry.Next();
                    }
                    Qry.Close();
                }
                catch (Exception E_e)
                {
                    if (E_e is MyDbException)
                    {
                        throw E_e;
                    }
                    throw new MyDbException(E_e.Message, Qry.SqlText);
                }
            }
            finally
            {
                // The connection is closed on both the success path and the error path once it has
                // been opened.
                conn.Close();
            }
            return dt;
        }
    }
}
