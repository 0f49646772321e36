/*
 * Drives CrmWebInterface.InterFace end to end with JSON requests signed the way a partner signs
 * them. Each test then checks errCode, errMessage and result in the parsed reply. Where rows
 * change, it reads HYK_HYXX, HYK_GRXX or the record tables back through Db. Each test seeds its
 * own member through CardTests.Member, and BindArgs derives the request fields from the same
 * member id so they match the seeded data.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // B: the partner JSON gateway, called with the request text as the HTTP handler hands it on.
    [Collection("db")]
    public class GatewayTests
    {
        // A partner's request: sig = MD5(key + ts + skey), where key is the field the method signs.
        static JObject Call(string method, object args, string key, string skey = "skey")
        {
            // ts is fixed and sent inside the request, so sig depends only on key and skey.
            string ts = "1700000000";
            string sig;
            // The digest is rendered as lowercase hex without dashes; for example, bytes 0A-1B
            // become "0a1b".
            using (MD5 md5 = MD5.Create())
                sig = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(key + ts + skey))).Replace("-", "").ToLower();
            string msg;
            // The anonymous type's property names become the JSON keys method, args, ts and sig.
            // args goes out as an object or, for updateUserInfo_notuser, as a plain string.
            string reply = new CrmWebInterface().InterFace(out msg, JsonConvert.SerializeObject(new { method, args, ts, sig }));
            return JObject.Parse(reply);
        }

        static object BindArgs(int hyid, string openid)
        {
            // Every field derives from hyid. For example, 5101 gives webid w5101, idno
            // 110101198506075101, phone 13700005101 and cardno 775101, because D4 and D8 zero-pad
            // to 4 and 8 digits.
            return new { openid, webid = "w" + hyid, idno = "11010119850607" + hyid.ToString("D4"), phone = "137" + hyid.ToString("D8"), cardno = "77" + hyid };
        }

        [Fact]
        public void BindCardBindsTheOpenidAndReturnsTheCard()
        {
            CardTests.Member(5101, 51, null, jf: 12.5m);
            // Any member still holding this openid loses it first, so the bind cannot be refused
            // as already bound.
            Db.Exec("delete from HYK_HYXX where OPENID='h5-b1'");
            JObject r = Call("bindCard", BindArgs(5101, "h5-b1"), "w5101");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("h5-b1", (string)r["result"]["openid"]);
            Assert.Equal("w5101", (string)r["result"]["webid"]);
            Assert.Equal("775101", (string)r["result"]["card"]["no"]);
            Assert.Equal("T51", (string)r["result"]["card"]["viplx"]);
            Assert.Equal("h5-b1", Db.Scalar("select OPENID from HYK_HYXX where HYID=5101"));
        }

        [Fact]
        public void BindCardRefusesABadSig()
        {
            CardTests.Member(5102, 51, null);
            // Signing with "other" instead of the default "skey" is expected to give errCode 1000
            // and the sig error message.
            JObject r = Call("bindCard", BindArgs(5102, "h5-b1s"), "w5102", "other");
            Assert.Equal("1000", (string)r["errCode"]);
            Assert.Equal("msg:sig校验错误", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesAnEmptyPhone()
        {
            // The phone field is absent altogether. The expected reply is errCode 1002 with the
            // empty-phone message.
            JObject r = Call("bindCard", new { openid = "h5-b1e", webid = "w1", cardno = "775103" }, "w1");
            Assert.Equal("1002", (string)r["errCode"]);
            Assert.Equal("msg:手机号不能为空", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesAnOpenidAlreadyBound()
        {
            // 5104 already owns openid h5-b1b, so binding that openid to 5105 is refused with code
            // 001. The 5107 test below covers code 002, where the card itself already belongs to
            // another openid.
            CardTests.Member(5104, 51, "h5-b1b", "w5104");
            CardTests.Member(5105, 51, null);
            JObject r = Call("bindCard", BindArgs(5105, "h5-b1b"), "w5105");
            Assert.Equal("msg:代码001. 微信号已经被绑定!", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesACardTypeNotAllowed()
        {
            // Card type 99 is expected to be refused with code 005.
            CardTests.Member(5106, 99, null);
            JObject r = Call("bindCard", BindArgs(5106, "h5-b1t"), "w5106");
            Assert.Equal("msg:代码005. 卡类型不符规则，请联系000-00000000", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardTakesATypeInsideABarredOne()
        {
            // not_allow_klx is 99: type 9 is allowed
            CardTests.Member(5108, 9, null);
            Db.Exec("delete from HYK_HYXX where OPENID='h5-b1n'");
            JObject r = Call("bindCard", BindArgs(5108, "h5-b1n"), "w5108");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("h5-b1n", Db.Scalar("select OPENID from HYK_HYXX where HYID=5108"));
        }

        [Fact]
        public void BindCardRefusesACardOfAnotherOpenid()
        {
            CardTests.Member(5107, 51, "h5-b1o", "w5107");
            Db.Exec("delete from HYK_HYXX where OPENID='h5-b1x'");
            JObject r = Call("bindCard", BindArgs(5107, "h5-b1x"), "w5107");
            Assert.Equal("msg:代码002. 微信号已经被绑定!", (string)r["errMessage"]);
        }

        [Fact]
        public void UpdateUserInfoChangesLevelAndDetails()
        {
            CardTests.Member(5201, 51, "h5-b2", "w5201", jf: 30m);
            // Here args is a form-encoded string, not an object, and the signed key is cardid c52.
            string args = "openid=h5-b2&cardid=c52&wshno=1&name=Wang&gender=2&birthday=1991-03-04&phone=13800005201&email=w@x.cn&idno=110101199103040021";
            JObject r = Call("updateUserInfo_notuser", args, "c52");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("h5-b2", (string)r["result"]["openid"]);
            Assert.Equal("1", (string)r["result"]["card"]["level"]);
            Assert.Equal("775201", (string)r["result"]["card"]["no"]);
            // credit is jf 30m rendered as "30"; level "1" and card no 775201 come from the seeded
            // member.
            Assert.Equal("30", (string)r["result"]["card"]["credit"]);
            Assert.Equal("13800005201", Db.Scalar("select SJHM from HYK_GRXX where HYID=5201"));
            // The newest HYK_KZTBDJL row for 5201 must keep the type 51 the member held before the
            // update.
            Assert.Equal(51m, Convert.ToDecimal(Db.Scalar("select OLD_HYKTYPE from HYK_KZTBDJL where HYID=5201 order by JLBH desc")));

            // without the optional email and idno the stored ones stay
            r = Call("updateUserInfo_notuser", "openid=h5-b2&cardid=c52&wshno=1&name=Wang&gender=2&birthday=1991-03-04&phone=13800005201", "c52");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("w@x.cn", Db.Scalar("select E_MAIL from HYK_GRXX where HYID=5201"));
            Assert.Equal("110101199103040021", Db.Scalar("select SFZBH from HYK_GRXX where HYID=5201"));
        }

        [Fact]
        public void CancelBindCardClearsTheOpenid()
        {
            CardTests.Member(5301, 51, "h5-b3", "w5301");
            // A successful cancel returns result "True". OPENID then reads back as DBNull.Value,
            // and the removed openid is kept as OLD_OPENID in the newest HYK_WX_FZMX row.
            JObject r = Call("CancelbindCard", new { openid = "h5-b3", webid = "w5301", vipid = "5301", cardno = "775301", idno = "110101198506075301", phone = "13700005301" }, "w5301");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("True", (string)r["result"]);
            Assert.Equal(DBNull.Value, Db.Scalar("select OPENID from HYK_HYXX where HYID=5301"));
            Assert.Equal("h5-b3", Db.Scalar("select OLD_OPENID from HYK_WX_FZMX where HYID=5301 order by JLBH desc"));
        }

        [Fact]
        public void VerifyCardReturnsNameAndWebid()
        {
            CardTests.Member(5401, 51, "h5-b4", "w5401");
            JObject r = Call("Verifycard", new { webid = "w5401", phone = "13700005401", idno = "110101198506075401", cardno = "775401" }, "w5401");
            Assert.Equal("0", (string)r["errCode"]);
            // The expected name is the one CardTests.Member stores for its seeded members.
            Assert.Equal("Zhao Yi", (string)r["result"]["name"]);
            Assert.Equal("w5401", (string)r["result"]["webid"]);
            Assert.Equal("775401", (string)r["result"]["no"]);
        }

        [Fact]
        public void FindScore1ReturnsThePoints()
        {
            // webid here is the bare member id 5501 and is also the signed key.
            CardTests.Member(5501, 51, "h5-b5", "5501", jf: 77.5m);
            JObject r = Call("FindScore1", new { webid = "5501", cardno = "775501" }, "5501");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal(77.5m, (decimal)r["result"]["jf"]);
            Assert.Equal("775501", (string)r["result"]["no"]);
        }

        [Fact]
        public void FindScore2ReturnsTheGiftsAroundThePoints()
        {
            CardTests.Member(5601, 51, "h5-b6", "5601", jf: 8531.5m);
            Db.Exec("delete from HYK_JFFHLPXX where LPID between 5601 and 5609");
            // With 8531.5 points, Cup at 8531 is the dearest gift at or below the points, so it is
            // mqlp ahead of Pen at 100. Bag at 8532 is the cheapest gift above the points, so it
            // is Xydlp, with its 8532 points as xydjf.
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC,LPJF,BJ_DEL) values (5601,'Cup',8531,0),(5602,'Bag',8532,0),(5603,'Pen',100,0)");
            JObject r = Call("FindScore2", new { webid = "5601", openid = "h5-b6", cardno = "775601" }, "5601");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal(8531.5m, (decimal)r["result"]["jf"]);
            Assert.Equal("Cup", (string)r["result"]["mqlp"]);
            Assert.Equal("Bag", (string)r["result"]["Xydlp"]);
            Assert.Equal(8532m, (decimal)r["result"]["xydjf"]);
        }
    }
}
