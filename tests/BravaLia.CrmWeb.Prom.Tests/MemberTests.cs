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
    }
}
