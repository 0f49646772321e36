/*
 * Reads keyword replies and maintains the media id of reply records in the CRMDB database.
 * GetAnswerList builds the whole reply set in three query stages on one command. It first reads
 * active asks from WX_ASK, then the first matching WX_ANSWER row for each ask, then the article
 * rows for replies whose gzjlbh is 6. It reports failure through its return value and two out
 * strings. Get_Answer_media and Set_Answer_media instead open their own connection and throw
 * MyDbException.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using BravaLia.Pub;
using System.Collections.Generic;
using System.Configuration;

namespace BravaLia.CrmWeb.Prom
{
    public class Z_WX_ASK_ANSWER
    {
        /// <summary>
        /// Read once when the class is first used. A missing setting converts to false, because
        /// Convert.ToBoolean of a null string returns false, while text that is not a boolean makes
        /// the type initializer throw. The flag is passed to every text read in GetAnswerList.
        /// </summary>
        private static Boolean V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Returns true only when msg stays empty. askList is always a new list; after a failure it
        /// keeps whatever was filled so far. ruleId 1 limits asks to BJ_DY=1 rows and 2 to
        /// BJ_NONE=1 rows; 0 or any other value returns every row with STATUS=1.
        /// </summary>
        public static bool GetAnswerList(out string msg, out string ErrorMsg, out List<Z_WX_Class.WX_AskItem> askList, int ruleId = 0)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            askList = new List<Z_WX_Class.WX_AskItem>();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");

            DbCommand cmd = conn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                // A failed open only sets msg, so the query block below is skipped and the method
                // returns false with an empty list.
                conn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }

            if (msg.Length == 0)
            {
                try
                {

                    strSql.Length = 0;
                    strSql.Append(" select ID,ASK from WX_ASK where STATUS=1");
                    if (ruleId == 1)
                    {
                        strSql.Append(" and BJ_DY=1");
                    }
                    if (ruleId == 2)
                    {
                        strSql.Append(" and BJ_NONE=1");
                    }

                    cmd.CommandText = strSql.ToString();
                    dataReader = cmd.ExecuteReader();
                    while (dataReader.Read())
                    {
                        Z_WX_Class.WX_AskItem askItem = new Z_WX_Class.WX_AskItem();
                        askItem.askid = DbUtils.GetInt(dataReader, 0).ToString();
                        askItem.ask = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese,100);
                        askList.Add(askItem);
                    }
                    // The reader is closed before the command is reused, because each later
                    // ExecuteReader runs on the same command and connection.
                    dataReader.Close();

                    // Finding no active ask counts as failure: msg is set but ErrorMsg stays
                    // empty, and the finally below still closes the connection.
                    if (askList.Count <= 0)
                    {
                        msg = "未定义回复关键词";
                        return false;
                    }

                    for (int i = 0; i < askList.Count; i++)
                    {
                        if (askList[i].item == null)
                        {
                            askList[i].item = new Z_WX_Class.Menu_Out();
                        }
                        // jlbh stays 0 when an ask has no answer row, and only the article query
                        // below uses it.
                        int jlbh = 0;

                        strSql.Length = 0;
                        // askid was produced from an integer, so it is appended as digits. Only
                        // the first row of the join is read, and further answers for the same ask
                        // are ignored.
                        strSql.Append(" select c.GZJLBH,c.ANSWER,c.MUSICURL,c.DESCRIPTION,a.TYPE,c.WX_MID,c.TITLE,c.JLBH from WX_ASKDEF a,WX_ANSWER c where a.JLBH=c.GZJLBH and c.ANSWERID=").Append(askList[i].askid);
                        cmd.CommandText = strSql.ToString();
                        dataReader = cmd.ExecuteReader();
                        if (dataReader.Read())
                        {
                            askList[i].item.gzjlbh = DbUtils.GetInt(dataReader,0);
                            askList[i].item.text = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 300);
                            askList[i].item.music_url = DbUtils.GetString(dataReader, 2);
                            askList[i].item.wx_description = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 100);
                            askList[i].item.wx_msgtype = DbUtils.GetString(dataReader, 4);
                            askList[i].item.wx_musicid = DbUtils.GetString(dataReader, 5);
                            askList[i].item.wx_title = DbUtils.GetString(dataReader, 6, V_CrmDbCharSetIsNotChinese, 100);
                            jlbh = DbUtils.GetInt(dataReader, 7);
                        }
                        dataReader.Close();

                        // gzjlbh comes from c.GZJLBH, which the join ties to WX_ASKDEF.JLBH. For
                        // the value 6, articles are loaded by the answer's own JLBH held in jlbh,
                        // not by askid.
                        if (askList[i].item.gzjlbh == 6)//图文消息
                        {
                            if (askList[i].item.Articles == null)
                            {
                                askList[i].item.Articles = new List<Z_WX_Class.WX_ResponseType_NewsItem>();
                            }
                            strSql.Length = 0;
                            strSql.Append(" select TITLE,DESCRIPTION,URL,PIC_URL from WX_ANSWERITEM where JLBH=").Append(jlbh);
                            cmd.CommandText = strSql.ToString();
                            dataReader = cmd.ExecuteReader();
                            while (dataReader.Read())
                            {
                                Z_WX_Class.WX_ResponseType_NewsItem item = new Z_WX_Class.WX_ResponseType_NewsItem();
                                item.title = DbUtils.GetString(dataReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                                item.description = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                                item.url = DbUtils.GetString(dataReader, 2);
                                item.picurl = DbUtils.GetString(dataReader, 3);
                                askList[i].item.Articles.Add(item);
                            }
                            dataReader.Close();
                        }
                
                    }


                }
                catch (Exception ex)
                {
                    // An exception thrown as MyDbException keeps its own message. For any other
                    // exception, the SQL last set on the command is appended to ErrorMsg, so the
                    // failing stage can be identified.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = (msg + " " + ex.Message);
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }

            return (msg.Length == 0);

        }


        /// <summary>
        /// Returns a table with JLBH, NAME and TYPE columns and at most one row, built from the
        /// joined answer and ask definition records. dm is matched against ANSWERID and gzjlbh
        /// against GZJLBH. A null string converts to 0, while non-numeric text throws inside the
        /// try and is rethrown as MyDbException carrying the SQL.
        /// </summary>
        public DataTable Get_Answer_media(String dm, String gzjlbh)
        {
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
                    dt.Columns.Add("JLBH");
                    dt.Columns.Add("NAME");
                    dt.Columns.Add("TYPE");

                    qy.SQL.Clear();
                    qy.Params.Clear();
                    qy.SQL.Add("    select * from WX_ANSWER A,WX_ASKDEF B where A.GZJLBH=B.JLBH and A.ANSWERID=:ANSWERID and A.GZJLBH=:GZJLBH");
                    qy.ParamByName("ANSWERID").AsInteger = Convert.ToInt32(dm);
                    qy.ParamByName("GZJLBH").AsInteger = Convert.ToInt32(gzjlbh);

                    qy.Open();
                    if (!qy.IsEmpty)
                    {
                        DataRow row = dt.NewRow();
                        row["JLBH"] = qy.FieldByName("JLBH").AsInteger.ToString();
                        if (DbUtils.GetDbSystemName(conn) == "SYBASE")
                        {
                            row["NAME"] = qy.FieldByName("NAME").GetChineseString(400);
                        }
                        else
                        {
                            row["NAME"] = qy.FieldByName("NAME").AsString;
                        }
                        row["TYPE"] = qy.FieldByName("TYPE").AsString;
                        dt.Rows.Add(row);
                    }
                    qy.Close();
                }
                catch (Exception ex)
                {
                    // A MyDbException passes through unchanged and anything else is wrapped with
                    // the query text; the outer finally closes the connection in both cases.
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

        /// <summary>
        /// Stores mediaid in WX_MID of the WX_ANSWER row whose JLBH equals dm; Get_Answer_media, by
        /// contrast, matches dm against ANSWERID. Returns false when no row matched, and the empty
        /// update is still committed.
        /// </summary>
        public Boolean Set_Answer_media(String dm, String mediaid)
        {
            Boolean ReturnBo = false;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            DbTransaction Trans = conn.BeginTransaction();
            try
            {
                CyQuery qy = new CyQuery(conn);
                try
                {
                    qy.SetTrans(Trans);
                    qy.SQL.Clear();
                    qy.Params.Clear();
                    qy.SQL.Add("update WX_ANSWER set WX_MID=:WX_MID  where JLBH=:JLBH");
                    qy.ParamByName("WX_MID").AsString = mediaid;
                    qy.ParamByName("JLBH").AsInteger = Convert.ToInt32(dm);

                    // ExecSQL gives the affected row count. For example, 0 for an unknown JLBH
                    // leaves ReturnBo false.
                    if (qy.ExecSQL() >= 1)
                    {
                        ReturnBo = true;
                    }
                    qy.Close();

                    Trans.Commit();

                }
                catch (Exception ex)
                {
                    // The transaction is rolled back before the exception is rethrown, and the
                    // outer finally then closes the connection.
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }
            return ReturnBo;
        }


    }
}
