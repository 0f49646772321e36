/*
 * Exercises the member self-service procedures against a live database: the card summary and
 * coupons, personal details, binding with gifts, unbinding, daily sign-in, purchase and point
 * history, complaints, bookings and single card lookups. Each test first calls CardType and
 * Member, which delete and rewrite the rows for the test's own ids. It then seeds rule and history
 * rows, calls a procedure, and asserts both the returned objects and the rows the procedure wrote.
 * Bind sends the phone and id number that Member stores, so a bind is refused only where a test
 * changes one of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;
using BravaLia.Pub;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // G. Member self-service. Members, card types and rules use ids 88xxx / types 88x.
    [Collection("db")]
    public class MemberTests
    {
        /// <summary>
        /// These are the tables Member clears by HYID, so a rerun starts from only the rows the
        /// test writes. The complaint, booking and gift tables are also cleared by openid in
        /// Member.
        /// </summary>
        static readonly string[] MemberTables = { "HYK_HYXX", "HYK_GRXX", "HYK_JFZH", "HYK_JEZH", "HYK_YHQZH", "HYK_YHQCLJL",
            "HYXFJL", "HYK_XFJL", "HYK_JFBDD", "HYK_JFBDJLMX", "WX_CARD_LPFFJL", "WX_BINDCARDJL", "WX_CANCELHYXX",
            "WX_SIGN", "WX_SIGNXX", "WX_TSJL", "WX_YDFWJL" };

        /// <summary>
        /// Returns a double so that counts and numeric columns compare alike with the int literals
        /// in the asserts, e.g. Assert.Equal(1, N("select count(*) ...")).
        /// </summary>
        static double N(string sql)
        {
            return Convert.ToDouble(Db.Scalar(sql));
        }

        /// <summary>
        /// Midnight of the database's own date. Seeded times and the date windows passed to the
        /// procedures follow the database clock rather than the test machine's.
        /// </summary>
        static DateTime Today { get { return (DateTime)Db.Scalar("select trunc(sysdate) from dual"); } }

        /// <summary>
        /// Deletes every row the member has in MemberTables and the rows kept under the openid. It
        /// then inserts a member with STATUS 1, BJ_BD 0, card number "G8"+hyid, name G8 and a
        /// registration 30 days back. The default phone and id number are the ones Bind sends.
        /// </summary>
        static void Member(int hyid, int type, string openid, string sjhm = "13812345678", string sfzbh = "110101199001011234")
        {
            foreach (string t in MemberTables)
                Db.Exec("delete from " + t + " where HYID=:p0", hyid);
            // Rows under this openid can belong to another HYID, so the HYID delete above does not
            // reach them.
            Db.Exec("delete from WX_TSJL where OPENID=:p0", openid);
            Db.Exec("delete from WX_YDFWJL where OPENID=:p0", openid);
            Db.Exec("delete from WX_CARD_LPFFJL where OPENID=:p0", openid);
            // The (object) cast lets ?? choose DBNull.Value when openid is null, which the G3
            // tests use for members not yet bound.
            Db.Exec("insert into HYK_HYXX (HYID,HYK_NO,HY_NAME,HYKTYPE,STATUS,OPENID,BJ_BD,DJSJ) values (:p0,:p1,'G8',:p2,1,:p3,0,:p4)",
                hyid, "G8" + hyid, type, (object)openid ?? DBNull.Value, Today.AddDays(-30));
            Db.Exec("insert into HYK_GRXX (HYID,SJHM,SFZBH,SEX,TXDZ,E_MAIL) values (:p0,:p1,:p2,1,'old','old@x.cn')", hyid, sjhm, sfzbh);
        }

        /// <summary>
        /// Recreates the card type. G1 reads IMG back as the picture, and G9 reads KHQDM and KHHZM
        /// through Find_HykNoQdm and Find_HykNoHZM.
        /// </summary>
        static void CardType(int type, string name)
        {
            Db.Exec("delete from HYKDEF where HYKTYPE=:p0", type);
            Db.Exec("insert into HYKDEF (HYKTYPE,HYKNAME,IMG,KHQDM,KHHZM) values (:p0,:p1,'g8.png','Q8','H8')", type, name);
        }

        [Fact]
        public void G1_CardSummaryWithCouponsUpgradeAndYearSpending()
        {
            CardType(881, "G8银卡");
            CardType(882, "G8金卡");
            Member(88101, 881, "g8-g1");
            // The same key encrypts the card track stored in CDNR here and builds the expected
            // TrackContent below.
            byte[] key = new byte[8];
            Db.Exec("update HYK_HYXX set CDNR=:p0 where HYID=88101", EncryptUtils.DesEncryptCardTrackSecondly("8810001", key));
            Db.Exec("insert into HYK_JFZH (HYID,BNLJJF,WCLJF,LJXFJE) values (88101,50,120,300)");
            Db.Exec("insert into HYK_JEZH (HYID,QCYE,YE) values (88101,100,80)");
            Db.Exec("delete from YHQDEF where YHQID=88101");
            Db.Exec("insert into YHQDEF (YHQID,YHQMC) values (88101,'G8券')");
            // Two coupons: 20 ending in ten days and 30 that ended yesterday. Only the 20 shows up
            // in cjje and CouponItem.
            Db.Exec("insert into HYK_YHQZH (HYID,YHQID,JSRQ,JE) values (88101,88101,:p0,20)", Today.AddDays(10));
            Db.Exec("insert into HYK_YHQZH (HYID,YHQID,JSRQ,JE) values (88101,88101,:p0,30)", Today.AddDays(-1));
            Db.Exec("delete from WX_SJGZ where HYKTYPE=881");
            // Upgrade rule from 881 to 882 at 1000, read back as newVipTypeName and sjjf.
            Db.Exec("insert into WX_SJGZ (HYKTYPE,HYKTYPE_NEW,SJJE) values (881,882,1000)");
            // Spending of 100 ten days ago in HYXFJL plus 50 five days ago in HYK_XFJL makes zxfje
            // 150. The 999 from forty days back is left out.
            Db.Exec("insert into HYXFJL (HYID,JE,CRMJZRQ) values (88101,100,:p0)", Today.AddDays(-10));
            Db.Exec("insert into HYXFJL (HYID,JE,CRMJZRQ) values (88101,999,:p0)", Today.AddDays(-40));
            Db.Exec("insert into HYK_XFJL (HYID,JE,XFSJ) values (88101,50,:p0)", Today.AddDays(-5).AddHours(15));

            string msg, err;
            VipInformation vip;
            Assert.True(WXPromInformation.ProcFindHyxx(out msg, out err, "g8-g1", out vip), msg + err);
            // ye is the HYK_JEZH balance YE (80), not QCYE (100). The three point figures come
            // straight from HYK_JFZH, and cjje counts only the unexpired coupon.
            Assert.Equal(new object[] { "G888101", "G8银卡", 80.0, 50.0, 120.0, 300.0, 20.0, "g8.png" },
                new object[] { vip.VipNumber, vip.VipTypeName, vip.ye, vip.bnljjf, vip.wcljf, vip.ljxfje, vip.cjje, vip.picture });
            // Counts the seconds from the local 1970 epoch to the returned TimeNow. The expected
            // track is that count followed by the card track, encrypted with the same key, so the
            // check does not depend on when the test runs.
            int seconds = (int)(vip.TimeNow - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
            Assert.Equal(EncryptUtils.DesEncryptCardTrack15(seconds + "8810001", key), vip.TrackContent);

            Assert.True(WXPromInformation.ProcFindHyxx_CouponZH(out msg, out err, out vip, "g8-g1"), msg + err);
            Assert.Equal(20.0, vip.CouponItem.Single().CouponMoney);
            Assert.Equal("G8券", vip.CouponItem[0].CouponName);
            Assert.Equal("G8金卡", vip.newVipTypeName);
            Assert.Equal(1000.0, vip.sjjf);
            Assert.Equal(150.0, vip.zxfje);

            // An openid with no member is refused with the open-card message.
            Assert.False(WXPromInformation.ProcFindHyxx_CouponZH(out msg, out err, out vip, "g8-nobody"));
            Assert.Equal("只有会员才能享受此功能！请开微信会员卡！p", msg);
        }

        [Fact]
        public void G2_PersonalDetailsMaskedAndChanged()
        {
            Member(88201, 881, "g8-g2");
            Db.Exec("delete from HYK_HYQYDY where QYID=88201");
            Db.Exec("insert into HYK_HYQYDY (QYID,QYDM,QYMC) values (88201,'G8','G8区')");
            Db.Exec("delete from HYK_QKDY where QKID=88201");
            Db.Exec("insert into HYK_QKDY (QKID,QKMC) values (88201,'G8块')");
            string msg, err;
            VipPersonInformation p;
            Assert.True(WXPromInformation.ProcFindGrxx(out msg, out err, "g8-g2", out p), msg + err);
            // The phone keeps its first four and last four digits with three stars between:
            // 13812345678 becomes 1381***5678.
            Assert.Equal("1381***5678", p.phone);
            // The 18-character id number keeps four characters at each end and stars the ten
            // between them.
            Assert.Equal("1101**********1234", p.idno);
            Assert.Equal(1, p.sex);

            p = new VipPersonInformation { sex = 0, address = "G8路1号", email = "g8@x.cn" };
            Assert.True(WXPromInformation.PorcChangeGrxx(out msg, out err, "g8-g2", p), msg + err);
            Assert.Equal("0|G8路1号|g8@x.cn", Db.Scalar("select SEX||'|'||TXDZ||'|'||E_MAIL from HYK_GRXX where HYID=88201"));

            // A value without the email form is refused with a message.
            p.email = "bad";
            Assert.False(WXPromInformation.PorcChangeGrxx(out msg, out err, "g8-g2", p));
            Assert.Equal("邮箱不符合规则", msg);

            List<projectinformation> qy;
            List<Blockinformation> qk;
            // The area and block lookups return whole tables, so the asserts pick out the seeded
            // id with Single.
            Assert.True(WXPromInformation.ProcFindQYDY(out msg, out err, out qy), err);
            Assert.Equal("G8区", qy.Single(q => q.projectId == 88201).name);
            Assert.True(WXPromInformation.ProFindBlockMessage(out msg, out err, out qk), err);
            Assert.Equal("G8块", qk.Single(b => b.BlockId == 88201).BlockName);
        }

        /// <summary>
        /// Rewrites a bind gift rule of LX 2 and STATUS 2. It runs from yesterday to 30 days on for
        /// card type type, is capped at limit members through XZSL, and has one gift item. A
        /// giftType of 1 grants coupon giftId worth je, and 2 grants je points. WX_CARDZX, which
        /// holds the handed-out count, is cleared too.
        /// </summary>
        static void BindRule(int jlbh, int type, int giftType, int giftId, double je, int limit)
        {
            Db.Exec("delete from WX_CARD_LPFFGZ where JLBH=:p0", jlbh);
            Db.Exec("delete from WX_CARD_LPFFGZITEM where JLBH=:p0", jlbh);
            Db.Exec("delete from WX_CARDZX where JLBH=:p0", jlbh);
            Db.Exec("insert into WX_CARD_LPFFGZ (JLBH,LX,HYKTYPE,STATUS,KSRQ,JSRQ,WXZY,XZSL,LJYXQ) values (:p0,2,:p1,2,:p2,:p3,'G8绑卡礼',:p4,:p3)",
                jlbh, type, Today.AddDays(-1), Today.AddDays(30), limit);
            Db.Exec("insert into WX_CARD_LPFFGZITEM (JLBH,LPLX,LPID,JE) values (:p0,:p1,:p2,:p3)", jlbh, giftType, giftId, je);
        }

        static WXPromBindCardProc.BindCard Bind(string openid, int hyid, int type)
        {
            // The card type goes in as qdm, and the id number and phone match what Member stores.
            return new WXPromBindCardProc.BindCard { openid = openid, idno = "110101199001011234", phone = "13812345678", cardno = hyid.ToString(), qdm = type.ToString() };
        }

        [Fact]
        public void G3_BindGivesTheRulesCouponOnce()
        {
            // Both members start with no openid, as a bind needs.
            Member(88301, 883, null);
            Member(88302, 883, null);
            Db.Exec("delete from YHQDEF where YHQID=88301");
            Db.Exec("insert into YHQDEF (YHQID,YHQMC,FS_YQMDFW) values (88301,'G8绑卡券',1)");
            BindRule(88301, 883, 1, 88301, 10, 5);
            string msg, wxms;
            // The first bind writes the openid, sets BJ_BD to 2, logs one bind row of LX 2, grants
            // the 10 coupon and raises YFFSL to 1. wxms carries the rule's WXZY text.
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3a", 88301, 883)), msg);
            Assert.Equal("G8绑卡礼", wxms);
            Assert.Equal("g8-g3a|2", Db.Scalar("select OPENID||'|'||BJ_BD from HYK_HYXX where HYID=88301"));
            Assert.Equal(1, N("select count(*) from WX_BINDCARDJL where HYID=88301 and LX=2"));
            Assert.Equal(10, N("select JE from HYK_YHQZH where HYID=88301 and YHQID=88301"));
            Assert.Equal(1, N("select YFFSL from WX_CARDZX where JLBH=88301"));

            // Unbound and bound again: the bind goes through, the gift is not given a second time.
            Db.Exec("update HYK_HYXX set OPENID=null where HYID=88301");
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3a", 88301, 883)), msg);
            // With no gift given, the plain success text comes back instead of WXZY.
            Assert.Equal("微信绑卡成功！", wxms);
            Assert.Equal(10, N("select sum(JE) from HYK_YHQZH where HYID=88301"));

            // A later member's coupon runs to his own bind time, not the first bind's.
            System.Threading.Thread.Sleep(1100);
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3b", 88302, 883)), msg);
            // The one-second sleep above makes the two bind times differ, so matching this
            // member's own DJSJ is a real check.
            Assert.Equal(Db.Scalar("select DJSJ from WX_CARD_LPFFJL where HYID=88302"), Db.Scalar("select JSRQ from HYK_YHQZH where HYID=88302"));
        }

        [Fact]
        public void G3_BindGivesPointsWithinTheRulesLimit()
        {
            Member(88401, 884, null);
            Member(88402, 884, null);
            // With XZSL at 1, only the first member to bind gets the 50 points.
            BindRule(88401, 884, 2, 0, 50, 1);
            string msg, wxms;
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3c", 88401, 884)), msg);
            Assert.Equal(50, N("select WCLJF from HYK_JFZH where HYID=88401"));
            // The grant is also logged as a 50 change in HYK_JFBDJLMX.
            Assert.Equal(50, N("select WCLJFBD from HYK_JFBDJLMX where HYID=88401"));
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3d", 88402, 884)), msg);
            Assert.Equal("微信绑卡成功！", wxms);
            // The second bind succeeds with the plain text, but no HYK_JFZH row is made, so the
            // scalar is null.
            Assert.Null(Db.Scalar("select WCLJF from HYK_JFZH where HYID=88402"));
        }

        [Fact]
        public void G3_RuleForAllCardTypesGivesItsGift()
        {
            Member(88601, 886, null);
            // With HYKTYPE 0 on the rule, a member of type 886 still receives the 30 points.
            BindRule(88001, 0, 2, 0, 30, 5);
            string msg, wxms;
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3f", 88601, 886)), msg);
            Assert.Equal(30, N("select WCLJF from HYK_JFZH where HYID=88601"));
        }

        [Fact]
        public void G3_RuleKeepsEachOfItsGiftRows()
        {
            Member(88701, 887, null);
            BindRule(88701, 887, 2, 0, 40, 5);
            // Adds a second item to the same rule, a 10 coupon. The points still arrive, and the
            // cached rule keeps both items in the order asserted below.
            Db.Exec("insert into WX_CARD_LPFFGZITEM (JLBH,LPLX,LPID,JE) values (88701,1,88701,10)");
            string msg, wxms;
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3g", 88701, 887)), msg);
            Assert.Equal(40, N("select WCLJF from HYK_JFZH where HYID=88701"));
            Assert.Equal(new[] { "2 0 40", "1 88701 10" },
                PromRuleSearcher.OpenCardPool.GetRule(88701).item.ConvertAll(i => i.GiftType + " " + i.GiftId + " " + i.CouponMoney));
        }

        [Fact]
        public void G3_BindRefusals()
        {
            Member(88501, 883, null);
            Member(88502, 99, null);
            Member(88503, 883, "g8-g3bound");
            string msg, wxms;
            WXPromBindCardProc.BindCard b = Bind("g8-g3e", 88501, 883);
            // Id number differs from the stored one: code 003.
            b.idno = "110101199001019999";
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, b));
            Assert.StartsWith("代码003.", msg);
            b = Bind("g8-g3e", 88501, 883);
            // Phone differs from the stored one: code 004.
            b.phone = "13900000000";
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, b));
            Assert.StartsWith("代码004.", msg);
            // Card type 99 is on the refused list: code 005.
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3e", 88502, 99)));
            Assert.StartsWith("代码005.", msg);
            // The refused list "99" names type 99 alone: type 9 binds.
            Member(88504, 9, null);
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3h", 88504, 9)), msg);
            // Card 88503 already holds another openid: code 002.
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3e", 88503, 883)));
            Assert.StartsWith("代码002.", msg);
            // This openid is already on card 88503: code 001.
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3bound", 88501, 883)));
            Assert.StartsWith("代码001.", msg);
            // No member 88599 exists.
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3e", 88599, 883)));
            Assert.Equal("无此会员!", msg);
            // None of the refusals wrote an openid to 88501.
            Assert.Equal(DBNull.Value, Db.Scalar("select OPENID from HYK_HYXX where HYID=88501"));
        }

        [Fact]
        public void G4_BothUnbindFormsClearOpenidAndLogTheCancel()
        {
            Member(88601, 883, "g8-g4a");
            Member(88602, 883, "g8-g4b");
            string msg, err;
            // The static form returns a message and an error text, while the HYK_Proc form returns
            // only a message. Both clear the openid.
            Assert.True(WeiXinBase_Proc.CancelBind_ByOpenid(out msg, out err, "g8-g4a"), msg + err);
            Assert.True(new HYK_Proc().CancelBind_ByOpenid(out msg, "g8-g4b"), msg);
            Assert.Equal(0, N("select count(*) from HYK_HYXX where OPENID in ('g8-g4a','g8-g4b')"));
            // Each unbind logs the member's HYID, card number and type in WX_CANCELHYXX under the
            // old openid.
            Assert.Equal("88601|G888601|883", Db.Scalar("select HYID||'|'||HYK_NO||'|'||HYKTYPE from WX_CANCELHYXX where OPENID='g8-g4a'"));
            Assert.Equal("88602|G888602|883", Db.Scalar("select HYID||'|'||HYK_NO||'|'||HYKTYPE from WX_CANCELHYXX where OPENID='g8-g4b'"));

            // Once the openid is cleared, both forms refuse a second unbind.
            Assert.False(WeiXinBase_Proc.CancelBind_ByOpenid(out msg, out err, "g8-g4a"));
            Assert.Equal("您的微信号不是会员！解除绑定失败！", msg);
            Assert.False(new HYK_Proc().CancelBind_ByOpenid(out msg, "g8-g4b"));
        }

        [Fact]
        public void G5_SignInOncePerDayGivesTheDaysPoints()
        {
            Member(88701, 887, "g8-g5");
            Db.Exec("delete from WX_SIGN_GZ where JLBH=887001");
            Db.Exec("delete from WX_SIGN_GZMX where JLBH=887001");
            Db.Exec("delete from WX_SIGN_GZITEM where JLBH=887001");
            // An active (STATUS 2) sign rule of LX 0 running from yesterday to tomorrow.
            Db.Exec("insert into WX_SIGN_GZ (JLBH,LX,STATUS,KSRQ,JSRQ) values (887001,0,2,:p0,:p1)", Today.AddDays(-1), Today.AddDays(1));
            // Type 887 gets 5 points a day plus 2 at a count of 1, so a first sign-in is worth 5 +
            // 2 = 7.
            Db.Exec("insert into WX_SIGN_GZMX (JLBH,HYKTYPE,ZSJF) values (887001,887,5)");
            Db.Exec("insert into WX_SIGN_GZITEM (JLBH,HYKTYPE,COUNTS,ZSJF) values (887001,887,1,2)");
            string msg, err, note;
            SignUserInformation info;
            WeiXinSignRule rule;
            Assert.True(WXSignProc.GetWX_EveryDaySign(out msg, out err, out info, "g8-g5"), msg + err);
            // WillPoint is what today's sign-in would give, read before anything is written.
            Assert.Equal(7, info.WillPoint);
            Assert.True(WXSignProc.GetWX_EveryDaySign(out msg, out err, "g8-g5", out rule), msg + err);
            Assert.Equal(887001, rule.BillId);

            // The sign-in writes today's date to WX_SIGN, counts of 1 and 1 with 7 points to
            // WX_SIGNXX, and 7 points to HYK_JFZH.
            Assert.True(WXSignProc.SetWX_EveryDaySign(out msg, out err, "g8-g5", out note), msg + err);
            Assert.Equal("恭喜您签到成功获得积分：7", note);
            Assert.Equal(Today, Db.Scalar("select RQ from WX_SIGN where HYID=88701"));
            Assert.Equal("1|1|7", Db.Scalar("select COUNTS||'|'||LJ_COUNTS||'|'||round(WCLJF) from WX_SIGNXX where HYID=88701"));
            Assert.Equal(7, N("select WCLJF from HYK_JFZH where HYID=88701"));

            // A second call on the same day is refused and adds no row.
            Assert.False(WXSignProc.SetWX_EveryDaySign(out msg, out err, "g8-g5", out note));
            Assert.StartsWith("亲。每天只能签到一次哦。", msg);
            Assert.Equal(1, N("select count(*) from WX_SIGN where HYID=88701"));

            // Two sign-ins at once give one sign-in and its points.
            Member(88702, 887, "g8-g5b");
            // Each thread waits at the barrier until both are ready, so the two SetWX_EveryDaySign
            // calls start together. The rows are read only after both Joins.
            System.Threading.Barrier start = new System.Threading.Barrier(2);
            System.Threading.Thread[] both = new System.Threading.Thread[2];
            for (int i = 0; i < 2; i++)
            {
                both[i] = new System.Threading.Thread(() => { start.SignalAndWait(); WXSignProc.SetWX_EveryDaySign(out string m, out string e, "g8-g5b", out string n); });
                both[i].Start();
            }
            foreach (System.Threading.Thread t in both)
                t.Join();
            Assert.Equal(1, N("select count(*) from WX_SIGN where HYID=88702"));
            // 7 rather than 14 shows the points were added once.
            Assert.Equal(7, N("select WCLJF from HYK_JFZH where HYID=88702"));
        }

        [Fact]
        public void G6_PurchasesAndPointChangesForADateRange()
        {
            Member(88801, 883, "g8-g6");
            Db.Exec("delete from MDDY where MDID=88801");
            Db.Exec("insert into MDDY (MDID,MDMC) values (88801,'G8店')");
            Db.Exec("delete from SHZFFS where SHZFFSID in (88801,88802)");
            Db.Exec("insert into SHZFFS (SHZFFSID,ZFFSMC,TYPE) values (88801,'现金',1)");
            Db.Exec("insert into SHZFFS (SHZFFSID,ZFFSMC,TYPE) values (88802,'银行卡',1)");
            Db.Exec("delete from SHSPXX where SHSPID=88801");
            Db.Exec("insert into SHSPXX (SHSPID,SPMC) values (88801,'G8茶')");
            foreach (string t in new[] { "HYK_XFJL_ZFFS", "HYK_XFJL_SP", "HYXFJL_ZFFS", "HYXFJL_SP" })
                Db.Exec("delete from " + t + " where XFJLID in (88801,88802)");
            // Card sale 88801 at 22:00 the evening before: 30 in total, paid as 10 cash and 20 by
            // bank card, for 2 of the product.
            Db.Exec("insert into HYK_XFJL (XFJLID,HYID,MDID,STATUS,SKTNO,JLBH,XFSJ,JE,JF) values (88801,88801,88801,1,'01',1,:p0,30,3)", Today.AddHours(-2));
            Db.Exec("insert into HYK_XFJL_ZFFS (XFJLID,ZFFSID,JE) values (88801,88801,10)");
            Db.Exec("insert into HYK_XFJL_ZFFS (XFJLID,ZFFSID,JE) values (88801,88802,20)");
            Db.Exec("insert into HYK_XFJL_SP (XFJLID,SHSPID,XSJE,JF,XSSL) values (88801,88801,30,3,2)");
            // An older sale in HYXFJL three days back: 15 for one item, with a payment row that
            // has no amount.
            Db.Exec("insert into HYXFJL (XFJLID,HYID,MDID,SKTNO,JLBH,XFSJ,JE,JF) values (88802,88801,88801,'02',2,:p0,15,1)", Today.AddDays(-3));
            Db.Exec("insert into HYXFJL_ZFFS (XFJLID,ZFFSID) values (88802,88801)");
            Db.Exec("insert into HYXFJL_SP (XFJLID,SHSPID,XSJE,JF,XSSL) values (88802,88801,15,1,1)");
            // Point changes: +10 and -3 yesterday, then +4 today.
            Db.Exec("insert into HYK_JFBDJLMX (HYID,CZMD,CLSJ,WCLJFBD,ZY,CLLX) values (88801,88801,:p0,10,'A',1)", Today.AddDays(-1).AddHours(9));
            Db.Exec("insert into HYK_JFBDJLMX (HYID,CZMD,CLSJ,WCLJFBD,ZY,CLLX) values (88801,88801,:p0,-3,'B',1)", Today.AddDays(-1).AddHours(18));
            Db.Exec("insert into HYK_JFBDJLMX (HYID,CZMD,CLSJ,WCLJFBD,ZY,CLLX) values (88801,88801,:p0,4,'C',1)", Today.AddHours(1));
            // A change twenty days back, outside the seven-day window asked for below.
            Db.Exec("insert into HYK_JFBDJLMX (HYID,CZMD,CLSJ,WCLJFBD,ZY,CLLX) values (88801,88801,:p0,99,'D',1)", Today.AddDays(-20));
            string msg, err;
            List<Sells> sells;
            Assert.True(WXPromSellsProc.ProcFindVipSells(out msg, out err, "g8-g6", out sells, Today.AddDays(-7), Today.AddDays(1)), msg + err);
            // Sales come newest first. Payment names are joined with +, and each sale shows its
            // product and quantity.
            Assert.Equal(new[] { "88801|G8店|30|现金+银行卡|G8茶x2", "88802|G8店|15|现金|G8茶x1" },
                sells.Select(x => x.SellBillId + "|" + x.StoreName + "|" + x.SellMoney + "|" + x.skfs + "|" + x.item.Single().ProductName + "x" + x.item[0].ProductNumber));

            List<WXWEB.Point> points;
            Assert.True(WXPromSellsProc.ProcFindVipPointExchange(out msg, out err, "g8-g6", out points, Today.AddDays(-7), Today.AddDays(1)), msg + err);
            // Changes inside the window, newest first: C today, then B and A from yesterday. D is
            // left out.
            Assert.Equal("C4 B-3 A10", string.Join(" ", points.Select(x => x.ExchangeNote + x.ExchangePoint)));

            List<PointDay> days;
            Assert.True(WXPromSellsProc.ProcFindVipPointExchangeByRQ(out msg, out err, "g8-g6", out days, Today.AddDays(-7), Today.AddDays(1)), msg + err);
            // Changes are grouped per day, newest first, with each day's sum: today 4, yesterday
            // 10 - 3 = 7. Inside a day the items are also newest first.
            Assert.Equal(new[] { Today + " 4 C", Today.AddDays(-1) + " 7 BA" },
                days.Select(d => d.Day + " " + d.ZJFBD + " " + string.Concat(d.item.Select(x => x.ExchangeNote))));

            Assert.False(WXPromSellsProc.ProcFindVipSells(out msg, out err, "g8-nobody", out sells, Today.AddDays(-7), Today));
            // A non-member is refused before any query of sales.
            Assert.Equal("只有会员才能享受此功能！请绑定微信会员卡！p", msg);
        }

        [Fact]
        public void G7_ComplaintsStoredOncePerOpenType()
        {
            Member(88901, 883, "g8-g7");
            Db.Exec("delete from WX_MDDY where WX_MDID=88901");
            Db.Exec("insert into WX_MDDY (WX_MDID,MDMC,IMG) values (88901,'G8店','g8.png')");
            Db.Exec("delete from WX_TSLXDEF where LXID=88901");
            Db.Exec("insert into WX_TSLXDEF (LXID,LXMC,BZ) values (88901,'G8类','说明')");
            string msg, err;
            List<MDList> mds;
            List<TSList> types;
            Assert.True(WXPromTSProc.GetMDlist(out msg, out err, out mds), err);
            Assert.Equal("G8店", mds.Single(m => m.mdid == 88901).mdmc);
            Assert.True(WXPromTSProc.GetWX_TXLX(out msg, out err, out types), err);
            Assert.Equal("G8类", types.Single(t => t.TSLXID == 88901).LXMC);

            // A type-1 complaint is stored. A second of the same type is refused.
            Assert.True(WXPromTSProc.SetTsxx(out msg, out err, "g8-g7", "太慢", 88901, 1, "张三", "13812345678"), msg + err);
            Assert.False(WXPromTSProc.SetTsxx(out msg, out err, "g8-g7", "又慢", 88901, 1, "张三", "13812345678"));
            Assert.Equal("您已经提交投诉，请查询投诉记录处理完成后再次提交！", msg);
            // SetTsxxNew with type 6 and SetWX_TXJL with type 3 also accept one complaint per
            // type.
            Assert.True(WXPromTSProc.SetTsxxNew(out msg, out err, "g8-g7", "建议", 88901, 6, "张三", "13812345678"), msg + err);
            Assert.True(WXPromTSProc.SetWX_TXJL(out msg, out err, "g8-g7", 3, "物流"), msg + err);
            Assert.False(WXPromTSProc.SetWX_TXJL(out msg, out err, "g8-g7", 3, "物流"));
            Assert.Equal("对不起！此类型您已投诉过了，请选择其他类型！", msg);

            List<TSNR12> list;
            Assert.True(WXPromTSProc.GetTSnr(out msg, out err, out list, "g8-g7"), err);
            // All three types come back. The test sorts them by type, so the list's own order is
            // not checked.
            Assert.Equal("1太慢 3物流 6建议", string.Join(" ", list.OrderBy(t => t.iTSLX).Select(t => t.iTSLX + t.tsnr)));
            // The type-1 row keeps the contact name, phone, store and STATUS 0.
            Assert.Equal("张三|13812345678|88901|0", Db.Scalar("select GKXM||'|'||LXDH||'|'||MDID||'|'||STATUS from WX_TSJL where OPENID='g8-g7' and TSLX=1"));

            Assert.False(WXPromTSProc.SetTsxx(out msg, out err, "g8-nobody", "x", 88901, 1, "", ""));
            Assert.Equal("只有会员才能享受此功能！请绑定微信会员卡！p", msg);
        }

        [Fact]
        public void G8_BookCancelAndBookAgainMoveOneRow()
        {
            Member(89001, 883, "g8-g8");
            Db.Exec("delete from WX_YDFWDEF where ID=89001");
            Db.Exec("delete from WX_YDFWJL where ID=89001");
            Db.Exec("insert into WX_YDFWDEF (ID,MC,TYPE,INX,YYTM,ADDRESS,MDID) values (89001,'G8体验',1,1,'周六','一楼',88901)");
            string msg, err;
            yylist detail;
            yyjl book = new yyjl { id = 89001, cjrs = 3, mdid = 88901 };
            // The first call creates the booking with STATUS 0. GKXM is the member name G8 and
            // LXDH is the phone from HYK_GRXX.
            Assert.True(WXPromYYProc.SetWX_YY(out msg, out err, out detail, "g8-g8", book), msg + err);
            Assert.Equal("0|3|G8|13812345678", Db.Scalar("select STATUS||'|'||CJRS||'|'||GKXM||'|'||LXDH from WX_YDFWJL where ID=89001"));
            // Calling again with the same booking cancels it, giving iStatus 1.
            Assert.True(WXPromYYProc.SetWX_YY(out msg, out err, out detail, "g8-g8", book), msg + err);
            Assert.Equal(1, detail.iStatus);
            book.cjrs = 2;
            // A third call books again on the same row: STATUS returns to 0 and CJRS becomes 2.
            // The window count shows there is still one row.
            Assert.True(WXPromYYProc.SetWX_YY(out msg, out err, out detail, "g8-g8", book), msg + err);
            Assert.Equal("0|2|1", Db.Scalar("select STATUS||'|'||CJRS||'|'||count(*) over () from WX_YDFWJL where ID=89001"));

            List<yylist> list;
            Assert.True(WXPromYYProc.GetWX_YYList(out msg, out err, out list), err);
            // zrs sums the attendees booked for the service, which is 2 here.
            Assert.Equal("G8体验 2", list.Where(y => y.iID == 89001).Select(y => y.name + " " + y.zrs).Single());
            Assert.True(WXPromYYProc.GetWX_YYDetail(out msg, out err, out detail, 89001, "g8-g8"), msg + err);
            Assert.Equal("周六 0 2", detail.sTime + " " + detail.iStatus + " " + detail.cjrs);

            Member(89002, 883, "g8-g8b");
            // A member without an HYK_GRXX row can still book. Its row takes HYID and name from
            // HYK_HYXX.
            Db.Exec("delete from HYK_GRXX where HYID=89002");
            Assert.True(WXPromYYProc.SetWX_YY(out msg, out err, out detail, "g8-g8b", new yyjl { id = 89001, cjrs = 4, mdid = 88901 }), msg + err);
            Assert.Equal("89002|G8", Db.Scalar("select HYID||'|'||GKXM from WX_YDFWJL where OPENID='g8-g8b'"));
            Assert.True(WXPromYYProc.GetWX_YYList(out msg, out err, out list), err);
            // The total is now 2 + 4 = 6, both in the list and in another member's detail.
            Assert.Equal(6, list.Single(y => y.iID == 89001).zrs);
            Assert.True(WXPromYYProc.GetWX_YYDetail(out msg, out err, out detail, 89001, "g8-g8"), msg + err);
            Assert.Equal(6, detail.zrs);
            Assert.False(WXPromYYProc.SetWX_YY(out msg, out err, out detail, "g8-nobody", book));
            Assert.Equal("只有会员才能享受此功能！请绑定微信会员卡！p", msg);

            // BJ_CJ 1 marks the booking as accepted, after which the toggling call refuses to
            // cancel it.
            Db.Exec("update WX_YDFWJL set BJ_CJ=1 where ID=89001");
            Assert.False(WXPromYYProc.SetWX_YY(out msg, out err, out detail, "g8-g8", book));
            Assert.Equal("已接受预约，不可取消", msg);
        }

        [Fact]
        public void G9_CardLookups()
        {
            CardType(889, "G8卡");
            Member(89101, 889, "g8-g9");
            HYK_Proc p = new HYK_Proc();
            string msg;
            Db.Exec("delete from MDDY where MDID=89101");
            Db.Exec("insert into MDDY (MDID,MDMC) values (89101,'G8九店')");
            // FindTable_MDDY returns a DataTable, and Select narrows it to the seeded store.
            Assert.Equal("G8九店", p.FindTable_MDDY(out msg).Select("MDID='89101'").Single()["MDMC"]);

            Db.Exec("delete from WX_MENU where DM='g8-m'");
            Db.Exec("delete from WX_ZLOG where OPENID='g8-g9'");
            Db.Exec("insert into WX_MENU (DM,NBDM) values ('g8-m','G8NB')");
            // Find_WX_ZLOG reports whether a log row exists, and each Set_WX_ZLOG turns that over,
            // giving false, true, false.
            Assert.False(p.Find_WX_ZLOG(out msg, "g8-g9", "g8-m"));
            p.Set_WX_ZLOG(out msg, "g8-g9", "g8-m");
            Assert.True(p.Find_WX_ZLOG(out msg, "g8-g9", "g8-m"));
            p.Set_WX_ZLOG(out msg, "g8-g9", "g8-m");
            Assert.False(p.Find_WX_ZLOG(out msg, "g8-g9", "g8-m"));

            Assert.Equal(89101, p.Find_HYID(out msg, "g8-g9"));
            // -1 for an openid with no member.
            Assert.Equal(-1, p.Find_HYID(out msg, "g8-nobody"));
            Db.Exec("delete from WX_USER where OPENID='g8-g9'");
            Db.Exec("insert into WX_USER (OPENID,WX_NO) values ('g8-g9','wx-g8')");
            Assert.Equal("wx-g8", p.FindWX_no("g8-g9"));
            Assert.Equal(Today, p.Find_SeverDate(out msg).Date);
            // The card number prefix and suffix come from the KHQDM and KHHZM that CardType
            // stored.
            Assert.Equal("Q8", p.Find_HykNoQdm(out msg, "889"));
            Assert.Equal("H8", p.Find_HykNoHZM(out msg, "889"));

            Db.Exec("delete from SHZFFS where SHZFFSID=89101");
            Db.Exec("delete from HYK_XFJL_ZFFS where XFJLID=89101");
            Db.Exec("insert into SHZFFS (SHZFFSID,ZFFSMC,TYPE) values (89101,'储值',11)");
            Db.Exec("insert into HYK_XFJL (XFJLID,HYID,STATUS,XFSJ,JE) values (89101,89101,1,sysdate,40)");
            Db.Exec("insert into HYK_XFJL_ZFFS (XFJLID,ZFFSID,JE) values (89101,89101,25)");
            // The expected 25 is the payment row's amount, not the sale's JE of 40.
            Assert.Equal(25m, p.Find_XFJE_Today(out msg, "89101"));

            Db.Exec("delete from WX_NBDMDEF where NBDM='G8NB'");
            Db.Exec("insert into WX_NBDMDEF (NBDM,MC) values ('G8NB','G8名')");
            Assert.Equal("G8名", p.Find_NBDM("G8NB"));
            // An unknown code gives a fixed text instead of null.
            Assert.Equal("未定义此内部代码", p.Find_NBDM("G8-none"));

            CardType(888, "G8升卡");
            Db.Exec("delete from HYK_DJSQGZ where HYKTYPE=889");
            Db.Exec("insert into HYK_DJSQGZ (HYKTYPE,HYKTYPE_NEW,SJQDJE,SJYJJE) values (889,888,1000,500)");
            // SJQDJE 1000 minus the 300 passed in leaves 700 still needed to upgrade, returned
            // with the new type's name from HYKDEF.
            DataRow up = p.FindTable_SJCJJE(out msg, "889", 300m).Rows[0];
            Assert.Equal("700 G8升卡", Convert.ToDecimal(up["SJCJJE"]).ToString("0") + " " + up["HYKNAME"]);

            Db.Exec("delete from HYK_JFYEAR where HYID=89101");
            Db.Exec("insert into HYK_JFYEAR (HYID,ND,CLJF,CLJF_JS,CLJF_JS_LS,XFJE) values (89101,2026,100,20,5,800)");
            DataRow y = p.FindTable_YEAR_JF(out msg, "89101", "2026").Rows[0];
            // The year row comes back as N-formatted strings: 25, 120 and the year's spending of
            // 800.
            Assert.Equal(new object[] { (25m).ToString("N"), (120m).ToString("N"), (800m).ToString("N") }, y.ItemArray);

            // Uses the same masking as the phone in G2.
            Assert.Equal("1381***5678", p.ChangeStrToPw("13812345678"));
        }
    }
}
