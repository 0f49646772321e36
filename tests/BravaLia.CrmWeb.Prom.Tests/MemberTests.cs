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
        static readonly string[] MemberTables = { "HYK_HYXX", "HYK_GRXX", "HYK_JFZH", "HYK_JEZH", "HYK_YHQZH", "HYK_YHQCLJL",
            "HYXFJL", "HYK_XFJL", "HYK_JFBDD", "HYK_JFBDJLMX", "WX_CARD_LPFFJL", "WX_BINDCARDJL", "WX_CANCELHYXX",
            "WX_SIGN", "WX_SIGNXX", "WX_TSJL", "WX_YDFWJL" };

        static double N(string sql)
        {
            return Convert.ToDouble(Db.Scalar(sql));
        }

        static DateTime Today { get { return (DateTime)Db.Scalar("select trunc(sysdate) from dual"); } }

        static void Member(int hyid, int type, string openid, string sjhm = "13812345678", string sfzbh = "110101199001011234")
        {
            foreach (string t in MemberTables)
                Db.Exec("delete from " + t + " where HYID=:p0", hyid);
            Db.Exec("delete from WX_TSJL where OPENID=:p0", openid);
            Db.Exec("delete from WX_YDFWJL where OPENID=:p0", openid);
            Db.Exec("delete from WX_CARD_LPFFJL where OPENID=:p0", openid);
            Db.Exec("insert into HYK_HYXX (HYID,HYK_NO,HY_NAME,HYKTYPE,STATUS,OPENID,BJ_BD,DJSJ) values (:p0,:p1,'G8',:p2,1,:p3,0,:p4)",
                hyid, "G8" + hyid, type, (object)openid ?? DBNull.Value, Today.AddDays(-30));
            Db.Exec("insert into HYK_GRXX (HYID,SJHM,SFZBH,SEX,TXDZ,E_MAIL) values (:p0,:p1,:p2,1,'old','old@x.cn')", hyid, sjhm, sfzbh);
        }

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
            byte[] key = new byte[8];
            Db.Exec("update HYK_HYXX set CDNR=:p0 where HYID=88101", EncryptUtils.DesEncryptCardTrackSecondly("8810001", key));
            Db.Exec("insert into HYK_JFZH (HYID,BNLJJF,WCLJF,LJXFJE) values (88101,50,120,300)");
            Db.Exec("insert into HYK_JEZH (HYID,QCYE,YE) values (88101,100,80)");
            Db.Exec("delete from YHQDEF where YHQID=88101");
            Db.Exec("insert into YHQDEF (YHQID,YHQMC) values (88101,'G8券')");
            Db.Exec("insert into HYK_YHQZH (HYID,YHQID,JSRQ,JE) values (88101,88101,:p0,20)", Today.AddDays(10));
            Db.Exec("insert into HYK_YHQZH (HYID,YHQID,JSRQ,JE) values (88101,88101,:p0,30)", Today.AddDays(-1));
            Db.Exec("delete from WX_SJGZ where HYKTYPE=881");
            Db.Exec("insert into WX_SJGZ (HYKTYPE,HYKTYPE_NEW,SJJE) values (881,882,1000)");
            Db.Exec("insert into HYXFJL (HYID,JE,CRMJZRQ) values (88101,100,:p0)", Today.AddDays(-10));
            Db.Exec("insert into HYXFJL (HYID,JE,CRMJZRQ) values (88101,999,:p0)", Today.AddDays(-40));
            Db.Exec("insert into HYK_XFJL (HYID,JE,XFSJ) values (88101,50,:p0)", Today.AddDays(-5).AddHours(15));

            string msg, err;
            VipInformation vip;
            Assert.True(WXPromInformation.ProcFindHyxx(out msg, out err, "g8-g1", out vip), msg + err);
            Assert.Equal(new object[] { "G888101", "G8银卡", 80.0, 50.0, 120.0, 300.0, 20.0, "g8.png" },
                new object[] { vip.VipNumber, vip.VipTypeName, vip.ye, vip.bnljjf, vip.wcljf, vip.ljxfje, vip.cjje, vip.picture });
            int seconds = (int)(vip.TimeNow - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
            Assert.Equal(EncryptUtils.DesEncryptCardTrack15(seconds + "8810001", key), vip.TrackContent);

            Assert.True(WXPromInformation.ProcFindHyxx_CouponZH(out msg, out err, out vip, "g8-g1"), msg + err);
            Assert.Equal(20.0, vip.CouponItem.Single().CouponMoney);
            Assert.Equal("G8券", vip.CouponItem[0].CouponName);
            Assert.Equal("G8金卡", vip.newVipTypeName);
            Assert.Equal(1000.0, vip.sjjf);
            Assert.Equal(150.0, vip.zxfje);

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
            Assert.Equal("1381***5678", p.phone);
            Assert.Equal("1101**********1234", p.idno);
            Assert.Equal(1, p.sex);

            p = new VipPersonInformation { sex = 0, address = "G8路1号", email = "g8@x.cn" };
            Assert.True(WXPromInformation.PorcChangeGrxx(out msg, out err, "g8-g2", p), msg + err);
            Assert.Equal("0|G8路1号|g8@x.cn", Db.Scalar("select SEX||'|'||TXDZ||'|'||E_MAIL from HYK_GRXX where HYID=88201"));

            p.email = "bad";
            Assert.False(WXPromInformation.PorcChangeGrxx(out msg, out err, "g8-g2", p));
            Assert.Equal("邮箱不符合规则", msg);

            List<projectinformation> qy;
            List<Blockinformation> qk;
            Assert.True(WXPromInformation.ProcFindQYDY(out msg, out err, out qy), err);
            Assert.Equal("G8区", qy.Single(q => q.projectId == 88201).name);
            Assert.True(WXPromInformation.ProFindBlockMessage(out msg, out err, out qk), err);
            Assert.Equal("G8块", qk.Single(b => b.BlockId == 88201).BlockName);
        }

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
            return new WXPromBindCardProc.BindCard { openid = openid, idno = "110101199001011234", phone = "13812345678", cardno = hyid.ToString(), qdm = type.ToString() };
        }

        [Fact]
        public void G3_BindGivesTheRulesCouponOnce()
        {
            Member(88301, 883, null);
            Member(88302, 883, null);
            Db.Exec("delete from YHQDEF where YHQID=88301");
            Db.Exec("insert into YHQDEF (YHQID,YHQMC,FS_YQMDFW) values (88301,'G8绑卡券',1)");
            BindRule(88301, 883, 1, 88301, 10, 5);
            string msg, wxms;
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3a", 88301, 883)), msg);
            Assert.Equal("G8绑卡礼", wxms);
            Assert.Equal("g8-g3a|2", Db.Scalar("select OPENID||'|'||BJ_BD from HYK_HYXX where HYID=88301"));
            Assert.Equal(1, N("select count(*) from WX_BINDCARDJL where HYID=88301 and LX=2"));
            Assert.Equal(10, N("select JE from HYK_YHQZH where HYID=88301 and YHQID=88301"));
            Assert.Equal(1, N("select YFFSL from WX_CARDZX where JLBH=88301"));

            // Unbound and bound again: the bind goes through, the gift is not given a second time.
            Db.Exec("update HYK_HYXX set OPENID=null where HYID=88301");
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3a", 88301, 883)), msg);
            Assert.Equal("微信绑卡成功！", wxms);
            Assert.Equal(10, N("select sum(JE) from HYK_YHQZH where HYID=88301"));

            // A later member's coupon runs to his own bind time, not the first bind's.
            System.Threading.Thread.Sleep(1100);
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3b", 88302, 883)), msg);
            Assert.Equal(Db.Scalar("select DJSJ from WX_CARD_LPFFJL where HYID=88302"), Db.Scalar("select JSRQ from HYK_YHQZH where HYID=88302"));
        }

        [Fact]
        public void G3_BindGivesPointsWithinTheRulesLimit()
        {
            Member(88401, 884, null);
            Member(88402, 884, null);
            BindRule(88401, 884, 2, 0, 50, 1);
            string msg, wxms;
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3c", 88401, 884)), msg);
            Assert.Equal(50, N("select WCLJF from HYK_JFZH where HYID=88401"));
            Assert.Equal(50, N("select WCLJFBD from HYK_JFBDJLMX where HYID=88401"));
            Assert.True(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3d", 88402, 884)), msg);
            Assert.Equal("微信绑卡成功！", wxms);
            Assert.Null(Db.Scalar("select WCLJF from HYK_JFZH where HYID=88402"));
        }

        [Fact]
        public void G3_BindRefusals()
        {
            Member(88501, 883, null);
            Member(88502, 99, null);
            Member(88503, 883, "g8-g3bound");
            string msg, wxms;
            WXPromBindCardProc.BindCard b = Bind("g8-g3e", 88501, 883);
            b.idno = "110101199001019999";
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, b));
            Assert.StartsWith("代码003.", msg);
            b = Bind("g8-g3e", 88501, 883);
            b.phone = "13900000000";
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, b));
            Assert.StartsWith("代码004.", msg);
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3e", 88502, 99)));
            Assert.StartsWith("代码005.", msg);
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3e", 88503, 883)));
            Assert.StartsWith("代码002.", msg);
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3bound", 88501, 883)));
            Assert.StartsWith("代码001.", msg);
            Assert.False(WXPromBindCardProc.PromOpenCard(out msg, out wxms, Bind("g8-g3e", 88599, 883)));
            Assert.Equal("无此会员!", msg);
            Assert.Equal(DBNull.Value, Db.Scalar("select OPENID from HYK_HYXX where HYID=88501"));
        }
    }
}
