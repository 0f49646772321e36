/*
 * Records subscriber state changes and user actions in CRMDB, and imports followers from the
 * remote user API. The three state methods share one update-then-insert pattern on WX_USER keyed
 * by OPENID, each writing its own status code and time column. The logging methods insert one
 * WX_ZLOG or WX_WORD_ZLOG row under a sequence-generated id. Every database method opens its own
 * connection, commits one transaction, turns failures into MyDbException and otherwise returns
 * true. Set_UserToCRM chains SendHttpGetRequest with JSON deserialization into the nested reply
 * classes; the classes after Z_WX_Statistics hold message payloads and a purchase record.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using BravaLia.Pub;
using System.Net;
using System.Web.Security;
using System.Security.Cryptography;
using Newtonsoft.Json;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;

namespace BravaLia.CrmWeb.Prom
{
    /// <summary>
    /// Z_WX_Statistics
    /// </summary>
    public class Z_WX_Statistics
    {

        /*订阅微信*/
        public bool Set_WX_Subscribe(out string msg, String openid)
        {
            // Marks the user as status 1 and stamps DJSJ with the database server time, creating
            // the row when none exists. msg is always left empty: the method either returns true
            // or throws MyDbException.
            msg = "";
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                // A failed open is wrapped with the flag argument true, while later failures are
                // wrapped with the query text.
                throw new MyDbException(e.Message, true);
            }
            try
            {
                //获取顾客编号
                // The sequence value is padded to at least six digits, so 42 becomes "000042";
                // longer values keep all their digits. Here the number is drawn on every call,
                // even when the user row already exists and the number goes unused.
                String wx_no = SeqGenerator.GetSeq("WX_NO").ToString().PadLeft(6, '0');
                CyQuery qy = new CyQuery(conn);
                DbTransaction Trans = conn.BeginTransaction();
                try
				{
				
				    qy.SetTrans(Trans);
                    qy.SQL.Clear(); qy.Params.Clear();
                    // The time comes from a function text spliced into the SQL, so the stamp uses
                    // the database clock rather than the web server's; only OPENID is bound as a
                    // parameter.
                    qy.SQL.Add(" update WX_USER set STATUS=1 ,DJSJ="+CyDbSystem.GetDbServerTimeFuncSql(conn)+" where OPENID=:OPENID");
					qy.ParamByName("OPENID").AsString = openid;
					// Zero affected rows means this OPENID has no user row yet, so one is inserted
					// with the same status and time column. When one or more rows are updated, the
					// insert is skipped and their WX_NO is left untouched.
					if (qy.ExecSQL() == 0)
						                    {
						                        // Clearing SQL and Params lets the same query object
						                        // carry the insert inside the same transaction.
						                        qy.SQL.Clear(); qy.Params.Clear();
						                        qy.SQL.Add(" insert into WX_USER");
						                        qy.SQL.AddLine(" (OPENID,STATUS,DJSJ,WX_NO");
						                        qy.SQL.AddLine(" )values(");
                                                qy.SQL.AddLine(" :OPENID,1," + CyDbSystem.GetDbServerTimeFuncSql(conn) + ",:WX_NO)");
						                        qy.ParamByName("OPENID").AsString = openid;
						                        qy.ParamByName("WX_NO").AsString = wx_no;
						                        qy.ExecSQL();
						                    }
                    
                    // The update and the insert commit together, and an error rolls both back.
                    Trans.Commit();
                    qy.Close();
                }
                catch (Exception ex)
                {
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return true;
        }
        /*绑定卡*/
        public bool Set_WX_CardBind(out string msg, String openid)
        {
            // Uses the same update-then-insert as Set_WX_Subscribe, with status 2 and the KKSJ
            // column. Here the WX_NO sequence is drawn only when a new row is needed. Returns true
            // or throws.
            msg = "";

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            // The transaction begins before the inner try so that its catch can roll it back.
            DbTransaction Trans = conn.BeginTransaction();
            try
            {
                CyQuery qy = new CyQuery(conn);
                try
                {
                    qy.SetTrans(Trans);
                    qy.SQL.Clear(); qy.Params.Clear();
                    qy.SQL.Add(" update WX_USER set STATUS=2 ,KKSJ="+CyDbSystem.GetDbServerTimeFuncSql(conn)+" where OPENID=:OPENID");
                    qy.ParamByName("OPENID").AsString = openid;
                    // The insert sets only OPENID, STATUS, KKSJ and WX_NO, so a user who binds a
                    // card without an earlier row gets DJSJ and QXSJ from the table's defaults.
                    if (qy.ExecSQL() == 0)
                    {
                        //获取顾客编号
                        String wx_no = SeqGenerator.GetSeq("WX_NO").ToString().PadLeft(6, '0');
                        qy.SQL.Clear(); qy.Params.Clear();
                        qy.SQL.Add(" insert into WX_USER");
                        qy.SQL.AddLine(" (OPENID,STATUS,KKSJ,WX_NO");
                        qy.SQL.AddLine(" )values(");
                        qy.SQL.AddLine(" :OPENID,2," + CyDbSystem.GetDbServerTimeFuncSql(conn) + ",:WX_NO)");
                        qy.ParamByName("OPENID").AsString = openid;
                        qy.ParamByName("WX_NO").AsString = wx_no;
                        qy.ExecSQL();
                    }
                    
                    Trans.Commit();
                    qy.Close();

                }
                catch (Exception ex)
                {
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return true;
        }
        /*取消订阅微信*/
        public bool Set_WX_UnSubscribe(out string msg, String openid)
        {
            // Records status 3 with the QXSJ time. An unknown OPENID still gets a row, so an
            // unsubscribe is recorded even without earlier events. Returns true or throws.
            msg = "";
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, true);
            }
            DbTransaction Trans = conn.BeginTransaction();
            try
            {
                
                CyQuery qy = new CyQuery(conn);
                try
                {
                    qy.SetTrans(Trans);
                    qy.SQL.Clear(); qy.Params.Clear();
                    qy.SQL.Add(" update WX_USER set STATUS=3 ,QXSJ="+CyDbSystem.GetDbServerTimeFuncSql(conn)+" where OPENID=:OPENID");
                    qy.ParamByName("OPENID").AsString = openid;
                    if (qy.ExecSQL() == 0)
                    {
                        //获取顾客编号
                        String wx_no = SeqGenerator.GetSeq("WX_NO").ToString().PadLeft(6, '0');
                        qy.SQL.Clear(); qy.Params.Clear();
                        qy.SQL.Add(" insert into WX_USER");
                        qy.SQL.AddLine(" (OPENID,STATUS,QXSJ,WX_NO");
                        qy.SQL.AddLine(" )values(");
                        qy.SQL.AddLine(" :OPENID,3," + CyDbSystem.GetDbServerTimeFuncSql(conn) + ",:WX_NO)");
                        qy.ParamByName("OPENID").AsString = openid;
                        qy.ParamByName("WX_NO").AsString = wx_no;
                        qy.ExecSQL();
                    }

                    Trans.Commit();
                    qy.Close();

                }
                catch (Exception ex)
                {
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return true;
        }

        /*记录点击会员卡或菜单动作*/
        public Boolean Set_WX_PostStatistics(out string msg, String openid, String nbdm)
        {
            // Logs one WX_ZLOG row for a menu or card event whose key is nbdm, adding the menu
            // name when the key is known. Returns true or throws MyDbException.
            msg = "";
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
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
                CyQuery qy = new CyQuery(conn);

                //内部代码编码
                String m_name = "";
                // The menu lookup runs before the transaction. An unknown key gives null, so the
                // row is logged with an empty NAME while NBDM still holds the passed key.
                WeiXinMenu WXMenu = PromRuleSearcher.Menu.GetMenu_Event(nbdm);
                if (WXMenu != null)
                {
                    m_name = WXMenu.name;
                }
                // The id is drawn before BeginTransaction, outside the insert's transaction.
                Int32 logid = SeqGenerator.GetSeq("WX_ZLOG");
                DbTransaction Trans = conn.BeginTransaction();
                try
                {
                    qy.SetTrans(Trans);
                    qy.SQL.Clear(); qy.Params.Clear();
                    qy.SQL.Add(" insert into WX_ZLOG");
                    qy.SQL.AddLine(" (ID,NBDM,DJSJ,OPENID,NAME");
                    qy.SQL.AddLine(" )values(");
                    qy.SQL.AddLine(" :ID,:NBDM," + CyDbSystem.GetDbServerTimeFuncSql(conn) + ",:OPENID,:NAME)");
                    qy.ParamByName("ID").AsInteger = logid;
                    qy.ParamByName("NBDM").AsString = nbdm;
                    qy.ParamByName("OPENID").AsString = openid;
                    // The Chinese-string parameter is used on Sybase, as in Set_WX_PostUrl and
                    // Set_KeyWord.
                    if (CyDbSystem.GetDbSystemName(conn) == "SYBASE")
                    {
                        qy.ParamByName("NAME").AsChineseString = m_name;
                    }
                    else
                    {
                        qy.ParamByName("NAME").AsString = m_name;
                    }
                    qy.ExecSQL();
                    Trans.Commit();
                    qy.Close();

                }
                catch (Exception ex)
                {
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return true;
        }
        /*点击菜单指向地址*/
        public Boolean Set_WX_PostUrl(out string msg, String openid, String url)
        {
            // Logs a WX_ZLOG row for a click that opens url. The menu is found by its URL and
            // supplies NBDM and NAME. An unmatched url logs both as empty strings, and the url
            // itself is never stored.
            msg = "";

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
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
                CyQuery qy = new CyQuery(conn);

                //内部代码编码
                String nbdm = "";
                String m_name = "";
                WeiXinMenu WXMenu = PromRuleSearcher.Menu.GetMenu_View(url);
                if (WXMenu != null)
                {
                    nbdm = WXMenu.nbdm;
                    m_name = WXMenu.name;
                }
                int logid = SeqGenerator.GetSeq("WX_ZLOG");
                DbTransaction Trans = conn.BeginTransaction();
                try
                {
                    qy.SetTrans(Trans);
                    qy.SQL.Clear(); qy.Params.Clear();
                    qy.SQL.Add(" insert into WX_ZLOG");
                    qy.SQL.AddLine(" (ID,NBDM,DJSJ,OPENID,NAME");
                    qy.SQL.AddLine(" )values(");
                    qy.SQL.AddLine(" :ID,:NBDM," + CyDbSystem.GetDbServerTimeFuncSql(conn) + ",:OPENID,:NAME)");
                    qy.ParamByName("ID").AsInteger = logid;
                    qy.ParamByName("NBDM").AsString = nbdm;
                    qy.ParamByName("OPENID").AsString = openid;
                    if (DbUtils.GetDbSystemName(conn) == "SYBASE")
                    {
                        qy.ParamByName("NAME").AsChineseString= m_name;
                    }
                    else
                    {
                        qy.ParamByName("NAME").AsString = m_name;
                    }
                    qy.ExecSQL();
                    Trans.Commit();
                    qy.Close();

                }
                catch (Exception ex)
                {
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return true;
        }

        /*记录关键字*/
        public Boolean Set_KeyWord(out string msg, String askid, String ask, String word, String openid)
        {
            // Logs one keyword message in WX_WORD_ZLOG: the matched ask id and text, plus the word
            // the user sent. askid must be numeric text; otherwise Convert.ToInt32 throws inside
            // the try, the transaction rolls back and a MyDbException carrying the SQL is thrown.
            msg = "";

            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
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
                CyQuery qy = new CyQuery(conn);
                int logid = SeqGenerator.GetSeq("WX_WORD_ZLOG");
                DbTransaction Trans = conn.BeginTransaction();
                try
                {
                    qy.SetTrans(Trans);
                    qy.SQL.Clear(); qy.Params.Clear();
                    qy.SQL.Add(" insert into WX_WORD_ZLOG");
                    qy.SQL.AddLine(" (ID,ASKID,ASK,MSG,DJSJ,OPENID");
                    qy.SQL.AddLine(" )values(");
                    qy.SQL.AddLine(" :ID,:ASKID,:ASK,:MSG," + CyDbSystem.GetDbServerTimeFuncSql(conn) + ",:OPENID)");
                    qy.ParamByName("ID").AsInteger = logid;
                    qy.ParamByName("ASKID").AsInteger = Convert.ToInt32(askid);
                    // On SYBASE both ASK and MSG are bound as Chinese strings, the same choice
                    // made for NAME in the two click logs.
                    if (DbUtils.GetDbSystemName(conn) == "SYBASE")
                    {
                        qy.ParamByName("ASK").AsChineseString = ask;
                        qy.ParamByName("MSG").AsChineseString = word;
                    }
                    else
                    {
                        qy.ParamByName("ASK").AsString = ask;
                        qy.ParamByName("MSG").AsString = word;
                    }
                    
                    qy.ParamByName("OPENID").AsString = openid;
                    qy.ExecSQL();
                    Trans.Commit();
                    qy.Close();

                }
                catch (Exception ex)
                {
                    Trans.Rollback();
                    if (ex is MyDbException) throw ex;
                    throw new MyDbException(ex.Message, qy.SqlText);
                }
            }
            finally
            {
                conn.Close();
            }

            return true;
        }

        //模拟get请求
        public string SendHttpGetRequest(out string msg,string url)
        {
            // Returns the response body as text. The reader decodes it as UTF-8 unless the body
            // begins with a byte order mark for another encoding.
            msg = "";
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";

                WebResponse response = request.GetResponse();
                System.IO.Stream s = response.GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(s);
                string result = sr.ReadToEnd();
                sr.Close();
                s.Close();
                response.Close();
                return result;
            }
            catch (Exception ex)
            {
                // On any failure, msg carries the exception text and the result is a fixed prefix
                // plus that text, which is still a non-empty string. Callers must test msg, not
                // the result, to detect an error.
                msg = ex.Message;
                return "接口不通："+msg;
            }
        }
        //转存openid到CRM
        public Boolean Set_UserToCRM(out string msg, String next_openid ,out WX_GET UserList)
        {
            // Imports one page of followers. Starting after next_openid, it reads the follower
            // list, then requests each user's details and passes subscribed users with their
            // subscribe_time to HYK_WX_GRXX. UserList returns the parsed page, so a caller can
            // continue from UserList.next_openid.
            msg = string.Empty;
            UserList = new WX_GET();
            // The token, next_openid and each openid are inserted into the URLs without encoding.
            String access_token = Access_token.IsExistAccess_Token();
            String url = WX_BaseToken.ApiUrl + "/cgi-bin/user/get?access_token=";
            url = url + access_token + "&next_openid=" + next_openid;
            String outstr = this.SendHttpGetRequest(out msg,url);
            // If the list request fails, UserList stays the empty object created above and no
            // users are processed.
            if (msg.Length > 0)
            {
                return false;
            }

            // Malformed JSON throws here and is not caught by this method. A reply without a data
            // member leaves data null; the loop is then skipped and the method returns true.
            UserList = JsonConvert.DeserializeObject<WX_GET>(outstr);//反序列化 
            if (UserList.data != null)
            {
                // Users are handled one at a time in list order, with one extra HTTP request per
                // openid.
                for (int i = 0; i < UserList.data.openid.Length; i++)
                {
                    String url1 = "";
                    url1 = WX_BaseToken.ApiUrl + "/cgi-bin/user/info?access_token=" + access_token + "&openid=" + UserList.data.openid[i] + "&lang=zh_CN";
                    // A failed user-info request skips its user and stays in msg, so the result
                    // reports it while the other users are still imported.
                    String msg1;
                    String outstr1 = this.SendHttpGetRequest(out msg1,url1);
                    if (msg1.Length > 0)
                    {
                        msg = msg1;
                        continue;
                    }
                    WX_GRXX_JSON WX_UserInfo = JsonConvert.DeserializeObject<WX_GRXX_JSON>(outstr1);//反序列化 
                    // A user is skipped when subscribe is 0 or the member is missing, since a
                    // missing int property stays 0.
                    if (WX_UserInfo.subscribe == 1)
                    {
                        HYK_WX_GRXX WX_GR = new HYK_WX_GRXX();
                        // subscribe_time is passed as the decimal text of the integer stamp.
                        WX_GR.Set_WX_GRXX(UserList.data.openid[i], WX_UserInfo.subscribe_time.ToString());
                    }
                }
            }
            // When several user requests fail, msg keeps only the last error text.
            return (msg.Length == 0);
        }
        /// <summary>
        /// Matches the follower list reply. total and count are parsed, but Set_UserToCRM reads
        /// only data, and it hands next_openid back to the caller through UserList.
        /// </summary>
        public class WX_GET
        {
            /// <summary>
            /// 获取的用户总数
            /// </summary>
            public int total { get; set; }
            /// <summary>
            /// 拉取的OPENID个数
            /// </summary>
            public int count { get; set; }
            /// <summary>
            /// 列表数据，OPENID的列表
            /// </summary>
            public OPENID data { get; set; }
            /// <summary>
            /// 拉取列表的后一个用户的OPENID
            /// </summary>
            public String next_openid { get; set; }

        }

        /// <summary>
        /// 关注者列表
        /// </summary>
        public class OPENID
        {
            /// <summary>
            /// 关注该公众账号的用户OPENID列表
            /// </summary>
            public String[] openid { get; set; }
        }

        /// <summary>
        /// Receives the user details reply. Set_UserToCRM reads only subscribe and subscribe_time;
        /// the other properties are filled when the reply carries them and stay null or 0
        /// otherwise.
        /// </summary>
        public class WX_GRXX_JSON  
        {
            /// <summary>
            /// 用户是否订阅该公众号标识，值为0时，代表此用户没有关注该公众号，非关注公众号情况下，拉取不到其余信息。
            /// </summary>
            public int subscribe { get; set; }
            /// <summary>
            /// 用户的标识，对当前公众号唯一
            /// </summary>
            public String openid { get; set; }
            /// <summary>
            /// 用户的昵称
            /// </summary>
            public String nickname { get; set; }
            /// <summary>
            /// 用户的性别，值为1时是男性，值为2时是女性，值为0时是未知
            /// </summary>
            public int sex { get; set; }
            /// <summary>
            /// 用户的语言，简体中文为zh_CN
            /// </summary>
            public String language { get; set; }
            /// <summary>
            /// 用户所在城市
            /// </summary>
            public String city { get; set; }
            /// <summary>
            ///  用户所在省份
            /// </summary>
            public String province { get; set; }
            /// <summary>
            /// 用户所在国家
            /// </summary>
            public String country { get; set; }
            /// <summary>
            /// 用户头像，640*640正方形头像（用户没有头像时该项为空）
            /// </summary>
            public String headimgurl { get; set; }
            /// <summary>
            /// 用户关注时间，为时间戳。如果用户曾多次关注，则取最后关注时间
            /// </summary>
            public int subscribe_time { get; set; }
            /// <summary>
            /// 只有在用户将公众号绑定到微信开放平台帐号后，才会出现该字段
            /// </summary>
            public String unionid { get; set; }
            /// <summary>
            /// 公众号运营者对粉丝的备注，公众号运营者可在微信公众平台用户管理界面对粉丝添加备注
            /// </summary>
            public String remark { get; set; }
            /// <summary>
            /// 用户所在的分组ID
            /// </summary>
            public int groupid { get; set; }
            /// <summary>
            /// 访问出错时返回的提示讯息
            /// </summary>
            public String errmsg { get; set; }
        } 

    }

    /// <summary>
    /// 参加会员微信推送信息
    /// </summary>
    public class SendJoinVipMessage
    {
        /// <summary>
        /// data starts null and must be assigned for the message to carry any fields. touser and
        /// template_id start empty, topcolor defaults to #000 and url to an empty string.
        /// </summary>
        public SendJoinVip data;
        public string touser = string.Empty;
        public string template_id = string.Empty;
        public string topcolor = "#000";
        public string url = "";
    }

    public class SendJoinVip
    {
        /// <summary>
        /// All eight fields start null until a SendJoinVipMessageDetail is assigned to them.
        /// </summary>
        public SendJoinVipMessageDetail first;//开头
        public SendJoinVipMessageDetail cardNumber;//卡号
        public SendJoinVipMessageDetail type;//卡类型
        public SendJoinVipMessageDetail address;//地址
        public SendJoinVipMessageDetail VIPName;//会员姓名
        public SendJoinVipMessageDetail VIPPhone;//电话号码
        public SendJoinVipMessageDetail expDate;//有效期
        public SendJoinVipMessageDetail remark;//备注
    }

    public class SendJoinVipMessageDetail
    {
        /// <summary>
        /// value starts empty and color defaults to #000, the same default as topcolor.
        /// </summary>
        public string value = string.Empty;
        public string color = "#000";
    }
    /// <summary>
    /// 参加会员，动态生成微信内容
    /// </summary>
    public class SendJoinVipMessageData
    {
        /// <summary>
        /// Plain input values for building a membership message. Every field starts as an empty
        /// string, so an unset value is never null.
        /// </summary>
        public string OpenId = string.Empty;
        public string StoreName = string.Empty;//门店名称
        public string HYKNumber = string.Empty;//会员卡号
        public string HYName = string.Empty;//会员姓名
        public string Phone = string.Empty;//手机号
        public string Date = string.Empty;//有效期
        public string address = string.Empty;//地址
    }
    /// <summary>
    /// 消费发送微信信息
    /// </summary>
    public class SendSellMessage
    {
        /// <summary>
        /// Has the same shape and defaults as SendJoinVipMessage, but with Sendsell as data.
        /// </summary>
        public Sendsell data;
        public string touser = string.Empty;
        public string template_id = string.Empty;
        public string topcolor = "#000";
        public string url = "";
    }

    public class Sendsell
    {
        /// <summary>
        /// The five keyword members and the named fields are separate members, and all of them stay
        /// null until assigned.
        /// </summary>
        public SendSellMessageDetail keyword1;
        public SendSellMessageDetail keyword2;//消费金额
        public SendSellMessageDetail keyword3;//消费时间
        public SendSellMessageDetail keyword4;//消费门店
        public SendSellMessageDetail keyword5;//流水
        public SendSellMessageDetail first;//开头
        public SendSellMessageDetail time;//消费时间
        public SendSellMessageDetail type;//结算方式
        public SendSellMessageDetail Point;//累计积分
        public SendSellMessageDetail From;//消费门店
        public SendSellMessageDetail remark;//备注

    }

    public class SendSellMessageDetail
    {
        public string value = string.Empty;
        public string color = "#000";
    }

    public class SendWXMsgData
    {
        /// <summary>
        /// Purchase details held as text. Every string field defaults to empty and isSearch
        /// defaults to false.
        /// </summary>
        public String OpenId = string.Empty;
        public String MemberId = string.Empty;
        public String CardCode = string.Empty;
        public String TimeShopping = string.Empty;
        public String StoreId = string.Empty;
        public String StoreName = string.Empty;
        public String ServerBillId = string.Empty;
        public String Sale = string.Empty;
        public String Balance = string.Empty;
        public String Cent = string.Empty;
        public String ValidCent = string.Empty;
        public String vipType = string.Empty;
        public bool isSearch = false;

        /// <summary>
        /// Appends one bracketed list of name=value pairs. For example, OpenId "a" with every other
        /// field at its default gives "( OpenId=a,MemberId=,CardCode=,...,isSearch=False )".
        /// vipType is not written.
        /// </summary>
        public void Log(StringBuilder sb)
        {
            sb.Append("( OpenId=").Append(OpenId);
            sb.Append(",MemberId=").Append(MemberId);
            sb.Append(",CardCode=").Append(CardCode);
            sb.Append(",TimeShopping=").Append(TimeShopping);
            sb.Append(",StoreId=").Append(StoreId);
            sb.Append(",StoreName=").Append(StoreName);
            sb.Append(",ServerBillId=").Append(ServerBillId);
            sb.Append(",Sale=").Append(Sale);
            sb.Append(",Balance=").Append(Balance);
            sb.Append(",Cent=").Append(Cent);
            sb.Append(",ValidCent=").Append(ValidCent);
            sb.Append(",isSearch=").Append(isSearch);
            sb.Append(" )");
        }
    }
}
