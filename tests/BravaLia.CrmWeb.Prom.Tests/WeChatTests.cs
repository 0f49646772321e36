/*
 * Tests the jobs that post WeChat template messages and relay messages, the follower import and
 * the share and JS-SDK config against the WxApi service, which appends one JSON line per accepted
 * message to a record file. Each test notes the record's line count before acting and reads only
 * the lines added after it, so earlier runs' records don't matter. Queue seeds a SEND_WEIXIN row
 * and returns the same message as IF4_In. The tests then check the posted bodies and the rows left
 * in SEND_WEIXIN, SEND_WEIXIN_LSJL and the member tables. The "db" collection keeps these tests
 * from running alongside the other database tests.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BravaLia.CrmWeb.Prom.WebIF;
using BravaLia.CrmWeb.Prom.WXWEB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // Jobs that call WeChat's API and the relay: the stand-in stubs/WxApi answers them (stubs/test.sh
    // starts it) and appends each message it accepts to its record file.
    [Collection("db")]
    public class WeChatTests
    {
        /// <summary>
        /// The WXAPI_RECORD environment variable names the record file; without it a fixed path
        /// under /tmp is used.
        /// </summary>
        static readonly string RecordFile = Environment.GetEnvironmentVariable("WXAPI_RECORD") ?? "/tmp/wxapi/messages.log";

        static int RecordCount()
        {
            // Each accepted message is one line, so the line count marks where the next test's
            // records start. File.ReadAllLines throws if the file doesn't exist yet.
            return File.ReadAllLines(RecordFile).Length;
        }

        // the messages the stand-in accepted since the record held count lines
        static JObject[] RecordSince(int count)
        {
            // Skips the lines counted earlier and parses each remaining line as a JSON object. For
            // example, with count 10 and 11 lines in the file, this returns one object.
            return File.ReadAllLines(RecordFile).Skip(count).Select(JObject.Parse).ToArray();
        }

        // a queued row as SEND_WEIXIN holds it, and the same message as BackgroundProc reads it
        static CrmWebIF_4.IF4_In Queue(int jlbh, string userName)
        {
            // Both the queue row and its archive row are removed, so the count checks below see
            // only this run's rows.
            Db.Exec("delete from SEND_WEIXIN where JLBH=:p0", jlbh);
            Db.Exec("delete from SEND_WEIXIN_LSJL where JLBH=:p0", jlbh);
            // A null userName is bound as DBNull, so USERNAME is stored as SQL NULL rather than an
            // empty string.
            Db.Exec("insert into SEND_WEIXIN (JLBH,HYID,WEBID,OPENID,USERNAME,PRODUCTDATE,SUM,NEXTOPERATE,EXCHANGEITEM,"
                + "OPERATEKW1,OPERATEITEMN,OPERATEKWN,SUPPORT,DJR,DJRMC,DJSJ) values (:p0,46,'web46','oWxFollower0001',:p1,"
                + "'2026-12-01','100%E5%85%83','next','item','kw1','itemN','kwN','support',1,'WX',sysdate-1)", jlbh, (object)userName ?? DBNull.Value);
            // Mirrors the inserted row field by field; a null userName becomes "" here.
            return new CrmWebIF_4.IF4_In
            {
                JLBH = jlbh.ToString(), HYID = "46", WEBID = "web46", OPENID = "oWxFollower0001", USERNAME = userName ?? "",
                PRODUCTDATE = "2026-12-01", SUM = "100%E5%85%83", NEXTOPERATE = "next", EXCHANGEITEM = "item",
                OPERATEKW1 = "kw1", OPERATEITEMN = "itemN", OPERATEKWN = "kwN", SUPPORT = "support", DJR = "1", DJRMC = "WX"
            };
        }

        [Fact]
        public void QueuedMessageIsPostedToTheRelayArchivedAndDeleted()
        {
            CrmWebIF_4.IF4_In queued = Queue(4601, "zhang%20san");
            int count = RecordCount();

            // The return value traces the steps taken; "ok" means the relay accepted the post.
            Assert.Equal("start->sendhttp->ok", new CrmWebIF_4().InterFace_4_Post(queued));

            // Single() also asserts that exactly one message was recorded. The asserts below show
            // the percent-encoded fields arrive decoded, e.g. "zhang%20san" becomes "zhang san".
            JObject sent = (JObject)RecordSince(count).Single()["body"]["TEMPLATE_ID_PLACEHOLDER"];
            Assert.Equal("zhang san", (string)sent["userName"]);
            Assert.Equal("100元", (string)sent["sum"]);
            Assert.Equal("support", (string)sent["support"]);
            // On success the row leaves the queue and is archived with the relay's reply in TSJG.
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from SEND_WEIXIN where JLBH=4601")));
            Assert.Equal("{\"data\":1,\"error\":0,\"msg\":\"\"}", Db.Scalar("select TSJG from SEND_WEIXIN_LSJL where JLBH=4601"));
        }

        [Fact]
        public void RefusedMessageStaysQueuedWithTheReply()
        {
            // With a null USERNAME the relay refuses the message.
            CrmWebIF_4.IF4_In queued = Queue(4602, null);
            int count = RecordCount();

            // On refusal the trail ends in "no->" followed by the relay's raw reply.
            Assert.Equal("start->sendhttp->no->{\"data\":0,\"error\":1,\"msg\":\"userName empty\"}", new CrmWebIF_4().InterFace_4_Post(queued));

            // A refused message is never recorded; the row stays queued with the reply in TSJG and
            // isn't archived.
            Assert.Empty(RecordSince(count));
            Assert.Equal("{\"data\":0,\"error\":1,\"msg\":\"userName empty\"}", Db.Scalar("select TSJG from SEND_WEIXIN where JLBH=4602"));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from SEND_WEIXIN_LSJL where JLBH=4602")));
        }

        [Fact]
        public void OutUpdateUserPostsTheMessageAndAnswersTheRelaysReply()
        {
            // Only the seeded row matters here, so the returned message is ignored; the
            // out-updateUser path deletes and archives this row.
            Queue(4603, "li%20si");
            int count = RecordCount();
            // InterFace_Out reads args as text: the partner sends the message as a JSON string
            JObject args = JObject.FromObject(new CrmWebIF_4.IF4_In { JLBH = "4603", HYID = "46", OPENID = "oWxFollower0001",
                USERNAME = "li%20si", PRODUCTDATE = "2026-12-02", SUM = "5", DJR = "1", DJRMC = "WX" });
            // args is nested as compact JSON text, not as an object; ts is "1" and sig is empty.
            string content = new JObject { ["method"] = "out-updateUser", ["ts"] = "1", ["sig"] = "",
                ["args"] = args.ToString(Formatting.None) }.ToString();
            string msg;

            // The answer repeats the relay's reply in an unquoted form.
            Assert.Equal("{data:1,error:0,msg:}", new CrmWebInterface().InterFace_Out(out msg, content));

            JObject sent = (JObject)RecordSince(count).Single()["body"]["TEMPLATE_ID_PLACEHOLDER"];
            Assert.Equal("li si", (string)sent["userName"]);
            // productDate comes from args, which differs from the queued row's value, so the post
            // takes its fields from args rather than from the table.
            Assert.Equal("2026-12-02", (string)sent["productDate"]);
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from SEND_WEIXIN where JLBH=4603")));
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("select count(*) from SEND_WEIXIN_LSJL where JLBH=4603")));
        }

        [Fact]
        public void TemplateMessagesReachWeChatWithTheMembersData()
        {
            // Clears every row keyed by 4701, gift 4702 and card type 47 so the inserts below
            // don't collide with earlier runs.
            foreach (string t in new[] { "HYK_XFJL", "HYK_JYCL" })
                Db.Exec("delete from " + t + " where XFJLID=4701");
            foreach (string t in new[] { "HYK_HYXX", "HYK_JYCLITEM_CZK", "HYK_JFZH", "HYK_JEZH" })
                Db.Exec("delete from " + t + " where HYID=4701");
            Db.Exec("delete from MDDY where MDID=4701");
            Db.Exec("delete from HYKDEF where HYKTYPE=47");
            Db.Exec("delete from HYK_JFFHLPXX where LPID=4702");
            // The purchase at store 4701 earns 12.5 points, which the first template shows as
            // "12.5分".
            Db.Exec("insert into HYK_XFJL (XFJLID,XFSJ,JF,DJLX,HYID,JE,MDID) values (4701,:p0,12.5,0,4701,100,4701)", new DateTime(2026, 12, 1, 10, 20, 30));
            Db.Exec("insert into MDDY (MDID,MDMC) values (4701,'中心店')");
            Db.Exec("insert into HYKDEF (HYKTYPE,HYKNAME) values (47,'金')");
            Db.Exec("insert into HYK_HYXX (HYID,HYKTYPE,HY_NAME) values (4701,47,'张三')");
            Db.Exec("insert into HYK_JYCL (JYID,JYZT,XFJLID) values (4701,2,4701)");
            Db.Exec("insert into HYK_JYCLITEM_CZK (JYID,HYID,JE) values (4701,4701,80)");
            Db.Exec("insert into HYK_JFZH (HYID,WCLJF) values (4701,345.5)");
            Db.Exec("insert into HYK_JEZH (HYID,YE) values (4701,20)");
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC) values (4702,'保温杯')");
            // The three sends below append three records, in call order.
            int count = RecordCount();
            string respMsg, serverMsgId;

            // respMsg doubles as the assertion message if a send fails.
            Assert.True(CrmWebIF_WXSendMessage.SendMessage_WX(out respMsg, out serverMsgId,
                new SendWXMsgData { OpenId = "oWxFollower0004", CardCode = "8800001234", ServerBillId = "4701" }, false), respMsg);
            // Sends gift 4702 with a quantity of 2 for 300 points.
            Assert.True(CrmWebIF_WXSendMessage.SendMessage_Gift(out respMsg, "oWxFollower0005", new DateTime(2026, 12, 2), 300, 4702, 2), respMsg);
            // SendJoinVIP returns nothing to check; its record is the third one.
            CrmWebIF_WXSendMessage.SendJoinVIP(new SendJoinVipMessageData { OpenId = "oWxFollower0006", StoreName = "中心店",
                HYKNumber = "8800005678", HYName = "李四", Phone = "13800000000", Date = "2027-12-31", address = "中山路1号" });

            JObject[] sent = RecordSince(count).Select(r => (JObject)r["body"]).ToArray();
            Assert.Equal(3, sent.Length);
            Assert.Equal("oWxFollower0004", (string)sent[0]["touser"]);
            Assert.Equal("YOUR_SELL_TEMPLATE_ID", (string)sent[0]["template_id"]);
            // The text combines the member's name from HYK_HYXX, the last four digits of CardCode
            // (1234), the card name from HYKDEF and WCLJF 345.5 from HYK_JFZH.
            Assert.StartsWith("尊敬的张三您好！您的尾号为1234的金卡累计积分为345.5积分", (string)sent[0]["data"]["first"]["value"]);
            Assert.Equal("2026-12-01 10:20:30", (string)sent[0]["data"]["time"]["value"]);
            Assert.Equal("12.5分", (string)sent[0]["data"]["Point"]["value"]);
            Assert.Equal("中心店", (string)sent[0]["data"]["From"]["value"]);
            Assert.Equal("oWxFollower0005", (string)sent[1]["touser"]);
            // keyword1 joins the quantity 2 with the gift name looked up in HYK_JFFHLPXX.
            Assert.Equal("2个保温杯", (string)sent[1]["data"]["keyword1"]["value"]);
            Assert.Equal("300积分", (string)sent[1]["data"]["keyword2"]["value"]);
            Assert.Equal("oWxFollower0006", (string)sent[2]["touser"]);
            Assert.Equal("8800005678", (string)sent[2]["data"]["cardNumber"]["value"]);
            Assert.Equal("李四", (string)sent[2]["data"]["VIPName"]["value"]);
        }

        [Fact]
        public void FollowersListedByWeChatLandInTheCrm()
        {
            // Removes earlier imports so the count below includes only this run's followers.
            Db.Exec("delete from HYK_WX_GRXX where OPENID like 'oWxFollower%'");
            string msg;
            Z_WX_Statistics.WX_GET list;

            // oWxFollower0007's user info fails: the import says so in msg and keeps the others
            Assert.False(new Z_WX_Statistics().Set_UserToCRM(out msg, "", out list));
            Assert.Contains("500", msg);

            // Seven followers are listed but only five are stored: 0007's lookup fails and 0003
            // has unsubscribed, so 7 - 2 = 5.
            Assert.Equal(7, list.total);
            Assert.Equal(5L, Convert.ToInt64(Db.Scalar("select count(*) from HYK_WX_GRXX where OPENID like 'oWxFollower%'")));
            // GZSJ holds the follow time as text.
            Assert.Equal("1700000002", Db.Scalar("select GZSJ from HYK_WX_GRXX where OPENID='oWxFollower0002'"));
            // oWxFollower0003 has unsubscribed since the list was taken
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from HYK_WX_GRXX where OPENID='oWxFollower0003'")));
        }

        [Fact]
        public void ShareTextAndJsSdkConfigSignedWithWeChatsTicket()
        {
            Db.Exec("delete from WX_SHARE where ID=4801");
            Db.Exec("insert into WX_SHARE (ID,BJ_SHARE,TITLE,DESCRIBE,IMG,URL) values (4801,0,'分享','好礼相送','s.png','http://127.0.0.1/s')");
            string msg, errorMsg;
            WeiXinShareDetail share;
            WeiXinJSSDKConfig config;

            // errorMsg is shown if the lookup fails.
            Assert.True(WXPromShareProc.GetWX_ShareProc(out msg, out errorMsg, out share, 4801), errorMsg);
            Assert.Equal("分享", share.title);
            Assert.Equal("好礼相送", share.describe);
            Assert.True(WXPromShareProc.GetConfigShareProc(out msg, out errorMsg, out config, "http://127.0.0.1/share.html"), msg);
            // The same page with a "#top" fragment must be signed exactly like the plain URL.
            Assert.True(WXPromShareProc.GetConfigShareProc(out msg, out errorMsg, out WeiXinJSSDKConfig anchored, "http://127.0.0.1/share.html#top"), msg);

            string ticket;
            // Fetches the jsapi ticket directly with the current access token, to rebuild the
            // expected signature.
            using (WebClient client = new WebClient())
                ticket = (string)JObject.Parse(client.DownloadString(ConfigurationManager.AppSettings["wx.api"]
                    + "/cgi-bin/ticket/getticket?type=jsapi&access_token=" + Access_token.IsExistAccess_Token()))["ticket"];
            foreach (WeiXinJSSDKConfig c in new[] { config, anchored })
            {
                // The fields appear in alphabetical order, and both configs are signed over the
                // URL without its fragment.
                string signed = "jsapi_ticket=" + ticket + "&noncestr=" + c.nonceStr + "&timestamp=" + c.timestamp
                    + "&url=http://127.0.0.1/share.html";
                using (SHA1 sha1 = SHA1.Create())
                    Assert.Equal(BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(signed))).Replace("-", "").ToLower(), c.signature);
            }
            Assert.Equal("wx0000000000000000", config.appId);
        }
    }
}
