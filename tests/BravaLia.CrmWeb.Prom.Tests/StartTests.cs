/*
 * Checks two entry points of the web app. The first posts a signed FindScore1 request over HTTP to
 * a separately started app and reads a member's points from the JSON reply. The other two load
 * menu pages through a hosted copy of the app, with MenuPage as the handler. That hosted
 * application is built once, when the static fields initialise, and it is shared by both menu
 * tests. The two menu tests differ only in whether WX_SetMenu.TXT is present in the shared web
 * root, so each one writes or deletes that file before asking for a page.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;
using BravaLia.CrmWeb.Prom.WXWEB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, and StoreGuideTests uses the same "db"
    /// collection, so tests that rewrite the same tables never overlap.
    /// </summary>
    [Collection("db")]
    public class StartTests
    {
        // The web app as stubs/start.sh (README) starts it; CRMWEB_PORT as there.
        static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CRMWEB_PORT") ?? "8080") + "/";

        [Fact]
        public void GatewayAnswersOverHttpAfterStart()
        {
            // The deletes clear rows left by an earlier run, so after the inserts only one member
            // row and one points row exist for HYID 93001.
            Db.Exec("delete from HYK_HYXX where HYID=93001");
            Db.Exec("delete from HYK_JFZH where HYID=93001");
            Db.Exec("insert into HYK_HYXX (HYID,HYK_NO,WEBID) values (93001,'930010001','93001')");
            Db.Exec("insert into HYK_JFZH (HYID,WCLJF) values (93001,88.5)");
            // The signature covers webid and ts, and it uses the skey from the test's own app
            // settings. The call can succeed only if the running app checks signatures with that
            // same key.
            string sig = new CrmWebInterface().Encrypt("93001", "20261214", ConfigurationManager.AppSettings["skey"]);
            string body = "{\"method\":\"FindScore1\",\"args\":{\"webid\":\"93001\",\"cardno\":\"930010001\"},\"ts\":\"20261214\",\"sig\":\"" + sig + "\"}";

            // WebClient.UploadString sends a POST, and the UTF-8 Encoding applies to both the body
            // sent and the reply decoded.
            string reply = new WebClient { Encoding = Encoding.UTF8 }.UploadString(Url + "InterFace.ashx", body);

            JObject json = JObject.Parse(reply);
            Assert.Equal("0", (string)json["errCode"]);
            // The 88.5 written to WCLJF above must come back as result.jf, read as a decimal.
            Assert.Equal(88.5m, (decimal)json["result"]["jf"]);
            // The log directory named in the test's own settings is checked after the call; it is
            // not created by the test.
            Assert.True(Directory.Exists(ConfigurationManager.AppSettings["bfwx.log.path"]));
        }

        // F2 runs inside ASP.NET as the host runs it: a web root beside the tests with their
        // assemblies in bin/, this test's Menu.ashx, and the host stand-in's WebHost.Host.
        static readonly string MenuRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MenuRoot");
        /// <summary>
        /// Static initialisers run in the order they appear in the file, so MenuRoot is already set
        /// when CreateMenuHost runs. Declaring MenuHost above MenuRoot would hand it a null path.
        /// </summary>
        static readonly WebHost.Host MenuHost = CreateMenuHost();

        static WebHost.Host CreateMenuHost()
        {
            // Wiping the whole root clears a WX_SetMenu.TXT or stale assemblies left by an earlier
            // run.
            if (Directory.Exists(MenuRoot))
                Directory.Delete(MenuRoot, true);
            Directory.CreateDirectory(Path.Combine(MenuRoot, "bin"));
            Directory.CreateDirectory(Path.Combine(MenuRoot, "WX_DATA"));
            // ASP.NET loads application assemblies from bin, so every DLL and EXE is copied there.
            // That includes the assembly with MenuPage named in Menu.ashx and the one that holds
            // WebHost.Host.
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (f.EndsWith(".dll") || f.EndsWith(".exe"))
                    File.Copy(f, Path.Combine(MenuRoot, "bin", Path.GetFileName(f)));
            // The test's own config file becomes Web.config, so the hosted app reads the same app
            // settings as the test process.
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(MenuRoot, "Web.config"));
            File.WriteAllText(Path.Combine(MenuRoot, "Menu.ashx"), "<%@ WebHandler Language=\"C#\" Class=\"BravaLia.CrmWeb.Prom.Tests.MenuPage\" %>");
            // CreateApplicationHost starts a new application domain rooted at MenuRoot and returns
            // a proxy to a WebHost.Host created there. The copying above must finish first because
            // that type is loaded from the new domain's bin.
            return (WebHost.Host)ApplicationHost.CreateApplicationHost(typeof(WebHost.Host), "/", MenuRoot);
        }

        static JObject GetMenu(int pageid)
        {
            int status;
            // Sends a GET for Menu.ashx with a query such as "pageid=5" and an empty body. The
            // status is checked before parsing, so a failing handler stops the test with its HTTP
            // code.
            byte[] reply = MenuHost.Process("GET", "Menu.ashx", "pageid=" + pageid, null, new byte[0], out status);
            Assert.Equal(200, status);
            return JObject.Parse(Encoding.UTF8.GetString(reply));
        }

        [Fact]
        public void MenuPageFromTheMenuFile()
        {
            // The file is written in GB2312. The Chinese DESCRIBE and item name must come back
            // unchanged, so whatever reads the file has to decode that encoding.
            File.WriteAllText(Path.Combine(MenuRoot, "WX_DATA", "WX_SetMenu.TXT"),
                "[{\"pageid\":3,\"img\":\"p3.jpg\",\"item\":[]},{\"pageid\":5,\"DESCRIBE\":\"菜单\",\"img\":\"p5.jpg\",\"item\":[{\"xh\":1,\"name\":\"会员卡\",\"url\":\"card.html\"}]}]",
                Encoding.GetEncoding("GB2312"));

            // The file holds pages 3 and 5; asking for 5 and getting p5.jpg shows the page is
            // picked by pageid, not by its position.
            JObject menu = GetMenu(5);

            Assert.True((bool)menu["ok"]);
            Assert.Equal("p5.jpg", (string)menu["page"]["img"]);
            Assert.Equal("菜单", (string)menu["page"]["DESCRIBE"]);
            Assert.Equal("会员卡", (string)menu["page"]["item"][0]["name"]);
        }

        [Fact]
        public void MenuPageFromWX_HTMLWithoutTheFile()
        {
            // File.Delete does not throw when the file is missing, so this works whether or not
            // the other menu test ran first.
            File.Delete(Path.Combine(MenuRoot, "WX_DATA", "WX_SetMenu.TXT"));
            Db.Exec("delete from WX_HTML where PAGEID=93002");
            Db.Exec("delete from WX_HTMLITEM where PAGEID=93002");
            Db.Exec("insert into WX_HTML (PAGEID,IMG) values (93002,'db.jpg')");
            Db.Exec("insert into WX_HTMLITEM (PAGEID,XH,NAME,URL) values (93002,2,'second','b.html')");
            // Item 2 is inserted before item 1, yet "first" is expected at index 0, so items must
            // be ordered by XH rather than by insertion.
            Db.Exec("insert into WX_HTMLITEM (PAGEID,XH,NAME,URL) values (93002,1,'first','a.html')");

            JObject menu = GetMenu(93002);

            Assert.True((bool)menu["ok"]);
            Assert.Equal(93002, (int)menu["page"]["pageid"]);
            Assert.Equal("db.jpg", (string)menu["page"]["img"]);
            Assert.Equal("first", (string)menu["page"]["item"][0]["name"]);
            Assert.Equal("second", (string)menu["page"]["item"][1]["name"]);
        }
    }

    // Menu.ashx of the test's web root: a page calling GetPage_Kind for ?pageid=.
    public class MenuPage : IHttpHandler
    {
        /// <summary>
        /// int.Parse throws when pageid is missing or not a number, so such a request gets no 200.
        /// The anonymous object's property names ok, msg, errorMsg and page are the JSON keys that
        /// GetMenu's callers read.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            string msg, errorMsg;
            html page;
            bool ok = WXPromTriMenuDef.GetPage_Kind(out msg, out errorMsg, out page, int.Parse(context.Request["pageid"]));
            context.Response.Write(JsonConvert.SerializeObject(new { ok, msg, errorMsg, page }));
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new MenuPage for each request.
        /// </summary>
        public bool IsReusable { get { return false; } }
    }
}
