/*
 * Binds an openid to a member card after checking the caller's phone, ID number and card number
 * against stored member data. Check_Class validates the input fields, and InterFace_2 then does
 * the database work on one connection. It rejects an openid that is already in use, checks the
 * card's type, ID number and phone, and works out any binding reward points. In one transaction it
 * writes the openid, sets BJ_BD to 2, adds an HYK_GRXX row if none exists and posts the points.
 * Finally it reads the card back into an IF2_Out, which Get_InterFace_2 returns later.
 */
using BravaLia.Pub;
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Configuration;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;

namespace BravaLia.CrmWeb.Prom.WebIF
{
   public class CrmWebIF_0002
   {
      /// <summary>
      /// Holds the result of the last InterFace_2 call that reached its end; before any such call,
      /// Get_InterFace_2 returns this empty instance.
      /// </summary>
      private IF2_Out if2_out = new IF2_Out();
      /// <summary>
      /// Read once per process; a missing setting gives false, and text that is not a boolean
      /// throws when the class is first used. The flag is passed to DbUtils whenever name text is
      /// written or read.
      /// </summary>
      private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);
      public class IF2_In
      {
         public string openid = String.Empty;
         /// <summary>
         /// Optional in Check_Class, but InterFace_2 compares it exactly with the stored SFZBH, so
         /// an empty value passes only if the stored value also reads as empty.
         /// </summary>
         public string idno = String.Empty;
         public String phone = String.Empty;
         public string cardno = String.Empty;
      }

      //返回对象
      public class IF2_Out
      {
         public IF2_Out_Card card;
         public string openid = String.Empty; 
         public string webid = String.Empty; 
         /// <summary>
         /// Seconds from 1970-01-01 to the database server time, both taken as local time.
         /// </summary>
         public int ts; 
      }

      //返回对象
      public class IF2_Out_Card
      {
         public String name = String.Empty;//新名称
         public string vipid = String.Empty;
         public string no = String.Empty; //卡号
         public String viplx = String.Empty;//卡类型名称
         public string type = String.Empty;//卡类型
         public string cdnr = String.Empty; //磁道内容
      }

      //日期转换，转为整数
      private int ConvertDateTimeInt(DateTime time)
      {
         // TimeZone.ToLocalTime treats this unspecified-kind value as UTC, so in UTC+8 startTime
         // is 1970-01-01 08:00, and a local time of 1970-01-02 08:00 gives 86400.
         System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
         return (int)(time - startTime).TotalSeconds;
      }

      //参数检查
      public bool Check_Class(out String msg, IF2_In if2_in)
      {
         // Checks run in the order openid, phone, ID number, card number; the first failure sets
         // msg and returns false. Phone and card number are required, the ID number is checked
         // only when given, and the card number must pass IsInt.
         CrmBaseFc fc = new CrmBaseFc();
         msg = "";
         if (fc.IsNull(if2_in.openid))
         {
            msg = "用户id不能为空";
            return false;
         }

         if (!fc.IsNull(if2_in.phone))
         {
            if (!fc.IsTelePhone(if2_in.phone))
            {
               msg = "手机号不符合规则";
               return false;
            }
         }
         else
         {
            msg = "手机号不能为空";
            return false;
         }

         if (!fc.IsNull(if2_in.idno))
         {
            if (!fc.IsIDCard(if2_in.idno))
            {
               msg = "身份证号不符合规则";
               return false;
            }
         }
         if (!fc.IsNull(if2_in.cardno))
         {
            if (!fc.IsInt(if2_in.cardno))
            {
               msg = "实体卡号不符合规则";
               return false;
            }
         }
         else
         {
            msg = "实体卡号不能为空";
            return false;
         }
         return true;
      }

      public IF2_Out InterFace_2(IF2_In if2_in, out string msg, string hyktype, string userid, string username, int mdid, string not_allow_klx, string czdd)
      {
         msg = "";
         IF2_Out rs = new IF2_Out();
         // If opening fails, msg is set and MyDbException is thrown; once it is open, the finally
         // block closes the connection on every path, including the early null returns.
         DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
         try
         {
            conn.Open();
         }
         catch (Exception ex)
         {
            msg = ex.Message;
            throw new MyDbException(ex.Message, true);
         }
         try
         {
            CyQuery querySql = new CyQuery(conn);

            //获取服务器时间
            DateTime V_DbServerTime = CyDbSystem.GetDbServerTime(querySql);
            // -1 marks that no member matched; both values are set together only after every check
            // passes.
            int hyid = -1;
            int hykType = -1;
            int BJ_BD = 0;
            // The customer-service number is appended to the error texts; a missing key throws
            // NullReferenceException here.
            string sKfTelePhone = ConfigurationManager.AppSettings["CustomPhone"].ToString();

            querySql.SQL.Clear();
            querySql.Params.Clear();
            // Any member row that already carries this openid stops the binding, whichever card it
            // is on.
            querySql.SQL.Add(" SELECT HYID  FROM HYK_HYXX  ");
            querySql.SQL.AddLine(" where OPENID=:OPENID ");
            querySql.ParamByName("OPENID").AsString = if2_in.openid;
            querySql.Open();
            if (!querySql.IsEmpty)
            {
               msg = "代码001. 微信号已经被绑定!";
               return null;
            }

            querySql.SQL.Clear();
            querySql.Params.Clear();
            querySql.SQL.Add(" SELECT C.SJHM,C.SFZBH,A.HYID,A.HYKTYPE,A.OPENID,A.HYK_NO");
            querySql.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(B.WCLJF,0) as WCLJF");
            querySql.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(A.BJ_BD,0) as BJ_BD");
            // HYK_JFZH is outer-joined with (+), but HYK_GRXX is inner-joined, so a card with no
            // HYK_GRXX row is reported as code 002.
            querySql.SQL.AddLine(" FROM HYK_HYXX A,HYK_JFZH B,HYK_GRXX C WHERE A.HYID=B.HYID(+) AND A.HYID=C.HYID");
            querySql.SQL.AddLine(" and A.HYK_NO=:pHYK_NO and A.STATUS>=0");
            querySql.ParamByName("pHYK_NO").AsString = if2_in.cardno;
            querySql.Open();
            if (querySql.IsEmpty)//如果主表里无此卡
            {
               msg = "代码002. 卡号不存在或卡状态无效，请联系" + sKfTelePhone + "!";
               return null;
            }
            // Read before the openid test; a value of 0 or less means the binding reward has not
            // yet been given.
            BJ_BD = querySql.FieldByName("BJ_BD").AsInteger;
            if (querySql.FieldByName("OPENID").IsNull)
            {
               // not_allow_klx lists the refused types separated by commas, e.g. "12,99"; each
               // entry is compared whole, so type 1 is not refused by "12".
               if (not_allow_klx.Split(',').Contains(querySql.FieldByName("HYKTYPE").AsInteger.ToString()))
               {
                  msg = "代码005. 卡类型不符规则，请联系" + sKfTelePhone + "!";
                  return null;
               }

               // Plain string equality, so spacing or letter-case differences make the match fail.
               if (querySql.FieldByName("SFZBH").AsString != if2_in.idno)
               {
                  msg = "代码003. 身份证号与预留信息不符，请联系" + sKfTelePhone + "!";
                  return null;
               }
               if (querySql.FieldByName("SJHM").AsString != if2_in.phone)
               {
                  msg = "代码004. 手机号与预留信息不符，请联系" + sKfTelePhone + "!";
                  return null;
               }
               if (querySql.FieldByName("SFZBH").AsString == if2_in.idno && querySql.FieldByName("SJHM").AsString == if2_in.phone)
               {
                  hyid = querySql.FieldByName("HYID").AsInteger;
                  hykType = querySql.FieldByName("HYKTYPE").AsInteger;
               }
            }
            else
            {
               msg = "代码002. 该卡号的微信号已经被绑定!";
               return null;
            }


            if (hyid == -1 && hykType == -1)
            {
               msg = "无此会员!";
               return null;
            }

            int gzjlbh = 0; //规则记录编号
            decimal BDJF;
            BDJF = 0;
            int jfbddJlbh = 0, jfbdjlmxJybh = 0;
            // The update below sets BJ_BD to 2, so a card earns the reward at most once.
            if (BJ_BD <= 0)//未送积分
            {
               querySql.SQL.Clear();
               querySql.Params.Clear();
               // Takes a rule whose date range includes the server's date at both ends. If none
               // matches, gzjlbh stays 0 and GetRule is still called with 0.
               querySql.SQL.Add("select JLBH from WX_SIGN_GZ where  KSRQ<=:RQ and JSRQ>=:RQ1 and LX=2 and STATUS = 2");
               querySql.ParamByName("RQ").AsDateTime = V_DbServerTime.Date;
               querySql.ParamByName("RQ1").AsDateTime = V_DbServerTime.Date;
               querySql.Open();
               if (!querySql.IsEmpty) gzjlbh = querySql.FieldByName("JLBH").AsInteger;

               //查询送积分数量
               WeiXinSignRule rule = PromRuleSearcher.SignRule.GetRule(gzjlbh, hykType);
               // With no rule, BDJF stays 0 and no points are posted.
               if (rule != null) BDJF = Convert.ToDecimal(rule.Point);

               if (BDJF > 0)
               {
                  // Sequence numbers are fetched outside the transaction and only when points will
                  // be posted.
                  jfbddJlbh = SeqGenerator.GetSeq("HYK_JFBDD");
                  jfbdjlmxJybh = SeqGenerator.GetSeq("HYK_JFBDJLMX");
               }
            }

            //修改会员表的微信openid
            DbTransaction trans = conn.BeginTransaction();
            try
            {
               querySql.SetTrans(trans);
               querySql.SQL.Clear();
               querySql.Params.Clear();
               querySql.SQL.Add(" update HYK_HYXX");
               querySql.SQL.AddLine(" set  ");
               querySql.SQL.AddLine(" OPENID=:OPENID,BJ_BD=2 ");
               querySql.SQL.AddLine(" where HYID=:HYID ");
               querySql.ParamByName("OPENID").AsString = if2_in.openid;
               querySql.ParamByName("HYID").AsInteger = hyid;
               // ExecSQL returns the affected row count; 0 sets msg, which causes the rollback
               // below.
               if (querySql.ExecSQL() == 0)
               {
                  msg = "无此会员!";
               }
               else
               {
                  //个人表数据  标记录一条数据
                  querySql.SQL.Clear();
                  querySql.Params.Clear();
                  querySql.SQL.Add(" select 1 from HYK_GRXX ");
                  querySql.SQL.AddLine(" WHERE HYID=:HYID ");
                  querySql.ParamByName("HYID").AsInteger = hyid;
                  querySql.Open();
                  if (querySql.IsEmpty)
                  {
                     querySql.SQL.Clear();
                     querySql.Params.Clear();
                     // hyid is an int, so it is concatenated as a numeric literal; the other
                     // values are bound as parameters.
                     querySql.SQL.Add("insert into HYK_GRXX (HYID,DJR,DJRMC,DJSJ) values (" + hyid + ",:pDJR,:pDJRMC,:DJSJ)");
                     querySql.ParamByName("pDJR").AsString = userid;

                     // DJRMC is bound by DbUtils with a length of 40 and the charset flag, rather
                     // than through ParamByName.
                     DbUtils.AddStrInputParameterAndValue(querySql.Command, 40, "pDJRMC", username, V_CrmDbCharSetIsNotChinese);
                     querySql.ParamByName("DJSJ").AsDateTime = V_DbServerTime;
                     querySql.ExecSQL();
                  }

                  // The binding reward is posted in the same transaction; a msg it sets rolls the
                  // binding back.
                  if (BDJF > 0)
                     WeiXinBase_Proc.ProcPointExchangeBill(out msg, 0, mdid, querySql.Command, hyid, hykType, Convert.ToDouble(BDJF),
                        "微信绑卡送积分", jfbddJlbh, jfbdjlmxJybh, Global_Variables.PointCLLX_JFBDD, Global_Variables.PointBJ_BindCard, if2_in.cardno, V_DbServerTime);
               }
               // Any message, whether from the update or from the point posting, undoes all writes
               // in the transaction.
               if (msg.Length == 0)
                  trans.Commit();
               else
                  trans.Rollback();
            }
            catch (Exception ex)
            {
               trans.Rollback();
               // Other exceptions are wrapped with the SQL text of the failing statement so the
               // caller gets one exception type.
               if (ex is MyDbException)
                  throw ex;
               else
                  throw new MyDbException(ex.Message, querySql.SqlText);
            }

            // Runs after a commit or a rollback alike, so rs shows the card as it is now stored.
            querySql.SQL.Clear();
            querySql.Params.Clear();
            querySql.SQL.Add(" SELECT A.CDNR,A.HYKTYPE,C.HYKNAME,A.HY_NAME,A.HYID,A.HYKTYPE,A.OPENID,A.HYK_NO");
            querySql.SQL.AddLine(" ,").Add(CyDbSystem.GetIsNullFuncName(conn) + "(B.WCLJF,0) as WCLJF");
            querySql.SQL.AddLine(" FROM HYK_HYXX A, HYK_JFZH B,HYKDEF C WHERE A.HYID=B.HYID(+) AND A.HYKTYPE=C.HYKTYPE");
            querySql.SQL.AddLine(" and A.HYID=:HYID");
            querySql.ParamByName("HYID").AsInteger = hyid;
            querySql.Open();
            if (!querySql.IsEmpty)
            {
               rs.openid = querySql.FieldByName("OPENID").AsString;
               // ts comes from database server time, not local machine time.
               rs.ts = ConvertDateTimeInt(V_DbServerTime);
               IF2_Out_Card card = new IF2_Out_Card();
               card.vipid = querySql.FieldByName("HYID").AsInteger.ToString();
               // Column positions follow the select list: CDNR is 0, HYKTYPE is 1, HYKNAME is 2
               // and HY_NAME is 3, so index 3 gives the member name and index 2 gives the card
               // type name. Reads are limited to 100.
               card.name = DbUtils.GetString(querySql.DataReader, 3, V_CrmDbCharSetIsNotChinese, 100);
               card.no = querySql.FieldByName("HYK_NO").AsString;
               card.type = querySql.FieldByName("HYKTYPE").AsInteger.ToString();
               card.viplx = DbUtils.GetString(querySql.DataReader, 2, V_CrmDbCharSetIsNotChinese, 100);
               card.cdnr = querySql.FieldByName("CDNR").AsString;
               rs.card = card;
            }
         }
         finally
         {
            conn.Close();
         }
         // Reached only when the method runs to its end; early null returns leave the previous
         // result in place.
         this.if2_out = rs;
         return rs; //out对象  
      }

      //返回接口对象
      public IF2_Out Get_InterFace_2()
      {
         return this.if2_out;
      }
   }
}
