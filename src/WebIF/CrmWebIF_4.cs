/*
 * Sends one queued WeChat template message to an address read from configuration and records the
 * outcome in the CRM database. InterFace_4_Post builds the JSON body with PostContent and posts it
 * through SendHttpRequest, which stores the reply text in the shared result field. It then
 * compares that text with one fixed success reply. On a match it copies the message into
 * SEND_WEIXIN_LSJL and deletes it from SEND_WEIXIN; otherwise it stores the reply on the queued
 * row. Get_InterFace_4 returns the last reply with its backslashes removed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaLia.Pub;
using System.IO;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Net;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    public class CrmWebIF_4
    {
        private IF4_In if4_in = new IF4_In();
        /// <summary>
        /// Written by SendHttpRequest and read by InterFace_4_Post and Get_InterFace_4; it keeps
        /// the last reply across calls on the same instance.
        /// </summary>
        private string result = string.Empty;

        /// <summary>
        /// JLBH picks the SEND_WEIXIN row to delete or update. HYID, WEBID, OPENID, DJR and DJRMC
        /// go only to the database row, while the other text fields also form the message body.
        /// </summary>
        public class IF4_In
        {
            public string JLBH = string.Empty;
            public string HYID = string.Empty;
            public string WEBID = string.Empty;
            public string OPENID = string.Empty;
            public string USERNAME = string.Empty;
            public string PRODUCTDATE = string.Empty;
            public string SUM = string.Empty;
            public string NEXTOPERATE = string.Empty;
            public string EXCHANGEITEM = string.Empty;
            public string OPERATEKW1 = string.Empty;
            public string OPERATEITEMN = string.Empty;
            public string OPERATEKWN = string.Empty;
            public string SUPPORT = string.Empty;
            public string DJR = string.Empty;
            public string DJRMC = string.Empty;
            public string DJSJ = string.Empty;
        }

        /// <summary>
        /// Returns a trace: "start-&gt;sendhttp-&gt;ok" after a recognised success,
        /// "start-&gt;sendhttp-&gt;no-&gt;" plus the reply otherwise, and "start-&gt;sendhttp-&gt;"
        /// when the reply is empty, in which case nothing is written. A failed request throws from
        /// SendHttpRequest before any database work.
        /// </summary>
        public string InterFace_4_Post(IF4_In if4in)
        {
            //写日志
            string trace = "start->";
            // A missing WXip setting gives null here, and WebRequest.Create then throws
            // ArgumentNullException.
            string weixinip = System.Configuration.ConfigurationManager.AppSettings["WXip"];
            this.SendHttpRequest(weixinip, this.PostContent(if4in));
            trace = trace + "sendhttp->";

            if (result != "")
            {
                ErrMsg Jsonmode = new ErrMsg();
                // The match is on exact text: a reply with other spacing, another key order or a
                // non-empty msg, such as {"data":1, "error":0,"msg":""}, takes the else branch and
                // is only recorded on the queued row.
                if(result == "{\"data\":1,\"error\":0,\"msg\":\"\"}")
                {
                    DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");

                    try
                    {
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        throw new MyDbException(ex.Message, true);
                    }
                    DbTransaction trans = conn.BeginTransaction();

                    try
                    {
                        CyQuery query = new CyQuery(conn);
                        try
                        {
                            query.SetTrans(trans);
                            query.SQL.Clear();
                            query.Params.Clear();
                            // The reply text is stored as TSJG; DJSJ and TSSJ both take the
                            // database time.
                            query.SQL.Add(" insert into SEND_WEIXIN_LSJL(JLBH,HYID,WEBID,OPENID,USERNAME,PRODUCTDATE ");
                            query.SQL.Add(" ,SUM,NEXTOPERATE,EXCHANGEITEM,OPERATEKW1,OPERATEITEMN,OPERATEKWN,SUPPORT ");
                            query.SQL.Add(" ,DJR,DJRMC,DJSJ,TSJG,TSSJ) ");
                            query.SQL.Add("  values");
                            query.SQL.Add(" (:pJLBH,:pHYID,:pWEBID,:pOPENID,:pUSERNAME,:pPRODUCTDATE ");
                            query.SQL.Add(" ,:pSUM,:pNEXTOPERATE,:pEXCHANGEITEM,:pOPERATEKW1,:pOPERATEITEMN,:pOPERATEKWN,:pSUPPORT ");
                            query.SQL.Add(" ,:pDJR,:pDJRMC,sysdate,:pTSJG,sysdate)");
                            query.ParamByName("pJLBH").AsString = if4in.JLBH;
                            query.ParamByName("pHYID").AsString = if4in.HYID;
                            query.ParamByName("pWEBID").AsString = if4in.WEBID;
                            query.ParamByName("pOPENID").AsString = if4in.OPENID;
                            query.ParamByName("pUSERNAME").AsString = if4in.USERNAME;
                            query.ParamByName("pPRODUCTDATE").AsString = if4in.PRODUCTDATE;
                            query.ParamByName("pSUM").AsString = if4in.SUM;
                            query.ParamByName("pNEXTOPERATE").AsString = if4in.NEXTOPERATE;
                            query.ParamByName("pEXCHANGEITEM").AsString = if4in.EXCHANGEITEM;
                            query.ParamByName("pOPERATEKW1").AsString = if4in.OPERATEKW1;
                            query.ParamByName("pOPERATEITEMN").AsString = if4in.OPERATEITEMN;
                            query.ParamByName("pOPERATEKWN").AsString = if4in.OPERATEKWN;
                            query.ParamByName("pSUPPORT").AsString = if4in.SUPPORT;
                            query.ParamByName("pDJR").AsString = if4in.DJR;
                            query.ParamByName("pDJRMC").AsString = if4in.DJRMC;
                            query.ParamByName("pTSJG").AsString = this.result;
                            query.ExecSQL();

                            query.SQL.Clear();
                            query.Params.Clear();
                            // Insert and delete share one transaction, so the message either moves
                            // to the history table or stays queued; a rollback does not undo the
                            // HTTP post already made.
                            query.SQL.Add(" delete BFCRM8.SEND_WEIXIN where jlbh=:pJLBH");
                            query.ParamByName("pJLBH").AsString = if4in.JLBH;
                            query.ExecSQL();

                            trans.Commit();
                            query.Close();
                        }
                        catch (Exception ex)
                        {
                            // Rolls back and rethrows, so trace never gains "ok" and the caller
                            // gets the exception instead of a trace.
                            trans.Rollback();
                            //如果已经是 MyDbException 类型，不需要处理和转化，直接重新抛出
                            if (ex is MyDbException)
                                throw ex;
                            throw new MyDbException(ex.Message, query.SqlText);
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }
                    //写日志
                    trace = trace + "ok";
                }
                else
                {
                    //写收回错误信息数据
                    DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");

                    try
                    {
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        throw new MyDbException(ex.Message, true);
                    }
                    DbTransaction trans = conn.BeginTransaction();

                    try
                    {
                        CyQuery query = new CyQuery(conn);
                        try
                        {
                            query.SetTrans(trans);
                            query.SQL.Clear();
                            query.Params.Clear();
                            // Keeps the row in SEND_WEIXIN and only records the reply, so the
                            // queued message can still be found by its jlbh.
                            query.SQL.Add(" update BFCRM8.SEND_WEIXIN set TSJG=:pTSJG where jlbh=:pJLBH");
                            query.ParamByName("pJLBH").AsString = if4in.JLBH;
                            query.ParamByName("pTSJG").AsString = this.result;
                            query.ExecSQL();

                            trans.Commit();
                            query.Close();
                        }
                        catch (Exception ex)
                        {
                            trans.Rollback();
                            //如果已经是 MyDbException 类型，不需要处理和转化，直接重新抛出
                            if (ex is MyDbException)
                                throw ex;
                            throw new MyDbException(ex.Message, query.SqlText);
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }
                    //写日志
                    trace = trace + "no->" + this.result;
                }
            }
            return trace;
        }
        #region 微信企业消息发送 BLL
        /// <summary>
        /// Posts data as UTF-8 under a form-urlencoded content type and reads the whole reply into
        /// result. It returns true whenever it returns; a failed connection or an error status
        /// throws WebException from GetResponse and leaves result as it was.
        /// </summary>
        public bool SendHttpRequest(string url, string data)
        {
            WebRequest wReq = WebRequest.Create(url);
            wReq.Method = "POST";

            byte[] postData = Encoding.UTF8.GetBytes(data);

            wReq.ContentType = "application/x-www-form-urlencoded";
            // ContentLength counts bytes, not characters, so a Chinese name that takes three UTF-8
            // bytes per character is measured correctly.
            wReq.ContentLength = postData.Length;

            Stream sout = wReq.GetRequestStream();
            sout.Write(postData, 0, postData.Length);
            sout.Close();

            WebResponse wResp = wReq.GetResponse();

            Console.WriteLine(((HttpWebResponse)wResp).StatusDescription);

            Stream s = wResp.GetResponseStream();

            // A StreamReader given no encoding reads the reply as UTF-8.
            StreamReader sr = new StreamReader(s);

            result = sr.ReadToEnd();

            sr.Close();
            s.Close();
            wResp.Close();

            return true;
        }
        #endregion

        /// <summary>
        /// Decodes each text field with Uri.UnescapeDataString, so "a%20b" becomes "a b" while a
        /// '+' stays a '+'; a null field throws ArgumentNullException. The model is then nested
        /// under a single dictionary key and serialized, giving one JSON object that holds one
        /// inner object.
        /// </summary>
        private string PostContent(IF4_In if4in)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            weixin_mode3 mode = new weixin_mode3();
            mode.userName = System.Uri.UnescapeDataString(if4in.USERNAME);
            mode.productDate = System.Uri.UnescapeDataString(if4in.PRODUCTDATE);
            mode.sum = System.Uri.UnescapeDataString(if4in.SUM);
            mode.nextOperate = System.Uri.UnescapeDataString(if4in.NEXTOPERATE);
            mode.exchangeItem = System.Uri.UnescapeDataString(if4in.EXCHANGEITEM);
            mode.operateKw1 = System.Uri.UnescapeDataString(if4in.OPERATEKW1);
            mode.operateItemN = System.Uri.UnescapeDataString(if4in.OPERATEITEMN);
            mode.operateKwN = System.Uri.UnescapeDataString(if4in.OPERATEKWN);
            mode.support = System.Uri.UnescapeDataString(if4in.SUPPORT);
            param.Add("TEMPLATE_ID_PLACEHOLDER", mode);
            return JsonConvert.SerializeObject(param);
        }
        /// <summary>
        /// Gives whole seconds between time and 1970-01-01 converted to the local zone; the int
        /// cast drops any fraction, so 90.7 seconds returns 90.
        /// </summary>
        private int ConvertDateTimeInt(System.DateTime time)
        {
            System.DateTime startTime;
            System.TimeZone currentZone = System.TimeZone.CurrentTimeZone;
            startTime = currentZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        /// <summary>
        /// Hashes cardid, ts and skey joined in that order, so "12", "34" and "k" hash "1234k". The
        /// bytes come from the system default code page, so non-ASCII input can hash differently
        /// between machines. Each byte becomes two lowercase hex digits, 0x0a giving "0a", for 32
        /// characters in all.
        /// </summary>
        public string Encrypt(string cardid, string ts, string skey)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] inputBytes = System.Text.Encoding.Default.GetBytes(cardid + ts + skey);
            byte[] hash = md5.ComputeHash(inputBytes);
            md5.Clear();
            string strTemp = "";
            for (int i = 0; i <= hash.Length - 1; i++)
            {
                strTemp += hash[i].ToString("x").PadLeft(2, '0');
            }
            return strTemp;
        }
        /// <summary>
        /// Removes every backslash, so {\"a\":1} becomes {"a":1}, but an escaped \n inside a string
        /// also becomes a bare n.
        /// </summary>
        public string Get_InterFace_4()
        {
            return this.result.Replace("\\","");
        }
        /// <summary>
        /// Json.NET writes these public fields under their own names, so the JSON keys are
        /// userName, productDate and so on.
        /// </summary>
        private class weixin_mode3
        {
            public string userName;
            public string productDate;
            public string sum;
            public string nextOperate;
            public string exchangeItem;
            public string operateKw1;
            public string operateItemN;
            public string operateKwN;
            public string support;
        }
        public class ErrMsg
        {
            public string errCode = string.Empty;
            public string errMessage = string.Empty;
            public object result;
        }

    }
}
