// Stand-in for the two outside servers that the WeChat jobs call, on 127.0.0.1:
//  - WeChat's official-account API (the setting wx.api): /cgi-bin/token, /cgi-bin/ticket/getticket,
//    /cgi-bin/user/get, /cgi-bin/user/info and /cgi-bin/message/template/send, answering as WeChat
//    does (errcode/errmsg JSON, HTTP 200);
//  - the message relay (the setting WXip): /relay, which takes the template data that CrmWebIF_4
//    posts and answers {"data":1,"error":0,"msg":""} when it is well formed.
// Only what the project's callers use.
//
// Usage: mono WxApi.exe [port] --appid ID --secret SECRET [--followers FILE] [--record FILE]
//   port       default 8089
//   --appid, --secret  the app's credentials (web/Web.config appId, appSecret); tokens are issued
//              for these only
//   --followers  the follower list, default followers.json beside the project; read on each call.
//              user/get lists every entry in it in order; an entry with "subscribe": 0 stands for
//              a user who has unsubscribed since the list was taken (user/info says so); one with
//              "info_fails": true stands for a failed user/info request (HTTP 500)
//   --record   each message accepted (template send and relay) is appended as one JSON line
//              {"path":...,"msgid":...,"body":{...}}; default /tmp/wxapi/messages.log, emptied at start
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WxApi
{
    /// <summary>
    /// Imitates WeChat's official-account API and the message relay. Main requires both credentials
    /// (exit code 2 without them), empties the record file, then answers one request at a time in
    /// its loop. Handle picks the handler by path; a null reply becomes a 404 and any exception a
    /// 500 whose body is the exception message. Token hands out random keys, kept with their expiry
    /// in the tokens map, and each other /cgi-bin handler calls CheckToken first. Ticket reuses one
    /// jsapi ticket until it expires. Each accepted message takes the next msgId, from 1001 upward.
    /// </summary>
    class Program
    {
        const int TokenSeconds = 7200;
        const int PageSize = 10000;
        static readonly string[] RelayFields = { "userName", "productDate", "sum", "nextOperate", "exchangeItem",
            "operateKw1", "operateItemN", "operateKwN", "support" };

        static string appId, appSecret, followersFile, recordFile;
        static readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        static string ticket;
        static DateTime ticketExpires;
        static long msgId = 1000;

        static int Main(string[] args)
        {
            int port = 8089;
            followersFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "followers.json");
            recordFile = "/tmp/wxapi/messages.log";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--appid": appId = args[++i]; break;
                    case "--secret": appSecret = args[++i]; break;
                    case "--followers": followersFile = args[++i]; break;
                    case "--record": recordFile = args[++i]; break;
                    default: port = int.Parse(args[i]); break;
                }
            }
            if (String.IsNullOrEmpty(appId) || String.IsNullOrEmpty(appSecret))
            {
                Console.Error.WriteLine("usage: WxApi.exe [port] --appid ID --secret SECRET [--followers FILE] [--record FILE]");
                return 2;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(recordFile)));
            File.WriteAllText(recordFile, "");

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("wxapi: listening on http://127.0.0.1:" + port + "/ (record " + recordFile + ", followers " + Path.GetFullPath(followersFile) + ")");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string reply;
                int status = 200;
                try
                {
                    reply = Handle(ctx.Request);
                    if (reply == null)
                    {
                        status = 404;
                        reply = "not found";
                    }
                }
                catch (Exception e)
                {
                    status = 500;
                    reply = e.Message;
                }
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status + " " + reply);
                byte[] bytes = new UTF8Encoding(false).GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; encoding=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static string Handle(HttpListenerRequest req)
        {
            string body = String.Empty;
            if (req.HasEntityBody)
            {
                using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
            }
            var q = req.QueryString;
            switch (req.Url.AbsolutePath)
            {
                case "/cgi-bin/token": return Token(q["grant_type"], q["appid"], q["secret"]);
                case "/cgi-bin/ticket/getticket": return Ticket(q["access_token"], q["type"]);
                case "/cgi-bin/user/get": return UserGet(q["access_token"], q["next_openid"]);
                case "/cgi-bin/user/info": return UserInfo(q["access_token"], q["openid"]);
                case "/cgi-bin/message/template/send": return TemplateSend(q["access_token"], req.HttpMethod, body);
                case "/relay": return Relay(req.HttpMethod, body);
                default: return null;
            }
        }

        static string Error(int errcode, string errmsg)
        {
            return new JObject { ["errcode"] = errcode, ["errmsg"] = errmsg }.ToString(Formatting.None);
        }

        static string NewKey()
        {
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
        }

        static string Token(string grantType, string appid, string secret)
        {
            if (grantType != "client_credential") return Error(40002, "invalid grant_type");
            if (appid != appId) return Error(40013, "invalid appid");
            if (secret != appSecret) return Error(40125, "invalid appsecret");
            string token = NewKey();
            tokens[token] = DateTime.Now.AddSeconds(TokenSeconds);
            return new JObject { ["access_token"] = token, ["expires_in"] = TokenSeconds }.ToString(Formatting.None);
        }

        // null when the token is one this server issued and it has not expired
        static string CheckToken(string token)
        {
            if (String.IsNullOrEmpty(token)) return Error(41001, "access_token missing");
            DateTime expires;
            if (!tokens.TryGetValue(token, out expires)) return Error(40001, "invalid credential, access_token is invalid or not latest");
            if (DateTime.Now >= expires) return Error(42001, "access_token expired");
            return null;
        }

        static string Ticket(string token, string type)
        {
            string refused = CheckToken(token);
            if (refused != null) return refused;
            if (type != "jsapi") return Error(40097, "invalid args");
            if (ticket == null || DateTime.Now >= ticketExpires)
            {
                ticket = NewKey();
                ticketExpires = DateTime.Now.AddSeconds(TokenSeconds);
            }
            return new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["ticket"] = ticket,
                ["expires_in"] = (int)(ticketExpires - DateTime.Now).TotalSeconds }.ToString(Formatting.None);
        }

        static List<JObject> Followers()
        {
            return ((JArray)JObject.Parse(File.ReadAllText(followersFile, Encoding.UTF8))["followers"]).Cast<JObject>().ToList();
        }

        static JObject Follower(string openid)
        {
            return Followers().FirstOrDefault(f => (string)f["openid"] == openid);
        }

        static string UserGet(string token, string nextOpenid)
        {
            string refused = CheckToken(token);
            if (refused != null) return refused;
            List<string> openids = Followers().Select(f => (string)f["openid"]).ToList();
            int start = 0;
            if (!String.IsNullOrEmpty(nextOpenid))
            {
                start = openids.IndexOf(nextOpenid) + 1;
                if (start == 0) return Error(40003, "invalid openid");
            }
            List<string> page = openids.Skip(start).Take(PageSize).ToList();
            JObject reply = new JObject { ["total"] = openids.Count, ["count"] = page.Count };
            if (page.Count > 0)
                reply["data"] = new JObject { ["openid"] = new JArray(page) };
            reply["next_openid"] = page.Count > 0 ? page[page.Count - 1] : "";
            return reply.ToString(Formatting.None);
        }

        static string UserInfo(string token, string openid)
        {
            string refused = CheckToken(token);
            if (refused != null) return refused;
            JObject follower = Follower(openid);
            if (follower == null) return Error(40003, "invalid openid");
            if ((bool?)follower["info_fails"] == true) throw new WebException("user info failed");
            if ((int)follower["subscribe"] != 1)
                return new JObject { ["subscribe"] = 0, ["openid"] = openid }.ToString(Formatting.None);
            return follower.ToString(Formatting.None);
        }

        static string TemplateSend(string token, string method, string body)
        {
            string refused = CheckToken(token);
            if (refused != null) return refused;
            if (method != "POST") return Error(43002, "require POST method");
            JObject msg;
            try
            {
                msg = JObject.Parse(body);
            }
            catch (JsonException)
            {
                return Error(47001, "data format error");
            }
            JObject follower = Follower((string)msg["touser"]);
            if (follower == null) return Error(40003, "invalid openid");
            if ((int)follower["subscribe"] != 1) return Error(43004, "require subscribe");
            if (String.IsNullOrEmpty((string)msg["template_id"])) return Error(40037, "invalid template_id");
            JObject data = msg["data"] as JObject;
            if (data == null) return Error(47001, "data format error");
            foreach (JProperty slot in data.Properties())
            {
                // a slot left null is not shown; a shown slot needs its text in "value"
                if (slot.Value.Type == JTokenType.Null) continue;
                JObject detail = slot.Value as JObject;
                if (detail == null || detail["value"] == null || detail["value"].Type != JTokenType.String)
                    return Error(47001, "data format error");
            }
            long id = ++msgId;
            Record("/cgi-bin/message/template/send", id, msg);
            return new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["msgid"] = id }.ToString(Formatting.None);
        }

        // The relay takes {"<template id>": {userName, productDate, ...}}: one template, every field
        // as text, and a userName to send it to.
        static string Relay(string method, string body)
        {
            if (method != "POST") return RelayError("POST only");
            JObject msg;
            try
            {
                msg = JObject.Parse(body);
            }
            catch (JsonException)
            {
                return RelayError("body is not JSON");
            }
            if (msg.Count != 1 || msg.Properties().First().Name.Length == 0)
                return RelayError("one template expected");
            JObject fields = msg.Properties().First().Value as JObject;
            if (fields == null) return RelayError("template data expected");
            foreach (string name in RelayFields)
            {
                if (fields[name] == null || fields[name].Type != JTokenType.String)
                    return RelayError(name + " missing");
            }
            if (((string)fields["userName"]).Length == 0) return RelayError("userName empty");
            Record("/relay", ++msgId, msg);
            return "{\"data\":1,\"error\":0,\"msg\":\"\"}";
        }

        static string RelayError(string text)
        {
            return new JObject { ["data"] = 0, ["error"] = 1, ["msg"] = text }.ToString(Formatting.None);
        }

        static void Record(string path, long id, JObject body)
        {
            JObject line = new JObject { ["path"] = path, ["msgid"] = id, ["body"] = body };
            File.AppendAllText(recordFile, line.ToString(Formatting.None) + "\n", new UTF8Encoding(false));
        }
    }
}
