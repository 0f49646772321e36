/*
 * Binds a WeChat openid and a webid to an existing member card in CRMDB. Before binding, it checks
 * that neither the openid nor the card is already bound and that the given ID number and phone
 * match the card's stored personal info. Check_Class validates the IF2_In given to the
 * constructor, so it can only run after construction. InterFace_2 may replace that input, does the
 * checks and update in one transaction, and stores its result for Get_InterFace_2. WriteToLog
 * records progress markers from InterFace_2 in a daily log file, and Get_Content is the same
 * key=value lookup as in CrmWebIF_1.
 */
using System;
using System.Linq;
using System.Web;
using System.Data.Common;
using System.Configuration;
using System.Text;

using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WebIF
{
    public class CrmWebIF_2
    {
        /// <summary>
        /// Set by the constructor, and replaced by InterFace_2 when it receives a non-null
        /// argument; this also changes what Get_InterFace_2_Cardid returns.
        /// </summary>
        private IF2_In if2_in = new IF2_In();
        /// <summary>
        /// Holds the result of the last InterFace_2 call that reached Commit, or an empty IF2_Out
        /// before any such call.
        /// </summary>
        private IF2_Out if2_out = new IF2_Out();

        /// <summary>
        /// Appends an entry with the current time and pMsg to a log file named with
        /// 'mdbh_interface', kept in the folder from the log.path app setting and keyed by today's
        /// date. A new writer is created and closed on every call.
        /// </summary>
        public static void WriteToLog(String pMsg)
        {
            DateTime beginTime = DateTime.Now;
            DateTime endTime = DateTime.Now;
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append("\r\n")
                .Append(beginTime.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(" Response error, ").Append(beginTime.Subtract(endTime).Milliseconds).Append(" ms:");
            sbLog.Append("\r\n-->").Append(pMsg);
            DailyLogFileWriter rspLogWriter = new DailyLogFileWriter(
                   ConfigurationManager.AppSettings["log.path"], "mdbh_interface");
            rspLogWriter.Write(endTime.ToString("yyyy-MM-dd"), sbLog.ToString());
            rspLogWriter.Close();
        }

        /// <summary>
        /// Stores a reference to the given object, so later changes the caller makes to it are seen
        /// by Check_Class.
        /// </summary>
        public CrmWebIF_2(IF2_In content)
        {
            if2_in = content;
        }

        /// <summary>
        /// Check_Class requires openid, webid, phone and cardno, and validates idno only when it is
        /// present.
        /// </summary>
        public class IF2_In
        {
            public string openid = string.Empty;   //微信id
            public string webid = string.Empty;    //云会员卡id
            public string idno = string.Empty;     //身份证
            public string phone = string.Empty;    //手机
            public string cardno = string.Empty;   //卡号
        }
        
        /// <summary>
        /// Same parsing as CrmWebIF_1.Get_Content: an exact key match wins. With combine set, whole
        /// parts whose key starts with name are concatenated. Otherwise a key containing name after
        /// its first character supplies the value. Returns null when nothing matches.
        /// </summary>
        public string Get_Content(string Content, string name, bool combine)
        {
            string ret = null;
            bool exact = false;
            string[] arrParts;
            arrParts = Content.Split('&');
            for (int i = 0; i <= arrParts.Count() - 1; i++)
            {
                if (arrParts[i].Split('=')[0] == name)
                {
                    ret = (arrParts[i] + "=").Split('=')[1];
                    exact = true;
                }
                else
                {
                    if (combine)
                    {
                        if (arrParts[i].Split('=')[0].StartsWith(name))
                        {
                            ret += arrParts[i];
                        }
                    }
                    else
                    {
                        if (!exact && arrParts[i].Split('=')[0].IndexOf(name) >= 1)
                        {
                            ret = (arrParts[i] + "=").Split('=')[1];
                        }
                    }
                }
                
            }
            return ret;
        }
        
        /// <summary>
        /// 判断是否通过
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="msgcode"></param>
        /// <returns></returns>
        public bool Check_Class(out string msg, out string msgcode)
        {
            // Checks run in the order openid, webid, phone, ID number, card number and stop at the
            // first failure with msgcode and msg set. The card number must pass IsInt.
            CrmBaseFc basefc = new CrmBaseFc();
            msg = ""; msgcode = ""; 
            #region 必需信息：微信id
            if (basefc.IsNull(if2_in.openid))
            {
                msgcode = "1001";
                msg = "用户id不能为空";
                return false;
            }
            #endregion

            #region 必需信息：品牌id
            if (basefc.IsNull(if2_in.webid))
            {
                msgcode = "1001";
                msg = "品牌id不能为空";
                return false;
            }
            #endregion

            #region 手机
            if (!basefc.IsNull(if2_in.phone))
            {
                if (!basefc.IsTelePhone(if2_in.phone))
                {
                    msgcode = "1002";
                    msg = "手机号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1002";
                msg = "手机号不能为空";
                return false;
            }
            #endregion

            #region 身份证号
            // An empty ID number passes here, but InterFace_2 still compares it with the card's
            // stored sfzbh, so the bind goes ahead only if the two are equal.
            if (!basefc.IsNull(if2_in.idno))
            {
                if (!basefc.IsIDCard(if2_in.idno))
                {
                    msgcode = "1004";
                    msg = "身份证号不符合规则";
                    return false;
                }
            }
            #endregion

            #region 卡号
            if (!basefc.IsNull(if2_in.cardno))
            {
                if (!basefc.IsInt(if2_in.cardno))
                {
                    msgcode = "1005";
                    msg = "实体卡号不符合规则";
                    return false;
                }
            }
            else
            {
                msgcode = "1005";
                msg = "实体卡号不能为空";
                return false;
            }
            #endregion
            

            return true;
        }

        /// <summary>
        /// card stays null when the final read finds no row; vipid is HYID and type is the numeric
        /// card type.
        /// </summary>
        public class IF2_Out
        {
            public IF2_Out_Card card;
            public string openid = string.Empty;   //微信id
            public string webid = string.Empty;    //云会员卡id
        }
        public class IF2_Out_Card
        {
            public string name = string.Empty;
            public string vipid = string.Empty;
            public string no = string.Empty;
            public string viplx = string.Empty;    //会员类型
            public string type = string.Empty;    //会员类型id            
        }

        #region 前提：检查，以免插入时数据违反唯一性约束，无法插入。
        /// <summary>
        /// 会员查询
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        public IF2_Out InterFace_2(out string msgcode, IF2_In tp, out string msg, string hyktype, string userid, string username, int mdid, string not_allow_klx)
        {
            // Every refusal returns null with msgcode 1000 and a numbered msg. userid and username
            // are recorded only if a personal-info row has to be created.
            msgcode = "";
            msg = "";
            IF2_Out tpout = new IF2_Out();
            // A non-null tp replaces the instance input, so the checks and updates below use it in
            // place of the constructor's value; Check_Class is not run again.
            if (tp != null)
            {
                if2_in = tp;
            }

            
            //事务检查!
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            try
            {
                dbConn.Open();
            }
            catch (Exception exp)
            {
                msgcode = "1000";
                msg = exp.Message;
                throw new MyDbException(exp.Message, true);
            }
            // The checks, the update and the read-back share this transaction. Early null returns
            // happen before Commit, and the finally block closes the connection.
            DbTransaction dbTrans = dbConn.BeginTransaction();
            try
            {

                CyQuery Q = new CyQuery(dbConn);
                try
                {
                    Q.SetTrans(dbTrans);

                    WriteToLog("begin2:bindCard->check:ok->starttrans");

                    int hyid = -1;
                    int hyktype2 = -1;
                    decimal wcljf = 0;

                    #region 检查1: 检查微信是否已经绑定.
                    Q.SQL.Clear();
                    Q.Params.Clear();
                    // Refusal 001 means this openid already has a card, so an openid can be bound
                    // to at most one card.
                    Q.SQL.Add(" select a.hyid,a.hyktype,openid,webid,hyk_no,nvl(wcljf,0) as wcljf from hyk_hyxx a , hyk_jfzh b where a.hyid=b.hyid(+)");
                    Q.SQL.AddLine(" and openid=:popenid ");
                    Q.ParamByName("popenid").AsString = if2_in.openid;
                    Q.Open();
                    if (!Q.IsEmpty)
                    {
                        msgcode = "1000";
                        msg = "代码001. 微信号已经被绑定!";
                        return null;
                    }
                    #endregion


                    #region 检查2: 卡是否存在，是否已经被绑定微信，对比名称、身份证等一致.
                    WriteToLog("begin2:bindCard->check:ok->starttrans->1");

                    Q.SQL.Clear();
                    Q.Params.Clear();
                    Q.SQL.Add(" select c.sjhm,c.sfzbh,a.hyid,a.hyktype,a.openid,a.webid,a.hyk_no,nvl(b.wcljf,0) as wcljf from hyk_hyxx a , hyk_jfzh b,hyk_grxx c where a.hyid=b.hyid(+) and a.hyid=c.hyid(+)");
                    // The card lookup ignores cards with status below 0. The outer joins keep
                    // cards that lack a points or personal-info row.
                    Q.SQL.AddLine(" and a.hyk_no=:phyk_no and a.status>=0");
                    Q.ParamByName("phyk_no").AsString = if2_in.cardno;
                    Q.Open();

                    WriteToLog("begin2:bindCard->check:ok->starttrans->1.1");

                    if (Q.IsEmpty)
                    {
                        msgcode = "1000";
                        msg = "代码002. 卡号不存在或卡状态无效，请联系000-00000000!";
                        return null;
                    }
                    WriteToLog("begin2:bindCard->check:ok->starttrans->1.2");
                    // Only a card with no openid yet can be bound; any other card is refused with
                    // the already-bound message.
                    if (Q.FieldByName("openid").IsNull)
                    {
                        if (Q.FieldByName("hyktype").AsString != null)
                        {
                            // not_allow_klx is a comma-separated list of card-type numbers. The
                            // card's type as integer text must equal an entry exactly, so '5,7'
                            // refuses type 7, but an entry written as ' 7' with a space would not
                            // match.
                            if (not_allow_klx.Split(',').Contains(Q.FieldByName("hyktype").AsInteger.ToString()))
                            {
                                msgcode = "1000";
                                msg = "代码005. 卡类型不符规则，请联系000-00000000";
                                return null;
                            }
                        }
                        //卡的身份证、手机对比检查!!
                        if (Q.FieldByName("sfzbh").AsString != if2_in.idno)
                        {
                            msgcode = "1000";
                            msg = "代码003. 身份证号与预留信息不符，请联系000-00000000";
                            return null;
                        }

                        if (Q.FieldByName("sjhm").AsString != if2_in.phone)
                        {
                            msgcode = "1000";
                            msg = "代码004. 手机号与预留信息不符，请联系000-00000000";
                            return null;
                        }

                        if (Q.FieldByName("sfzbh").AsString == if2_in.idno && Q.FieldByName("sjhm").AsString == if2_in.phone)
                        {
                            // Both stored values matched, so the card's hyid, type and wcljf are
                            // kept for the steps below.
                            hyid = Q.FieldByName("hyid").AsInteger;
                            hyktype2 = Q.FieldByName("hyktype").AsInteger;
                            wcljf = Q.FieldByName("wcljf").AsDecimal;
                        }

                    }
                    else
                    {
                        msgcode = "1000";
                        msg = "代码002. 微信号已经被绑定!";
                        return null;
                    }
                    WriteToLog("begin2:bindCard->check:ok->starttrans->2");
                    // hyid and hyktype2 keep their starting value of -1 unless the card passed
                    // every check above.
                    if (hyid == -1 && hyktype2 == -1)
                    {
                        msgcode = "1000";
                        msg = "无此会员!";
                        return null;
                    }
                    #endregion


                    WriteToLog("begin2:bindCard->check:ok->starttrans:condition:ok->start update");
                    //更新hyk_hyxx.
                    {
                        Q.SQL.Clear();
                        Q.Params.Clear();
                        Q.SQL.Add(" UPDATE HYK_HYXX");
                        Q.SQL.AddLine(" SET  ");
                        Q.SQL.AddLine(" openid=:popenid ");//微信id
                        Q.SQL.AddLine(" ,webid=:pwebid ");//云会员卡id
                        // Only openid and webid change; all other columns of the card row stay as
                        // found.
                        Q.SQL.AddLine(" WHERE hyid='" + hyid + "' ");
                        Q.ParamByName("popenid").AsString = if2_in.openid;
                        Q.ParamByName("pwebid").AsString = if2_in.webid;
                        Q.ExecSQL();
                    }

                    WriteToLog("begin2:bindCard->check:ok->starttrans:condition:ok->start update1");

                    //hyk_grxx如果没有记录则插入记录
                    {
                        Q.SQL.Clear();
                        Q.Params.Clear();
                        Q.SQL.Add(" SELECT 1 FROM HYK_GRXX ");
                        // Makes sure a personal-info row exists for the card, creating it with the
                        // given userid and username when it is missing.
                        Q.SQL.AddLine(" WHERE hyid='" + hyid + "' ");
                        Q.Open();
                        if (Q.IsEmpty)
                        {
                            Q.SQL.Clear();
                            Q.Params.Clear();
                            Q.SQL.Add("insert into hyk_grxx (hyid,djr,djrmc,djsj) values (:pHYID,:pDJR,:pDJRMC,sysdate)");
                            Q.ParamByName("pHYID").AsInteger = hyid;
                            Q.ParamByName("pDJR").AsString = userid;
                            Q.ParamByName("pDJRMC").AsString = username;
                            Q.ExecSQL();
                        }

                    }

                    WriteToLog("begin2:bindCard->check:ok->starttrans:condition:ok->start update1.2");

                    //select out as return.
                    Q.SQL.Clear();
                    Q.Params.Clear();
                    // The read-back runs inside the same transaction, so it returns the openid and
                    // webid just written. The outer joins keep cards with no points row or HYKDEF
                    // entry.
                    Q.SQL.Add(" select a.hyktype,c.hykname,a.hy_name,a.hyid,a.hyktype,openid,webid,hyk_no,nvl(wcljf,0) as wcljf from hyk_hyxx a , hyk_jfzh b,hykdef c where a.hyid=b.hyid(+) and a.hyktype=c.hyktype(+)");
                    Q.SQL.AddLine(" and a.HYID='" + hyid + "'");
                    Q.Open();
                    if (!Q.IsEmpty)
                    {
                        tpout.openid = Q.FieldByName("openid").AsString;
                        tpout.webid = Q.FieldByName("webid").AsString;

                        IF2_Out_Card ocard = new IF2_Out_Card();
                        ocard.name = Q.FieldByName("HY_NAME").AsString;
                        ocard.vipid = Q.FieldByName("HYID").AsInteger.ToString();
                        ocard.no = Q.FieldByName("HYK_NO").AsString;
                        ocard.type = Q.FieldByName("hyktype").AsInteger.ToString();
                        ocard.viplx = Q.FieldByName("hykname").AsString;
                        tpout.card = ocard;
                    }

                    WriteToLog("begin2:bindCard->check:ok->starttrans:condition:ok->start update2");

                    Q.Close();

                    dbTrans.Commit();
                }
                catch (Exception exp)
                {
                    dbTrans.Rollback();
                    if (exp is MyDbException)
                    {
                        throw exp;
                    }
                    msgcode = "1000";
                    msg = exp.Message;
                    throw new MyDbException(exp.Message, Q.SqlText);

                }
            }
            finally
            {
                dbConn.Close();
            }


            // Refusals return null before this point, leaving the previous if2_out in place.
            if2_out = tpout;
            return tpout;

        }

        /// <summary>
        /// Returns the result of the last committed InterFace_2, or an empty IF2_Out with a null
        /// card before any.
        /// </summary>
        public IF2_Out Get_InterFace_2()
        {
            return this.if2_out;
        }
        /// <summary>
        /// Returns webid from the current input: the last non-null tp given to InterFace_2, or
        /// otherwise the constructor's argument.
        /// </summary>
        public string Get_InterFace_2_Cardid()
        {
            return if2_in.webid;
        }
        #endregion
    }
}
