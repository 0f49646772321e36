/*
 * Reads and updates member records in a CRM database for a WeChat-facing web layer, finding the
 * member by the open id stored in HYK_HYXX.OPENID. Each public static method gets its own
 * connection from CyDbConnManager under "CRMDB" and opens it. It builds SQL text in a
 * StringBuilder, reads rows through DbUtils helpers by column position, and closes the connection
 * in a finally block. Every public method reports through out parameters: msg is the user-facing
 * message, ErrorMsg adds the exception text, and the return value is true only when msg stayed
 * empty. Settings read once from AppSettings are shared by all methods, and the SQL branches on
 * DbUtils.GetDbSystemName between Sybase and Oracle-style syntax.
 */
using System;
using System.Data;
using System.Configuration;
using System.Xml.Serialization;
using System.Web;
using System.Collections.Generic;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;
using System.Data.Common;
using System.Text;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Holds one row of HYK_HYQYDY as filled by ProcFindQYDY: QYID goes into projectId, QYDM into
    /// qydm and QYMC into name, while xmlx keeps its default of 0 there.
    /// </summary>
    public class projectinformation
    {
        public int projectId;
        public int xmlx;
        public string name = string.Empty;
        public string qydm = string.Empty;
    }

    /// <summary>
    /// Holds one row of HYK_QKDY as filled by ProFindBlockMessage, with QKID in BlockId and QKMC in
    /// BlockName.
    /// </summary>
    public class Blockinformation
    {
        public int BlockId;
        public string BlockName = string.Empty;
    }

    public class WXPromInformation
    {
        /// <summary>
        /// These static fields are read once, when the class is first used, so changed settings
        /// need a restart of the application. Convert.ToInt32 gives 0 for a missing key. userid is
        /// written into GXR by PorcChangeGrxx.
        /// </summary>
        private static int userid = Convert.ToInt32(ConfigurationManager.AppSettings["userid"]);
        /// <summary>
        /// Written as the GXRMC parameter value when personal data is updated.
        /// </summary>
        private static string username = ConfigurationManager.AppSettings["username"];
        private static string czdd = ConfigurationManager.AppSettings["czdd"];
        /// <summary>
        /// Key handed to EncryptUtils in ProcFindHyxx, both to decrypt the stored card track and to
        /// encrypt the rebuilt one.
        /// </summary>
        private static byte[] DesKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Convert.ToBoolean gives false when the key is missing. The flag is passed with a length
        /// limit to each DbUtils string read and string parameter call.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// 将时间转换为秒数
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private static int ConvertDateTimeInt(DateTime time)
        {
            // The epoch 1970-01-01 is shifted by the local time zone offset, so a local time gives
            // seconds since the epoch. In UTC+8, for example, start becomes 1970-01-01 08:00, and
            // a time of 1970-01-01 08:00:10 yields 10.
            DateTime start = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1)); // 当地时区
            return (int)(time - start).TotalSeconds;
        }
        /// <summary>
        /// Looks up one member by openId, with card type name, points, stored balance and a freshly
        /// encrypted track string. It returns false with the bind-card message when no row matches.
        /// </summary>
        public static bool ProcFindHyxx(out string msg,out string ErrorMsg, string openId, out BravaLia.CrmWeb.Prom.WeXin.VipInformation VipInformation)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            VipInformation = null;
            // The connection and command are made outside any try. If Open fails, msg is set, the
            // query block is skipped and the method returns false.
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sqlstr = new StringBuilder();
            DbDataReader Mydr = null;

            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int vipid = 0;
                    // A missing zkey setting makes ToString throw, which the catch below turns
                    // into the generic service error.
                    string zkey = ConfigurationManager.AppSettings["zkey"].ToString();
                    sqlstr.Length = 0;
                    // The reads below depend on this column order through ordinals 0 to 15. Column
                    // 8 is the database server time expression and 9 is OPENID, so inserting a
                    // column shifts every later index.
                    sqlstr.Append("  select A.HYID,A.HYK_NO,A.HY_NAME,A.HYKTYPE, B.HYKNAME,A.STATUS,A.YXQ,A.CDNR,").Append(CyDbSystem.GetDbServerTimeFuncSql(conn)).Append(",OPENID");
                    // The null-to-zero wrapping matters because the points (C) and amount (D)
                    // accounts are outer-joined. A member with no HYK_JFZH row reads 0 for BNLJJF,
                    // WCLJF and LJXFJE rather than null.
                    sqlstr.Append(" ,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(D.YE,0) as YE,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(C.BNLJJF,0) as BNLJJF,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(C.WCLJF,0) as WCLJF");
                    // CJJE is QCYE minus YE. For example, QCYE 500 and YE 320 give 180, and a
                    // missing amount account gives 0 - 0 = 0.
                    sqlstr.Append(" ,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(C.LJXFJE,0) as LJXFJE,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(D.QCYE,0)-").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(D.YE,0) AS CJJE");
                    sqlstr.Append(",B.IMG");
                    // Sybase uses *= for the left outer join and other systems get the (+) form;
                    // both keep members lacking point or amount accounts. HYKDEF is an inner join,
                    // so a member whose HYKTYPE has no definition is not found.
                    if (DbUtils.GetDbSystemName(conn) == "SYBASE")
                    {
                        sqlstr.Append(" from HYK_HYXX A,HYKDEF B,HYK_JFZH C,HYK_JEZH D where A.HYKTYPE=B.HYKTYPE and A.HYID*=C.HYID and A.HYID*=D.HYID");
                    }
                    else
                    {
                        sqlstr.Append(" from HYK_HYXX A,HYKDEF B,HYK_JFZH C,HYK_JEZH D where A.HYKTYPE=B.HYKTYPE and A.HYID=C.HYID(+) and A.HYID=D.HYID(+)");
                    }
                    // The open id is embedded as a quoted literal after its quotes are doubled, so
                    // o'x is sent as 'o''x'.
                    sqlstr.Append(" and A.OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = sqlstr.ToString();
                    Mydr = cmd.ExecuteReader();
                    // Only the first row is used. If several members carry the same OPENID, which
                    // one comes back depends on the database's row order.
                    if (Mydr.Read())
                    {
                        VipInformation = new BravaLia.CrmWeb.Prom.WeXin.VipInformation();
                        VipInformation.VipId = DbUtils.GetInt(Mydr, 0);
                        vipid = VipInformation.VipId;
                        VipInformation.VipNumber = DbUtils.GetString(Mydr, 1);
                        VipInformation.VipName = DbUtils.GetString(Mydr, 2, V_CrmDbCharSetIsNotChinese, 40);
                        VipInformation.VipType = DbUtils.GetInt(Mydr, 3);
                        VipInformation.VipTypeName = DbUtils.GetString(Mydr, 4, V_CrmDbCharSetIsNotChinese, 40);
                        VipInformation.status = DbUtils.GetInt(Mydr, 5);
                        VipInformation.VaildTime = DbUtils.GetDateTime(Mydr, 6);
                        VipInformation.TimeNow = DbUtils.GetDateTime(Mydr, 8);
                        // The database server's clock, not the web server's, supplies the seconds
                        // that are appended as text after zkey.
                        int TimeNow = ConvertDateTimeInt(VipInformation.TimeNow);
                        string multy = Convert.ToString(TimeNow);
                        // The stored CDNR is first decrypted, then zkey, the seconds and the track
                        // are joined and encrypted again. For example, zkey "K", seconds
                        // 1700000000 and track "123" give the plaintext "K1700000000123". If
                        // decryption throws, the catch uses the stored text as it is.
                        try
                        {
                            VipInformation.TrackContent = EncryptUtils.DesEncryptCardTrack15(zkey + multy + EncryptUtils.DesDecryptCardTrackSecondly(DbUtils.GetString(Mydr, 7), DesKey), DesKey);
                        }
                        catch
                        {
                            VipInformation.TrackContent = EncryptUtils.DesEncryptCardTrack15(zkey + multy + DbUtils.GetString(Mydr, 7), DesKey);
                        }
                        VipInformation.openid = DbUtils.GetString(Mydr, 9);
                        VipInformation.ye = DbUtils.GetDouble(Mydr, 10);
                        VipInformation.bnljjf = DbUtils.GetDouble(Mydr, 11);
                        VipInformation.wcljf = DbUtils.GetDouble(Mydr, 12);
                        VipInformation.ljxfje = DbUtils.GetDouble(Mydr, 13);
                        VipInformation.cjje = DbUtils.GetDouble(Mydr, 14);
                        VipInformation.picture = DbUtils.GetString(Mydr, 15);
                    }
                    // vipid stays 0 when no row was read, and also when the row's HYID is 0 or
                    // less; either case yields the bind-card message.
                    Mydr.Close();
                    if (vipid <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }
                }
                catch (Exception ex)
                {
                    // MyDbException messages are kept alone, while any other exception also
                    // appends the SQL that was running. VipInformation may already be partly
                    // filled when the exception came after the first read.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// Runs the same member query as ProcFindHyxx, but keeps the stored track text unchanged.
        /// For a found member it then loads valid coupons, the upgrade target and the spending in
        /// the first year after sign-up. The out parameter comes before openId here, unlike
        /// ProcFindHyxx.
        /// </summary>
        public static bool ProcFindHyxx_CouponZH(out string msg,out string ErrorMsg, out BravaLia.CrmWeb.Prom.WeXin.VipInformation VipInformation, string openId)
        {
            msg = string.Empty;
            VipInformation = null;
            ErrorMsg = string.Empty;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sqlstr = new StringBuilder();
            DbDataReader Mydr = null;
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int vipid = 0;
                    sqlstr.Length = 0;
                    sqlstr.Append("  select A.HYID,A.HYK_NO,A.HY_NAME,A.HYKTYPE, B.HYKNAME,A.STATUS,A.YXQ,A.CDNR,").Append(CyDbSystem.GetDbServerTimeFuncSql(conn)).Append(",OPENID");
                    sqlstr.Append(" ,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(D.YE,0) as YE,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(C.BNLJJF,0) as BNLJJF,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(C.WCLJF,0) as WCLJF");
                    sqlstr.Append(" ,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(C.LJXFJE,0) as LJXFJE,").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(D.QCYE,0)-").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(D.YE,0) AS CJJE");
                    sqlstr.Append(" ,B.IMG ");
                    if (DbUtils.GetDbSystemName(conn) == "SYBASE")
                    {
                        sqlstr.Append(" from HYK_HYXX A,HYKDEF B,HYK_JFZH C,HYK_JEZH D where A.HYKTYPE=B.HYKTYPE and A.HYID*=C.HYID and A.HYID*=D.HYID");
                    }
                    else
                    {
                        sqlstr.Append(" from HYK_HYXX A,HYKDEF B,HYK_JFZH C,HYK_JEZH D where A.HYKTYPE=B.HYKTYPE and A.HYID=C.HYID(+) and A.HYID=D.HYID(+)");
                    }
                    sqlstr.Append(" and A.OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = sqlstr.ToString();
                    Mydr = cmd.ExecuteReader();
                    if (Mydr.Read())
                    {
                        VipInformation = new BravaLia.CrmWeb.Prom.WeXin.VipInformation();
                        VipInformation.VipId = DbUtils.GetInt(Mydr, 0);
                        vipid = VipInformation.VipId;
                        VipInformation.VipNumber = DbUtils.GetString(Mydr, 1);
                        VipInformation.VipName = DbUtils.GetString(Mydr, 2, V_CrmDbCharSetIsNotChinese, 40);
                        VipInformation.VipType = DbUtils.GetInt(Mydr, 3);
                        VipInformation.VipTypeName = DbUtils.GetString(Mydr, 4, V_CrmDbCharSetIsNotChinese, 40);
                        VipInformation.status = DbUtils.GetInt(Mydr, 5);
                        VipInformation.VaildTime = DbUtils.GetDateTime(Mydr, 6);
                        // Unlike ProcFindHyxx, the stored CDNR is passed on without decryption or
                        // re-encryption.
                        VipInformation.TrackContent = DbUtils.GetString(Mydr, 7);
                        VipInformation.TimeNow = DbUtils.GetDateTime(Mydr, 8);
                        VipInformation.openid = DbUtils.GetString(Mydr, 9);
                        VipInformation.ye = DbUtils.GetDouble(Mydr, 10);
                        VipInformation.bnljjf = DbUtils.GetDouble(Mydr, 11);
                        VipInformation.wcljf = DbUtils.GetDouble(Mydr, 12);
                        VipInformation.ljxfje = DbUtils.GetDouble(Mydr, 13);
                        VipInformation.cjje = DbUtils.GetDouble(Mydr, 14);
                        VipInformation.picture = DbUtils.GetString(Mydr, 15);
                    }
                    Mydr.Close();
                    if (vipid <= 0)
                    {
                        msg = "只有会员才能享受此功能！请开微信会员卡！p";
                    }
                    else
                    {
                        // CouponItem is created only for a found member. When no row matched,
                        // VipInformation is still null, so callers should check the return value
                        // before using it.
                        VipInformation.CouponItem = new List<CouponList>();
                        // The database date is used so that coupon expiry is compared against the
                        // database clock.
                        DateTime CurrentTime = DbUtils.GetDbServerTime(cmd);

                        sqlstr.Length = 0;
                        sqlstr.Append(" select A.YHQID,B.YHQMC,A.JSRQ,A.JE ");
                        sqlstr.Append(" from HYK_YHQZH A,YHQDEF B");
                        sqlstr.Append(" where A.YHQID=B.YHQID");
                        // Appends the JSRQ comparison with a named parameter. The value is bound
                        // below under the same name "JSRQ", and the two calls must stay paired.
                        DbUtils.SpellSqlParameter(cmd.Connection, sqlstr, " and ", "JSRQ"," >= ");
                        // Only coupons with a positive amount are listed. Because the bound value
                        // is CurrentTime.Date, a coupon whose JSRQ is today at midnight still
                        // qualifies.
                        sqlstr.Append(" and A.JE>0 and  A.HYID=").Append(vipid);
                        cmd.CommandText = sqlstr.ToString();
                        DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", CurrentTime.Date);
                        Mydr = cmd.ExecuteReader();
                        while (Mydr.Read())
                        {
                            CouponList coupon = new CouponList();
                            coupon.CouponId = DbUtils.GetInt(Mydr, 0);
                            coupon.CouponName = DbUtils.GetString(Mydr, 1, V_CrmDbCharSetIsNotChinese, 40);
                            coupon.CouponVaildDate = DbUtils.GetDateTime(Mydr, 2);
                            coupon.CouponMoney = DbUtils.GetDouble(Mydr, 3);
                            VipInformation.CouponItem.Add(coupon);
                        }
                        Mydr.Close();

                        sqlstr.Length = 0;
                        cmd.Parameters.Clear();//跟上面的add方法配套使用，清空参数
                        // WX_SJGZ maps the member's current HYKTYPE to HYKTYPE_NEW. The query
                        // returns the new type's name and the SJJE amount of the rule. When no
                        // rule exists for the type, newVipTypeName and sjjf keep their defaults.
                        sqlstr.Append(@" SELECT A.HYKNAME, B.SJJE FROM HYKDEF A,WX_SJGZ B WHERE A.HYKTYPE=(SELECT HYKTYPE_NEW  FROM  WX_SJGZ WHERE HYKTYPE=").Append(VipInformation.VipType).Append(") AND B.HYKTYPE=").
                        Append(VipInformation.VipType);
                        cmd.CommandText = sqlstr.ToString();
                        Mydr = cmd.ExecuteReader();
                        if (Mydr.Read())
                        {
                            VipInformation.newVipTypeName = DbUtils.GetString(Mydr, 0, V_CrmDbCharSetIsNotChinese, 20);
                            VipInformation.sjjf = DbUtils.GetDouble(Mydr, 1);
                        }
                        Mydr.Close();
                        sqlstr.Length = 0;
                        cmd.Parameters.Clear();//跟上面的add方法配套使用，清空参数
                        // The year from the sign-up day: Sybase's date forms, else Oracle's.
                        bool sybase = DbUtils.GetDbSystemName(conn) == "SYBASE";
                        // djrq is the sign-up day with its time removed, and djrq365 is 365 days
                        // later. A sign-up at 10:30 on day D therefore gives the window D 00:00 to
                        // D+365 00:00, inclusive.
                        string djrq = sybase ? "dateadd(dd,0,convert(varchar(10),B.DJSJ,102))" : "trunc(B.DJSJ)";
                        string djrq365 = sybase ? "dateadd(dd,365,convert(varchar(10),B.DJSJ,102))" : "trunc(B.DJSJ)+365";
                        // The outer sum adds the two inner sums, one from HYXFJL by CRMJZRQ and
                        // one from HYK_XFJL by XFSJ. union all keeps both rows even when they are
                        // equal, so 100 and 100 give 200 instead of collapsing to one row.
                        sqlstr.Append(@"select ").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(sum(Z.JE),0) from (");
                        sqlstr.Append(@" select ").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(sum(A.JE),0) JE from HYXFJL A,HYK_HYXX B");
                        sqlstr.Append(@" where A.HYID=B.HYID AND A.CRMJZRQ between ").Append(djrq).Append(" and ").Append(djrq365);
                        sqlstr.Append(@" and A.HYID=").Append(VipInformation.VipId);
                        sqlstr.Append(@" union all");
                        sqlstr.Append(@" select ").Append(CyDbSystem.GetIsNullFuncName(conn)).Append("(sum(A.JE),0) JE from HYK_XFJL A,HYK_HYXX B");
                        // XFSJ is cut to its day so that a purchase made at any hour of the last
                        // day still falls inside the between range.
                        sqlstr.Append(@" where A.HYID=B.HYID AND ").Append(sybase ? "convert(varchar(10),A.XFSJ,102)" : "trunc(A.XFSJ)").Append(" between ").Append(djrq).Append(" and ").Append(djrq365);
                        sqlstr.Append(@" and A.HYID=").Append(VipInformation.VipId);
                        sqlstr.Append(@" ) Z");
                        cmd.CommandText = sqlstr.ToString();
                        Mydr = cmd.ExecuteReader();
                        if (Mydr.Read())
                        {
                            // zxfje is left at its default if no row comes back; the connection is
                            // closed in finally.
                            VipInformation.zxfje = DbUtils.GetDouble(Mydr, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// Loads every row of HYK_HYQYDY into L_proc. The list is created before the connection
        /// opens, so on any failure the caller gets an empty or partly filled list, never null.
        /// </summary>
        public static bool ProcFindQYDY(out string msg,out string ErrorMsg, out List<projectinformation> L_proc)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            L_proc = new List<projectinformation>();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sqlstr = new StringBuilder();
            DbDataReader Mydr = null;
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    sqlstr.Length = 0;
                    // There is no ORDER BY, so the list follows the database's row order.
                    sqlstr.Append(" select QYID,QYDM,QYMC from HYK_HYQYDY");
                    cmd.CommandText = sqlstr.ToString();
                    Mydr = cmd.ExecuteReader();
                    while (Mydr.Read())
                    {
                        projectinformation p1 = new projectinformation();
                        p1.projectId = DbUtils.GetInt(Mydr, 0);
                        p1.qydm = DbUtils.GetString(Mydr, 1, V_CrmDbCharSetIsNotChinese, 50);
                        p1.name = DbUtils.GetString(Mydr, 2, V_CrmDbCharSetIsNotChinese, 100);
                        L_proc.Add(p1);
                    }
                    Mydr.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return msg.Length == 0;
        }
        /// <summary>
        /// 得到区块名单
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ErrorMsg"></param>
        /// <param name="BlockMessage"></param>
        /// <returns></returns>
        public static bool ProFindBlockMessage(out string msg, out string ErrorMsg, out List<Blockinformation> BlockMessage)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            // The list is created up front as in ProcFindQYDY, so a failed connection still
            // returns an empty list.
            BlockMessage = new List<Blockinformation>();
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sqlstr = new StringBuilder();
            DbDataReader Mydr = null;
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    sqlstr.Length = 0;
                    // Reads every block definition with no filter or ordering; names are cut by
                    // the charset-aware read with a limit of 100.
                    sqlstr.Append(" select QKID,QKMC from HYK_QKDY");
                    cmd.CommandText = sqlstr.ToString();
                    Mydr = cmd.ExecuteReader();
                    while (Mydr.Read())
                    {
                        Blockinformation BM = new Blockinformation();
                        BM.BlockId = DbUtils.GetInt(Mydr, 0);
                        BM.BlockName = DbUtils.GetString(Mydr, 1, V_CrmDbCharSetIsNotChinese, 100);
                        BlockMessage.Add(BM);
                    }
                    Mydr.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// Reads one member's personal data by openId from HYK_HYXX and HYK_GRXX, masking the phone
        /// and ID numbers before returning them. HYK_GRXX is an inner join here, so a member
        /// without a personal data row gets the bind-card message.
        /// </summary>
        public static bool ProcFindGrxx(out string msg,out string ErrorMsg, string openId, out BravaLia.CrmWeb.Prom.WeXin.VipPersonInformation VipPersonInformation)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            VipPersonInformation = null;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sqlstr = new StringBuilder();
            DbDataReader Mydr = null;
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int vipid = 0;
                    sqlstr.Length = 0;
                    // Column positions 0 to 7 are read below by index, so new columns belong at
                    // the end.
                    sqlstr.Append("   select A.HYID,A.HYK_NO,A.HY_NAME, B.SEX,B.SJHM,B.SFZBH,B.TXDZ,B.E_MAIL,B.QYID");
                    sqlstr.Append(" from HYK_HYXX A , HYK_GRXX B where A.HYID=B.HYID");
                    sqlstr.Append(" and A.OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText =sqlstr.ToString();
                    Mydr = cmd.ExecuteReader();
                    if (Mydr.Read())
                    {
                        VipPersonInformation = new BravaLia.CrmWeb.Prom.WeXin.VipPersonInformation();
                        vipid = DbUtils.GetInt(Mydr, 0);
                        VipPersonInformation.VipNumber = DbUtils.GetString(Mydr, 1);
                        VipPersonInformation.VipName = DbUtils.GetString(Mydr, 2, V_CrmDbCharSetIsNotChinese, 40);
                        string sex = string.Empty;
                        // SEX is read as text first. If that read throws, it is read as an integer
                        // and turned into text, so the code accepts either column type.
                        try
                        {
                            sex = DbUtils.GetString(Mydr, 3);
                        }
                        catch
                        {
                            sex = DbUtils.GetInt(Mydr, 3).ToString();
                        }
                        // An empty SEX becomes -1, and PorcChangeGrxx leaves SEX untouched for
                        // negative values. Non-numeric text makes Convert.ToInt32 throw, which
                        // ends in the generic service error.
                        if (sex.Length > 0)
                        VipPersonInformation.sex = Convert.ToInt32(sex);
                        else
                        {
                            VipPersonInformation.sex = -1;
                        }
                        // Callers only ever receive the masked forms of phone and ID number, for
                        // example 1381***5678 for an 11-digit phone.
                        VipPersonInformation.phone = ChangeStrToPw(DbUtils.GetString(Mydr, 4));
                        VipPersonInformation.idno =ChangeStrToPw( DbUtils.GetString(Mydr, 5));
                        VipPersonInformation.address = DbUtils.GetString(Mydr, 6, V_CrmDbCharSetIsNotChinese, 100);
                        VipPersonInformation.email = DbUtils.GetString(Mydr, 7);

                    }
                    Mydr.Close();
                    if (vipid <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return msg.Length == 0;
        }

        /// <summary>
        /// Checks the address and email, finds the member id for openId and updates HYK_GRXX inside
        /// a transaction. Only sex, address and email are changed, together with the editor id,
        /// editor name and time.
        /// </summary>
        public static bool PorcChangeGrxx(out string msg, out string ErrorMsg, string openId, VipPersonInformation VipPersonInformation)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmd = conn.CreateCommand();
            StringBuilder sqlstr = new StringBuilder();
            DbDataReader Mydr = null;
            try
            {
                conn.Open();//打开数据库
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // The check runs after the connection is open. An early return still passes
                    // through finally, so the connection is closed, and the check's message is
                    // left in msg with ErrorMsg empty.
                    if (!Check_PersonInformation_In(out msg, VipPersonInformation))
                        return false;
                    int VipId = 0;
                    sqlstr.Length = 0;
                    sqlstr.Append("   select HYID from HYK_HYXX ");
                    sqlstr.Append(" where OPENID='").Append(EscapeSqlString(openId)).Append("'");
                    cmd.CommandText = sqlstr.ToString();
                    Mydr = cmd.ExecuteReader();
                    if (Mydr.Read())
                    {
                        VipId = DbUtils.GetInt(Mydr, 0);
                    }
                    Mydr.Close();
                    if (VipId <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }
                    // The update runs only when a member was found; otherwise msg already holds
                    // the bind-card text.
                    if (msg.Length == 0)
                    {
                        // The database time is read before the transaction starts and becomes the
                        // GXSJ value.
                        DateTime CurrentTime = DbUtils.GetDbServerTime(cmd);
                        DbTransaction tran = conn.BeginTransaction();
                        try
                        {
                            // The command is enlisted in the transaction, and the parameter list
                            // is cleared so nothing bound by an earlier use of this command
                            // remains.
                            cmd.Transaction = tran;
                            cmd.Parameters.Clear();
                            sqlstr.Length = 0;
                            sqlstr.Append(" update HYK_GRXX set");
                            sqlstr.Append(" GXR=").Append(userid);
                            // The GXSJ and GXRMC placeholders are always written, and their values
                            // are bound after CommandText under the same names. A placeholder
                            // without its matching Add call would make the statement fail.
                            DbUtils.SpellSqlParameter(conn, sqlstr, ",", "GXSJ", "=");
                            DbUtils.SpellSqlParameter(conn, sqlstr, ",", "GXRMC", "=");
                            // A field is only changed when given: sex -1 leaves SEX alone, and an
                            // empty address or email leaves the column as it is. A null address or
                            // email throws at Length, which rolls back and ends in the generic
                            // error.
                            if (VipPersonInformation.sex >= 0)
                            {
                                sqlstr.Append(" ,SEX=").Append(VipPersonInformation.sex);
                            }
                            if (VipPersonInformation.address.Length > 0)
                            {
                                DbUtils.SpellSqlParameter(conn, sqlstr, ",", "TXDZ", "=");
                            }
                            if (VipPersonInformation.email.Length > 0)
                            {
                                sqlstr.Append(" ,E_MAIL='").Append(EscapeSqlString(VipPersonInformation.email)).Append("'");
                            }
                            sqlstr.Append(" where HYID=").Append(VipId);
                            cmd.CommandText = sqlstr.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(cmd, "GXSJ", CurrentTime);
                            DbUtils.AddStrInputParameterAndValue(cmd, 100, "GXRMC", username, V_CrmDbCharSetIsNotChinese);
                            // The TXDZ value is bound under the same condition that wrote its
                            // placeholder above, so the two tests must stay identical.
                            if (VipPersonInformation.address.Length > 0)
                            {
                                DbUtils.AddStrInputParameterAndValue(cmd, 100, "TXDZ", VipPersonInformation.address, V_CrmDbCharSetIsNotChinese);
                            }
                            // Zero affected rows, for a member with no HYK_GRXX row, count as a
                            // failure and lead to a rollback.
                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                msg = "更新失败！";
                            }
                            if (msg.Length > 0)
                            {
                                tran.Rollback();
                            }
                            else
                            {
                                tran.Commit();
                            }
                        }
                        catch (Exception e1)
                        {
                            // Rolls back, then rethrows so the outer catch fills msg and ErrorMsg.
                            tran.Rollback();
                            throw e1;
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + cmd.CommandText;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
            return msg.Length == 0;
        }
        /// <summary>
        /// 把手机和身份证号中间部分用*遮盖
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string ChangeStrToPw(string str)
        {
            // Null and empty strings are returned unchanged, and so is any string of 4 characters
            // or fewer.
            if (str == null)
                return str;
            if (str == "")
                return str;
            string start = "";
            string end = "";
            string star = "";
            int length = str.Length;
            if (length <= 4)
                return str;
            else if (length <= 10)
            {
                // For 5 to 10 characters, 2 are kept at each end and the rest become stars, so
                // "12345678" becomes "12****78".
                start = str.Substring(0, 2);
                end = str.Substring(str.Length - 2, 2);
                for (int i = 0; i <= length - 4 - 1; i++)
                {
                    star = star + "*";
                }
            }
            else
            {
                // For longer strings, 4 are kept at each end, so an 18-character ID shows 4
                // characters, 10 stars and 4 characters.
                start = str.Substring(0, 4);
                end = str.Substring(str.Length - 4, 4);
                for (int i = 0; i <= length - 8 - 1; i++)
                {
                    star = star + "*";
                }
            }
            return start + star + end;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal. Null comes
        /// back as null, and since appending null adds nothing, the literal becomes ''.
        /// </summary>
        private static string EscapeSqlString(string str)
        {
            if (str == null)
                return str;
            return str.Replace("'", "''");
        }

        /// <summary>
        /// Checks the address first and the email second with CrmBaseFc. A field for which IsNull
        /// returns true skips its check. The first failure sets msg and returns false, so a bad
        /// address hides a bad email.
        /// </summary>
        private static bool Check_PersonInformation_In(out string msg, VipPersonInformation if1_in)
        {
            msg = string.Empty;
            CrmBaseFc fun = new CrmBaseFc();
            if (!fun.IsNull(if1_in.address) && !fun.IsValidString(if1_in.address))
            {
                msg = "住址不符合规则";
                return false;
            }
            if (!fun.IsNull(if1_in.email) && !fun.IsEMail(if1_in.email))
            {
                msg = "邮箱不符合规则";
                return false;
            }
            return true;
        }
    }
}
