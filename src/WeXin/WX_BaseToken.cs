/*
 * Fetches and caches WeChat API credentials and sends API requests. Access_token and Jsapi_ticket
 * each keep one value and its expiry in static fields under their own lock, and fetch anew through
 * GetJson once that expiry passes. A ticket fetch first asks Access_token for a current token.
 * WXRequestString puts the cached token into a caller's full URL, and on either of the two
 * errcodes it checks it calls Expire and sends the request once more.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BravaLia.CrmWeb.Prom
{
    //===============================
    // 微信接口凭证：access_token 与 jsapi_ticket 各缓存到过期前，过期后重新获取
    //===============================

    public class Access_token
    {
        static readonly object sync = new object();
        static string token = String.Empty;
        /// <summary>
        /// Starts at MinValue, so the first call always fetches.
        /// </summary>
        static DateTime expires = DateTime.MinValue;

        public static string IsExistAccess_Token()
        {
            lock (sync)
            {
                if (DateTime.Now >= expires)
                {
                    JObject reply = WX_BaseToken.GetJson("/cgi-bin/token?grant_type=client_credential&appid="
                        + ConfigurationManager.AppSettings["appId"] + "&secret=" + ConfigurationManager.AppSettings["appSecret"]);
                    token = (string)reply["access_token"];
                    // The value is cached for 60 seconds less than WeChat grants: expires_in 7200
                    // keeps the token until 7140 seconds from now. If GetJson throws, the token
                    // and expiry stay as they were.
                    expires = DateTime.Now.AddSeconds((int)reply["expires_in"] - 60);
                }
                return token;
            }
        }

        public static void Expire()
        {
            // MinValue makes the next IsExistAccess_Token fetch again, whatever the cached expiry.
            lock (sync) expires = DateTime.MinValue;
        }
    }

    public class Jsapi_ticket
    {
        static readonly object sync = new object();
        static string ticket = String.Empty;
        static DateTime expires = DateTime.MinValue;

        public static string IsJsapi_ticket()
        {
            lock (sync)
            {
                if (DateTime.Now >= expires)
                {
                    JObject reply = WX_BaseToken.GetJson("/cgi-bin/ticket/getticket?type=jsapi&access_token=" + Access_token.IsExistAccess_Token());
                    ticket = (string)reply["ticket"];
                    expires = DateTime.Now.AddSeconds((int)reply["expires_in"] - 60);
                }
                return ticket;
            }
        }
    }

    public class WX_BaseToken
    {
        public static string ApiUrl { get { return ConfigurationManager.AppSettings["wx.api"]; } }

        /// <summary>
        /// Puts the access token in place of ACCESSTOKEN in url and sends body (POST when post is
        /// true, else GET). Returns "" when WeChat answers errcode 0 or none, else the error text;
        /// response holds the reply. A token that WeChat calls expired is fetched anew once.
        /// </summary>
        public string WXRequestString(out string response, string url, bool post, string body)
        {
            response = Send(url.Replace("ACCESSTOKEN", Access_token.IsExistAccess_Token()), post ? body : null);
            // A reply with no errcode counts as 0, and a reply that is not a JSON object makes
            // Parse throw.
            int errcode = (int?)JObject.Parse(response)["errcode"] ?? 0;
            if (errcode == 40001 || errcode == 42001)
            {
                Access_token.Expire();
                response = Send(url.Replace("ACCESSTOKEN", Access_token.IsExistAccess_Token()), post ? body : null);
                errcode = (int?)JObject.Parse(response)["errcode"] ?? 0;
            }
            return errcode == 0 ? String.Empty : response;
        }

        internal static JObject GetJson(string path)
        {
            // path is appended to the wx.api setting, whereas WXRequestString takes a whole URL.
            JObject reply = JObject.Parse(Send(ApiUrl + path, null));
            if (((int?)reply["errcode"] ?? 0) != 0)
                throw new Exception("微信接口出错 " + reply.ToString());
            return reply;
        }

        static string Send(string url, string body)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // A null body sends a GET, and any other body, even an empty one, is POSTed as
                // UTF-8.
                return body == null ? client.DownloadString(url) : client.UploadString(url, body);
            }
        }
    }
}
