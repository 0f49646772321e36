/*
 * Runs a background polling loop that, about every five minutes, reads pending rows from
 * SEND_WEIXIN and posts each one through CrmWebIF_4.InterFace_4_Post. Progress markers go to a
 * daily thread log through WriteToLog. SendHttpRequest is a separate form POST helper that prints
 * the response to the console.
 */
using System;
using System.Configuration;
using System.Text;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Threading;

using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    //=================================
    // 多线程的后台处理
    //=================================
    public class BackgroundProc
    {

        // 使用另外的日志服务文件
        public static void WriteToLog(string e)
        {
            // Both timestamps are taken back to back, so the reported milliseconds are effectively
            // 0. mydt2 also supplies the date passed to the daily writer.
            DateTime mydt1 = DateTime.Now;
            DateTime mydt2 = DateTime.Now;

            StringBuilder msg = new StringBuilder();
            msg.Append("\r\n--->St:").Append(mydt1.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" Response error, ").Append(mydt1.Subtract(mydt2).Milliseconds).Append(" ms:");
            msg.Append("\r\n").Append(e);
            // The text appears twice: once after the header line and once after the Ed marker.
            msg.Append("\r\n--->Ed:").Append(e);

            // A writer is created and closed on every call, so nothing stays open between calls.
            // The folder comes from the log.path setting.
            DailyLogFileWriter logWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "mdbh_thread");
            logWriter.Write(mydt2.ToString("yyyy-MM-dd"), msg.ToString());
            logWriter.Close();
        }

        /// <summary>
        /// url地址,data数据。
        /// </summary>
        public bool SendHttpRequest(string url, string data)
        {
            // Sends data as a UTF-8 form body and echoes the status and response body to the
            // console. It returns true whenever it returns; request or response failures surface
            // as exceptions, not as false.
            WebRequest request = System.Net.WebRequest.Create(url);
            request.Method = "POST";//区分大小写         
            byte[] postData = System.Text.Encoding.UTF8.GetBytes(data);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = postData.Length;
            Stream writer = request.GetRequestStream();
            writer.Write(postData, 0, postData.Length);
            writer.Close();
            //接收响应   
            WebResponse response = request.GetResponse();
            Console.WriteLine(((System.Net.HttpWebResponse)response).StatusDescription);
            //创建Stream对象   
            Stream datastream = response.GetResponseStream();
            //实例化流读取器   
            StreamReader reader = new StreamReader(datastream);

            Console.WriteLine(reader.ReadToEnd());
            reader.Close();
            //close   
            datastream.Close();
            response.Close();

            return true;
        }


        //==================================================
        // 每隔一段时间检查未发送到微信的记录并推送
        //==================================================
        public void AutoRollBackTrans()
        {
            // Never returns normally and blocks its calling thread. Each pass opens a connection,
            // processes all pending rows, closes the connection, then sleeps out the rest of the
            // cycle.
            while (true)
            {
                DateTime mydt1 = DateTime.Now;
                WriteToLog(mydt1.ToString() + "-->eg.1");
                DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    // A failed open is only logged, and the pass still goes on to the query.
                    WriteToLog(ex.Message);
                }

                try
                {
                    CyQuery query = new CyQuery(conn);
                    try
                    {
                        WriteToLog(mydt1.ToString() + "-->eg.2/send ");


                        //查询未发送到微信的记录
                        WriteToLog(mydt1.ToString() + "-->eg.2/begin select");
                        query.SQL.Clear();
                        // Pending means registered before now (djsj < sysdate) with tsjg still
                        // null. This loop does not set tsjg itself.
                        query.SQL.Add(" select * from BFCRM8.SEND_WEIXIN where djsj<sysdate and tsjg is null ");
                        query.Open();
                        while (!query.Eof)
                        {
                            CrmWebIF_4.IF4_In if4in = new CrmWebIF_4.IF4_In();

                            if4in.JLBH = query.FieldByName("JLBH").AsInteger.ToString();
                            if4in.HYID = query.FieldByName("HYID").AsInteger.ToString();
                            if4in.WEBID = query.FieldByName("WEBID").AsString;
                            if4in.OPENID = query.FieldByName("OPENID").AsString;
                            if4in.USERNAME = query.FieldByName("USERNAME").AsString;
                            if4in.PRODUCTDATE = query.FieldByName("PRODUCTDATE").AsString;
                            if4in.SUM = query.FieldByName("SUM").AsString;
                            if4in.NEXTOPERATE = query.FieldByName("NEXTOPERATE").AsString;
                            if4in.EXCHANGEITEM = query.FieldByName("EXCHANGEITEM").AsString;
                            if4in.OPERATEKW1 = query.FieldByName("OPERATEKW1").AsString;
                            if4in.OPERATEITEMN = query.FieldByName("OPERATEITEMN").AsString;
                            if4in.OPERATEKWN = query.FieldByName("OPERATEKWN").AsString;
                            if4in.SUPPORT = query.FieldByName("SUPPORT").AsString;
                            if4in.DJR = query.FieldByName("DJR").AsInteger.ToString();
                            if4in.DJRMC = query.FieldByName("DJRMC").AsString;
                            WriteToLog(mydt1.ToString() + "-->eg.3/begin post");
                            CrmWebIF_4 cw = new CrmWebIF_4();
                            // Posts one row at a time and logs the returned value. An exception
                            // here abandons the rest of the pass; those rows are read again on the
                            // next pass if they are still pending.
                            WriteToLog(mydt1.ToString() + "-->eg:" + cw.InterFace_4_Post(if4in));
                            WriteToLog(mydt1.ToString() + "-->eg.3/end post;");

                            query.Next();

                        }
                        query.Close();
                        WriteToLog(mydt1.ToString() + "-->eg.4");
                    }
                    catch (Exception e)
                    {
                        // A MyDbException leaves the while loop after the finally block closes the
                        // connection, which ends the polling. Other errors are logged and the loop
                        // carries on to its sleep.
                        if (e is MyDbException)
                            throw e;

                        WriteToLog(e.Message);
                    }
                }
                finally
                {
                    conn.Close();
                }

                DateTime mydt2 = DateTime.Now;
                // Sleeps for the rest of a 300000 ms cycle measured from the start of the pass,
                // but never less than 1000 ms. For example, a 20000 ms pass sleeps 280000 ms; a
                // 299500 ms pass would get 500, which is raised to 1000.
                int sleepMs = 300000 - MathUtils.Truncate(mydt2.Subtract(mydt1).TotalMilliseconds);
                if (sleepMs < 1000)
                    sleepMs = 1000;
                Thread.Sleep(sleepMs);
                WriteToLog(mydt1.ToString() + "-->eg.5");
                WriteToLog(" ");
            }
        }


    }

}
