/*
 * Reads and writes the text content kept in CRM database tables: menu media, coupon introductions,
 * new-activity definitions, reservation service details, device pages, product content and
 * merchant content. Every public method is self-contained. Each one asks CyDbConnManager for its
 * own "CRMDB" connection, opens it, runs one parameterised statement (two for the coupon
 * introduction) and closes the connection in a finally block. No connection or query state is
 * shared between calls, so they can be made in any order. Most Get_ methods build a DataTable from
 * at most the first matching row, and each _NR twin returns just the content column as a string,
 * empty when nothing matches. Writers run in a transaction, commit even when zero rows change, and
 * return true only when at least one row was affected.
 */
using System;
using System.Linq;
using System.Text;
using BravaLia.Pub;
using System.Data;
using System.Data.Common;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// 获得微信图文
    /// </summary>
    public class HYK_MenuLR_Proc
    {

        /// <summary>
        /// Read once, when the class is first used, from the CrmDbCharSetIsNotChinese app setting,
        /// and shared by all instances. Every DbUtils.GetString and AddStrInputParameterAndValue
        /// call in this class receives it, so text is read and bound according to the database
        /// character set. A missing key gives Convert.ToBoolean(null) = false. A value other than
        /// "true" or "false" (in any case) throws FormatException during type initialization, which
        /// surfaces as TypeInitializationException on first use of the class.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// 传过来这个菜单项对应的内容
        /// </summary>
        /// <param name="dm">菜单项代码</param>
        /// <param name="gzjlbh">这个菜单项对应内容的编号</param>
        /// <returns></returns>
        public DataTable Get_Menu_media(string dm, string gzjlbh)
        {
            // Returned as it stands, with three string columns and no rows, when the join finds
            // nothing.
            DataTable dt = new DataTable();

            // Each call gets its own connection from the "CRMDB" entry; the finally block below
            // closes it whether the query succeeds or throws.
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                // Open failures are rethrown as MyDbException built from the message and a true
                // flag, unlike query failures below, which carry the SQL text instead; the finally
                // block is not reached from here.
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    // Columns added without a type are string columns, so every value stored in
                    // them, integers included, is kept as text.
                    dt.Columns.Add("DM");
                    dt.Columns.Add("NAME");
                    dt.Columns.Add("TYPE");
                    qry.SQL.Clear(); qry.Params.Clear();

                    // Joins the menu item to its menu by DM and to WX_ASKDEF through GZJLBH =
                    // JLBH, filtered on both keys; only DM, the menu NAME and the WX_ASKDEF TYPE
                    // come back.
                    qry.SQL.Add("select A.DM,B.NAME,C.TYPE from WX_MENUITEM A,WX_MENU B,WX_ASKDEF C where A.DM = B.DM and A.GZJLBH = C.JLBH and A.DM=:DM and C.JLBH=:GZJLBH");

                    qry.ParamByName("DM").AsString = dm;
                    // Convert.ToInt32 turns a null gzjlbh into 0 and throws FormatException for
                    // non-numeric text; because this runs inside the try, that error is wrapped
                    // into MyDbException with the SQL text.
                    qry.ParamByName("GZJLBH").AsInteger = Convert.ToInt32(gzjlbh);
                    qry.Open();
                    // Only the first row is copied; if the join yields several rows for the same
                    // DM and GZJLBH, the rest are ignored because qry.Next is never called.
                    if (!qry.IsEmpty)
                    {
                        DataRow newrow = dt.NewRow();
                        newrow["DM"] = qry.FieldByName("DM").AsString;
                        newrow["NAME"] = qry.FieldByName("NAME").AsString;
                        newrow["TYPE"] = qry.FieldByName("TYPE").AsString;

                        dt.Rows.Add(newrow);
                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    // A MyDbException is passed on unchanged; anything else, including parameter
                    // conversion errors, is wrapped with qry.SqlText so the failing statement
                    // travels with the error.
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);

                }
            }
            finally
            {
                // Runs after the return value is produced or the exception is thrown, so the
                // connection is released on every path past a successful Open.
                dbcon.Close();
            }
        }


        /// <summary>
        /// 传过来这个菜单项对应的内容,修改该项的媒体ID 用来上传图片后换图片
        /// </summary>
        /// <param name="dm">菜单项代码</param>
        /// <param name="mediaid">媒体ID</param>
        /// <returns></returns>
        public bool Set_Menu_media(string dm, string mediaid)
        {
            // Stays false when no WX_MENUITEM row has this DM; the transaction still commits in
            // that case.
            bool result = false;
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            // The transaction is started only after Open succeeds and is attached to the query
            // through SetTrans, so the update commits or rolls back as one unit.
            DbTransaction trans = dbcon.BeginTransaction();
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SetTrans(trans);
                    qry.SQL.Clear(); qry.Params.Clear();
                    // Updates every WX_MENUITEM row whose DM matches, not just one; with two
                    // matching rows rowsAffected is 2 and the result is still true.
                    qry.SQL.Add("update WX_MENUITEM set WX_MID=:WX_MID  where DM=:DM");
                    qry.ParamByName("WX_MID").AsString = mediaid;
                    qry.ParamByName("DM").AsString = dm;
                    int rowsAffected = qry.ExecSQL();

                    // ExecSQL returns the affected row count; any count of 1 or more counts as
                    // success.
                    if (rowsAffected >= 1)
                    {
                        result = true;
                    }
                    qry.Close();
                    // Reached only when the update and Close did not throw; otherwise the catch
                    // below rolls back.
                    trans.Commit();
                }
                catch (Exception e)
                {
                    // Rolls back before rethrowing so a failed update leaves WX_MENUITEM
                    // unchanged; the exception is then passed on or wrapped with the SQL text, as
                    // in the readers.
                    trans.Rollback();
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);

                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }

        /// <summary>
        /// 获得图文介绍
        /// </summary>
        /// <param name="yhqid">优惠券ID</param>
        /// <returns></returns>
        public DataTable Get_WX_YHQ_Intrduction(string yhqid)
        {
            // Starts with no columns; when the query finds no row this column-less table is
            // returned, so callers can rely on column names only if a row came back.
            DataTable dt = new DataTable();
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    // Selects every column of the matching rows, so the result's columns are
                    // whatever WX_YHQ_Intrduction defines.
                    qry.SQL.Add("    select * from WX_YHQ_Intrduction where yhqid=:YHQID ORDER BY yhqid");
                    qry.ParamByName("YHQID").AsString = yhqid;
                    qry.Open();

                    if (!qry.IsEmpty)
                    {

                        // Only reached when at least one row matched; dt is replaced by the table
                        // GetDataTable builds from the open result.
                        dt = qry.GetDataTable();

                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }

        }

        /// <summary>
        /// 获得图文介绍内容
        /// </summary>
        /// <param name="yhqid">优惠券ID</param>
        /// <returns></returns>
        public string Get_WX_YHQ_Intrduction_NR(string yhqid)
        {
            // Returned unchanged as an empty string when no row matches yhqid.
            string s_result = "";
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    // Reads only the NR column; if several rows share the YHQID, the first one
                    // returned is used.
                    qry.SQL.Add("    select NR from WX_YHQ_Intrduction where yhqid=:YHQID ORDER BY yhqid");
                    qry.ParamByName("YHQID").AsString = yhqid;


                    qry.Open();
                    if (!qry.IsEmpty)
                    {

                        // NR is read by name as a plain string rather than through
                        // DbUtils.GetString, so the charset flag plays no part in this read.
                        s_result = qry.FieldByName("NR").AsString;

                    }
                    qry.Close();
                    return s_result;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

        /// <summary>
        /// 修改图文介绍
        /// </summary>
        /// <param name="dm">优惠券ID</param>
        /// <param name="nr">内容</param>
        /// <returns></returns>
        public bool Set_WX_YHQ_Intrduction(string dm, string nr, string name, string describe, string img)
        {
            // Reflects only the insert; the delete may remove zero or many rows without affecting
            // it.
            bool result = false;
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            // The delete and the insert both run in this transaction, so if the insert fails the
            // delete is rolled back and the old introduction rows remain.
            DbTransaction trans = dbcon.BeginTransaction();
            try
            {

                CyQuery qry = new CyQuery(dbcon);
                try
                {

                    qry.SetTrans(trans);
                    //先删后添加
                    qry.SQL.Clear(); qry.Params.Clear();
                    // Every existing row for this coupon ID is removed first, so after commit the
                    // only row for this YHQID is the one inserted below.
                    qry.SQL.Add(" delete  WX_YHQ_Intrduction where YHQID=:YHQID");
                    qry.ParamByName("YHQID").AsString = dm;
                    qry.ExecSQL();

                    qry.SQL.Clear(); qry.Params.Clear();

                    // The dm argument is stored as YHQID; name, describe and img are bound as
                    // plain strings.
                    qry.SQL.Add(" insert into WX_YHQ_Intrduction (YHQID,NR,NAME,DESCRIBE,IMG) VALUES (:YHQID,:NR,:NAME,:DESCRIBE,:IMG)");


                    qry.ParamByName("YHQID").AsString = dm;
                    // NR is bound as an AnsiString built from nr's characters; a null nr makes
                    // ToCharArray throw NullReferenceException, which rolls back the delete and is
                    // wrapped in MyDbException.
                    qry.ParamByName("NR").SetParamValue(System.Data.DbType.AnsiString, nr.ToCharArray());
                    qry.ParamByName("NAME").AsString = name;
                    qry.ParamByName("DESCRIBE").AsString = describe;
                    qry.ParamByName("IMG").AsString = img;
                    int rowsAffected = qry.ExecSQL();
                    if (rowsAffected >= 1)
                    {
                        result = true;
                    }
                    qry.Close();
                    trans.Commit();
                }
                catch (Exception e)
                {
                    // Undoing both statements here keeps the delete-then-insert replacement all or
                    // nothing.
                    trans.Rollback();
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }
        
        
        /// <summary>
        /// 获取最新活动配置档
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns></returns>
        public DataTable Get_WX_NewActivityDef(string id)
        {
            // Eight string columns; a row is appended for every matching record, so this table can
            // hold more than one row, unlike the other Get_ methods.
            DataTable dt = new DataTable();
            
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    dt.Columns.Add("ID");
                    dt.Columns.Add("TYPE");
                    dt.Columns.Add("NAME");
                    dt.Columns.Add("DESCRIBE");
                    dt.Columns.Add("TIMES");
                    dt.Columns.Add("ADRESS");
                    dt.Columns.Add("IMG");
                    dt.Columns.Add("CONTENT");
                    
                    qry.SQL.Clear(); qry.Params.Clear();
                    // The select list order matters: the DbUtils.GetString calls below read by
                    // position, so NAME is ordinal 2, DESCRIBE 3, TIMES 4, ADRESS 5 and CONTENT 7.
                    qry.SQL.Add("    select ID,TYPE,NAME,DESCRIBE,TIMES,ADRESS,IMG,CONTENT from WX_NEWACTIVITYDEF where ID=:ID ORDER BY ID");
                    // A null id becomes 0; non-numeric text throws FormatException inside the try
                    // and is reported as MyDbException.
                    qry.ParamByName("ID").AsInteger = Convert.ToInt32(id);
                    qry.Open();
                    // Walks the whole result with Eof and Next rather than testing IsEmpty,
                    // copying each record into a new row.
                    while (!qry.Eof)
                    {
                        DataRow newrow = dt.NewRow();
                        // ID and TYPE are read as integers and stored as their text form, so an ID
                        // of 5 is kept as "5".
                        newrow["ID"] = qry.FieldByName("ID").AsInteger;
                        newrow["TYPE"] = qry.FieldByName("TYPE").AsInteger;
                        // Text columns go through DbUtils.GetString with the reader, the column's
                        // ordinal, the charset flag and a size (100 here, 3000 for CONTENT); IMG
                        // is read by name as a plain string.
                        newrow["NAME"] = DbUtils.GetString(qry.DataReader, 2, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["DESCRIBE"] = DbUtils.GetString(qry.DataReader, 3, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["TIMES"] = DbUtils.GetString(qry.DataReader, 4, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["ADRESS"] = DbUtils.GetString(qry.DataReader, 5, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["IMG"] = qry.FieldByName("IMG").AsString;
                        newrow["CONTENT"] = DbUtils.GetString(qry.DataReader, 7, V_CrmDbCharSetIsNotChinese, 3000);
                        dt.Rows.Add(newrow);
                        // Advances the reader; without this call the loop would never reach Eof.
                        qry.Next();
                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

        /// <summary>
        /// 获取最新活动内容
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns></returns>
        public string Get_WX_NewActivityDef_NR(string id)
        {
            // Stays empty when no WX_NEWACTIVITYDEF row has this ID.
            string s_result = "";
            
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    qry.SQL.Add("    select CONTENT from WX_NEWACTIVITYDEF where ID=:ID ORDER BY ID");
                    qry.ParamByName("ID").AsInteger = Convert.ToInt32(id);
                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        // Ordinal 0 is CONTENT, the only selected column, read with the charset
                        // flag and size 2000.
                        s_result = DbUtils.GetString(qry.DataReader, 0, V_CrmDbCharSetIsNotChinese, 2000);

                    }
                    qry.Close();
                    return s_result;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }

        }

        /// <summary>
        /// 修改微信内容
        /// </summary>
        /// <param name="dm">id</param>
        /// <param name="nr">内容</param>
        /// <returns></returns>
        public bool Set_WX_NewActivityDef(string dm, string nr)
        {
            // The command is created from the connection before it is opened and then used for the
            // single update; sb collects its statement text.
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB"); //取得数据连接
            bool result = false;
            DbCommand dbcmd = dbcon.CreateCommand();//创建SQL语句
            StringBuilder sb = new StringBuilder();//创建字符串生成器
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {

                // Begun inside the outer try, so the finally block below closes the connection
                // even if BeginTransaction throws.
                DbTransaction trans = dbcon.BeginTransaction(); //启动事务

                try
                {

                    // Attaches the command to the transaction so the update is covered by the
                    // Commit and Rollback below.
                    dbcmd.Transaction = trans;//设置事务

                    dbcmd.Parameters.Clear();
                    // Resetting the parameters and the builder leaves the command holding just
                    // this one statement.
                    sb.Length = 0;
                    sb.Append(" update WX_NEWACTIVITYDEF set CONTENT=");
                    // SpellSqlParameter appends to sb the reference to a parameter named CONTENT
                    // for this connection; the parameter is added below under the same name, and
                    // the two names must stay in step.
                    DbUtils.SpellSqlParameter(dbcmd.Connection, sb, "", "CONTENT", "");
                    // The ID is not a parameter: it is converted to int and appended as a literal,
                    // so only a number reaches the SQL; for dm "42" the text ends in "where
                    // ID=42". A non-numeric dm throws here, inside the try, and causes a rollback.
                    sb.Append(" where ID=").Append(Convert.ToInt32(dm));
                    dbcmd.CommandText = sb.ToString();

                    // Binds nr as the CONTENT value with size 2000 and the charset flag.
                    DbUtils.AddStrInputParameterAndValue(dbcmd, 2000, "CONTENT", nr, V_CrmDbCharSetIsNotChinese);
                    int count = dbcmd.ExecuteNonQuery();
                    // Zero affected rows, meaning no record with that ID, leaves result false, but
                    // the transaction still commits.
                    if (count > 0)
                    {
                        result = true;
                    }
                    trans.Commit();//提交
                }
                catch (Exception e)
                {
                    // The error is wrapped with dbcmd.CommandText. If the failure came before
                    // CommandText was assigned, such as a bad dm in the conversion above, the
                    // error carries whatever text the command held before, not this statement.
                    trans.Rollback();//如果出现异常，事务回滚
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, dbcmd.CommandText);
                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }

        /// <summary>
        /// 获取预约服务详情
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns></returns>
        public DataTable Get_WX_YYDetail(string id)
        {
            // Four string columns filled from at most the first matching WX_YDFWDEF row.
            DataTable dt = new DataTable();

            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    dt.Columns.Add("ID");
                    dt.Columns.Add("MC");
                    dt.Columns.Add("IMG");
                    dt.Columns.Add("XXNR");

                    qry.SQL.Clear(); qry.Params.Clear();
                    // Ordinals used below follow this select list: MC is 1 and XXNR is 3.
                    qry.SQL.Add("    select ID,MC,IMG,XXNR from WX_YDFWDEF where ID=:ID ORDER BY ID");
                    qry.ParamByName("ID").AsInteger = Convert.ToInt32(id);
                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        DataRow newrow = dt.NewRow();
                        newrow["ID"] = qry.FieldByName("ID").AsInteger;
                        // MC is read with size 100 and XXNR with 2000 through DbUtils.GetString;
                        // ID and IMG are read by name.
                        newrow["MC"] = DbUtils.GetString(qry.DataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["IMG"] = qry.FieldByName("IMG").AsString;
                        newrow["XXNR"] = DbUtils.GetString(qry.DataReader, 3, V_CrmDbCharSetIsNotChinese, 2000);

                        dt.Rows.Add(newrow);
                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

        /// <summary>
        /// 获取预约服务详情内容
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns></returns>
        public string Get_WX_YYDetail_NR(string id)
        {
            // Stays empty when no WX_YDFWDEF row has this ID.
            string s_result = "";

            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    qry.SQL.Add("    select XXNR from WX_YDFWDEF where ID=:ID ORDER BY ID");
                    qry.ParamByName("ID").AsInteger = Convert.ToInt32(id);
                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        // Ordinal 0 is XXNR, read with the charset flag and size 2000, the same
                        // size Set_WX_YYDetail binds.
                        s_result = DbUtils.GetString(qry.DataReader, 0, V_CrmDbCharSetIsNotChinese, 2000);

                    }
                    qry.Close();
                    return s_result;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }

        }

        /// <summary>
        /// 修改预约服务详情
        /// </summary>
        /// <param name="id"></param>
        /// <param name="nr"></param>
        /// <returns></returns>
        public bool Set_WX_YYDetail(string id, string nr)
        {
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB"); //取得数据连接
            bool result = false;
            DbCommand dbcmd = dbcon.CreateCommand();//创建SQL语句
            StringBuilder sb = new StringBuilder();//创建字符串生成器
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {

                // Same flow as Set_WX_NewActivityDef, applied to the XXNR column of WX_YDFWDEF;
                // begun inside the outer try so the connection is always closed.
                DbTransaction trans = dbcon.BeginTransaction(); //启动事务

                try
                {

                    dbcmd.Transaction = trans;//设置事务

                    dbcmd.Parameters.Clear();
                    sb.Length = 0;
                    sb.Append(" update WX_YDFWDEF set XXNR=");
                    DbUtils.SpellSqlParameter(dbcmd.Connection, sb, "", "XXNR", "");
                    // The ID is appended as an integer literal after Convert.ToInt32, so only
                    // digits and a sign can reach the SQL text.
                    sb.Append(" where ID=").Append(Convert.ToInt32(id));
                    dbcmd.CommandText = sb.ToString();

                    // The name XXNR must match the one spelled into sb above, or the statement's
                    // parameter has no value.
                    DbUtils.AddStrInputParameterAndValue(dbcmd, 2000, "XXNR", nr, V_CrmDbCharSetIsNotChinese);
                    int count = dbcmd.ExecuteNonQuery();
                    // No matching ID gives count 0 and a false result after an empty commit.
                    if (count > 0)
                    {
                        result = true;
                    }
                    trans.Commit();//提交
                }
                catch (Exception e)
                {
                    trans.Rollback();//如果出现异常，事务回滚
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, dbcmd.CommandText);
                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }
        
        /// <summary>
        /// 修改设备微官网基本信息
        /// </summary>
        /// <param name="sbdm">设备代码</param>
        /// <param name="flid">分类ID,1:动态表头</param>
        /// <param name="nr">微信内容</param>
        /// <returns></returns>
        public bool Set_HYK_WX_Attention(string sbdm, string flid, string nr, string mdid, string shdm)
        {
            // True only if at least one WX_SB row matches all four keys.
            bool result = false;
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            DbTransaction trans = dbcon.BeginTransaction();
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SetTrans(trans);
                    qry.SQL.Clear(); qry.Params.Clear();
                    // The target row is picked by SBDM, FLID, WX_MDID and SHDM together; every row
                    // matching all four receives the new CONTENT.
                    qry.SQL.Add(" update WX_SB set CONTENT=:CONTENT where SBDM=:SBDM and FLID=:FLID and WX_MDID=:WX_MDID and SHDM=:SHDM");
                    // CONTENT is bound as an AnsiString built from nr's characters; a null nr
                    // throws inside the try and rolls back.
                    qry.ParamByName("CONTENT").SetParamValue(System.Data.DbType.AnsiString, nr.ToCharArray());
                    qry.ParamByName("SBDM").AsString = sbdm;
                    // flid and mdid must be numeric text; a null becomes 0, which then matches
                    // only rows whose FLID or WX_MDID is 0.
                    qry.ParamByName("FLID").AsInteger = Convert.ToInt32(flid);
                    qry.ParamByName("WX_MDID").AsInteger = Convert.ToInt32(mdid);
                    qry.ParamByName("SHDM").AsString = shdm;
                    int rowsAffected = qry.ExecSQL();

                    if (rowsAffected >= 1)
                    {
                        result = true;
                    }
                    qry.Close();
                    // Commits whether or not any row matched; the return value is the only sign
                    // that nothing changed.
                    trans.Commit();
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);

                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }

        /// <summary>
        /// 获得设备微官网基本信息
        /// </summary>
        /// <param name="sbdm">设备代码</param>
        /// <returns></returns>
        public DataTable Get_HYK_WX_Attention(string sbdm, string flid, string mdid, string shdm)
        {
            // The columns are added up front, so an empty result still carries all four.
            DataTable dt = new DataTable();
            dt.Columns.Add("SBMC");
            dt.Columns.Add("FLID");
            dt.Columns.Add("SBDM");
            dt.Columns.Add("CONTENT");

            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    // Selects every column but copies only SBMC, SBDM, FLID and CONTENT by name,
                    // so the column order of WX_SB does not matter here.
                    qry.SQL.Add("    select * from WX_SB where SBDM=:SBDM and FLID=:FLID and WX_MDID=:WX_MDID and SHDM=:SHDM");
                    qry.ParamByName("SBDM").AsString = sbdm;
                    qry.ParamByName("FLID").AsInteger = Convert.ToInt32(flid);
                    qry.ParamByName("WX_MDID").AsInteger = Convert.ToInt32(mdid);
                    qry.ParamByName("SHDM").AsString = shdm;
                    qry.Open();

                    if (!qry.IsEmpty)
                    {
                        DataRow newrow = dt.NewRow();
                        newrow["SBMC"] = qry.FieldByName("SBMC").AsString;
                        newrow["SBDM"] = qry.FieldByName("SBDM").AsString;
                        // FLID is read as an integer and stored as text, so a stored 1 comes back
                        // as "1".
                        newrow["FLID"] = qry.FieldByName("FLID").AsInteger.ToString();
                        newrow["CONTENT"] = qry.FieldByName("CONTENT").AsString;

                        dt.Rows.Add(newrow);
                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

        /// <summary>
        /// 获得设备微官网基本信息内容
        /// </summary>
        /// <param name="sbdm">设备代码</param>
        /// <returns></returns>
        public string Get_HYK_WX_Attention_NR(string sbdm, string flid, string mdid, string shdm)
        {
            // Stays empty when no WX_SB row matches all four keys.
            string s_result = "";
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    qry.SQL.Add("    select CONTENT from WX_SB where  SBDM=:SBDM and FLID=:FLID and WX_MDID=:WX_MDID and SHDM=:SHDM");
                    qry.ParamByName("SBDM").AsString = sbdm;
                    qry.ParamByName("FLID").AsInteger = Convert.ToInt32(flid);
                    qry.ParamByName("WX_MDID").AsInteger = Convert.ToInt32(mdid);
                    qry.ParamByName("SHDM").AsString = shdm;
                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        // Read by name as a plain string, without the charset flag.
                        s_result = qry.FieldByName("CONTENT").AsString;

                    }
                    qry.Close();
                    return s_result;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }

        }
        
        /// <summary>
        /// 修改商品信息
        /// </summary>
        /// <param name="spdm">商品代码</param>
        /// <param name="nr">内容</param>
        /// <returns></returns>
        public bool Set_HYK_WX_SP(string spdm, string nr, string mdid, string shdm)
        {
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB"); //取得数据连接
            bool result = false;
            DbCommand dbcmd = dbcon.CreateCommand();//创建SQL语句
            StringBuilder sb = new StringBuilder();//创建字符串生成器
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {

                // Begun inside the outer try so the connection is closed even if starting the
                // transaction fails.
                DbTransaction trans = dbcon.BeginTransaction(); //启动事务

                try
                {

                    dbcmd.Transaction = trans;//设置事务

                    dbcmd.Parameters.Clear();
                    sb.Length = 0;
                    sb.Append(" update WX_SP set CONTENT=");
                    DbUtils.SpellSqlParameter(dbcmd.Connection, sb, "", "CONTENT", "");
                    sb.Append(" where SPDM=");
                    DbUtils.SpellSqlParameter(dbcmd.Connection, sb, "", "SPDM", "");
                    // The statement mixes parameters and a literal: CONTENT, SPDM and SHDM are
                    // spelled as parameters, while WX_MDID is an int literal. For mdid "7" the
                    // filter reads "where SPDM=<param> and WX_MDID=7 and SHDM=<param>". A
                    // non-numeric mdid throws here and rolls back.
                    sb.Append("  and WX_MDID=").Append(Convert.ToInt32(mdid)).Append(" and SHDM=");
                    DbUtils.SpellSqlParameter(dbcmd.Connection, sb, "", "SHDM", "");
                    dbcmd.CommandText = sb.ToString();

                    // Parameters are added under the names spelled above; CONTENT uses size 2000
                    // and the two keys use 100.
                    DbUtils.AddStrInputParameterAndValue(dbcmd, 2000, "CONTENT", nr, V_CrmDbCharSetIsNotChinese);
                    // A null spdm or shdm is replaced with an empty string before binding; nr gets
                    // no such fallback.
                    DbUtils.AddStrInputParameterAndValue(dbcmd, 100, "SPDM", spdm ?? "", V_CrmDbCharSetIsNotChinese);
                    DbUtils.AddStrInputParameterAndValue(dbcmd, 100, "SHDM", shdm ?? "", V_CrmDbCharSetIsNotChinese);
                    int count = dbcmd.ExecuteNonQuery();
                    // Any positive count is success; zero means no WX_SP row matched all three
                    // keys.
                    if (count > 0)
                    {
                        result = true;
                    }
                    trans.Commit();//提交
                }
                catch (Exception e)
                {
                    trans.Rollback();//如果出现异常，事务回滚
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, dbcmd.CommandText);
                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }

        /// <summary>
        /// 获得商品信息
        /// </summary>
        /// <param name="spdm">商品代码</param>
        /// <returns></returns>
        public DataTable Get_HYK_WX_SP(string spdm, string mdid, string shdm)
        {
            // Three string columns filled from at most the first matching WX_SP row.
            DataTable dt = new DataTable();
            dt.Columns.Add("SPMC");
            dt.Columns.Add("SPDM");
            dt.Columns.Add("CONTENT");

            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    // Ordinals follow this select list: SPMC is 1 and CONTENT is 2, as read by
                    // DbUtils.GetString below; SPDM is read by name.
                    qry.SQL.Add("    select SPDM,SPMC,CONTENT from WX_SP where SPDM=:SPDM and WX_MDID=:WX_MDID and SHDM=:SHDM");
                    qry.ParamByName("SPDM").AsString = spdm;
                    // mdid goes through Convert.ToInt32, so a null gives 0 and non-numeric text
                    // raises a FormatException that is wrapped as MyDbException.
                    qry.ParamByName("WX_MDID").AsInteger = Convert.ToInt32(mdid);
                    qry.ParamByName("SHDM").AsString = shdm;
                    qry.Open();

                    if (!qry.IsEmpty)
                    {
                        DataRow newrow = dt.NewRow();
                        newrow["SPMC"] = DbUtils.GetString(qry.DataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["SPDM"] = qry.FieldByName("SPDM").AsString;
                        newrow["CONTENT"] = DbUtils.GetString(qry.DataReader, 2, V_CrmDbCharSetIsNotChinese, 2000);

                        dt.Rows.Add(newrow);
                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

        /// <summary>
        /// 获得商品信息内容
        /// </summary>
        /// <param name="spdm">商品代码</param>
        /// <returns></returns>
        public string Get_HYK_WX_SP_NR(string spdm, string mdid, string shdm)
        {
            // Stays empty when no WX_SP row matches the three keys.
            string s_result = "";
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    qry.SQL.Add("    select CONTENT from WX_SP where  SPDM=:SPDM and WX_MDID=:WX_MDID and SHDM=:SHDM");
                    qry.ParamByName("SPDM").AsString = spdm;
                    qry.ParamByName("WX_MDID").AsInteger = Convert.ToInt32(mdid);
                    qry.ParamByName("SHDM").AsString = shdm;
                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        // Ordinal 0 is CONTENT, read with the charset flag and size 2000, the same
                        // size Set_HYK_WX_SP binds.
                        s_result = DbUtils.GetString(qry.DataReader, 0, V_CrmDbCharSetIsNotChinese, 2000);
                        
                    }
                    qry.Close();
                    return s_result;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }

        }

        /// <summary>
        /// 修改商户理念
        /// </summary>        
        /// <param name="nr">内容</param>
        /// <returns></returns>
        public bool Set_HYK_WX_SHLM(string id, string nr)
        {
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB"); //取得数据连接
            bool result = false;
            DbCommand dbcmd = dbcon.CreateCommand();//创建SQL语句
            StringBuilder sb = new StringBuilder();//创建字符串生成器
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {

                // Begun inside the outer try; from here on, the finally block closes the
                // connection on any failure.
                DbTransaction trans = dbcon.BeginTransaction(); //启动事务

                try
                {

                    dbcmd.Transaction = trans;//设置事务

                    dbcmd.Parameters.Clear();
                    sb.Length = 0;
                    sb.Append(" update WX_SH set CONTENT=");
                    DbUtils.SpellSqlParameter(dbcmd.Connection, sb, "", "CONTENT", "");
                    // id is appended as an integer literal, while the CONTENT value travels as a
                    // parameter.
                    sb.Append(" where ID=").Append(Convert.ToInt32(id));
                    dbcmd.CommandText = sb.ToString();

                    // Size 2000 matches the reads in Get_HYK_WX_SHLM and Get_HYK_WX_SHLM_NR.
                    DbUtils.AddStrInputParameterAndValue(dbcmd, 2000, "CONTENT", nr, V_CrmDbCharSetIsNotChinese);
                    int count = dbcmd.ExecuteNonQuery();
                    // A count of 0 means no WX_SH row has this ID; result stays false although the
                    // transaction commits.
                    if (count > 0)
                    {
                        result = true;
                    }
                    trans.Commit();//提交
                }
                catch (Exception e)
                {
                    trans.Rollback();//如果出现异常，事务回滚
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, dbcmd.CommandText);
                }
            }
            finally
            {
                dbcon.Close();
            }
            return result;
        }

        /// <summary>
        /// 获得商户理念
        /// </summary>
        /// <param name="id">商户ID</param>
        /// <returns></returns>
        public DataTable Get_HYK_WX_SHLM(string id)
        {
            // Three string columns filled from at most one WX_SH row.
            DataTable dt = new DataTable();
            dt.Columns.Add("SHMC");
            dt.Columns.Add("ID");
            dt.Columns.Add("CONTENT");

            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    // There is no ORDER BY here; if several rows share the ID, which one is copied
                    // depends on the database.
                    qry.SQL.Add("    select ID,SHMC,CONTENT from WX_SH where ID=:ID");
                    qry.ParamByName("ID").AsInteger = Convert.ToInt32(id);


                    qry.Open();

                    if (!qry.IsEmpty)
                    {
                        DataRow newrow = dt.NewRow();
                        newrow["ID"] = qry.FieldByName("ID").AsInteger;
                        // SHMC is ordinal 1 and CONTENT ordinal 2 in the select list; reordering
                        // the select would shift these reads.
                        newrow["SHMC"] = DbUtils.GetString(qry.DataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        newrow["CONTENT"] = DbUtils.GetString(qry.DataReader, 2, V_CrmDbCharSetIsNotChinese, 2000);

                        dt.Rows.Add(newrow);
                    }
                    qry.Close();
                    return dt;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

        /// <summary>
        /// 获得商户理念内容
        /// </summary>
        /// <param name="id">商户ID</param>
        /// <returns></returns>
        public string Get_HYK_WX_SHLM_NR(string id)
        {
            // Stays empty when no WX_SH row has this ID.
            string s_result = "";
            DbConnection dbcon = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbcon.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            try
            {
                CyQuery qry = new CyQuery(dbcon);
                try
                {
                    qry.SQL.Clear(); qry.Params.Clear();
                    qry.SQL.Add("    select CONTENT from WX_SH where  ID=:ID");
                    qry.ParamByName("ID").AsInteger = Convert.ToInt32(id);

                    qry.Open();
                    if (!qry.IsEmpty)
                    {
                        // Ordinal 0 is CONTENT, the only selected column.
                        s_result = DbUtils.GetString(qry.DataReader, 0, V_CrmDbCharSetIsNotChinese, 2000);
                    }
                    qry.Close();
                    return s_result;
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                        throw e;
                    else
                        throw new MyDbException(e.Message, qry.SqlText);
                }
            }
            finally
            {
                dbcon.Close();
            }
        }

    }
}
