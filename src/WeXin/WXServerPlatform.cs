/*
 * Holds process-wide static state shared by all callers. This includes the log writers, a database
 * id read from BFCONFIG, and a cache that maps store codes to company and store id. ParseException
 * turns an exception into a short caller message and a detailed log line. InitiateData sets up the
 * writers and reads the id; the CurrentDbId getter triggers it on first use. FinalizeData closes
 * the writers at shutdown.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WeXin
{

    //===============================

    public class CrmStoreInfo
    {
        /// <summary>
        /// Serves both as the lookup key (StoreCode) and as the result filled in by GetStoreInfo.
        /// StoreId defaults to 0.
        /// </summary>
        public string StoreCode = String.Empty;
        public int StoreId;
        public string Company = String.Empty;
    }

    //===============================
    // 微信服务器平台类，用以在启动时进行初始化，关闭平台前进行清理工作。
    //===============================

    public class WXServerPlatform
    {
        /// <summary>
        /// Set to true after the first InitiateData attempt whether or not it succeeded. A failed
        /// start is therefore not retried, and currentDbId stays 0.
        /// </summary>
        public static bool isInitiated = false;

        /// <summary>
        /// Guards StoreList. It is held across the database query in GetStoreInfo, so cache misses
        /// are resolved one at a time.
        /// </summary>
        static object sync = new object();
        static List<CrmStoreInfo> StoreList = new List<CrmStoreInfo>(); // 门店信息

        /// <summary>
        /// CUR_VAL from the BFCONFIG row with JLBH 0. It is 0 if that row is absent or
        /// initialisation failed.
        /// </summary>
        static int currentDbId = 0;

        //......................

        static BravaLia.Pub.DailyLogFileWriter DataLogFileWriter = null;
        /// <summary>
        /// Stays null if its setup fails. WriteErrorLog then discards any text.
        /// </summary>
        static BravaLia.Pub.LogFileWriter ErrorLogFileWriter = null;

        //..........................................................

        public static int CurrentDbId { get { InitiateData(); return currentDbId; } }
        
        //=========================================================

        public static void InitiateData()
        {
            if (!isInitiated)
            {
                DbCommand cmd = null;
                try
                {
                    string logPath = ConfigurationManager.AppSettings["bfwx.log.path"];
                    DataLogFileWriter = new DailyLogFileWriter(logPath, "bfwx");
                    ErrorLogFileWriter = new LogFileWriter(logPath);

                    // If bfwxerror.log is not accepted, the names bfwxerror_01.log through
                    // bfwxerror_99.log are tried in order and the first accepted one is kept.
                    // PadLeft gives the two-digit form, so 7 becomes 07.
                    if (!ErrorLogFileWriter.SetFileName("bfwxerror.log"))
                    {
                        for (int i = 1; i < 100; i++)
                        {
                            if (ErrorLogFileWriter.SetFileName(String.Format("bfwxerror_{0}.log", i.ToString().PadLeft(2, '0'))))
                                break;
                        }
                    }

                    DbConnection conn = DbConnManager.GetDbConnection("CRMDB");
                    cmd = conn.CreateCommand();
                    StringBuilder sql = new StringBuilder();
                    // If several rows come back, the last one read sets currentDbId.
                    sql.Append("select JLBH,CUR_VAL from BFCONFIG where JLBH = 0 ");
                    try
                    {
                        try
                        {
                            conn.Open();
                        }
                        catch (Exception e)
                        {
                            throw new MyDbException(e.Message, true);
                        }

                        cmd.CommandText = sql.ToString();
                        DbDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            int id = DbUtils.GetInt(dr, 0);
                            int val = DbUtils.GetInt(dr, 1);
                            if (id == 0)
                                currentDbId = val;
                        }
                        dr.Close();
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
                catch (Exception e)
                {
                    // cmd is null when the failure happened before the command existed, during log
                    // setup or connection lookup, so no SQL is logged in that case.
                    if (cmd == null)
                        WriteErrorLog("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  System Init Error: " + e.Message);
                    else
                        WriteErrorLog("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  System Init, sql: " + cmd.CommandText + "\r\n Error: " + e.Message);
                }

                isInitiated = true;
            }
        }

        /// <summary>
        /// Both null checks let this run safely when InitiateData never ran or stopped before
        /// creating a writer.
        /// </summary>
        public static void FinalizeData()
        {
            if (DataLogFileWriter != null) DataLogFileWriter.Close();
            if (ErrorLogFileWriter != null) ErrorLogFileWriter.Close();
        }

        public static void WriteDataLog(string dateStr, string logText)
        {
            // Does nothing until InitiateData has created the writer; dateStr is passed through
            // unchanged.
            if (DataLogFileWriter != null)
                DataLogFileWriter.Write(dateStr, logText);
        }

        public static void WriteErrorLog(string logText)
        {
            if (ErrorLogFileWriter != null)
                ErrorLogFileWriter.Write(logText);
        }

        //---------------------------------------------------------
        // 解析出错信息，包括提示和日志
        //---------------------------------------------------------

        public static void ParseException(out string errorMsg, out string errorLog, out bool dbConnError, Exception e)
        {
            // errorLog gets the full detail for log files. errorMsg only ever gets one of three
            // fixed category texts, so exception messages and SQL are not put into it.
            errorMsg = String.Empty;
            errorLog = String.Empty;
            dbConnError = false;

            if (e is MyDbException)
            {
                // For connection errors the SQL is left out. For other database errors it is
                // appended only when it is non-empty.
                dbConnError = (e as MyDbException).IsConnError;
                if (dbConnError)
                    errorLog = "CRM 数据库连接出错 " + e.Message;
                else
                {
                    errorLog = "CRM 数据库操作出错 " + e.Message;
                    if ((e as MyDbException).Sql.Length > 0)
                        errorLog += "\r\n " + (e as MyDbException).Sql;
                }
            }
            else
                errorLog = "CRM 服务处理出错 " + e.Message;

            //==================
            // 返回前台的错误提示
            //==================
            if (e is MyDbException)
            {
                if ((e as MyDbException).IsConnError)
                    errorMsg = "CRM 数据库连接出错";
                else
                    errorMsg = "CRM 数据库操作出错";
            }
            else
                errorMsg = "CRM 服务处理出错 ";
        }

        /// <summary>
        /// Fills Company and StoreId for storeInfo.StoreCode, first from the cache, then from MDDY.
        /// Returns false with msg when no store id above 0 is found. Stores found with an id above
        /// 0 are cached permanently, misses and non-positive ids are not.
        /// </summary>
        public static bool GetStoreInfo(out string msg, CrmStoreInfo storeInfo)
        {
            // The result fields are reset first, so a miss leaves StoreId at -1 and fails the
            // check at the end.
            msg = String.Empty;

            storeInfo.Company = String.Empty;
            storeInfo.StoreId = -1;

            lock (sync)
            {
                foreach (CrmStoreInfo info in StoreList)
                {
                    // Exact, case-sensitive match on the code as given, with no trimming.
                    if (info.StoreCode.Equals(storeInfo.StoreCode))
                    {
                        storeInfo.Company = info.Company;
                        storeInfo.StoreId = info.StoreId;
                        return true;
                    }
                }

                //======================
                // 查询本店铺的店号
                //======================
                DbConnection conn = DbConnManager.GetDbConnection("CRMDB");
                DbCommand cmd = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                // Single quotes in the code are doubled before it goes into the literal, and a
                // null code queries for an empty string.
                sql.Append("select SHDM,MDID from MDDY where MDDM = '").Append((storeInfo.StoreCode ?? String.Empty).Replace("'", "''")).Append("'");
                cmd.CommandText = sql.ToString();
                try
                {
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
                        DbDataReader dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            CrmStoreInfo info = new CrmStoreInfo();
                            info.StoreCode = storeInfo.StoreCode;
                            // Company comes from SHDM with surrounding spaces trimmed; the id
                            // comes from MDID.
                            info.Company = DbUtils.GetString(dr, 0).Trim();
                            info.StoreId = DbUtils.GetInt(dr, 1);
                            // Only positive ids are cached, so a store uploaded later is still
                            // found on a later call.
                            if (info.StoreId > 0)
                                StoreList.Add(info);

                            storeInfo.Company = info.Company;
                            storeInfo.StoreId = info.StoreId;
                        }
                        dr.Close();
                    }
                    catch (Exception e)
                    {
                        if (e is MyDbException)
                            throw e;
                        throw new MyDbException(e.Message, cmd.CommandText);
                    }

                }
                finally
                {
                    conn.Close();
                }
            }

            // Covers both no matching row (StoreId still -1) and a row whose id is 0 or below.
            if (storeInfo.StoreId <= 0)
            {
                msg = String.Format("门店代码 {0} 还没有上传到 CRM 库", storeInfo.StoreCode);
                return false;
            }

            return true;
        }

    }

}
