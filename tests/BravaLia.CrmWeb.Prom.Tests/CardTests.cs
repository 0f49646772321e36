/*
 * Exercises the card interfaces: finding a card by openid, opening new cards through the numbered
 * and the older interface, the card summary, binding an existing card with its reward, and the
 * account reads (points, points by store kind, coupons, purchase lines, balance, and the text
 * reply). Most tests build their member through Member, which clears and rewrites every row its
 * HYID, openid and card type could hold. Each test therefore starts from a known account: 120.5
 * unprocessed points by default, and a stored-value balance of 60 out of an opening 100.
 */
using System;
using System.Data;
using BravaLia.CrmWeb.Prom.WebIF;
using BravaLia.Pub;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // C1-C5: the card services that the pages call.
    [Collection("db")]
    public class CardTests
    {
        // A member (also for the gateway tests) with card 77+hyid of type 'type' (HYKDEF name "T"+type),
        // its personal row, points account and stored-value balance.
        internal static void Member(int hyid, int type, string openid, string webid = null, string cdnr = null, decimal jf = 120.5m)
        {
            // The member's rows in every account and purchase table are cleared first, so sums
            // such as points by store kind count only what this test inserts.
            foreach (string t in new[] { "HYK_HYXX", "HYK_GRXX", "HYK_JFZH", "HYK_JEZH", "HYK_YHQZH", "HYK_MDJF", "HYK_XFJL", "HYXFJL" })
                Db.Exec("delete from " + t + " where HYID=:p0", hyid);
            // Another member left holding the same openid would make the lookup by openid
            // ambiguous, so that card is removed as well.
            Db.Exec("delete from HYK_HYXX where OPENID=:p0", openid);
            Db.Exec("delete from HYKDEF where HYKTYPE=:p0", type);
            Db.Exec("insert into HYKDEF (HYKTYPE,HYKNAME,HMCD,YXQCD,BJ_CDNRJM) values (:p0,:p1,12,12,1)", type, "T" + type);
            Db.Exec("insert into HYK_HYXX (HYID,HYKTYPE,HYK_NO,CDNR,HY_NAME,OPENID,WEBID,STATUS,YXQ) values (:p0,:p1,:p2,:p3,'Zhao%20Yi',:p4,:p5,0,:p6)",
                hyid, type, "77" + hyid, cdnr, openid, webid, new DateTime(2030, 1, 31));
            // The phone and ID number are derived from hyid. For 6401 that gives "13700006401" and
            // "110101198506076401" (born 1985-06-07), which is what C4 sends to bind the card.
            Db.Exec("insert into HYK_GRXX (HYID,SJHM,SFZBH) values (:p0,:p1,:p2)", hyid, "137" + hyid.ToString("D8"), "11010119850607" + hyid.ToString("D4"));
            Db.Exec("insert into HYK_JFZH (HYID,WCLJF,BQJF,LJJF,BNLJJF) values (:p0,:p1,20,300,80)", hyid, jf);
            // The opening balance is 100 and the current balance 60, so C3 expects CJJE 40.00, and
            // C5 expects a balance of "60".
            Db.Exec("insert into HYK_JEZH (HYID,QCYE,YE) values (:p0,100,60)", hyid);
        }

        [Fact]
        public void C1_BoundOpenidGivesItsCard()
        {
            Member(6101, 61, "h5-c1");
            CrmWebIF_0000.IF0000_Out o = new CrmWebIF_0000().InterFace_0000(out string code, out string msg, "h5-c1");
            Assert.True(o.ishyid);
            Assert.Equal("776101", o.hykno);
            Assert.Equal("61", o.hyktype);
            // An openid with no card gives ishyid false rather than an error.
            Assert.False(new CrmWebIF_0000().InterFace_0000(out code, out msg, "h5-c1-none").ishyid);
        }

        [Fact]
        public void C2_OpenCardMakesANumberedEncryptedCard()
        {
            Db.Exec("delete from HYKDEF where HYKTYPE=62");
            Db.Exec("insert into HYKDEF (HYKTYPE,HMCD,YXQCD,BJ_CDNRJM) values (62,12,12,1)");
            Db.Exec("delete from HYK_HYXX where OPENID in ('h5-c2','h5-c2x')");
            Db.Exec("delete from HYK_GRXX where SFZBH in ('110101199205060013','110101199205060021') or SJHM in ('13600006201','13600006203')");
            // Removing the number state of type 62 lets the first card be expected as …0000001 and
            // the next one as …0000002.
            Db.Exec("delete from BHZT where TBLNAME='HYK_HYXX62'");
            CrmWebIF_0001.IF1_In i = new CrmWebIF_0001.IF1_In { openid = "h5-c2", idno = "110101199205060013", phone = "13600006201", name = "Qian", cansms = 1 };
            CrmWebIF_0001 c = new CrmWebIF_0001();
            // Check_IF1_In must pass before InterFace_1 is called. The call order mirrors the
            // page's.
            Assert.True(c.Check_IF1_In(out string msg, out string code, i));
            CrmWebIF_0001.IF1_Out o = c.InterFace_1(out code, out msg, "62", 1, "WX", "1", "WX", i, "Road 1", "62");
            Assert.Equal("", msg);
            // The number has 12 characters, as HMCD 12 for type 62 sets.
            Assert.Equal("620700000001", o.card.no);
            Assert.Equal("Qian", o.card.name);
            Assert.Equal("h5-c2", o.openid);
            // CDNR is expected to be the 15-character track form of the card number under the same
            // key, not the number itself.
            Assert.Equal(EncryptUtils.DesEncryptCardTrack15(o.card.no, new byte[8]), Db.Scalar("select CDNR from HYK_HYXX where HYK_NO=:p0", o.card.no));
            // YXQCD 12 is expected to give a card valid until today plus 12 months.
            Assert.Equal(DateTime.Today.AddMonths(12), Db.Scalar("select YXQ from HYK_HYXX where HYK_NO=:p0", o.card.no));
            // The birth date is read from characters 7–14 of the ID number: "110101199205060013"
            // gives 19920506, that is 1992-05-06.
            Assert.Equal(new DateTime(1992, 5, 6), Db.Scalar("select CSRQ from HYK_GRXX where SJHM='13600006201'"));

            // The next card's track is its own.
            i = new CrmWebIF_0001.IF1_In { openid = "h5-c2x", idno = "110101199205060021", phone = "13600006203", name = "Zhou", cansms = 1 };
            Assert.True(c.Check_IF1_In(out msg, out code, i));
            Assert.Equal("620700000002", c.InterFace_1(out code, out msg, "62", 1, "WX", "1", "WX", i, "Road 1", "62").card.no);
            // The track depends on the card's own number, so two cards must never share a CDNR.
            Assert.NotEqual(Db.Scalar("select CDNR from HYK_HYXX where HYK_NO='620700000001'"), Db.Scalar("select CDNR from HYK_HYXX where HYK_NO='620700000002'"));
        }

        [Fact]
        public void C2_OlderOpenCardMakesA300Card()
        {
            Db.Exec("delete from HYK_GRXX where SFZBH='110101199305060024'");
            Db.Exec("delete from HYK_HYXX where OPENID='h5-c2b'");
            // This interface numbers its cards under HYK_HYXX300, so that state is reset for a
            // card ending in 0000001.
            Db.Exec("delete from BHZT where TBLNAME='HYK_HYXX300'");
            CrmWebIF_1.IF1_In i = new CrmWebIF_1.IF1_In { openid = "h5-c2b", idno = "110101199305060024", phone = "13600006202", cardfrom = "1", name = "Sun%20Li" };
            CrmWebIF_1 c = new CrmWebIF_1();
            Assert.True(c.Check_IF1_In(out string msg, out string code, i));
            CrmWebIF_1.IF1_Out o = c.InterFace_1(out code, out msg, "62", "1", "WX", "1", i);
            Assert.Equal("300700000001", o.card.no);
            // The name arrives as "Sun%20Li" and is expected to be stored URL-decoded, as "Sun
            // Li".
            Assert.Equal("Sun Li", o.card.name);
            // This interface stores the reversible DES form of the track under the key bytes of
            // the text "KEY_HERE".
            Assert.Equal(EncryptUtils.DesEncryptCardTrackSecondly("300700000001", System.Text.Encoding.ASCII.GetBytes("KEY_HERE")),
                Db.Scalar("select CDNR from HYK_HYXX where OPENID='h5-c2b'"));
        }

        [Fact]
        public void C3_CardSummary()
        {
            Member(6301, 63, "h5-c3", cdnr: EncryptUtils.DesEncryptCardTrackSecondly("776301", new byte[8]));
            DataRow r = new CrmWebIF_0001().InterFace_FindHyxx("h5-c3").Rows[0];
            Assert.Equal("Zhao%20Yi", r["HY_NAME"]);
            Assert.Equal("T63", r["HYKNAME"]);
            // CDNR is stored encrypted by Member but is expected decrypted in the summary.
            Assert.Equal("776301", r["CDNR"]);
            Assert.Equal("60.00", r["YE"]);
            // Amounts come back as text with two decimals. CJJE is the amount used so far: QCYE
            // 100 minus YE 60 gives 40.00.
            Assert.Equal("40.00", r["CJJE"]);
            Assert.Equal("120.50", r["WCLJF"]);
            CrmWebIF_1 old = new CrmWebIF_1();
            Assert.Equal("T63", old.InterFace_FindHyxx("h5-c3").Rows[0]["HYKNAME"]);
            Assert.Equal("776301", old.InterFace_FindHyid("h5-c3"));
        }

        [Fact]
        public void C4_BindExistingCard()
        {
            // The card is made without an openid, and any row holding "h5-c4" is deleted, so the
            // bind starts from an unbound card.
            Member(6401, 64, null, cdnr: "T6401");
            Db.Exec("delete from HYK_HYXX where OPENID='h5-c4'");
            // today's binding reward: 15 points for type 64
            Db.Exec("delete from WX_SIGN_GZ where LX=2 or JLBH=6401");
            Db.Exec("delete from WX_SIGN_GZMX where JLBH=6401");
            // The rule with LX 2 runs from yesterday to tomorrow, so it is in force today.
            // Deleting every LX 2 rule first keeps another reward from being added.
            Db.Exec("insert into WX_SIGN_GZ (JLBH,LX,STATUS,KSRQ,JSRQ) values (6401,2,2,:p0,:p1)", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
            Db.Exec("insert into WX_SIGN_GZMX (JLBH,HYKTYPE,ZSJF) values (6401,64,15)");
            CrmWebIF_0002.IF2_In i = new CrmWebIF_0002.IF2_In { openid = "h5-c4", idno = "110101198506076401", phone = "13700006401", cardno = "776401" };
            CrmWebIF_0002 c = new CrmWebIF_0002();
            Assert.True(c.Check_Class(out string msg, i));
            // type 64 is not barred by type 640
            c.InterFace_2(i, out msg, "1", "1", "WX", 1, "99,640", "WX");
            CrmWebIF_0002.IF2_Out o = c.Get_InterFace_2();
            Assert.Equal("h5-c4", o.openid);
            Assert.Equal("Zhao%20Yi", o.card.name);
            Assert.Equal("T64", o.card.viplx);
            Assert.Equal("T6401", o.card.cdnr);
            // The bind marks BJ_BD with 2.
            Assert.Equal(2m, Convert.ToDecimal(Db.Scalar("select BJ_BD from HYK_HYXX where HYID=6401")));
            // 120.5 points from Member plus the 15 points from the rule give 135.5.
            Assert.Equal(135.5m, Convert.ToDecimal(Db.Scalar("select WCLJF from HYK_JFZH where HYID=6401")));
        }

        [Fact]
        public void C5_MemberIdAndTrack()
        {
            Member(6501, 65, "h5-c5", cdnr: "T6501");
            CrmWebIF_0003 c = new CrmWebIF_0003();
            // The member id comes back as a decimal.
            Assert.Equal(6501m, c.Get_HYID(out string msg, "h5-c5"));
            Assert.Equal("T6501", c.Get_CDNR(out msg, 6501));
        }

        [Fact]
        public void C5_PointsAccount()
        {
            Member(6502, 65, "h5-c5j");
            CrmWebIF_0003 c = new CrmWebIF_0003();
            Assert.Equal("120.50", c.Get_JFZH(out string msg, "h5-c5j").Rows[0]["WCLJF"]);
            Assert.Equal("300.00", c.Get_JFZH(out msg, "h5-c5j").Rows[0]["LJJF"]);
            // The decimal overload looks up by HYID and is expected to give the same account as
            // the openid lookup.
            DataRow r = c.Get_JFZH(out msg, 6502m).Rows[0];
            Assert.Equal("300.00", r["LJJF"]);
            Assert.Equal("80.00", r["BNLJJF"]);
        }

        [Fact]
        public void C5_PointsByStoreKind()
        {
            Member(6503, 65, "h5-c5m");
            Db.Exec("delete from MDDY where MDID in (6591,6592,6593)");
            Db.Exec("insert into MDDY (MDID,SHDM) values (6591,'BH'),(6592,'BH'),(6593,'CC')");
            Db.Exec("insert into HYK_MDJF (HYID,MDID,WCLJF) values (6503,6591,10),(6503,6592,5.5),(6503,6593,7)");
            CrmWebIF_0003 c = new CrmWebIF_0003();
            // Stores 6591 and 6592 share SHDM 'BH', so their points add up: 10 + 5.5 = 15.50.
            // Store 6593 of 'CC' alone gives 7.00.
            Assert.Equal("15.50", c.Get_JFZH_BH(out string msg, "h5-c5m").Rows[0]["WCLJF"]);
            Assert.Equal("7.00", c.Get_JFZH_CC(out msg, "h5-c5m").Rows[0]["WCLJF"]);
        }

        [Fact]
        public void C5_Coupons()
        {
            Member(6504, 65, "h5-c5y");
            Db.Exec("delete from YHQDEF where YHQID in (6591,6592)");
            Db.Exec("insert into YHQDEF (YHQID,YHQMC) values (6591,'Tea'),(6592,'Old')");
            Db.Exec("insert into HYK_YHQZH (HYID,YHQID,JE,JSRQ) values (6504,6591,25,:p0),(6504,6592,5,:p1)", DateTime.Today.AddDays(3), DateTime.Today.AddDays(-3));
            CrmWebIF_0003 c = new CrmWebIF_0003();
            DataTable valid = c.Get_YHQZH(out string msg, "h5-c5y");
            // Looked up by openid, only the coupon whose JSRQ is still ahead counts. The one that
            // ended three days ago is left out.
            Assert.Single(valid.Rows);
            Assert.Equal("Tea", valid.Rows[0]["YHQMC"]);
            Assert.Equal("25", valid.Rows[0]["JE"]);
            // Looked up by HYID, both coupons are expected, the expired one included.
            Assert.Equal(2, c.Get_YHQZH(out msg, 6504m).Rows.Count);
        }

        [Fact]
        public void C5_PurchaseLines()
        {
            Member(6505, 65, "h5-c5x");
            Db.Exec("delete from MDDY where MDID=6594");
            Db.Exec("delete from SHBM where BMDM='B6594'");
            Db.Exec("delete from SHSPXX where SHSPID=6594");
            Db.Exec("delete from HYK_XFJL_SP where XFJLID in (6591,6592)");
            Db.Exec("delete from HYXFJL_SP where XFJLID=6593");
            Db.Exec("insert into MDDY (MDID,MDMC,SHDM) values (6594,'East','S65')");
            Db.Exec("insert into SHBM (BMDM,BMMC,SHDM) values ('B6594','Shoes','S65')");
            Db.Exec("insert into SHSPXX (SHSPID,SPMC) values (6594,'Boot')");
            // Record 6592 has STATUS 0 and is expected to be left out. 6591 has STATUS 1 and is
            // kept.
            Db.Exec("insert into HYK_XFJL (XFJLID,JLBH,HYID,MDID,SKTNO,STATUS,XFSJ) values (6591,1,6505,6594,'A1',1,:p0),(6592,2,6505,6594,'A2',0,:p0)", new DateTime(2026, 3, 2));
            Db.Exec("insert into HYK_XFJL_SP (XFJLID,SHSPID,BMDM,XSJE,JF) values (6591,6594,'B6594',199,19.9),(6592,6594,'B6594',9,1)");
            Db.Exec("insert into HYXFJL (XFJLID,JLBH,HYID,MDID,SKTNO,XFSJ) values (6593,3,6505,6594,'X3',:p0)", new DateTime(2026, 3, 5));
            Db.Exec("insert into HYXFJL_SP (XFJLID,SHSPID,BMDM,XSJE,JF) values (6593,6594,'B6594',50,5)");
            CrmWebIF_0003 c = new CrmWebIF_0003();
            DataTable t = c.Get_HYXFMX(out string msg, 6505m, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
            // The result holds one line from HYXFJL and one from HYK_XFJL, newest first: X3 of
            // 2026-03-05 comes before the 2026-03-02 line.
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("X3", t.Rows[0]["SKTNO"]);
            // The date comes back as yyyy-MM-dd text, and the amount 199 has no decimals.
            Assert.Equal("2026-03-02", t.Rows[1]["XFSJ"]);
            Assert.Equal("199", t.Rows[1]["XSJE"]);
            DataTable byOpenid = c.Get_HYXFMX(out msg, "h5-c5x", new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
            Assert.Equal("Boot", byOpenid.Rows[0]["SPMC"]);
            // By openid only one line is expected, unlike the two found by HYID above.
            Assert.Single(byOpenid.Rows);
        }

        [Fact]
        public void C5_StoredValueBalance()
        {
            Member(6506, 65, "h5-c5t", cdnr: "T6506");
            Assert.Equal("60", new CrmWebIF_0003().Get_TCZHYE(out string msg, 6506m));
        }

        [Fact]
        public void C5_AccountReply()
        {
            Member(6507, 65, "h5-c5z");
            Db.Exec("delete from YHQDEF where YHQID=6595");
            Db.Exec("insert into YHQDEF (YHQID,YHQMC) values (6595,'Cake')");
            Db.Exec("insert into HYK_YHQZH (HYID,YHQID,JE,JSRQ) values (6507,6595,30,:p0)", new DateTime(2030, 6, 1));
            // The reply lists the points account with two decimals and then each coupon, numbered
            // from 1, with its name in angle brackets, its end date and its amount. The name is
            // kept URL-encoded, as stored.
            Assert.Equal("亲爱的：会员Zhao%20Yi欢迎进行账户查询！\n您的积分账户：\n未处理积分120.50\n本期积分20.00\n累计积分300.00\n本年累计积分80.00"
                + "\n您的优惠券账户：\n第1张:<Cake>有效期至2030-06-01金额30", new CrmWebIF_0003().Get_CYCRM_Z003("h5-c5z"));
        }
    }
}
