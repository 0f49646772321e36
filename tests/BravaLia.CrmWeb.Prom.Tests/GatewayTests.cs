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
            string ts = "1700000000";
            string sig;
            using (MD5 md5 = MD5.Create())
                sig = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(key + ts + skey))).Replace("-", "").ToLower();
            string msg;
            string reply = new CrmWebInterface().InterFace(out msg, JsonConvert.SerializeObject(new { method, args, ts, sig }));
            return JObject.Parse(reply);
        }

        // A card with its personal row and points; openid null for an unbound card.
        static void Card(int hyid, int type, string openid, string webid, decimal jf)
        {
            Db.Exec("delete from HYK_HYXX where HYID=:p0 or OPENID=:p1", hyid, openid ?? "-");
            Db.Exec("delete from HYK_GRXX where HYID=:p0", hyid);
            Db.Exec("delete from HYK_JFZH where HYID=:p0", hyid);
            Db.Exec("insert into HYK_HYXX (HYID,HYKTYPE,HYK_NO,HY_NAME,OPENID,WEBID,STATUS) values (:p0,:p1,:p2,'Li%20Na',:p3,:p4,0)",
                hyid, type, "88" + hyid, openid, webid);
            Db.Exec("insert into HYK_GRXX (HYID,SJHM,SFZBH) values (:p0,:p1,:p2)", hyid, "139" + hyid.ToString("D8"), "11010119900102" + hyid.ToString("D4"));
            Db.Exec("insert into HYK_JFZH (HYID,WCLJF) values (:p0,:p1)", hyid, jf);
        }

        static object BindArgs(int hyid, string openid)
        {
            return new { openid, webid = "w" + hyid, idno = "11010119900102" + hyid.ToString("D4"), phone = "139" + hyid.ToString("D8"), cardno = "88" + hyid };
        }

        [Fact]
        public void BindCardBindsTheOpenidAndReturnsTheCard()
        {
            Db.Exec("delete from HYKDEF where HYKTYPE=51");
            Db.Exec("insert into HYKDEF (HYKTYPE,HYKNAME) values (51,'Gold')");
            Card(5101, 51, null, null, 12.5m);
            Db.Exec("delete from HYK_HYXX where OPENID='h5-b1'");
            JObject r = Call("bindCard", BindArgs(5101, "h5-b1"), "w5101");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("h5-b1", (string)r["result"]["openid"]);
            Assert.Equal("w5101", (string)r["result"]["webid"]);
            Assert.Equal("885101", (string)r["result"]["card"]["no"]);
            Assert.Equal("Gold", (string)r["result"]["card"]["viplx"]);
            Assert.Equal("h5-b1", Db.Scalar("select OPENID from HYK_HYXX where HYID=5101"));
        }

        [Fact]
        public void BindCardRefusesABadSig()
        {
            Card(5102, 51, null, null, 0);
            JObject r = Call("bindCard", BindArgs(5102, "h5-b1s"), "w5102", "other");
            Assert.Equal("1000", (string)r["errCode"]);
            Assert.Equal("msg:sig校验错误", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesAnEmptyPhone()
        {
            JObject r = Call("bindCard", new { openid = "h5-b1e", webid = "w1", cardno = "885103" }, "w1");
            Assert.Equal("1002", (string)r["errCode"]);
            Assert.Equal("msg:手机号不能为空", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesAnOpenidAlreadyBound()
        {
            Card(5104, 51, "h5-b1b", "w5104", 0);
            Card(5105, 51, null, null, 0);
            JObject r = Call("bindCard", BindArgs(5105, "h5-b1b"), "w5105");
            Assert.Equal("msg:代码001. 微信号已经被绑定!", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesACardTypeNotAllowed()
        {
            Card(5106, 99, null, null, 0);
            JObject r = Call("bindCard", BindArgs(5106, "h5-b1t"), "w5106");
            Assert.Equal("msg:代码005. 卡类型不符规则，请联系000-00000000", (string)r["errMessage"]);
        }

        [Fact]
        public void BindCardRefusesACardOfAnotherOpenid()
        {
            Card(5107, 51, "h5-b1o", "w5107", 0);
            Db.Exec("delete from HYK_HYXX where OPENID='h5-b1x'");
            JObject r = Call("bindCard", BindArgs(5107, "h5-b1x"), "w5107");
            Assert.Equal("msg:代码002. 微信号已经被绑定!", (string)r["errMessage"]);
        }

        [Fact]
        public void UpdateUserInfoChangesLevelAndDetails()
        {
            Card(5201, 51, "h5-b2", "w5201", 30m);
            string args = "openid=h5-b2&cardid=c52&wshno=1&name=Wang&gender=2&birthday=1991-03-04&phone=13800005201&email=w@x.cn&idno=110101199103040021";
            JObject r = Call("updateUserInfo_notuser", args, "c52");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("h5-b2", (string)r["result"]["openid"]);
            Assert.Equal("1", (string)r["result"]["card"]["level"]);
            Assert.Equal("885201", (string)r["result"]["card"]["no"]);
            Assert.Equal("30.0000", (string)r["result"]["card"]["credit"]);
            Assert.Equal("13800005201", Db.Scalar("select SJHM from HYK_GRXX where HYID=5201"));
            Assert.Equal(51m, Convert.ToDecimal(Db.Scalar("select OLD_HYKTYPE from HYK_KZTBDJL where HYID=5201 order by JLBH desc")));
        }

        [Fact]
        public void CancelBindCardClearsTheOpenid()
        {
            Card(5301, 51, "h5-b3", "w5301", 0);
            JObject r = Call("CancelbindCard", new { openid = "h5-b3", webid = "w5301", vipid = "5301", cardno = "885301", idno = "110101199001025301", phone = "13900005301" }, "w5301");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("True", (string)r["result"]);
            Assert.Equal(DBNull.Value, Db.Scalar("select OPENID from HYK_HYXX where HYID=5301"));
            Assert.Equal("h5-b3", Db.Scalar("select OLD_OPENID from HYK_WX_FZMX where HYID=5301 order by JLBH desc"));
        }

        [Fact]
        public void VerifyCardReturnsNameAndWebid()
        {
            Card(5401, 51, "h5-b4", "w5401", 0);
            JObject r = Call("Verifycard", new { webid = "w5401", phone = "13900005401", idno = "110101199001025401", cardno = "885401" }, "w5401");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal("Li Na", (string)r["result"]["name"]);
            Assert.Equal("w5401", (string)r["result"]["webid"]);
            Assert.Equal("885401", (string)r["result"]["no"]);
        }

        [Fact]
        public void FindScore1ReturnsThePoints()
        {
            Card(5501, 51, "h5-b5", "5501", 77.5m);
            JObject r = Call("FindScore1", new { webid = "5501", cardno = "885501" }, "5501");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal(77.5m, (decimal)r["result"]["jf"]);
            Assert.Equal("885501", (string)r["result"]["no"]);
        }

        [Fact]
        public void FindScore2ReturnsTheGiftsAroundThePoints()
        {
            Card(5601, 51, "h5-b6", "5601", 8531.5m);
            Db.Exec("delete from HYK_JFFHLPXX where LPID between 5601 and 5609");
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC,LPJF,BJ_DEL) values (5601,'Cup',8531,0),(5602,'Bag',8532,0),(5603,'Pen',100,0)");
            JObject r = Call("FindScore2", new { webid = "5601", openid = "h5-b6", cardno = "885601" }, "5601");
            Assert.Equal("0", (string)r["errCode"]);
            Assert.Equal(8531.5m, (decimal)r["result"]["jf"]);
            Assert.Equal("Cup", (string)r["result"]["mqlp"]);
            Assert.Equal("Bag", (string)r["result"]["Xydlp"]);
            Assert.Equal(8532m, (decimal)r["result"]["xydjf"]);
        }
    }
}
