/*
 * Builds WeChat template messages for three events, a purchase, a gift exchange and a new
 * membership, and posts them through WX_BaseToken.WXRequestString. SendMessage_WX and
 * SendMessage_Gift first read from the CRMDB database, and the gift sender also records the
 * exchange. Both report success by returning true with an empty respMsg; any database or send
 * error becomes respMsg text instead of being thrown. SendJoinVIP uses only the data it is given,
 * returns nothing and lets exceptions reach its caller. All three serialize with Json.NET, strip
 * null properties, inline nested JSON and log both the request and the reply through writedatalog.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;

using BravaLia.Pub;
using Newtonsoft.Json;
 

namespace BravaLia.CrmWeb.Prom.WebIF
{
    public class  CrmWebIF_WXSendMessage
    {

        /// <summary>
        /// Read once, when the class is first used. A missing setting gives false through
        /// Convert.ToBoolean, while text that is not a Boolean makes the type's initialization
        /// throw. The flag and a length limit are passed to each DbUtils.GetString call.
        /// </summary>
        static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Writes one entry under the directory named by the log.messagejson setting and passes
        /// today's date as yyyy-MM-dd to the writer. A null message is written as empty text. A new
        /// writer is opened and closed on each call.
        /// </summary>
        public static void writedatalog(string msg)
        {
            String dirPath = System.Configuration.ConfigurationManager.AppSettings["log.messagejson"];
             
            DateTime nowTime = System.DateTime.Now;
                DailyLogFileWriter writer = new DailyLogFileWriter(dirPath, "datalog");
                writer.Write(nowTime.ToString("yyyy-MM-dd"), msg == null ? "" : msg);
                writer.Close();
        }

        /// <summary>
        /// When isSearch is false, msgData is filled from the database before sending; when it is
        /// true, msgData is sent as given. Returns true only when respMsg is empty at the end. A
        /// database failure sets respMsg and skips the send, and a non-empty reply text from
        /// WXRequestString also counts as failure. serverMsgID is always returned empty.
        /// </summary>
        public static bool SendMessage_WX(out string respMsg, out string serverMsgID
            , SendWXMsgData msgData, bool saveMsg)
        {
            respMsg = string.Empty;
            serverMsgID = string.Empty;
            String memberName = string.Empty;
            // This outer try turns every failure in the database phase, including those rethrown
            // by the inner handlers, into respMsg text. The method then returns false instead of
            // throwing.
            try
            {
                DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
                DbCommand cmd = conn.CreateCommand();
                DbDataReader reader = null;
                StringBuilder sql = new StringBuilder();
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
                    DbUtils.GetDbServerTime(cmd);
                    if (!msgData.isSearch)
                    {
                        sql.Length = 0;
                        // Reads the consumption record named by ServerBillId. If no row matches,
                        // the msgData fields keep the values the caller supplied, and the
                        // following queries use the caller's StoreId and MemberId.
                        sql.Append("select XFSJ,JF,DJLX,HYID,JE,MDID from HYK_XFJL ");
                        DbUtils.SpellSqlParameter(conn, sql, " where ", "XFJLID", " = ");
                        cmd.CommandText = sql.ToString();
                        DbUtils.AddIntInputParameterAndValue(cmd, "XFJLID", msgData.ServerBillId);
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            // TimeShopping is formatted by FormatUtils and becomes the time field
                            // of the message.
                            msgData.TimeShopping = FormatUtils.DatetimeToString(DbUtils.GetDateTime(reader, 0));
                            msgData.Cent = DbUtils.GetDouble(reader, 1).ToString();
                            int billType = DbUtils.GetInt(reader, 2);
                            msgData.MemberId =
                            DbUtils.GetInt(reader, 3).ToString();
                            msgData.Sale = DbUtils.GetDouble(reader, 4).ToString();
                            msgData.StoreId = DbUtils.GetInt(reader, 5).ToString();
                        }
                        reader.Close();
                        // The command is reused for every query, so its parameters are cleared
                        // after each one. Otherwise they would stay attached to the next
                        // statement.
                        cmd.Parameters.Clear();

                        sql.Length = 0;
                        sql.Append("select MDMC from MDDY ");
                        DbUtils.SpellSqlParameter(conn, sql, " where ", "MDID", " = ");
                        cmd.CommandText = sql.ToString();
                        // StoreId has just been set from the record's MDID, or left as the caller
                        // supplied it. MDDY gives the store name used in the From field.
                        DbUtils.AddIntInputParameterAndValue(cmd, "MDID", msgData.StoreId);
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            msgData.StoreName = DbUtils.GetString(reader, 0, V_CrmDbCharSetIsNotChinese, 50);
                        }
                        reader.Close();
                        cmd.Parameters.Clear();

                        sql.Length = 0;
                        // The HY_NAME column (member name) goes into memberName, which is used as
                        // the greeting name in the message; the store's own name comes from MDDY
                        // above.
                        sql.Append("select a.HYKNAME , b.HY_NAME from HYKDEF a,HYK_HYXX b where a.HYKTYPE=b.HYKTYPE");
                        DbUtils.SpellSqlParameter(conn, sql, " and ", "b.HYID", " = ", "HYID");
                        cmd.CommandText = sql.ToString();
                        DbUtils.AddIntInputParameterAndValue(cmd, "HYID", msgData.MemberId);
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            // Indexes follow the select list: column 0, HYKNAME, is stored as
                            // vipType, and column 1, HY_NAME, is stored as memberName.
                            memberName = DbUtils.GetString(reader, 1, V_CrmDbCharSetIsNotChinese, 50);
                            msgData.vipType = DbUtils.GetString(reader, 0, V_CrmDbCharSetIsNotChinese, 50);
                        }
                        reader.Close();
                        cmd.Parameters.Clear();

                        sql.Length = 0;
                        // Replaces Sale, first taken from the record's JE, with the sum of item
                        // amounts over transactions with JYZT 2 for this bill and member. A SUM
                        // query returns one row even when nothing matches, so Read succeeds here
                        // and Sale takes whatever DbUtils.GetDouble returns for a null sum.
                        sql.Append("select sum(b.JE) as JE from HYK_JYCL a,HYK_JYCLITEM_CZK b where a.JYID = b.JYID and a.JYZT = 2");
                        DbUtils.SpellSqlParameter(conn, sql, " and ", "a.XFJLID", " = ", "XFJLID");
                        DbUtils.SpellSqlParameter(conn, sql, " and ", "b.HYID", " = ", "HYID");
                        cmd.CommandText = sql.ToString();
                        DbUtils.AddIntInputParameterAndValue(cmd, "XFJLID", msgData.ServerBillId);
                        DbUtils.AddIntInputParameterAndValue(cmd, "HYID", msgData.MemberId);

                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            msgData.Sale = DbUtils.GetDouble(reader, 0).ToString();
                        }
                        reader.Close();
                        cmd.Parameters.Clear();

                        sql.Length = 0;
                        // WCLJF is rounded to four decimal places in the database and becomes
                        // ValidCent, the total quoted in the greeting; for example, 1234.56789
                        // becomes 1234.5679.
                        sql.Append("select round(WCLJF,4) from HYK_JFZH ");
                        DbUtils.SpellSqlParameter(conn, sql, " where ", "HYID", " = ");
                        cmd.CommandText = sql.ToString();
                        DbUtils.AddIntInputParameterAndValue(cmd, "HYID", msgData.MemberId);
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            msgData.ValidCent = DbUtils.GetDouble(reader, 0).ToString();
                        }
                        reader.Close();
                        cmd.Parameters.Clear();

                        sql.Length = 0;
                        // Balance and Sale are filled into msgData, but neither is placed in the
                        // message built below.
                        sql.Append("select YE from HYK_JEZH ");
                        DbUtils.SpellSqlParameter(conn, sql, " where ", "HYID", " = ");
                        cmd.CommandText = sql.ToString();
                        DbUtils.AddIntInputParameterAndValue(cmd, "HYID", msgData.MemberId);

                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            msgData.Balance = DbUtils.GetDouble(reader, 0).ToString();
                        }
                        reader.Close();
                        cmd.Parameters.Clear();

                    }
                }
                catch (Exception e)
                {
                    // Exceptions that are already MyDbException pass through; others are wrapped
                    // with the failing CommandText. Either way, the outer catch turns them into
                    // respMsg.
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, cmd.CommandText);
                }
                finally
                {
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                respMsg = "微信平台处理出错 " + e.Message.ToString();
            }
            // The message is built and sent only if the database phase left respMsg empty.
            if (respMsg.Length == 0)
            {
                try
                {
                    SendSellMessage sms = new SendSellMessage();
                    sms.touser = msgData.OpenId;
                    sms.template_id = "YOUR_SELL_TEMPLATE_ID";
                    if (sms.data == null)
                    {
                        sms.data = new Sendsell();
                    }
                    Sendsell data = new Sendsell();
                    if (data.first == null)
                    {
                        data.first = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail firstItem = new SendSellMessageDetail();
                    // The greeting uses the last four characters of CardCode; for example,
                    // 6200001234 gives 1234. A CardCode that is null or shorter than four
                    // characters throws here, and the catch below turns that into respMsg, so no
                    // message is sent.
                    firstItem.value = "尊敬的" + memberName + "您好！您的尾号为" + (msgData.CardCode.Substring(msgData.CardCode.Length - 4, 4)) + "的" + msgData.vipType + "卡累计积分为" + msgData.ValidCent + "积分，可至会员中心兑换精美礼品或者电子券（抵现金使用），以下为最新交易信息";
                    data.first = firstItem;

                    if (data.time == null)
                    {
                        data.time = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail timeItem = new SendSellMessageDetail();
                    timeItem.value = msgData.TimeShopping;
                    data.time = timeItem;


                    if (data.type == null)
                    {
                        data.type = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail typeItem = new SendSellMessageDetail();
                    // The change type is fixed text and does not depend on the record read above.
                    typeItem.value = "增加";
                    data.type = typeItem;

                    if (data.Point == null)
                    {
                        data.Point = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail pointItem = new SendSellMessageDetail();
                    // Cent holds the record's JF as text, and the unit character is appended to
                    // it.
                    pointItem.value = msgData.Cent + "分";
                    data.Point = pointItem;

                    if (data.From == null)
                    {
                        data.From = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail fromItem = new SendSellMessageDetail();
                    fromItem.value = msgData.StoreName;
                    data.From = fromItem;

                    string sphone = System.Configuration.ConfigurationManager.AppSettings["phone"];
                    string sshop = System.Configuration.ConfigurationManager.AppSettings["shop"];
                    if (data.remark == null)
                    {
                        data.remark = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail remarkItem = new SendSellMessageDetail();
                    remarkItem.value = "兑换积分请咨询4001234567";
                    data.remark = remarkItem;

                    sms.data = data;
                    string response_content = "";
                    //序列化
                    string postJsonStr = JsonConvert.SerializeObject(sms);
                    // Removes each property whose value is null when a comma precedes it; for
                    // example, {"a":"x","b":null} becomes {"a":"x"}. A null first property of an
                    // object has no leading comma and stays.
                    postJsonStr = System.Text.RegularExpressions.Regex.Replace(postJsonStr, ",\"[^\"]+\":null", "");
                    // Unescapes quotes and drops the quotes around braces, so a string property
                    // that holds serialized JSON is emitted as a nested object: "k":"{\"v\":1}"
                    // becomes "k":{"v":1}.
                    postJsonStr = postJsonStr.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");  //字符转义
                    // The outgoing JSON is logged before the request and the reply after it. A
                    // request that throws therefore leaves only the send entry in the log.
                    writedatalog("\r\n send" + postJsonStr + "----------" + System.DateTime.Now + "---------\r\n");

                    //发送信息 
                    string url = WX_BaseToken.ApiUrl + "/cgi-bin/message/template/send?access_token=ACCESSTOKEN";

                    WX_BaseToken dwt = new WX_BaseToken();
                    // An error reply from WeChat becomes respMsg, so the call then returns false.
                    string respMsg1 = dwt.WXRequestString(out response_content, url, true, postJsonStr);
                    writedatalog("\r\n end" + respMsg1 + "----------" + System.DateTime.Now + "---------\r\n");
                    respMsg = respMsg1;
                }
                catch (Exception e)
                {
                    // Errors while building or sending the message are reported with the same
                    // prefix as database errors.
                    respMsg = "微信平台处理出错 " + e.Message.ToString();
                }
            }
            // An empty respMsg means both the database phase and the send succeeded.
            return respMsg.Length == 0;
        }

        /// <summary>
        /// 发送兑换礼品提醒
        /// </summary>
        /// <param name="respMsg"></param>
        /// <param name="openid"></param>
        /// <param name="ExchangeTime"></param>
        /// <param name="point"></param>
        /// <param name="giftId"></param>
        /// <param name="GiftNumber"></param>
        /// <returns></returns>
        public static bool SendMessage_Gift(out string respMsg, string openid, DateTime ExchangeTime, double point, int giftId, int GiftNumber)
        {
            // Reads the gift name for giftId, records the exchange in WXSENDJL_Gift in its own
            // transaction, and only then sends the message. The record is already committed if the
            // send fails, and a failure before the commit means nothing is sent. Returns true only
            // when respMsg stays empty.
            respMsg = string.Empty;
            String giftName = string.Empty;
            try
            {
                DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
                DbCommand cmd = conn.CreateCommand();
                DbDataReader reader = null;
                StringBuilder sql = new StringBuilder();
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
                    // The database server's clock, not the web server's, supplies TSSJ in the
                    // insert below.
                    DateTime curTime = DbUtils.GetDbServerTime(cmd);

                    sql.Length = 0;
                    cmd.Parameters.Clear();

                    // giftId is an int appended as text. When no gift has that LPID, giftName
                    // stays empty, and the exchange is still recorded and announced with an empty
                    // name.
                    sql.Append("select LPMC from HYK_JFFHLPXX where LPID=").Append(giftId);
                    cmd.CommandText = sql.ToString();
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        giftName = DbUtils.GetString(reader, 0, V_CrmDbCharSetIsNotChinese, 100);
                    }
                    // The reader is closed before the transaction begins, so the same command can
                    // run the insert on the same connection.
                    reader.Close();

                    DbTransaction trans = conn.BeginTransaction();
                    try
                    {
                        cmd.Transaction = trans;
                        sql.Length = 0;
                        sql.Append("insert into WXSENDJL_Gift(OPENID,LPMC,DHJF,LPSL,DHSJ,TSSJ)");
                        sql.Append(" values( '");
                        // Single quotes in the openid and gift name are doubled so the values stay
                        // inside their SQL string literals. A null openid is stored as empty text.
                        sql.Append((openid ?? "").Replace("'", "''"));
                        sql.Append("','").Append((giftName ?? "").Replace("'", "''"));
                        // The double is written with a decimal point whatever the server's culture.
                        sql.Append("',").Append(point.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        sql.Append(",").Append(GiftNumber);
                        // DHSJ and TSSJ are added as bound datetime parameters, filled from
                        // ExchangeTime and the database server time.
                        DbUtils.SpellSqlParameter(conn, sql, ",", "DHSJ", "");
                        DbUtils.SpellSqlParameter(conn, sql, ",", "TSSJ", "");
                        sql.Append(")");
                        cmd.CommandText = sql.ToString();
                        DbUtils.AddDatetimeInputParameterAndValue(cmd, "DHSJ", ExchangeTime);
                        DbUtils.AddDatetimeInputParameterAndValue(cmd, "TSSJ", curTime);
                        cmd.ExecuteNonQuery();
                        trans.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rolls back the insert and rethrows, so the outer handlers wrap the error
                        // as MyDbException and turn it into respMsg.
                        trans.Rollback();
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    if (e is MyDbException)
                    {
                        throw e;
                    }
                    throw new MyDbException(e.Message, cmd.CommandText);
                }
                finally
                {
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                respMsg = "微信平台处理出错 " + e.Message.ToString();
            }
            if (respMsg.Length == 0)
            {
                try
                {
                    SendSellMessage sms = new SendSellMessage();
                    sms.touser = openid;
                    sms.template_id = "YOUR_GIFT_TEMPLATE_ID";

                    if (sms.data == null)
                    {
                        sms.data = new Sendsell();
                    }
                    Sendsell data = new Sendsell();

                    if (data.first == null)
                    {
                        data.first = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail firstItem = new SendSellMessageDetail();
                    firstItem.value = "您好，您在积分商城有一笔交易，具体信息如下：";
                    data.first = firstItem;

                    if (data.keyword1 == null)
                    {
                        data.keyword1 = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail keyword1Item = new SendSellMessageDetail();
                    // Joins the count, a measure-word character and the gift name; for example, 2
                    // and X give 2个X.
                    keyword1Item.value = (GiftNumber + "个" + giftName);
                    data.keyword1 = keyword1Item;

                    if (data.keyword2 == null)
                    {
                        data.keyword2 = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail keyword2Item = new SendSellMessageDetail();
                    // Here point is turned into text with the current culture, unlike in the
                    // insert above.
                    keyword2Item.value = (point + "积分");
                    data.keyword2 = keyword2Item;

                    if (data.keyword3 == null)
                    {
                        data.keyword3 = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail keyword3Item = new SendSellMessageDetail();
                    // DateTime.ToString with no format follows the server's current culture.
                    keyword3Item.value = ExchangeTime.ToString();
                    data.keyword3 = keyword3Item;

                    string sphone = System.Configuration.ConfigurationManager.AppSettings["phone"];
                    string sshop = System.Configuration.ConfigurationManager.AppSettings["shop"];
                    if (data.remark == null)
                    {
                        data.remark = new SendSellMessageDetail();
                    }
                    SendSellMessageDetail remarkItem = new SendSellMessageDetail();
                    remarkItem.value = ("如有疑问请致电海川全国统一客服电话400-123-4567进行咨询");
                    data.remark = remarkItem;

                    sms.data = data;
                    string response_content = "";
                    //序列化
                    string postJsonStr = JsonConvert.SerializeObject(sms);
                    // Same null-property stripping and JSON inlining as in SendMessage_WX.
                    postJsonStr = System.Text.RegularExpressions.Regex.Replace(postJsonStr, ",\"[^\"]+\":null", "");
                    postJsonStr = postJsonStr.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");  //字符转义
                    writedatalog("\r\n send" + postJsonStr + "----------" + System.DateTime.Now + "---------\r\n");

                    //发送信息 
                    string url = WX_BaseToken.ApiUrl + "/cgi-bin/message/template/send?access_token=ACCESSTOKEN";
                    WX_BaseToken dwt = new WX_BaseToken();
                    // An error reply from WeChat becomes respMsg, so the call then returns false.
                    string respMsg1 = dwt.WXRequestString(out response_content, url, true, postJsonStr);

                    writedatalog("\r\n end" + respMsg1 + "----------" + System.DateTime.Now + "---------\r\n");
                    respMsg = respMsg1;
                }
                catch (Exception e)
                {
                    respMsg = "微信平台处理出错 " + e.Message.ToString();
                }

            }
            return respMsg.Length == 0;
        }

        /// <summary>
        /// 发送加入会员提醒
        /// </summary>
        /// <param name="msgData"></param>
        public static void SendJoinVIP(SendJoinVipMessageData msgData)
        {
            // Nothing here catches exceptions or returns the reply. Serialization or request
            // failures reach the caller, and the reply text is only written to the log.
            SendJoinVipMessage sms = new SendJoinVipMessage();
            sms.touser = msgData.OpenId;
            sms.template_id = "YOUR_JOINVIP_TEMPLATE_ID";

            if (sms.data == null)
            {
                sms.data = new SendJoinVip();
            }

            SendJoinVip data = new SendJoinVip();

            if (data.first == null)
            {
                data.first = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail firstItem = new SendJoinVipMessageDetail();
            // StoreName appears both in this greeting and in the type field set below.
            firstItem.value = ("您好，您已成为" + msgData.StoreName + "店微信会员");
            data.first = firstItem;

            if (data.cardNumber == null)
            {
                data.cardNumber = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail cardNumberItem = new SendJoinVipMessageDetail();
            cardNumberItem.value = msgData.HYKNumber;
            data.cardNumber = cardNumberItem;

            if (data.cardNumber == null)
            {
                data.cardNumber = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail typeItem = new SendJoinVipMessageDetail();
            typeItem.value = (msgData.StoreName);
            data.type = typeItem;

            if (data.address == null)
            {
                data.address = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail addressItem = new SendJoinVipMessageDetail();
            addressItem.value = (msgData.address);
            data.address = addressItem;

            if (data.VIPName == null)
            {
                data.VIPName = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail vipNameItem = new SendJoinVipMessageDetail();
            vipNameItem.value = msgData.HYName;
            data.VIPName = vipNameItem;

            if (data.VIPPhone == null)
            {
                data.VIPPhone = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail vipPhoneItem = new SendJoinVipMessageDetail();
            vipPhoneItem.value = (msgData.Phone);
            data.VIPPhone = vipPhoneItem;

            if (data.expDate == null)
            {
                data.expDate = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail expDateItem = new SendJoinVipMessageDetail();
            expDateItem.value = (msgData.Date);
            data.expDate = expDateItem;

            if (data.remark == null)
            {
                data.remark = new SendJoinVipMessageDetail();
            }
            SendJoinVipMessageDetail remarkItem = new SendJoinVipMessageDetail();
            remarkItem.value = ("如有疑问,请咨询4001234567");
            data.remark = remarkItem;

            sms.data = data;
            string response_content = "";
            //序列化
            string postJsonStr = JsonConvert.SerializeObject(sms);
            postJsonStr = System.Text.RegularExpressions.Regex.Replace(postJsonStr, ",\"[^\"]+\":null", "");
            postJsonStr = postJsonStr.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");  //字符转义
            writedatalog("\r\n send" + postJsonStr + "----------" + System.DateTime.Now + "---------\r\n");

            //发送信息 
            string url = WX_BaseToken.ApiUrl + "/cgi-bin/message/template/send?access_token=ACCESSTOKEN";


            WX_BaseToken dwt = new WX_BaseToken();
            // The reply text is logged and then dropped, so the caller gets no success signal.
            string respMsg1 = dwt.WXRequestString(out response_content, url, true, postJsonStr);
            writedatalog("\r\n end" + respMsg1 + "----------" + System.DateTime.Now + "---------\r\n");
        }
    }
}
