using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    [Collection("db")]
    public class StartTests
    {
        // The web app as stubs/start.sh (README) starts it; CRMWEB_PORT as there.
        static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CRMWEB_PORT") ?? "8080") + "/";

        [Fact]
        public void GatewayAnswersOverHttpAfterStart()
        {
            Db.Exec("delete from HYK_HYXX where HYID=93001");
            Db.Exec("delete from HYK_JFZH where HYID=93001");
            Db.Exec("insert into HYK_HYXX (HYID,HYK_NO,WEBID) values (93001,'930010001','93001')");
            Db.Exec("insert into HYK_JFZH (HYID,WCLJF) values (93001,88.5)");
            string sig = new CrmWebInterface().Encrypt("93001", "20261214", ConfigurationManager.AppSettings["skey"]);
            string body = "{\"method\":\"FindScore1\",\"args\":{\"webid\":\"93001\",\"cardno\":\"930010001\"},\"ts\":\"20261214\",\"sig\":\"" + sig + "\"}";

            string reply = new WebClient { Encoding = Encoding.UTF8 }.UploadString(Url + "InterFace.ashx", body);

            JObject json = JObject.Parse(reply);
            Assert.Equal("0", (string)json["errCode"]);
            Assert.Equal(88.5m, (decimal)json["result"]["jf"]);
            Assert.True(Directory.Exists(ConfigurationManager.AppSettings["bfwx.log.path"]));
        }
    }
}
