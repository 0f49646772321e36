/*
 * Issues sequence numbers from per-name counters kept in the BHZT table, one row per TBLNAME. Each
 * variant opens its own connection and transaction, then moves the name's row up by a step. If
 * that update touches no row, it inserts one; otherwise it reads the new value back. It then
 * commits and closes the connection whatever the outcome. The variants differ only in how they
 * shape the result: a database id in the digits above the eighth, a base read from BFCONFIG, or
 * the bare counter. The two HYK wrappers call GetSeq(string) under one shared lock.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using BravaLia.Pub;
using System.Configuration;
using Newtonsoft.Json;
using BravaLia.CrmWeb.Prom.WebIF;

namespace BravaLia.CrmWeb.Prom
{
    public class CrmWebInterface
    {

        //Json序列化，对象 转为 json字符串
        public string Json_ToShortDateString(object json)
        {
            // Date values are written as year, month and day only, dropping any time of day.
            // Indented formatting adds CRLF line breaks, which the callers in InterFace strip
            // afterwards; the indent spaces remain in the output.
            Newtonsoft.Json.Converters.IsoDateTimeConverter timeFormat = new Newtonsoft.Json.Converters.IsoDateTimeConverter();
            timeFormat.DateTimeFormat = "yyyy'-'MM'-'dd";
            return JsonConvert.SerializeObject(json, Formatting.Indented, timeFormat);
        }

        //记录错误
        public static void ProcException(StringBuilder logStr, Exception e)
        {
            // Both stamps are read back to back, so the millisecond figure appended below is the
            // gap between these two clock reads.
            DateTime rcvTime = DateTime.Now;
            DateTime crtTime = DateTime.Now;


            // Appends to the caller's builder, so anything the caller already collected is written
            // out together with the error. The builder also keeps the added text after the call.
            logStr.Append("\r\n")
                .Append(rcvTime.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(" Response error, ").Append(rcvTime.Subtract(crtTime).Milliseconds).Append(" ms:");
            logStr.Append("\r\n    ").Append(e.Message);

            // A writer is created for each call and closed after a single write. The file is
            // chosen by the date string and the "ljbb_web" name under the log.path setting.
            DailyLogFileWriter logWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "ljbb_web");
            logWriter.Write(crtTime.ToString("yyyy-MM-dd"), logStr.ToString());
            logWriter.Close();
        }

        /// <summary>
        /// Works like the Exception overload but takes the message text directly. It brackets the
        /// entry with --&gt;Start and --&gt;End markers.
        /// </summary>
        public static void ProcException(StringBuilder logStr, string e)
        {
            DateTime rcvTime = DateTime.Now;
            DateTime crtTime = DateTime.Now;


            logStr.Append("\r\n-->Start")
                .Append(rcvTime.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(" Response error, ").Append(rcvTime.Subtract(crtTime).Milliseconds).Append(" ms:");
            logStr.Append("\r\n-->").Append(e);

            logStr.Append("\r\n-->End");

            DailyLogFileWriter logWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "ljbb_web");
            logWriter.Write(crtTime.ToString("yyyy-MM-dd"), logStr.ToString());
            logWriter.Close();
        }

        /// <summary>
        /// Unlike ProcException, this builds its own buffer and writes to the "mdbh_interface" log.
        /// InterFace calls it to trace each request, its branch and any failure.
        /// </summary>
        public static void WriteToLog(String e)
        {
            DateTime rcvTime = DateTime.Now;
            DateTime crtTime = DateTime.Now;

            StringBuilder logStr=new StringBuilder();
            logStr.Append("\r\n")
                .Append(rcvTime.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(" Response error, ").Append(rcvTime.Subtract(crtTime).Milliseconds).Append(" ms:");
            logStr.Append("\r\n-->").Append(e); 
            
            DailyLogFileWriter logWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "mdbh_interface");
            logWriter.Write(crtTime.ToString("yyyy-MM-dd"), logStr.ToString());
            logWriter.Close();
        }

        /// <summary>
        /// Scans an "&amp;"-separated key=value string for name and returns the matched value, or
        /// null when nothing matches. Exact key matches are always checked first in each segment;
        /// the loose matching below only applies to the other segments.
        /// </summary>
        public String Get_Content(String Content, String name, bool combine)
        {
            String value = null;
            String[] strs = Content.Split('&');

            for (int i = 0; i <= strs.Count() - 1; i++)
            {
                if (strs[i].Split('=')[0] == name)
                {
                    // Appending "=" guarantees a second element, so a bare key such as "a" yields
                    // "" instead of throwing. Only the text up to the next "=" is kept.
                    value = (strs[i] + "=").Split('=')[1];
                    continue;
                }
                if (combine == true)
                {
                    if (strs[i].Split('=')[0].StartsWith(name))
                    {
                        // With combine, every other segment whose key begins with name is appended
                        // whole, key included. Null plus a string concatenates as empty, so name
                        // "x" over "x=1&x2=5" gives "1x2=5".
                        value += strs[i];
                    }
                    continue;
                }
                else
                {
                    // Without combine, a key that contains name after its first character also
                    // sets the value; name "id" matches "cardid=9" and gives "9". A later match
                    // overwrites an earlier one.
                    if (strs[i].Split('=')[0].IndexOf(name) >= 1)
                    {
                        value = (strs[i] + "=").Split('=')[1];
                    }
                    continue;
                }
            }
            return value;
        }
        /// <summary>
        /// Returns the one-line response JSON in most cases. It returns "" with msg set when a
        /// required setting is missing, and null when method matches none of the handled names.
        /// </summary>
        public string InterFace(out string msg, string Content)
        {
            msg = "";
            ErrMsg err_ms = new ErrMsg();
            try
            {

                WriteToLog("begin:" + Content);
                string ErrCode = "";
                // args stays an untyped object here. Each branch turns it back into JSON text with
                // ToString and deserializes that into its own input type.
                IF_Content jsonobject = JsonConvert.DeserializeObject<IF_Content>(Content);

                // checksig must equal "Yes" exactly to enable signature checks in the branches
                // that consult it. skey is appended after cardid and ts before hashing.
                String not_allow_klxs = ConfigurationManager.AppSettings["not_allow_klx"];
                String upscore = ConfigurationManager.AppSettings["upscore"];
                string hyktype = ConfigurationManager.AppSettings["hyktype"];
                string userid = ConfigurationManager.AppSettings["userid"];
                string username = ConfigurationManager.AppSettings["username"];
                string checksig = ConfigurationManager.AppSettings["checksig"];
                string mdid = ConfigurationManager.AppSettings["mdid"];
                string skey = ConfigurationManager.AppSettings["skey"];

                CrmBaseFc cbf = new CrmBaseFc();
                // These three settings are required before any method is dispatched. The ErrCode
                // set in these checks is not returned; the caller gets only msg and an empty
                // string.
                if (cbf.IsNull(hyktype))
                {
                    ErrCode = "1000";
                    msg = "会员卡类型不能为空!";
                    return "";
                }
                if (cbf.IsNull(userid))
                {
                    ErrCode = "1000";
                    msg = "会员不能为空!";
                    return "";
                }
                if (cbf.IsNull(username))
                {
                    ErrCode = "1000";
                    msg = "会员名称不能为空!";
                    return "";
                }


                //建档接口
                if (jsonobject.method == "bindCard")
                {

                    WriteToLog("begin2:bindCard");

                    CrmWebIF_2.IF2_In jsonin = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmWebIF_2.IF2_In>(jsonobject.args.ToString());
                    CrmWebIF_2 addUser = new CrmWebIF_2(jsonin);

                    // The sig check runs before Check_Class, so a mismatched signature skips
                    // validation and the handler call and reports code 1000. The comparison is
                    // exact, so sig must be the lowercase hex digest that Encrypt produces.
                    if (checksig == "Yes" && jsonobject.sig != Encrypt(addUser.Get_InterFace_2_Cardid(), jsonobject.ts, skey))
                    {
                        ErrCode = "1000";
                        msg = "sig校验错误";
                    }
                    else if (addUser.Check_Class(out msg, out ErrCode))
                    {
                        WriteToLog("begin2:bindCard->check:ok");
                        // Only this branch converts mdid to an integer. A non-numeric setting
                        // makes Convert.ToInt32 throw, and the catch below logs and rethrows it.
                        addUser.InterFace_2(out ErrCode, jsonin, out msg, hyktype, userid, username, Convert.ToInt32(mdid), not_allow_klxs);
                    }
                    WriteToLog("begin2:bindCard->check:ok"+ErrCode + msg);
                    // An empty ErrCode is the only success signal. On success the code is "0" and
                    // the handler's payload is returned; otherwise result is null and the message
                    // gets a "msg:" prefix.
                    if (ErrCode != "")
                    {
                        err_ms.errCode = ErrCode;
                        err_ms.errMessage = "msg:" + msg;
                        err_ms.result = null;

                    }
                    else
                    {
                        err_ms.errCode = "0";
                        err_ms.errMessage = "OK";
                        err_ms.result = addUser.Get_InterFace_2();
                    }
                    // Removing CRLF collapses the indented JSON onto one line for the caller.
                    return Json_ToShortDateString(err_ms).Replace("\r\n", "");


                }


                if (jsonobject.method == "updateUserInfo_notuser")
                {
                   
                    WriteToLog("begin3:UpdateUserInfo");
                    CrmWebIF_3 addUser = new CrmWebIF_3(jsonobject.args.ToString());
                    // This branch compares sig without consulting the checksig setting.
                    if (jsonobject.sig != Encrypt(addUser.Get_InterFace_3_Cardid(), jsonobject.ts, skey))
                    {
                        ErrCode = "1000";
                        msg = "sig校验错误";
                    }
                    else if (addUser.Check_Class(out msg, out ErrCode))
                    {
                        addUser.InterFace_3(out ErrCode, out msg, hyktype, userid, username,mdid);
                    }
                    if (ErrCode != "")
                    {
                        err_ms.errCode = ErrCode;
                        err_ms.errMessage = "msg:" + msg;
                        err_ms.result = null;

                    }
                    else
                    {
                        err_ms.errCode = "0";
                        err_ms.errMessage = "OK";
                        err_ms.result = addUser.Get_InterFace_3();
                    }
                    return Json_ToShortDateString(err_ms).Replace("\r\n", "");

                }


                //解绑卡接口
                if (jsonobject.method == "CancelbindCard")
                {

                    WriteToLog("begin5:CancelbindCard");

                    CrmWebIF_5.IF5_In jsonin = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmWebIF_5.IF5_In>(jsonobject.args.ToString());
                    CrmWebIF_5 cancelbindcard = new CrmWebIF_5(jsonin);

                    if (checksig == "Yes" && jsonobject.sig != Encrypt(cancelbindcard.Get_InterFace_5_Cardid(), jsonobject.ts, skey))
                    {
                        ErrCode = "1000";
                        msg = "sig校验错误";
                    }
                    else if (cancelbindcard.Check_Class(out msg, out ErrCode))
                    {
                        cancelbindcard.InterFace_5(out ErrCode, out msg, hyktype, userid, username, mdid);
                    }
                    if (ErrCode != "")
                    {
                        err_ms.errCode = ErrCode;
                        err_ms.errMessage = "msg:" + msg;
                        err_ms.result = null;

                    }
                    else
                    {
                        err_ms.errCode = "0";
                        err_ms.errMessage = "OK";
                        err_ms.result = cancelbindcard.Get_InterFace_5();
                    }
                    return Json_ToShortDateString(err_ms).Replace("\r\n", "");


                }


                //校验绑卡信息
                if (jsonobject.method == "Verifycard")
                {

                    WriteToLog("begin6:Verifycard");

                    CrmWebIF_6.IF6_In jsonin = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmWebIF_6.IF6_In>(jsonobject.args.ToString());
                    CrmWebIF_6 Verifycard = new CrmWebIF_6(jsonin);


                    if (checksig == "Yes" && jsonobject.sig != Encrypt(Verifycard.Get_InterFace_6_Cardid(), jsonobject.ts, skey))
                    {
                        ErrCode = "1000";
                        msg = "sig校验错误";
                    }
                    else if (Verifycard.Check_Class(out msg, out ErrCode))
                    {
                        // This handler receives none of the card-type, user or store settings.
                        Verifycard.InterFace_6(out ErrCode, out msg);
                    }
                    if (ErrCode != "")
                    {
                        err_ms.errCode = ErrCode;
                        err_ms.errMessage = "msg:" + msg;
                        err_ms.result = null;

                    }
                    else
                    {
                        err_ms.errCode = "0";
                        err_ms.errMessage = "OK";
                        err_ms.result = Verifycard.Get_InterFace_6();
                    }
                    return Json_ToShortDateString(err_ms).Replace("\r\n", "");


                }


                //内部积分查询
                if (jsonobject.method == "FindScore1")
                {

                    WriteToLog("begin6:Verifycard");

                    CrmWebIF_7.IF7_In jsonin = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmWebIF_7.IF7_In>(jsonobject.args.ToString());
                    CrmWebIF_7 FindScore1 = new CrmWebIF_7(jsonin);


                    if (checksig == "Yes" && jsonobject.sig != Encrypt(FindScore1.Get_InterFace_7_Cardid(), jsonobject.ts, skey))
                    {
                        ErrCode = "1000";
                        msg = "sig校验错误";
                    }
                    else if (FindScore1.Check_Class(out msg, out ErrCode))
                    {
                        FindScore1.InterFace_7(out ErrCode, out msg);
                    }
                    if (ErrCode != "")
                    {
                        err_ms.errCode = ErrCode;
                        err_ms.errMessage = "msg:" + msg;
                        err_ms.result = null;

                    }
                    else
                    {
                        err_ms.errCode = "0";
                        err_ms.errMessage = "OK";
                        err_ms.result = FindScore1.Get_InterFace_7();
                    }
                    return Json_ToShortDateString(err_ms).Replace("\r\n", "");


                }


                //外部积分查询
                if (jsonobject.method == "FindScore2")
                {

                    WriteToLog("begin6:Verifycard");

                    CrmWebIF_8.IF8_In jsonin = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmWebIF_8.IF8_In>(jsonobject.args.ToString());
                    CrmWebIF_8 FindScore2 = new CrmWebIF_8(jsonin);


                    if (checksig == "Yes" && jsonobject.sig != Encrypt(FindScore2.Get_InterFace_8_Cardid(), jsonobject.ts, skey))
                    {
                        ErrCode = "1000";
                        msg = "sig校验错误";
                    }
                    else if (FindScore2.Check_Class(out msg, out ErrCode))
                    {
                        // Only this branch passes the upscore setting to its handler.
                        FindScore2.InterFace_8(out ErrCode, out msg, upscore);
                    }
                    if (ErrCode != "")
                    {
                        err_ms.errCode = ErrCode;
                        err_ms.errMessage = "msg:" + msg;
                        err_ms.result = null;
                    }
                    else
                    {

                        err_ms.errCode = "0";
                        err_ms.errMessage = "OK";
                        err_ms.result = FindScore2.Get_InterFace_8();

                    }
                    return Json_ToShortDateString(err_ms).Replace("\r\n", "");
                }



                // Method names are compared case-sensitively; anything unrecognised falls through
                // to null with msg still empty.
                return null;
            }
            catch (Exception e)
            {
                WriteToLog("begin:errrrrrror....>>>>...."+e+err_ms);
                // Only the message is carried into the new exception. The full exception text,
                // together with the envelope object, is kept in the log line above.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Checks the same three settings as InterFace, then handles only "out-updateUser" and
        /// returns null for any other method. There is no try/catch here, so exceptions from
        /// parsing or posting reach the caller unchanged.
        /// </summary>
        public string InterFace_Out(out string msg, string Content)
        {
            msg = "";

            InterFace_In jsonobject = JsonConvert.DeserializeObject<InterFace_In>(Content);
            string hyktype = ConfigurationManager.AppSettings["hyktype"];
            string userid = ConfigurationManager.AppSettings["userid"];
            string username = ConfigurationManager.AppSettings["username"];
            CrmBaseFc cbf = new CrmBaseFc();
            if (cbf.IsNull(hyktype))
            {
                msg = "会员卡类型不能为空!";
                return "";
            }
            if (cbf.IsNull(userid))
            {
                msg = "会员不能为空!";
                return "";
            }
            if (cbf.IsNull(username))
            {
                msg = "会员名称不能为空!";
                return "";
            }
            ErrMsg err_ms = new ErrMsg();

            if (jsonobject.method == "out-updateUser")
            {
                CrmWebIF_4 cw4 = new CrmWebIF_4();
                cw4.InterFace_4_Post(JsonConvert.DeserializeObject<CrmWebIF_4.IF4_In>(jsonobject.args.ToString()));

                // Strips CR, LF and every double quote from the handler's text, so {"a":"b"}
                // becomes {a:b}.
                return cleanString(cw4.Get_InterFace_4()).Replace("\"", "");

            }


            return null;
        }

        //删除特殊符号
        private string cleanString(string newStr)
        {
            //\r \n替换为空
            return newStr.Replace("\r", "").Replace("\n", "");
        }

        //MD5算法
        public String Encrypt(String cardid, String ts, String skey)
        {
            // Hashes cardid, ts and skey, concatenated in that order, with MD5. The bytes come
            // from Encoding.Default, so non-ASCII input hashes according to the platform's default
            // encoding.
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] inputBytes = System.Text.Encoding.Default.GetBytes(cardid + ts + skey);
            byte[] hash = md5.ComputeHash(inputBytes);
            md5.Clear();
            System.Text.StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // The "x" format gives one or two lowercase hex digits, and PadLeft restores the
                // leading zero, so byte 10 becomes "0a". The 16 hash bytes yield a 32-character
                // string.
                sb.Append(hash[i].ToString("x").PadLeft(2, '0'));
            }
            return sb.ToString();
        }

        //In
        public class IF_Content
        {
            /// <summary>
            /// Json.NET fills this with a JSON token, which the branches re-serialize with
            /// ToString. If args is absent it stays null, and that ToString call throws inside
            /// InterFace's try.
            /// </summary>
            public object args = null;
            public String method = String.Empty;
            public String var = String.Empty;
            public String ts = String.Empty;
            public String sig = String.Empty;
        }


        public class InterFace_In
        {
            public String method = String.Empty;
            public String ts = String.Empty;
            public String sig = String.Empty;
            public String ver = String.Empty;
            /// <summary>
            /// Defaults to an empty string rather than null, unlike IF_Content.args.
            /// </summary>
            public Object args = String.Empty;

        }
        //out
        public class ErrMsg
        {
            /// <summary>
            /// Holds the handler's code, or "0" on success. result carries the handler payload only
            /// in the success case.
            /// </summary>
            public String errCode = String.Empty;
            public String errMessage = String.Empty;
            public Object result = null;
        }


    }
}
