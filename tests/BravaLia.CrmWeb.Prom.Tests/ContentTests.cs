/*
 * Tests the content editors of HYK_MenuLR_Proc and the page reads of the WeXin and WXWEB procs
 * against the shared database. Each test deletes and inserts its own rows through Db, keyed by ids
 * that only these tests use. It then calls the proc and checks the returned tables, out objects,
 * flags and msg texts. Several tests call the StoreGuideTests helpers to seed stores, visitors and
 * members before reading. The class belongs to the "db" collection, so its tests run one at a time
 * after DbSetup has seeded BFCONFIG. The err out-parameter is passed as the assertion message, so
 * a failing call shows its own error text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    [Collection("db")]
    public class ContentTests
    {
        /// <summary>
        /// These are sinks for the out messages of the static proc calls, and each call overwrites
        /// them. xUnit builds a new instance for every test, so nothing in them carries over from
        /// one test to the next.
        /// </summary>
        string msg, err;

        /// <summary>
        /// Each editor is checked as a round trip. Set must return true, and then both the table
        /// getter and the matching _NR getter must give back the stored text from the column named
        /// in the assertion.
        /// </summary>
        [Fact]
        public void F1_EditorsSetThenGetTheirContent()
        {
            HYK_MenuLR_Proc p = new HYK_MenuLR_Proc();
            Db.Exec("delete from WX_MENUITEM where DM='H7M'");
            // GZJLBH and the WX_ASKDEF JLBH inserted below share 7301, the value later passed to
            // Get_Menu_media. That is how the one returned row can hold WX_MENU's NAME and
            // WX_ASKDEF's TYPE for DM H7M.
            Db.Exec("insert into WX_MENUITEM (DM,GZJLBH) values ('H7M',7301)");
            Db.Exec("delete from WX_MENU where DM='H7M'");
            // The Chinese name is bound as parameter :p0 through Db's p0, p1 naming, so the text
            // never has to be quoted inside the SQL.
            Db.Exec("insert into WX_MENU (DM,NAME) values ('H7M',:p0)", "菜单");
            Db.Exec("delete from WX_ASKDEF where JLBH=7301");
            Db.Exec("insert into WX_ASKDEF (JLBH,TYPE) values (7301,'news')");
            Assert.True(p.Set_Menu_media("H7M", "media-1"));
            // The media id is checked straight from WX_MENUITEM.WX_MID, because Get_Menu_media
            // returns only the NAME and TYPE columns that the next lines assert.
            Assert.Equal("media-1", Db.Scalar("select WX_MID from WX_MENUITEM where DM='H7M'"));
            DataRow menu = p.Get_Menu_media("H7M", "7301").Rows[0];
            Assert.Equal("菜单", menu["NAME"]);
            Assert.Equal("news", menu["TYPE"]);

            // No row is seeded for coupon id 7311, yet Set is expected to return true. The first
            // text argument must come back in NR from both getters.
            Assert.True(p.Set_WX_YHQ_Intrduction("7311", "券介绍", "券", "描述", "q.png"));
            Assert.Equal("券介绍", p.Get_WX_YHQ_Intrduction("7311").Rows[0]["NR"]);
            Assert.Equal("券介绍", p.Get_WX_YHQ_Intrduction_NR("7311"));

            Db.Exec("delete from WX_NEWACTIVITYDEF where ID=7321");
            Db.Exec("insert into WX_NEWACTIVITYDEF (ID,TYPE,NAME) values (7321,1,'a')");
            Assert.True(p.Set_WX_NewActivityDef("7321", "活动内容"));
            Assert.Equal("活动内容", p.Get_WX_NewActivityDef("7321").Rows[0]["CONTENT"]);
            Assert.Equal("活动内容", p.Get_WX_NewActivityDef_NR("7321"));

            Db.Exec("delete from WX_YDFWDEF where ID=7331");
            Db.Exec("insert into WX_YDFWDEF (ID,MC) values (7331,'y')");
            Assert.True(p.Set_WX_YYDetail("7331", "预约详情"));
            Assert.Equal("预约详情", p.Get_WX_YYDetail("7331").Rows[0]["XXNR"]);
            Assert.Equal("预约详情", p.Get_WX_YYDetail_NR("7331"));

            // Brand content is addressed by four values. The seeded WX_SB row carries the same
            // SBDM H7SB, FLID 7342, WX_MDID 7101 and SHDM H7SH that Set and Get receive here.
            Db.Exec("delete from WX_SB where SBID=7341");
            Db.Exec("insert into WX_SB (SBID,SBDM,FLID,WX_MDID,SHDM,SBMC) values (7341,'H7SB',7342,7101,'H7SH','b')");
            Assert.True(p.Set_HYK_WX_Attention("H7SB", "7342", "品牌内容", "7101", "H7SH"));
            Assert.Equal("品牌内容", p.Get_HYK_WX_Attention("H7SB", "7342", "7101", "H7SH").Rows[0]["CONTENT"]);
            Assert.Equal("品牌内容", p.Get_HYK_WX_Attention_NR("H7SB", "7342", "7101", "H7SH"));

            Db.Exec("delete from WX_SP where SPID=7351");
            // Goods content uses three keys instead of four: SPDM, WX_MDID and SHDM, with the same
            // store and merchant values as the brand case.
            Db.Exec("insert into WX_SP (SPID,SPDM,WX_MDID,SHDM,SPMC) values (7351,'H7SP',7101,'H7SH','s')");
            Assert.True(p.Set_HYK_WX_SP("H7SP", "商品内容", "7101", "H7SH"));
            Assert.Equal("商品内容", p.Get_HYK_WX_SP("H7SP", "7101", "H7SH").Rows[0]["CONTENT"]);
            Assert.Equal("商品内容", p.Get_HYK_WX_SP_NR("H7SP", "7101", "H7SH"));

            Db.Exec("delete from WX_SH where ID=7361");
            Db.Exec("insert into WX_SH (ID,SHMC,WX_MDID) values (7361,'m',7101)");
            Assert.True(p.Set_HYK_WX_SHLM("7361", "商户理念"));
            Assert.Equal("商户理念", p.Get_HYK_WX_SHLM("7361").Rows[0]["CONTENT"]);
            Assert.Equal("商户理念", p.Get_HYK_WX_SHLM_NR("7361"));
        }

        /// <summary>
        /// The target rows are deleted just before the calls. Set then reports false, and the _NR
        /// getter gives an empty string, not null, for the missing activity id.
        /// </summary>
        [Fact]
        public void F1_SetOnAMissingRowReturnsFalse()
        {
            HYK_MenuLR_Proc p = new HYK_MenuLR_Proc();
            Db.Exec("delete from WX_MENUITEM where DM='H7X'");
            Db.Exec("delete from WX_NEWACTIVITYDEF where ID=7329");
            Assert.False(p.Set_Menu_media("H7X", "m"));
            Assert.False(p.Set_WX_NewActivityDef("7329", "x"));
            Assert.Equal("", p.Get_WX_NewActivityDef_NR("7329"));
        }

        /// <summary>
        /// Two movie items are inserted out of order, XH 2 before XH 1. The expected text list,
        /// first then second, requires the proc to order items by XH and not by insertion.
        /// </summary>
        [Fact]
        public void F3_MultimediaPage()
        {
            Db.Exec("delete from WX_MOVIE where ID=7401");
            Db.Exec("insert into WX_MOVIE (ID,NAME,DESCRIBE,IMG,MUSIC) values (7401,:p0,'d','m.png','m.mp3')", "魔力");
            Db.Exec("delete from WX_MOVIEITEM where ID=7401");
            Db.Exec("insert into WX_MOVIEITEM (ID,XH,IMG,TYPE,TEXT,BUTTONTYPE,URL) values (7401,2,'b.png',1,'second',2,'u2')");
            Db.Exec("insert into WX_MOVIEITEM (ID,XH,IMG,TYPE,TEXT,BUTTONTYPE,URL) values (7401,1,'a.png',1,'first',1,'u1')");
            Assert.True(WXPromMovieProc.GetWX_MovieProc(out msg, out err, out WeiXinMovie movie, 7401), err);
            Assert.Equal("魔力", movie.Name);
            Assert.Equal("m.mp3", movie.Music);
            Assert.Equal(new[] { "first", "second" }, movie.item.ConvertAll(i => i.LastText));

            Db.Exec("delete from WX_MOVIE where ID=7402");
            // With no WX_MOVIE row for 7402 the call returns false, and the fixed not-yet-online
            // notice is expected in msg.
            Assert.False(WXPromMovieProc.GetWX_MovieProc(out msg, out err, out movie, 7402));
            Assert.Equal("暂未上线，敬请期待", msg);
        }

        [Fact]
        public void F5_StoreEventsAndPartnerMerchants()
        {
            // Stores, Visitor and Member bind openid h7-f5 to store 7102 and member 7561. The
            // reads below all go through that openid.
            StoreGuideTests.Stores();
            StoreGuideTests.Visitor("h7-f5", 7102);
            StoreGuideTests.Member("h7-f5", 7561);
            // now is taken once, so both event windows are measured from the same instant. 7501
            // runs from yesterday to tomorrow, and 7502 ended eight days ago.
            DateTime now = DateTime.Now;
            Db.Exec("delete from WX_NEWACTIVITYDEF where WX_MDID=7102");
            Db.Exec("insert into WX_NEWACTIVITYDEF (ID,WX_MDID,NAME,KSRQ,JSRQ,INX) values (7501,7102,:p0,:p1,:p2,1)", "开业", now.AddDays(-1), now.AddDays(1));
            Db.Exec("insert into WX_NEWACTIVITYDEF (ID,WX_MDID,NAME,KSRQ,JSRQ,INX) values (7502,7102,:p0,:p1,:p2,2)", "旧活动", now.AddDays(-9), now.AddDays(-8));
            Db.Exec("delete from WX_SH where WX_MDID=7102");
            Db.Exec("insert into WX_SH (ID,WX_MDID,SHMC,BJ_SHOW,SHLX,INX,RJDJ) values (7511,7102,:p0,1,2,1,35.5)", "茶馆");
            Db.Exec("insert into WX_SH (ID,WX_MDID,SHMC,BJ_SHOW,SHLX,INX) values (7512,7102,:p0,0,2,2)", "书店");
            // Clearing the saved-merchant rows for 7511 lets the first save below succeed on every
            // run.
            Db.Exec("delete from WX_LMSH_LOVE where SHID=7511");
            Db.Exec("delete from WX_NKNRDEF where TYPE=75");
            Db.Exec("insert into WX_NKNRDEF (TYPE,BT,IMG,NR) values (75,:p0,'n.png','nr')", "省钱卡");

            // Only the current event 7501 appears in the store's list. The detail call still finds
            // the expired 7502 by its id, so detail reads ignore the date window.
            Assert.True(WXPromNewActivityProc.GetNewActivityList(out msg, out err, out NewActivity events, "h7-f5"), err);
            Assert.Equal("H7店2", events.StoreName);
            Assert.Equal("开业", Assert.Single(events.item).Name);
            Assert.True(WXPromNewActivityProc.GetNewActivityDetail(out msg, out err, out NewActivityItem ev, "7502"), err);
            Assert.Equal("旧活动", ev.Name);

            // GetCompanyList returns both merchants of store 7102, 茶馆 then 书店, whatever their
            // BJ_SHOW.
            Assert.True(WXPromNewActivityProc.GetCompanyList(out msg, out err, out Company all, "h7-f5"), err);
            Assert.Equal(new[] { "茶馆", "书店" }, all.item.ConvertAll(c => c.CompanyName));
            // The first save succeeds. The second save for the same openid and merchant is refused
            // with the already-saved message.
            Assert.True(WXPromNewActivityProc.SetWX_SHLovebyID(out msg, out err, "h7-f5", "7511"), err);
            Assert.False(WXPromNewActivityProc.SetWX_SHLovebyID(out msg, out err, "h7-f5", "7511"));
            Assert.Equal("此联盟商户您已经收藏过", msg);
            // GetCompanyListNew for SHLX 2 keeps one merchant. Of the two seeded rows, only 7511
            // has BJ_SHOW 1 and an RJDJ value.
            Assert.True(WXPromNewActivityProc.GetCompanyListNew(out msg, out err, out Company shown, "h7-f5", "2"), err);
            // scrs is expected to be 1 right after the single save above, and rjdj returns the
            // seeded 35.5 unchanged.
            Assert.Equal(1, Assert.Single(shown.item).scrs);
            Assert.Equal(35.5, shown.item[0].rjdj);
            Assert.True(WXPromNewActivityProc.GetCompanyDetail(out msg, out err, out CompanyItem c1, "7511"), err);
            Assert.Equal("H7店2", c1.StoreName);
            // Only the New detail takes the openid. It reports isLove 1 because this openid saved
            // 7511 earlier in the test.
            Assert.True(WXPromNewActivityProc.GetCompanyDetailNew(out msg, out err, out c1, "7511", "h7-f5"), err);
            Assert.Equal(1, c1.scrs);
            Assert.Equal(1, c1.isLove);
            // WX_NKNRDEF is read by TYPE 75. BT comes back as Name and NR as NR.
            Assert.True(WXPromNewActivityProc.GetDXNKDetail(out msg, out err, out c1, "75", "h7-f5"), err);
            Assert.Equal("省钱卡", c1.Name);
            Assert.Equal("nr", c1.NR);
        }

        [Fact]
        public void F5_NonMemberCannotSaveAMerchant()
        {
            // Member is given 0 for this openid, and the save is expected to fail with the message
            // that the user is not a member.
            StoreGuideTests.Member("h7-f5b", 0);
            Assert.False(WXPromNewActivityProc.SetWX_SHLovebyID(out msg, out err, "h7-f5b", "7511"));
            Assert.Equal("您不是会员，无法进行收藏操作，请前往我的会员卡进行开卡/绑卡操作", msg);
        }

        /// <summary>
        /// Three activities tied to store 7103 all began five days ago. They end in two days, ended
        /// two days ago, and end today. The type argument 0, 1 or 2 of GetNewActivity must select
        /// exactly names[lx], so "ends today" counts as its own case, apart from both ongoing and
        /// ended.
        /// </summary>
        [Fact]
        public void F6_EventSignUpsToggle()
        {
            StoreGuideTests.Stores();
            StoreGuideTests.Visitor("h7-f6", 7103);
            DateTime today = DateTime.Today;
            Db.Exec("delete from WX_NEWACTIVITY where ACTID between 7601 and 7603");
            Db.Exec("delete from WX_NEWACTIVITY_STORE where MDID=7103");
            // Earlier sign-ups for this openid are removed, so the toggle below always starts from
            // "not signed up".
            Db.Exec("delete from WX_ACTDYJL where OPENID='h7-f6'");
            string[] names = { "进行中", "已结束", "今天结束" };
            DateTime[] ends = { today.AddDays(2), today.AddDays(-2), today };
            for (int i = 0; i < 3; i++)
            {
                Db.Exec("insert into WX_NEWACTIVITY (ACTID,ACTNAME,BJ_TY,KSRQ,JSRQ,INX,HDNR) values (:p0,:p1,0,:p2,:p3,1,'nr')", 7601 + i, names[i], today.AddDays(-5), ends[i]);
                Db.Exec("insert into WX_NEWACTIVITY_STORE (ACTID,MDID) values (:p0,7103)", 7601 + i);
            }
            Db.Exec("delete from WX_NEWACTIVITY_ITEM where ACTID=7601");
            Db.Exec("insert into WX_NEWACTIVITY_ITEM (ACTID,SPID) values (7601,7651)");
            Db.Exec("delete from WX_SP where SPID=7651");
            Db.Exec("insert into WX_SP (SPID,SPDM,SPMC,WX_MDID) values (7651,'H7G','g',7103)");

            for (int lx = 0; lx < 3; lx++)
            {
                Assert.True(WXPromNewActivityProcNew.GetNewActivity(out msg, out err, out WXPromNewActivityProcNew.ActivityList list, "h7-f6", lx.ToString()), err);
                Assert.Equal(names[lx], Assert.Single(list.ActList).ACTNAME);
                // hdstatus is -1 before any sign-up. Later assertions show 0 while signed up and 1
                // after cancelling.
                Assert.Equal(-1, list.ActList[0].hdstatus);
            }

            Assert.True(WXPromNewActivityProcNew.GetNewActivityDetail(out msg, out err, out WXPromNewActivityProcNew.ActivityDetail detail, "7601", "h7-f6"), err);
            Assert.Equal(-1, detail.hdstatus);

            // SetNewActivityDY toggles the sign-up. The first call signs up and reports 0, the
            // second cancels and reports 1, and the third signs up again with 0.
            Assert.True(WXPromNewActivityProcNew.SetNewActivityDY(out msg, out err, out int status, "h7-f6", "7601"), err);
            Assert.Equal(0, status);
            Assert.True(WXPromNewActivityProcNew.GetNewActivityDY(out msg, out err, out List<WXPromNewActivityProcNew.ActivityDetail> mine, "h7-f6"), err);
            // The signed-up list carries the activity's WX_NEWACTIVITY_ITEM goods, resolved
            // through SPID 7651 to SPDM H7G. It also carries the activity's end date JSRQ.
            Assert.Equal("H7G", Assert.Single(Assert.Single(mine).item).SPDM);
            Assert.Equal("进行中", mine[0].ACTNAME);
            Assert.Equal(today.AddDays(2), mine[0].JSRQ);
            Assert.Equal(1, mine[0].scrs);
            Assert.Equal(0, mine[0].hdstatus);
            Assert.True(WXPromNewActivityProcNew.GetNewActivityDetail(out msg, out err, out detail, "7601", "h7-f6"), err);
            Assert.Equal("nr", detail.HDNR);
            // The detail lists the linked stores from WX_NEWACTIVITY_STORE, which here is only
            // 7103.
            Assert.Equal(7103, Assert.Single(detail.itemSTORE).MDID);

            Assert.True(WXPromNewActivityProcNew.SetNewActivityDY(out msg, out err, out status, "h7-f6", "7601"), err);
            Assert.Equal(1, status);
            Assert.True(WXPromNewActivityProcNew.GetNewActivityDY(out msg, out err, out mine, "h7-f6"), err);
            // After cancelling, the signed-up list is empty. The detail reports hdstatus 1, which
            // marks a cancelled sign-up apart from the -1 of never signed up.
            Assert.Empty(mine);
            Assert.True(WXPromNewActivityProcNew.GetNewActivityDetail(out msg, out err, out detail, "7601", "h7-f6"), err);
            Assert.Equal(1, detail.hdstatus);
            Assert.True(WXPromNewActivityProcNew.SetNewActivityDY(out msg, out err, out status, "h7-f6", "7601"), err);
            Assert.Equal(0, status);
        }

        [Fact]
        public void F7_NoticeText()
        {
            Db.Exec("delete from WX_WXTS where TYPE=77");
            Db.Exec("insert into WX_WXTS (TYPE,WXTS) values (77,:p0)", "温馨提示");
            // The static WeiXinBase_Proc lookup and the HYK_Proc instance method must return the
            // same WX_WXTS text for TYPE 77.
            Assert.True(WeiXinBase_Proc.FindString_WenXinTiShi(out msg, out string ts, 77), msg);
            Assert.Equal("温馨提示", ts);
            Assert.Equal("温馨提示", new HYK_Proc().FindString_WenXinTiShi(77));
        }

        [Fact]
        public void F7_BusyServiceIsRefused()
        {
            // Raising PromRuleSearcher.clientCount by 100 makes the lookup refuse with the busy
            // message. The finally block lowers the count again even if an assertion fails, so
            // later tests in the collection are not refused too.
            PromRuleSearcher.clientCount.Inc(100);
            try
            {
                Assert.False(WeiXinBase_Proc.FindString_WenXinTiShi(out msg, out string ts, 77));
                Assert.Equal("系统繁忙，请稍后再试！", msg);
            }
            finally
            {
                PromRuleSearcher.clientCount.Dec(100);
            }
        }
    }
}
