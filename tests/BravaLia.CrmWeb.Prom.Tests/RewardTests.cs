/*
 * Runs the reward services of the Prom namespaces against the CRMDB database: gift catalogues, the
 * points shop, points-to-coupon exchange, gift history, prize games, coupon claims, surveys,
 * shares and the points balance view. xUnit builds RewardRules once for the test class, and its
 * constructor writes the rule rows. Each test then calls Member to write its own member, calls a
 * service, and checks the returned flag, the message and the rows it reads back through Points,
 * Coupon and Count. The db collection keeps these tests from running alongside other classes in
 * that collection, since they share the rule rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;
using BravaLia.Pub;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // The rule pools cache a rule on its first lookup, so every rule row the tests use is written
    // here once, before any test runs; each test then writes its own members (own ids, own openids).
    public class RewardRules
    {
        /// <summary>
        /// Read once when the type is first used, so the fixture rows and every test compare
        /// against one shared value.
        /// </summary>
        public static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// Today written as an eight-digit yyyyMMdd integer, the form the fixture writes into the
        /// RQ column of WX_LPFFDYDITEM.
        /// </summary>
        public static readonly int TodayNum = Convert.ToInt32(DateTime.Today.ToString("yyyyMMdd"));

        /// <summary>
        /// Each block first passes to Reset the ids it is about to insert, so a rerun against the
        /// same database does not collide with rows left by an earlier run.
        /// </summary>
        public RewardRules()
        {
            // Rules meant to be in force run from yesterday to 30 days ahead, so today falls
            // inside them; the rule meant to be over uses a date ten days back instead.
            DateTime from = Today.AddDays(-1), to = Today.AddDays(30);
            Reset("MDDY", "MDID", 1);
            // Store 1 is the store Member puts every member's points in.
            Db.Exec("insert into MDDY (MDID,MDMC,SHDM,MDDM,GXSHDM) values (1,'总店','S1','M1','G1')");
            // H1: gift catalogue 9101 for card type 91; 9102 ended yesterday.
            Reset("WX_JFFLGZ_LP", "JLBH", 9101, 9102);
            Reset("WX_JFFLGZ_LPITEM", "JLBH", 9101, 9102);
            Reset("WX_JFFLGZ_LPITEM_JF", "JLBH", 9101, 9102);
            Reset("HYKDEF", "HYKTYPE", 91);
            // Keeps the four gifts the sections use: 9101 and 9102 for the catalogue, 9201 for the
            // shop and 9401 for the history test.
            Reset("HYK_JFFHLPXX", "LPID", 9101, 9102, 9201, 9401);
            Db.Exec("insert into HYKDEF (HYKTYPE,HYKNAME) values (91,'金卡')");
            // :p1 is passed for both JSRQ and LJYXQ, so the validity date equals the end date.
            Db.Exec("insert into WX_JFFLGZ_LP (JLBH,MDID,CLFS,STATUS,KSRQ,JSRQ,LJYXQ,BZ) values (9101,1,3,2,:p0,:p1,:p1,'兑礼')", from, to);
            // One date, ten days back, serves as KSRQ, JSRQ and LJYXQ. That is why redeeming
            // against bill 9102 gets the ended message.
            Db.Exec("insert into WX_JFFLGZ_LP (JLBH,MDID,CLFS,STATUS,KSRQ,JSRQ,LJYXQ,BZ) values (9102,1,3,2,:p0,:p0,:p0,'旧')", Today.AddDays(-10));
            Db.Exec("insert into WX_JFFLGZ_LPITEM (JLBH,HYKTYPE) values (9101,91)");
            Db.Exec("insert into WX_JFFLGZ_LPITEM (JLBH,HYKTYPE) values (9102,91)");
            // Gift 9101 costs 100 and carries the per-member limit 2 with its message text. A
            // member with 300 points can afford it, so its isok comes back true.
            Db.Exec("insert into WX_JFFLGZ_LPITEM_JF (JLBH,HYKTYPE,LPID,LPJF,XZCS_HY,XZCS_HY_TS) values (9101,91,9101,100,2,'每人限兑2份')");
            // Gift 9102 costs 500 and has no limit columns. At 300 points its isok is false and a
            // redemption of it is refused.
            Db.Exec("insert into WX_JFFLGZ_LPITEM_JF (JLBH,HYKTYPE,LPID,LPJF) values (9101,91,9102,500)");
            // Bill 9102 lists gift 9101 as well, so the refusal in the dates test comes from the
            // dates and not from a missing gift.
            Db.Exec("insert into WX_JFFLGZ_LPITEM_JF (JLBH,HYKTYPE,LPID,LPJF) values (9102,91,9101,100)");
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC,LPDJ,LPJF,LPJJ) values (9101,'水杯',10,100,8)");
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC,LPDJ,LPJF,LPJJ) values (9102,'雨伞',50,500,40)");
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC,LPDJ,LPJF,LPJJ) values (9201,'毛巾',5,50,4)");
            Db.Exec("insert into HYK_JFFHLPXX (LPID,LPMC,LPDJ,LPJF,LPJJ) values (9401,'钥匙扣',1,10,1)");
            // H2: the one campaign in force in WX_JFLPDYD.
            Db.Exec("delete from WX_JFLPDYD");
            Reset("WX_JFLPGZ", "GZID", 9201);
            Reset("WX_JFLPGZITEM", "GZID", 9201);
            Db.Exec("insert into WX_JFLPDYD (GZID,STATUS) values (9201,2)");
            Db.Exec("insert into WX_JFLPGZ (GZID,NOTE) values (9201,'积分商城')");
            // Gift 9201 is priced 50 here, the price the shop test reads back and charges: 2 units
            // cost 100 of the member's 120.
            Db.Exec("insert into WX_JFLPGZITEM (GZID,INX,LPID,LPJF) values (9201,1,9201,50)");
            // H3: points to coupon rules per card type: 93 tiered (CLFS 1), 94 direct (CLFS 2),
            // 95 repeated bands ending in a tier from 0 (CLFS 3).
            Reset("WX_JFFLGZ", "JLBH", 9301, 9302, 9303);
            Reset("WX_JFFLGZITEM", "JLBH", 9301, 9302, 9303);
            Reset("YHQDEF", "YHQID", 9301, 9501, 9601, 9602, 9801);
            // All five coupon definitions get the same name, and that name ends the preview text
            // the exchange test compares.
            foreach (int id in new[] { 9301, 9501, 9601, 9602, 9801 })
            {
                Db.Exec("insert into YHQDEF (YHQID,YHQMC,FS_YQMDFW) values (:p0,'券','1')", id);
            }
            // i from 0 to 2 writes JLBH 9301, 9302 and 9303 for card types 93, 94 and 95 with CLFS
            // 1, 2 and 3. All three grant coupon 9301 with SYDAY 30.
            for (int i = 0; i < 3; i++)
            {
                Db.Exec("insert into WX_JFFLGZ (JLBH,HYKTYPE,CLFS,BJ_KCDYJF,BJ_GXSH,YHQFS,SYDAY,YHQID,JFCLFS,MDID,STATUS,KSRQ,JSRQ,BZ)"
                    + " values (:p0,:p1,:p2,0,0,1,30,9301,3,0,2,:p3,:p4,'积分换券')", 9301 + i, 93 + i, 1 + i, from, to);
            }
            // Traced: a request of 250 against the 0-100 tier uses 100 points and yields 100 x 0.1
            // = 10 yuan.
            Db.Exec("insert into WX_JFFLGZITEM (JLBH,JFXX,JFSX,FLBL) values (9301,0,100,0.1)");
            // The direct rule has a wide 0-1000 row: 200 points at 0.1 give a 20-yuan coupon.
            Db.Exec("insert into WX_JFFLGZITEM (JLBH,JFXX,JFSX,FLBL) values (9302,0,1000,0.1)");
            // Rule 9303 gets two bands, with the higher band written first.
            Db.Exec("insert into WX_JFFLGZITEM (JLBH,JFXX,JFSX,FLBL) values (9303,100,200,0.1)");
            Db.Exec("insert into WX_JFFLGZITEM (JLBH,JFXX,JFSX,FLBL) values (9303,0,100,0.1)");
            // 931 tiered and deducting the whole request (BJ_KCDYJF 1); 932 tiered from 100 points;
            // 933 bound to store 2 and 934 to none, both reading the balance of one store (JFCLFS 0).
            Reset("WX_JFFLGZ", "JLBH", 9304, 9305, 9306, 9307);
            Reset("WX_JFFLGZITEM", "JLBH", 9304, 9305);
            Db.Exec("insert into WX_JFFLGZ (JLBH,HYKTYPE,CLFS,BJ_KCDYJF,BJ_GXSH,YHQFS,SYDAY,YHQID,JFCLFS,MDID,STATUS,KSRQ,JSRQ,BZ)"
                + " values (9304,931,1,1,0,1,30,9301,3,0,2,:p0,:p1,'积分换券')", from, to);
            Db.Exec("insert into WX_JFFLGZ (JLBH,HYKTYPE,CLFS,BJ_KCDYJF,BJ_GXSH,YHQFS,SYDAY,YHQID,JFCLFS,MDID,STATUS,KSRQ,JSRQ,BZ)"
                + " values (9305,932,1,0,0,1,30,9301,3,0,2,:p0,:p1,'积分换券')", from, to);
            // JFCLFS 0 with MDID 2. Members hold points only at store 1, so the balance read for
            // card type 933 is 0.
            Db.Exec("insert into WX_JFFLGZ (JLBH,HYKTYPE,CLFS,BJ_KCDYJF,BJ_GXSH,YHQFS,SYDAY,YHQID,JFCLFS,MDID,STATUS,KSRQ,JSRQ,BZ)"
                + " values (9306,933,1,0,0,1,30,9301,0,2,2,:p0,:p1,'积分换券')", from, to);
            // MDID 0 here, and the test expects this member's store-1 balance of 250.
            Db.Exec("insert into WX_JFFLGZ (JLBH,HYKTYPE,CLFS,BJ_KCDYJF,BJ_GXSH,YHQFS,SYDAY,YHQID,JFCLFS,MDID,STATUS,KSRQ,JSRQ,BZ)"
                + " values (9307,934,1,0,0,1,30,9301,0,0,2,:p0,:p1,'积分换券')", from, to);
            // Rules 9306 and 9307 get no tier rows, because their test only reads balances.
            Db.Exec("insert into WX_JFFLGZITEM (JLBH,JFXX,JFSX,FLBL) values (9304,0,100,0.1)");
            Db.Exec("insert into WX_JFFLGZITEM (JLBH,JFXX,JFSX,FLBL) values (9305,100,200,0.1)");
            // H5: prize game 9501 (DJLX 95): one prize group of a 5-yuan coupon, one play per member;
            // game 9502 (DJLX 94) has one prize in all; game 9503 (DJLX 93), open today and tomorrow,
            // two prizes in all and one play per member.
            Reset("WX_LPFFGZDYD", "JLBH", 9501, 9502, 9503);
            Reset("WX_LPFFDYDITEM", "JLBH", 9501, 9502, 9503);
            Reset("WX_LPFFGZ", "GZID", 9501, 9502, 9503);
            Reset("WX_LPFFGZ_LP", "GZID", 9501, 9502, 9503);
            Reset("WX_LPZDEF_YHQ", "ID", 9501);
            Reset("WX_LPZDEF_YHQ_ITEM", "ID", 9501);
            // The CXZT of 9501 is the promName that the prize-list check reads back after a play.
            Reset("WX_CXHDDEF", "CXID", 9501, 9601);
            Reset("WX_JCDEF", "JC", 1);
            // The five counter tables of the three games are cleared by CXID, so counts from a
            // previous run cannot make a game look played or sold out.
            foreach (string t in new[] { "WX_LPFFZX", "WX_LPFFZX_DAY", "WX_LPFFZX_HY", "WX_LPFFZX_HY_DAY", "WX_LPFFZX_JC" })
            {
                Reset(t, "CXID", 9501, 9502, 9503);
            }
            // JLBH, GZID and CXID are the same number for each game, so the id a test passes and
            // the CXID of the counter rows agree.
            Db.Exec("insert into WX_LPFFGZDYD (JLBH,GZID,CXID,DJLX,MDID,STATUS,KSRQ,JSRQ,LJYXQ) values (9501,9501,9501,95,1,2,:p0,:p1,:p1)", from, to);
            // The day row for today has XZSL 100, far above the plays the tests make, so the day
            // limit does not refuse them.
            Db.Exec("insert into WX_LPFFDYDITEM (JLBH,RQ,XZSL,WXTS) values (9501,:p0,100,'今日已抢光')", TodayNum);
            // XZCS 100 in all and XZCS_HY 1 per member. XZTS_HY is the text the same member gets
            // back on a second play.
            Db.Exec("insert into WX_LPFFGZ (GZID,GZMC,XZCS,XZCS_HY,XZCS_DAY_HY,XZTS,XZTS_HY) values (9501,'抽奖',100,1,0,'活动已满','您已参加过')");
            // FFZSL 50, so stock cannot end the once-per-member test before the member limit does.
            Db.Exec("insert into WX_LPFFGZ_LP (GZID,XH,LPID,LPSL,FFZSL,WXZY) values (9501,1,9501,1,50,'一等奖')");
            Db.Exec("insert into WX_LPFFGZDYD (JLBH,GZID,CXID,DJLX,MDID,STATUS,KSRQ,JSRQ,LJYXQ) values (9502,9502,9502,94,1,2,:p0,:p1,:p1)", from, to);
            Db.Exec("insert into WX_LPFFDYDITEM (JLBH,RQ,XZSL,WXTS) values (9502,:p0,100,'今日已抢光')", TodayNum);
            // XZCS and XZCS_HY are 0, so the FFZSL 1 on its single prize is what refuses the
            // second member.
            Db.Exec("insert into WX_LPFFGZ (GZID,GZMC,XZCS,XZCS_HY,XZCS_DAY_HY) values (9502,'抽奖',0,0,0)");
            Db.Exec("insert into WX_LPFFGZ_LP (GZID,XH,LPID,LPSL,FFZSL,WXZY) values (9502,1,9501,1,1,'一等奖')");
            Db.Exec("insert into WX_LPFFGZDYD (JLBH,GZID,CXID,DJLX,MDID,STATUS,KSRQ,JSRQ,LJYXQ) values (9503,9503,9503,93,1,2,:p0,:p1,:p1)", from, to);
            Db.Exec("insert into WX_LPFFDYDITEM (JLBH,RQ,XZSL,WXTS) values (9503,:p0,100,'今日已抢光')", TodayNum);
            // A second day row for tomorrow matches the today-and-tomorrow window of game 9503.
            Db.Exec("insert into WX_LPFFDYDITEM (JLBH,RQ,XZSL,WXTS) values (9503,:p0,100,'今日已抢光')", Convert.ToInt32(Today.AddDays(1).ToString("yyyyMMdd")));
            Db.Exec("insert into WX_LPFFGZ (GZID,GZMC,XZCS,XZCS_HY,XZCS_DAY_HY,XZTS,XZTS_HY) values (9503,'抽奖',0,1,0,'活动已满','您已参加过')");
            // FFZSL 2. The race test presets the given count to 1, so exactly one prize is left.
            Db.Exec("insert into WX_LPFFGZ_LP (GZID,XH,LPID,LPSL,FFZSL,WXZY) values (9503,1,9501,1,2,'一等奖')");
            Db.Exec("insert into WX_LPZDEF_YHQ (ID,MC) values (9501,'5元券')");
            // Prize 9501 of group 9501 has LPLX 1 and JE 5. A play therefore shows up as 5 under
            // YHQID 9501.
            Db.Exec("insert into WX_LPZDEF_YHQ_ITEM (ID,LPID,LPLX,JSRQ,JE) values (9501,9501,1,:p0,5)", to);
            Db.Exec("insert into WX_CXHDDEF (CXID,CXZT,CXNR) values (9501,'幸运抽奖','')");
            Db.Exec("insert into WX_CXHDDEF (CXID,CXZT,CXNR) values (9601,'领券','')");
            Db.Exec("insert into WX_JCDEF (JC,MC) values (1,'一等奖')");
            // H6: the one coupon claim rule in force, 9601: coupon 9601 (10 to give) and 9602 (1).
            Db.Exec("delete from WX_SQGZDEF where STATUS=2 or JLBH=9601");
            Reset("WX_SQGZITEM", "CXID", 9601);
            Reset("WX_SQGZITEM_YHQ", "CXID", 9601);
            Reset("WX_SQZX", "CXID", 9601);
            Reset("WX_SQJL", "CXID", 9601);
            Db.Exec("insert into WX_SQGZDEF (JLBH,CXID,STATUS,KSRQ,JSRQ) values (9601,9601,2,:p0,:p1)", from, to);
            Db.Exec("insert into WX_SQGZITEM (CXID,MDID,HYKTYPE) values (9601,1,96)");
            // Coupon 9601 gives JE 15 with XZCS 10. Coupon 9602 gives JE 20 with XZCS 1, so a
            // second member claiming 9602 at store 1 is refused.
            Db.Exec("insert into WX_SQGZITEM_YHQ (CXID,MDID,HYKTYPE,YHQID,SYJSRQ,JE,WXZY,XZCS) values (9601,1,96,9601,:p0,15,'',10)", to);
            Db.Exec("insert into WX_SQGZITEM_YHQ (CXID,MDID,HYKTYPE,YHQID,SYJSRQ,JE,WXZY,XZCS) values (9601,1,96,9602,:p0,20,'',1)", to);
            // H7: the running survey 9701 with one question; its reward is 20 points. Survey 9700
            // takes one answer in all; survey 9699 has no cap (0) and no gift.
            Db.Exec("delete from WX_DCDYD where STATUS=2 or JLBH in (9699,9700,9701)");
            Reset("WX_DCDYDITEM_LP", "JLBH", 9699, 9700, 9701);
            Reset("WX_DCDYDITEM", "JLBH", 9701);
            Reset("WX_DCDYDITEM_TM", "JLBH", 9701);
            Reset("WX_DCNRDEF", "ID", 9701);
            Reset("WX_DCNRDEF_ITEM", "ID", 9701);
            Reset("WX_DCZX", "JLBH", 9699, 9700, 9701);
            Reset("WX_DCJL", "DJJLBH", 9699, 9700, 9701);
            // XZSL 0, BJ_ZSLP 0 and no WX_DCDYDITEM_LP row for 9699.
            Db.Exec("insert into WX_DCDYD (JLBH,KSRQ,JSRQ,DCZT,WXZY,XZSL,MDID,BJ_ZSLP,LJYXQ,STATUS) values (9699,:p0,:p1,'无奖','谢谢',0,1,0,:p1,2)", from, to);
            // XZSL 1, so a second member answering 9700 is refused.
            Db.Exec("insert into WX_DCDYD (JLBH,KSRQ,JSRQ,DCZT,WXZY,XZSL,MDID,BJ_ZSLP,LJYXQ,STATUS) values (9700,:p0,:p1,'快问','谢谢',1,1,3,:p1,2)", from, to);
            Db.Exec("insert into WX_DCDYDITEM_LP (JLBH,LPLX,LPID,JSRQ,JE) values (9700,3,0,:p0,1)", to);
            Db.Exec("insert into WX_DCDYD (JLBH,KSRQ,JSRQ,DCZT,WXZY,XZSL,MDID,BJ_ZSLP,LJYXQ,STATUS) values (9701,:p0,:p1,'满意度','谢谢参与',100,1,3,:p1,2)", from, to);
            // LPLX 3 with JE 20. A member starting at 5 points ends at 25.
            Db.Exec("insert into WX_DCDYDITEM_LP (JLBH,LPLX,LPID,JSRQ,JE) values (9701,3,0,:p0,20)", to);
            Db.Exec("insert into WX_DCDYDITEM (JLBH,PAGE_ID,PAGE_NAME) values (9701,1,'第一页')");
            // Question 9701 sits on page 1 and offers two answers, NRID 1 and 2. The survey test
            // answers NRID 1.
            Db.Exec("insert into WX_DCDYDITEM_TM (JLBH,PAGE_ID,ID,BJ_TYPE) values (9701,1,9701,1)");
            Db.Exec("insert into WX_DCNRDEF (ID,MC) values (9701,'服务如何')");
            Db.Exec("insert into WX_DCNRDEF_ITEM (ID,NRID,NRMC) values (9701,1,'好')");
            Db.Exec("insert into WX_DCNRDEF_ITEM (ID,NRID,NRMC) values (9701,2,'差')");
            // H8: share 9801 gives 10 points (2 in all, 1 per member); share 9802 gives a coupon
            // once a day per member.
            Reset("WX_SHARELPFF", "ID", 9801, 9802);
            Reset("WX_SHAREDYD", "JLBH", 9801, 9802);
            Reset("WX_SHARELPFFZX_HY_MX", "GZJLBH", 9801, 9802);
            foreach (string t in new[] { "WX_SHARE_ZX", "WX_SHARELPFFZX_HY", "WX_SHARELPFFZX_HY_DAY" })
            {
                Reset(t, "JLBH", 9801, 9802);
            }
            Db.Exec("insert into WX_SHARELPFF (ID,DJJLBH) values (9801,9801)");
            Db.Exec("insert into WX_SHARELPFF (ID,DJJLBH) values (9802,9802)");
            // XZSL 2 in all and XZSL_HY 1 per member. LPLX 2 with JE 10 shows up as 10 points.
            Db.Exec("insert into WX_SHAREDYD (JLBH,NAME,XZSL,XZSL_HY,XZSL_DAY_HY,WXZY,LJYXQ,LPLX,LPID,JSRQ,JE,STATUS) values (9801,'分享',2,1,0,'分享成功',:p0,2,0,:p0,10,2)", to);
            // XZSL_DAY_HY 1 with LPLX 1, LPID 9801 and JE 8 shows up as coupon 9801 worth 8.
            Db.Exec("insert into WX_SHAREDYD (JLBH,NAME,XZSL,XZSL_HY,XZSL_DAY_HY,WXZY,LJYXQ,LPLX,LPID,JSRQ,JE,STATUS) values (9802,'分享',0,0,1,'分享成功',:p0,1,9801,:p0,8,2)", to);
        }

        static void Reset(string table, string key, params int[] ids)
        {
            // Builds one delete with the ids joined into an IN list, e.g.
            // Reset("HYKDEF","HYKTYPE",91) gives "delete from HYKDEF where HYKTYPE in (91)". Every
            // call in this file passes at least one id.
            Db.Exec("delete from " + table + " where " + key + " in (" + string.Join(",", ids) + ")");
        }

        // A member with the given card type and points, all kept at store 1.
        public static void Member(int hyid, int vipType, double points)
        {
            string openId = OpenId(hyid);
            // Clears this member's rows by HYID in eight tables, so a rerun starts with only the
            // rows written below.
            foreach (string t in new[] { "HYK_HYXX", "HYK_JFZH", "HYK_MDJF", "HYK_YHQZH", "HYK_YHQCLJL", "HYK_JFBDJLMX", "WX_JFFLJL_LP", "WX_JFLPFFZX_HY" })
            {
                Reset(t, "HYID", hyid);
            }
            // The openid stored here is the one the services are handed, so it links each call
            // back to this HYID.
            Db.Exec("insert into HYK_HYXX (HYID,HYKTYPE,HYK_NO,HY_NAME,OPENID,STATUS) values (:p0,:p1,:p2,'会员',:p3,0)", hyid, vipType, "NO" + hyid, openId);
            // The same points go into HYK_JFZH and into the store-1 row of HYK_MDJF. The catalogue
            // test checks both after a redemption.
            Db.Exec("insert into HYK_JFZH (HYID,WCLJF,BQJF,BNLJJF,LJJF) values (:p0,:p1,0,0,0)", hyid, points);
            Db.Exec("insert into HYK_MDJF (HYID,MDID,WCLJF,BQJF,BNLJJF,LJJF) values (:p0,1,:p1,0,0,0)", hyid, points);
        }

        public static string OpenId(int hyid)
        {
            // Derived from the id, so each member has a distinct openid that any test can rebuild:
            // 9100001 gives oRW9100001.
            return "oRW" + hyid;
        }

        public static double Points(int hyid)
        {
            // Reads HYK_JFZH only; the store-level balance in HYK_MDJF is checked through Count.
            return Convert.ToDouble(Db.Scalar("select WCLJF from HYK_JFZH where HYID=:p0", hyid));
        }

        public static double Coupon(int hyid, int couponId)
        {
            // Sums every row of the coupon for the member, so two grants of 10 would read as 20.
            object je = Db.Scalar("select sum(JE) from HYK_YHQZH where HYID=:p0 and YHQID=:p1", hyid, couponId);
            // sum over no rows is null in SQL; a DBNull result becomes 0, which the refusal checks
            // compare against.
            return je is DBNull ? 0 : Convert.ToDouble(je);
        }

        public static int Count(string sql, params object[] values)
        {
            // Also used to read plain numbers such as WCLJF and YFFSL, not only counts.
            // Convert.ToInt32 rounds a fractional value.
            return Convert.ToInt32(Db.Scalar(sql, values));
        }
    }

    [Collection("db")]
    public class RewardTests : IClassFixture<RewardRules>
    {
        /// <summary>
        /// Targets for the out parameters of every service call. xUnit makes a new instance per
        /// test, so one test's messages never carry into another.
        /// </summary>
        string msg, err;

        [Fact]
        public void H1_CatalogueShowsAffordableGiftsAndRedemptionDeductsThePrice()
        {
            RewardRules.Member(9100001, 91, 300);
            string openId = RewardRules.OpenId(9100001);

            MyPoint list;
            Assert.True(WXPromGiftProc.GetPromGiftBill(out msg, out err, openId, out list), msg + err);
            // Bill 9102 has ended, so 9101 is the bill found for card type 91.
            Assert.Equal(9101, list.billId);
            Assert.Equal(300, list.Point);
            // Gifts come back in the order 9101, 9102. isok is true for 100 <= 300 and false for
            // 500 > 300.
            Assert.Equal(new[] { 9101, 9102 }, list.item.ConvertAll(i => i.GiftId).ToArray());
            Assert.True(list.item[0].isok);
            Assert.False(list.item[1].isok);

            WeiXinGiftRuleItem rule;
            Assert.True(WXPromGiftProc.GetPromGiftBillDetail(out msg, out err, openId, 9101, 9101, out rule), msg + err);
            Assert.Equal(100, rule.GiftPoint);

            WXGiftChange prize = new WXGiftChange { GiftId = 9101, GiftNumber = 2, billId = 9101, vipType = 91 };
            // Two units at 100 take 200 of the 300 points.
            Assert.True(WXPromGiftProc.WXPromProc(out msg, out err, prize, openId), msg + err);
            Assert.Equal(100, RewardRules.Points(9100001));
            // The store-1 balance falls to 100 in step with HYK_JFZH.
            Assert.Equal(100, RewardRules.Count("select WCLJF from HYK_MDJF where HYID=9100001"));
            Assert.Equal(1, RewardRules.Count("select count(*) from WX_JFFLJL_LP where HYID=9100001 and LPID=9101 and LPSL=2 and DHJF=200"));
            // The detail row records the change -200 and the balance 100 that results from it.
            Assert.Equal(1, RewardRules.Count("select count(*) from HYK_JFBDJLMX where HYID=9100001 and WCLJFBD=-200 and WCLJF=100"));

            // The member's quota (XZCS_HY 2) is used up: a third unit is refused with its note.
            prize.GiftNumber = 1;
            Assert.False(WXPromGiftProc.WXPromProc(out msg, out err, prize, openId));
            Assert.Equal("每人限兑2份", msg);
            Assert.Equal(100, RewardRules.Points(9100001));
            // YFFSL reached 2 with the first redemption, and the refused unit leaves it there.
            Assert.Equal(2, RewardRules.Count("select YFFSL from WX_JFLPFFZX_HY where HYID=9100001 and LPID=9101"));
        }

        [Fact]
        public void H1_RedemptionBeyondThePointsIsRefused()
        {
            RewardRules.Member(9100002, 91, 300);
            WXGiftChange prize = new WXGiftChange { GiftId = 9102, GiftNumber = 1, billId = 9101, vipType = 91 };
            // Gift 9102 costs 500 against a balance of 300.
            Assert.False(WXPromGiftProc.WXPromProc(out msg, out err, prize, RewardRules.OpenId(9100002)));
            Assert.Equal("积分账户中积分不足！", msg);
            Assert.Equal(300, RewardRules.Points(9100002));
            // Nothing is written for the refused redemption: no points are taken and no
            // WX_JFFLJL_LP row appears.
            Assert.Equal(0, RewardRules.Count("select count(*) from WX_JFFLJL_LP where HYID=9100002"));
        }

        [Fact]
        public void H1_RuleOutsideItsDatesOrWithoutTheCardTypeOrGiftIsRefused()
        {
            RewardRules.Member(9100003, 91, 300);
            WXGiftChange prize = new WXGiftChange { GiftId = 9101, GiftNumber = 1, billId = 9102, vipType = 91 };
            Assert.False(WXPromGiftProc.WXPromProc(out msg, out err, prize, RewardRules.OpenId(9100003)));
            Assert.Equal("活动已结束！敬请期待下次活动！", msg);
            Assert.Equal(300, RewardRules.Points(9100003));

            // Card type 90 has no WX_JFFLGZ_LPITEM row under bill 9101.
            RewardRules.Member(9100004, 90, 300);
            prize = new WXGiftChange { GiftId = 9101, GiftNumber = 1, billId = 9101, vipType = 90 };
            Assert.False(WXPromGiftProc.WXPromProc(out msg, out err, prize, RewardRules.OpenId(9100004)));
            Assert.Equal("没有活动规则！", msg);

            // A gift that the rule in force does not list.
            prize = new WXGiftChange { GiftId = 9201, GiftNumber = 1, billId = 9101, vipType = 91 };
            // Reuses member 9100003, whose 300 points the earlier refusal left untouched.
            Assert.False(WXPromGiftProc.WXPromProc(out msg, out err, prize, RewardRules.OpenId(9100003)));
            Assert.Equal("没有活动规则！", msg);
        }

        [Fact]
        public void H2_GiftsByTypeAndRedemptionWithNotice()
        {
            RewardRules.Member(9200001, 92, 120);
            string openId = RewardRules.OpenId(9200001);
            // Removes notice rows from earlier runs, so the count of 1 below belongs to this run.
            Db.Exec("delete from WXSENDJL_Gift where OPENID=:p0", openId);

            MyPoint list;
            Assert.True(WXPromGiftProc.GetPromGiftBillByType(out msg, out err, openId, out list), msg + err);
            Assert.Equal(120, list.Point);
            Assert.Equal("毛巾", list.item[0].GiftName);
            Assert.Equal(50, list.item[0].GiftPoint);

            // The notice goes to the WeChat API after the commit; a failed notice only sets ErrorMsg.
            WXPromGiftProc.WXPromProcFL(out msg, out err, new WXGiftChange { GiftId = 9201, GiftNumber = 2 }, openId);
            // 2 x 50 = 100 taken from 120 leaves 20.
            Assert.Equal(20, RewardRules.Points(9200001));
            Assert.Equal(1, RewardRules.Count("select count(*) from WX_JFFLJL_LP where HYID=9200001 and LPID=9201 and LPSL=2 and DHJF=100"));
            Assert.Equal(1, RewardRules.Count("select count(*) from WXSENDJL_Gift where OPENID=:p0 and LPMC='毛巾' and DHJF=100", openId));

            // One more unit costs 50 against the 20 that remain.
            Assert.False(WXPromGiftProc.WXPromProcFL(out msg, out err, new WXGiftChange { GiftId = 9201, GiftNumber = 1 }, openId));
            Assert.Equal("积分账户中积分不足！", msg);
            Assert.Equal(20, RewardRules.Points(9200001));
        }

        [Fact]
        public void H3_PointsToCouponPreviewThenExchange()
        {
            RewardRules.Member(9300001, 93, 250);
            string openId = RewardRules.OpenId(9300001);
            double myPoint;
            string sBZ, sTS;
            Assert.True(WXPromGiftProc.GetPromGiftCouponBill(out msg, out err, openId, out myPoint, out sBZ), msg + err);
            Assert.Equal(250, myPoint);
            Assert.Equal("积分换券", sBZ);

            // Tier 0-100 at 0.1: 250 points buy a 10-yuan coupon for 100 points.
            Assert.True(WXPromGiftProc.WXPromCouponProc(out msg, out err, out sTS, out myPoint, 250, openId), msg + err);
            Assert.Equal("兑换积分：250分；实际兑换积分：100分；兑换金额：10元；兑换券名称：券", sTS);
            // The call without the trailing true only built the preview text: no coupon exists
            // yet.
            Assert.Equal(0, RewardRules.Coupon(9300001, 9301));
            // With true the exchange is written: 250 - 100 = 150 points remain, with a 10-yuan
            // coupon.
            Assert.True(WXPromGiftProc.WXPromCouponProc(out msg, out err, out sTS, out myPoint, 250, openId, true), msg + err);
            Assert.Equal(150, myPoint);
            Assert.Equal(150, RewardRules.Points(9300001));
            Assert.Equal(10, RewardRules.Coupon(9300001, 9301));

            // The other path, rule 9302 direct at 0.1: 200 points for a 20-yuan coupon.
            RewardRules.Member(9400001, 94, 250);
            openId = RewardRules.OpenId(9400001);
            // The same HYK_JFLP instance serves member 9310001 further down.
            HYK_JFLP jflp = new HYK_JFLP();
            Assert.True(jflp.Get_WX_ExchangeCoupon(out msg, openId), msg);
            // 200 x 0.1 = 20 yuan, and 250 - 200 leaves 50.
            Assert.True(jflp.ExchangeCoupon(out msg, openId, 200), msg);
            Assert.Equal(50, RewardRules.Points(9400001));
            Assert.Equal(20, RewardRules.Coupon(9400001, 9301));

            // Rule 9304 deducts the whole request (BJ_KCDYJF 1): all 250 points for the 10-yuan coupon.
            RewardRules.Member(9310001, 931, 250);
            Assert.True(jflp.ExchangeCoupon(out msg, RewardRules.OpenId(9310001), 250), msg);
            Assert.Equal(0, RewardRules.Points(9310001));
            Assert.Equal(10, RewardRules.Coupon(9310001, 9301));
        }

        [Fact]
        public void H3_RepeatedBandsDownToAZeroTierEnd()
        {
            // Rule 9303: 250 points take the 100-point band twice (2 x 10); the 0 tier adds nothing.
            RewardRules.Member(9500001, 95, 250);
            // Two bands of 100 take 200 points, leaving 50, for 2 x 10 = 20 yuan.
            Assert.True(new HYK_JFLP().ExchangeCoupon(out msg, RewardRules.OpenId(9500001), 250), msg);
            Assert.Equal(50, RewardRules.Points(9500001));
            Assert.Equal(20, RewardRules.Coupon(9500001, 9301));
        }

        [Fact]
        public void H3_FirstTierAboveZeroTakesNoMoreThanTheRequest()
        {
            // Rule 9305, one tier 100-200 at 0.1 that counts from 0: 150 points do not fill it.
            RewardRules.Member(9320001, 932, 300);
            string openId = RewardRules.OpenId(9320001), sTS;
            double myPoint;
            Assert.True(WXPromGiftProc.WXPromCouponProc(out msg, out err, out sTS, out myPoint, 150, openId), msg + err);
            // The preview prices the whole 150 at 0.1 as 15 yuan.
            Assert.Equal("兑换积分：150分；实际兑换积分：150分；兑换金额：15元；兑换券名称：券", sTS);
            // The exchange itself returns false and takes no points.
            Assert.False(new HYK_JFLP().ExchangeCoupon(out msg, openId, 150));
            Assert.Equal(300, RewardRules.Points(9320001));
        }

        [Fact]
        public void H3_StoreBoundRuleLeavesOtherMembersBalanceAtTheirStore()
        {
            // Rule 9306 reads store 2; a later member under rule 9307 still reads the set store 1.
            RewardRules.Member(9330001, 933, 100);
            RewardRules.Member(9340001, 934, 250);
            double myPoint;
            string sBZ;
            Assert.True(WXPromGiftProc.GetPromGiftCouponBill(out msg, out err, RewardRules.OpenId(9330001), out myPoint, out sBZ), msg + err);
            // Store 2 holds no points for this member, so the balance is 0 although 100 sit at
            // store 1.
            Assert.Equal(0, myPoint);
            Assert.True(WXPromGiftProc.GetPromGiftCouponBill(out msg, out err, RewardRules.OpenId(9340001), out myPoint, out sBZ), msg + err);
            Assert.Equal(250, myPoint);
        }

        [Fact]
        public void H3_ExchangeWithoutARuleForTheCardIsRefused()
        {
            // Card type 99 has no WX_JFFLGZ row.
            RewardRules.Member(9300002, 99, 250);
            string sTS;
            double myPoint;
            Assert.False(WXPromGiftProc.WXPromCouponProc(out msg, out err, out sTS, out myPoint, 250, RewardRules.OpenId(9300002), true));
            Assert.Equal("您的卡类型没有可以参与得返利活动！", msg);
            Assert.Equal(250, RewardRules.Points(9300002));
        }

        [Fact]
        public void H4_GiftHistory()
        {
            RewardRules.Member(9400002, 94, 0);
            // One record of 3 units of gift 9401 with LJYXQ today. The name in the list comes from
            // HYK_JFFHLPXX.
            Db.Exec("insert into WX_JFFLJL_LP (JYBH,HYID,LPID,LPSL,STATUS,LJYXQ) values (9400002,9400002,9401,3,0,:p0)", RewardRules.Today);
            List<GiftList> gifts;
            Assert.True(WXPromGiftProc.GetPromGiftPrizeItem(out msg, out err, RewardRules.OpenId(9400002), out gifts), msg + err);
            Assert.Single(gifts);
            Assert.Equal("钥匙扣", gifts[0].GiftName);
            Assert.Equal(3, gifts[0].GiftNumber);
            Assert.Equal(RewardRules.Today, gifts[0].VailDate);
        }

        [Fact]
        public void H5_PlayDrawsAPrizeOncePerMember()
        {
            RewardRules.Member(9500002, 95, 0);
            string openId = RewardRules.OpenId(9500002);
            // Clears this openid's play rows, so the once-per-member check starts from no plays.
            Db.Exec("delete from WX_LPFFZX_HY where OPENID=:p0", openId);
            Db.Exec("delete from WX_LPFFZX_HY_MX where OPENID=:p0", openId);

            WXPromBill bill;
            // DJLX 95 selects game 9501.
            Assert.True(PromProc.GetPromBillList(out msg, out err, openId, 95, out bill), msg + err);
            Assert.Equal(9501, bill.BillId);

            WXPrize prize;
            Assert.True(PromProc.WXPromProc(out msg, out err, out prize, 9501, openId, 95), msg + err);
            Assert.Equal("5元券", prize.GiftGroupName);
            Assert.Equal(5, RewardRules.Coupon(9500002, 9501));
            // The prize item row is keyed by the seq the play returns, with STATUS 1.
            Assert.Equal(1, RewardRules.Count("select count(*) from WX_LPFFZX_HY_MXITEM where JYBH=:p0 and LPID=9501 and STATUS=1", prize.seq));

            WXUser user;
            Assert.True(PromProc.GetPromPrizeItem(out msg, out err, openId, out user), msg + err);
            // The prize list's first item is this play, named by the CXZT of 9501.
            Assert.Equal(prize.seq, user.item[0].seq);
            Assert.Equal("幸运抽奖", user.item[0].promName);

            // The second play by this openid meets XZCS_HY 1 and gets the XZTS_HY text.
            Assert.False(PromProc.WXPromProc(out msg, out err, out prize, 9501, openId, 95));
            Assert.Equal("您已参加过", msg);
        }

        [Fact]
        public void H5_PlayAfterThePrizesAreGoneIsRefused()
        {
            RewardRules.Member(9500004, 95, 0);
            RewardRules.Member(9500005, 95, 0);
            WXPrize prize;
            Assert.True(PromProc.WXPromProc(out msg, out err, out prize, 9502, RewardRules.OpenId(9500004), 94), msg + err);
            // FFZSL 1 was used by the first member, so the second member is turned away and
            // receives no coupon.
            Assert.False(PromProc.WXPromProc(out msg, out err, out prize, 9502, RewardRules.OpenId(9500005), 94));
            Assert.Equal("奖品已抢光，感谢您的参与！", msg);
            Assert.Equal(0, RewardRules.Coupon(9500005, 9501));
        }

        [Fact]
        public void H5_PlayWhosePrizeIsTakenMeanwhileLeavesNoCount()
        {
            // Game 9503 has given 1 of its 2 prizes. Another play holds the prize count and takes the
            // last prize while this play waits for it: this play ends sold out and counts nothing.
            RewardRules.Member(9500007, 95, 0);
            string openId = RewardRules.OpenId(9500007);
            // Presets the given count of game 9503 to 1 of its 2 prizes.
            Db.Exec("insert into WX_LPFFZX_JC (CXID,GZID,JC,YFFSL) values (9503,9503,1,1)");
            WXPrize prize;
            bool played = true;
            // A second connection updates the count to 2 inside a transaction. The row stays
            // uncommitted until Commit, so the play's own update of it must wait.
            using (DbConnection other = CyDbConnManager.GetDbConnection("CRMDB"))
            {
                other.Open();
                DbTransaction tran = other.BeginTransaction();
                DbCommand cmd = other.CreateCommand();
                cmd.CommandText = "update WX_LPFFZX_JC set YFFSL=2 where CXID=9503";
                cmd.ExecuteNonQuery();
                // The thread assigns msg, err and prize; Join below comes before any assert reads
                // them.
                Thread play = new Thread(() => played = PromProc.WXPromProc(out msg, out err, out prize, 9503, openId, 93));
                play.Start();
                // Polls up to 100 times at 100 ms, about 10 seconds, for a session running an
                // update on WX_LPFFZX_JC, i.e. the waiting play. It commits after the last try
                // even if none appeared.
                for (int i = 0; i < 100 && RewardRules.Count("select count(*) from information_schema.processlist where info like 'update WX_LPFFZX_JC%'") == 0; i++)
                {
                    Thread.Sleep(100);
                }
                tran.Commit();
                play.Join();
            }
            Assert.False(played);
            Assert.Equal("奖品已抢光，感谢您的参与！", msg);
            // The sold-out play leaves no member row and no day row for CXID 9503.
            Assert.Equal(0, RewardRules.Count("select count(*) from WX_LPFFZX_HY where CXID=9503"));
            Assert.Equal(0, RewardRules.Count("select count(*) from WX_LPFFZX_DAY where CXID=9503"));
        }

        [Fact]
        public void H5_ProcPrizeClaimsAnOpenCouponOnce()
        {
            // Two members each claim their prize; each coupon record gets a number of its own.
            foreach (int hyid in new[] { 9500003, 9500006 })
            {
                RewardRules.Member(hyid, 95, 0);
                Db.Exec("delete from WX_LPFFZX_HY_MX where JYBH=:p0", hyid);
                Db.Exec("delete from WX_LPFFZX_HY_MXITEM where JYBH=:p0", hyid);
                // HYID is 0 in the prize row; ProcPrize is handed the member id as a separate
                // argument.
                Db.Exec("insert into WX_LPFFZX_HY_MX (JYBH,OPENID,CXID,GZID,JC,ID,FFSL,LJYXQ,MDID,HYID) values (:p0,:p1,9501,9501,1,9501,1,:p2,1,0)", hyid, RewardRules.OpenId(hyid), RewardRules.Today);
                // STATUS 0 marks the coupon prize as not yet claimed. It is worth 5 and ends in 30
                // days.
                Db.Exec("insert into WX_LPFFZX_HY_MXITEM (JYBH,ID,LPID,LPLX,FFSL,JSRQ,JE,STATUS) values (:p0,9501,9501,1,1,:p1,5,0)", hyid, RewardRules.Today.AddDays(30));
                Assert.True(PromProc.ProcPrize(out msg, hyid, RewardRules.OpenId(hyid)), msg);
            }
            // The two grants carry different JYBH values in HYK_YHQCLJL.
            Assert.NotEqual(Db.Scalar("select JYBH from HYK_YHQCLJL where HYID=9500003"), Db.Scalar("select JYBH from HYK_YHQCLJL where HYID=9500006"));
            string openId = RewardRules.OpenId(9500003);
            Assert.Equal(5, RewardRules.Coupon(9500003, 9501));
            // With the prize already claimed, a second call finds nothing open and the balance
            // stays 5.
            Assert.False(PromProc.ProcPrize(out msg, 9500003, openId));
            Assert.Equal("不存在未领取的电子券奖品", msg);
            Assert.Equal(5, RewardRules.Coupon(9500003, 9501));
        }

        [Fact]
        public void H6_CouponListFlagsWhatWasTakenAndAClaimGivesItOnce()
        {
            RewardRules.Member(9600001, 96, 0);
            string openId = RewardRules.OpenId(9600001);
            WeiXinCouponRule list;
            Assert.True(WXPromCouponProc.GetPromCouponRuleList(out msg, out err, out list, openId), msg + err);
            // isFound is 0 before the member claims coupon 9601.
            Assert.Equal(0, list.item.Find(i => i.CouponID == 9601).isFound);

            string wxzy;
            CouonInformaition claim = new CouonInformaition { BillId = 9601, StoreID = 1, CouponID = 9601 };
            Assert.True(WXPromCouponProc.SetPromCouponProc(out msg, out err, openId, claim, out wxzy), msg + err);
            // JE 15 of coupon 9601 lands in the member's coupon account.
            Assert.Equal(15, RewardRules.Coupon(9600001, 9601));
            Assert.Equal(1, RewardRules.Count("select count(*) from HYK_YHQCLJL where HYID=9600001 and JYBH>0"));
            Assert.True(WXPromCouponProc.GetPromCouponRuleList(out msg, out err, out list, openId), msg + err);
            Assert.Equal(1, list.item.Find(i => i.CouponID == 9601).isFound);

            // The same claim again is refused and adds nothing.
            Assert.False(WXPromCouponProc.SetPromCouponProc(out msg, out err, openId, claim, out wxzy));
            Assert.Contains("已经领取了", msg);
            Assert.Equal(15, RewardRules.Coupon(9600001, 9601));
        }

        [Fact]
        public void H6_ClaimBeyondTheStoreQuotaIsRefused()
        {
            RewardRules.Member(9600002, 96, 0);
            RewardRules.Member(9600003, 96, 0);
            string wxzy;
            CouonInformaition claim = new CouonInformaition { BillId = 9601, StoreID = 1, CouponID = 9602 };
            Assert.True(WXPromCouponProc.SetPromCouponProc(out msg, out err, RewardRules.OpenId(9600002), claim, out wxzy), msg + err);
            // XZCS 1 for coupon 9602 at store 1 was used by the first member.
            Assert.False(WXPromCouponProc.SetPromCouponProc(out msg, out err, RewardRules.OpenId(9600003), claim, out wxzy));
            Assert.Contains("已发放完毕", msg);
            Assert.Equal(0, RewardRules.Coupon(9600003, 9602));
        }

        [Fact]
        public void H7_SurveyAnswersAreSavedAndRewardedOnce()
        {
            // Starting at 5 points makes the survey reward visible as 25.
            RewardRules.Member(9700001, 97, 5);
            string openId = RewardRules.OpenId(9700001);
            WeiXinDCRuleBill survey;
            Assert.True(WXPromDCProc.Get_PromBillDCList(out msg, out err, out survey, openId), msg + err);
            Assert.Equal(9701, survey.BillId);
            Assert.Equal("服务如何", survey.AskItem[0].item[0].AskName);

            // One answer: NRID 1 for question id 9701.
            WeiXinSetDCJL answers = new WeiXinSetDCJL { jlbh = 9701, item = new List<WeiXinSetDCJLitem> { new WeiXinSetDCJLitem { id = 9701, nrid = 1 } } };
            string wxzy;
            Assert.True(WXPromDCProc.Set_WXPromDCProc(out msg, out err, openId, answers, out wxzy), msg + err);
            Assert.Equal("谢谢参与", wxzy);
            // 5 + 20 = 25.
            Assert.Equal(25, RewardRules.Points(9700001));
            Assert.Equal(1, RewardRules.Count("select count(*) from WX_DCJL a,WX_DCJLITEM b where a.JLBH=b.JLBH and a.OPENID=:p0 and b.NRID=1", openId));

            // A second submission by the same openid is refused and the points stay at 25.
            Assert.False(WXPromDCProc.Set_WXPromDCProc(out msg, out err, openId, answers, out wxzy));
            Assert.Equal("本次活动您已经完成！敬请期待下次活动！", msg);
            Assert.Equal(25, RewardRules.Points(9700001));
        }

        [Fact]
        public void H7_SurveyBeyondItsCapIsRefused()
        {
            RewardRules.Member(9700002, 97, 0);
            RewardRules.Member(9700003, 97, 0);
            // An empty answer list is enough to count as taking part in survey 9700.
            WeiXinSetDCJL answers = new WeiXinSetDCJL { jlbh = 9700, item = new List<WeiXinSetDCJLitem>() };
            string wxzy;
            Assert.True(WXPromDCProc.Set_WXPromDCProc(out msg, out err, RewardRules.OpenId(9700002), answers, out wxzy), msg + err);
            // XZSL 1 was used by the first member.
            Assert.False(WXPromDCProc.Set_WXPromDCProc(out msg, out err, RewardRules.OpenId(9700003), answers, out wxzy));
            Assert.Equal("本次活动参与人数已达上限，敬请期待下次活动！", msg);
            Assert.Equal(0, RewardRules.Points(9700003));
        }

        [Fact]
        public void H7_SurveyWithoutCapOrGiftTakesMembers()
        {
            RewardRules.Member(9700004, 97, 0);
            WeiXinSetDCJL answers = new WeiXinSetDCJL { jlbh = 9699, item = new List<WeiXinSetDCJLitem>() };
            string wxzy;
            // XZSL 0 does not refuse, and BJ_ZSLP 0 with no gift row still saves a WX_DCJL row.
            Assert.True(WXPromDCProc.Set_WXPromDCProc(out msg, out err, RewardRules.OpenId(9700004), answers, out wxzy), msg + err);
            Assert.Equal(1, RewardRules.Count("select count(*) from WX_DCJL where DJJLBH=9699 and OPENID=:p0", RewardRules.OpenId(9700004)));
        }

        [Fact]
        public void H8_ShareGivesItsRewardWithinTheMemberAndTotalLimits()
        {
            RewardRules.Member(9800001, 98, 0);
            RewardRules.Member(9800002, 98, 0);
            RewardRules.Member(9800003, 98, 0);
            string wxzy;
            Assert.True(WXPromShareProc.WXPromProc(out msg, out err, out wxzy, 9801, RewardRules.OpenId(9800001)), msg + err);
            Assert.Equal("分享成功", wxzy);
            // JE 10 of share 9801 lands as points.
            Assert.Equal(10, RewardRules.Points(9800001));
            // The same member again meets XZSL_HY 1.
            Assert.False(WXPromShareProc.WXPromProc(out msg, out err, out wxzy, 9801, RewardRules.OpenId(9800001)));
            Assert.True(WXPromShareProc.WXPromProc(out msg, out err, out wxzy, 9801, RewardRules.OpenId(9800002)), msg + err);
            // Members 9800001 and 9800002 used up the XZSL of 2, so the third member gets nothing.
            Assert.False(WXPromShareProc.WXPromProc(out msg, out err, out wxzy, 9801, RewardRules.OpenId(9800003)));
            Assert.Equal(10, RewardRules.Points(9800001));
            Assert.Equal(0, RewardRules.Points(9800003));
            Assert.Equal(2, RewardRules.Count("select count(*) from WX_SHARELPFFZX_HY_MX where SHAREID=9801 and OPENID in (:p0,:p1)", RewardRules.OpenId(9800001), RewardRules.OpenId(9800002)));
        }

        [Fact]
        public void H8_ShareCouponOnceADay()
        {
            RewardRules.Member(9800004, 98, 0);
            string openId = RewardRules.OpenId(9800004);
            string wxzy;
            Assert.True(WXPromShareProc.WXPromProc(out msg, out err, out wxzy, 9802, openId), msg + err);
            Assert.Equal(8, RewardRules.Coupon(9800004, 9801));
            // The second share on the same day meets XZSL_DAY_HY 1 and the coupon stays at 8.
            Assert.False(WXPromShareProc.WXPromProc(out msg, out err, out wxzy, 9802, openId));
            Assert.Equal(8, RewardRules.Coupon(9800004, 9801));
        }

        [Fact]
        public void H9_BalanceTodaysPointsAndALikeOnce()
        {
            RewardRules.Member(9900001, 99, 80);
            string openId = RewardRules.OpenId(9900001);
            Db.Exec("delete from WX_LP_LOVE where OPENID=:p0", openId);
            // Two rows stamped now: +30 and -10. The +100 row from yesterday is left out of both
            // of today's sums.
            Db.Exec("insert into HYK_JFBDJLMX (HYID,WCLJFBD,CLSJ) values (9900001,30,:p0)", DateTime.Now);
            Db.Exec("insert into HYK_JFBDJLMX (HYID,WCLJFBD,CLSJ) values (9900001,-10,:p0)", DateTime.Now);
            Db.Exec("insert into HYK_JFBDJLMX (HYID,WCLJFBD,CLSJ) values (9900001,100,:p0)", RewardRules.Today.AddDays(-1));

            WXPromJFSCProc.JFSCZHXX account;
            Assert.True(WXPromJFSCProc.GetJFXX(out msg, out err, out account, openId), msg + err);
            Assert.Equal(80, account.wcljf);
            // Today's additions total 30 and today's deductions -10, while the balance stays at
            // 80.
            Assert.Equal(30, account.zjjf);
            Assert.Equal(-10, account.jsjf);

            Assert.True(WXPromJFSCProc.SetWX_LPLovebyID(out msg, out err, openId, "9101"), msg + err);
            // A second like of the same gift id is refused and no second WX_LP_LOVE row appears.
            Assert.False(WXPromJFSCProc.SetWX_LPLovebyID(out msg, out err, openId, "9101"));
            Assert.Equal("此礼品您已经赞过", msg);
            Assert.Equal(1, RewardRules.Count("select count(*) from WX_LP_LOVE where OPENID=:p0", openId));
        }
    }
}
