/*
 * Tests the in-store guide calls against rows seeded in the test database. They cover a visitor's
 * floors, categories and brands with follower counts, the visitor's chosen store, following and
 * liking goods, brand lists and navigation. Every test first deletes and reinserts the ids it
 * depends on, so results do not rest on earlier runs. The helpers Stores, Visitor, Member and
 * KindRows seed the pieces that several tests share. Stores rebuilds PromRuleSearcher.WXStorePool
 * only after writing its rows, and the tests that compare store names call it first.
 */
using System.Collections.Generic;
using System.Data;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WXWEB;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    [Collection("db")]
    public class StoreGuideTests
    {
        /// <summary>
        /// These fields receive the message outputs of every call and are overwritten each time.
        /// err is passed as the assertion message, so a failed call reports its error text.
        /// </summary>
        string msg, err;

        // The store rows 7101-7103 of these tests, and a store pool loaded after them.
        internal static void Stores()
        {
            Db.Exec("delete from WX_MDDY where WX_MDID between 7101 and 7103");
            for (int i = 1; i <= 3; i++)
            {
                // The :p0 and :p1 placeholders are bound in order from the trailing arguments, and
                // each is used twice. For i = 1 this gives WX_MDID = ID = 7101 and MDMC = MC =
                // "H7店1", the name later asserted as StoreName.
                Db.Exec("insert into WX_MDDY (WX_MDID,ID,MDMC,MC) values (:p0,:p0,:p1,:p1)", 7100 + i, "H7店" + i);
            }
            // The pool is assigned after the loop, so it is built once the three store rows exist.
            PromRuleSearcher.WXStorePool = new WXPromStorePool();
        }

        internal static void Visitor(string openId, int store)
        {
            Db.Exec("delete from WX_USER where OPENID=:p0", openId);
            // Each openid gets exactly one WX_USER row with STATUS 1. Passing store 0, as
            // E1_NoStoreOrNoFloorsIsRefused does, leaves the visitor with no usable store.
            Db.Exec("insert into WX_USER (OPENID,WX_MDID,STATUS) values (:p0,:p1,1)", openId, store);
        }

        internal static void Member(string openId, int hyid)
        {
            Db.Exec("delete from HYK_HYXX where OPENID=:p0", openId);
            // A hyid of 0 or less only removes member rows, which sets up a visitor who is not a
            // member.
            if (hyid > 0)
            {
                Db.Exec("insert into HYK_HYXX (HYID,OPENID,STATUS) values (:p0,:p1,0)", hyid, openId);
            }
        }

        [Fact]
        public void E1_FloorsOfTheVisitorsStore()
        {
            Stores();
            Visitor("h7-e1", 7101);
            Db.Exec("delete from WX_MDLCDEF where WX_MDID=7101");
            // The INX values are reversed against the names, and the list below expects "二楼"
            // first, so GetLCList orders floors by INX.
            Db.Exec("insert into WX_MDLCDEF (WX_MDID,LCID,NAME,IMG,INX) values (7101,7111,:p0,'f1.png',2)", "一楼");
            Db.Exec("insert into WX_MDLCDEF (WX_MDID,LCID,NAME,IMG,INX) values (7101,7112,:p0,'f2.png',1)", "二楼");
            // Floor 7111 is also defined for store 7102 under another name. It must not appear
            // among store 7101's floors.
            Db.Exec("delete from WX_MDLCDEF where WX_MDID=7102 and LCID=7111");
            Db.Exec("insert into WX_MDLCDEF (WX_MDID,LCID,NAME,IMG,INX) values (7102,7111,:p0,'g1.png',1)", "别店一楼");
            Db.Exec("delete from WX_FL where FLID=7121");
            Db.Exec("insert into WX_FL (FLID,FLMC,IMG) values (7121,:p0,'fl.png')", "餐饮");
            Db.Exec("delete from WX_SB where SBID=7131");
            Db.Exec("insert into WX_SB (SBID,SBMC,FLID,LOGO,INX) values (7131,:p0,7121,'l.png',1)", "面馆");
            Db.Exec("delete from WX_LCSB where MDID=7101");
            Db.Exec("insert into WX_LCSB (MDID,LCID,SBID) values (7101,7111,7131)");
            Db.Exec("delete from WX_MDLCLIST where MDID=7101");
            // The name is stored with surrounding spaces, and Get_MDLCList later yields plain
            // "一楼", so the name comes back trimmed.
            Db.Exec("insert into WX_MDLCLIST (MDID,LCID,NAME,TYPE,LC_IMG,IMG,NR,INX) values (7101,7141,:p0,2,'a.png','b.png',:p1,1)", " 一楼 ", "楼层介绍");

            Assert.True(WXAttentionProc.GetLCList(out msg, out err, out List<MDLCdetail> floors, "h7-e1"), err);
            Assert.Equal(new[] { "二楼", "一楼" }, floors.ConvertAll(f => f.name));
            // The inx field carries the floor id 7112, not the INX column value 1.
            Assert.Equal(7112, floors[0].inx);
            Assert.True(WXAttentionProc.GetWX_LCList(out msg, out err, out LClist lc, "h7-e1"), err);
            Assert.Equal("H7店1", lc.StoreName);
            // Unlike GetLCList, this call returns floors 7111 then 7112, not in INX order.
            Assert.Equal(new[] { 7111, 7112 }, lc.item.ConvertAll(f => f.lcid));
            // Getlcfl takes the floor id before the store id, while GetLCSB and GetLCFLsb take the
            // store first.
            Assert.True(WXAttentionProc.Getlcfl(out msg, out err, out List<LCFL> kinds, "7111", "7101"), err);
            Assert.Equal("餐饮", Assert.Single(kinds).flmc);
            Assert.True(WXAttentionProc.GetLCSB(out msg, out err, out List<LCSB> brands, "7101", "7111"), err);
            Assert.Equal("面馆", Assert.Single(brands).sbmc);
            Assert.Equal("一楼", brands[0].lcname);
            Assert.True(WXAttentionProc.GetLCFLsb(out msg, out err, out List<LCSBFL> kindBrands, "7101", "7111", "7121"), err);
            Assert.Equal(7131, Assert.Single(kindBrands).sbdm);

            HYK_MDChoice choice = new HYK_MDChoice();
            DataTable list = choice.Get_MDLCList(7101);
            Assert.Equal("一楼", list.Rows[0]["NAME"]);
            // TYPE was inserted as the number 2, but the comparison is between objects, so the
            // cell must hold the string "2".
            Assert.Equal("2", list.Rows[0]["TYPE"]);
            Assert.Equal("楼层介绍", choice.Get_MDLCDetail(7141).Rows[0]["NR"]);
        }

        [Fact]
        public void E1_NoStoreOrNoFloorsIsRefused()
        {
            Stores();
            // Store 0 gets the "no store chosen" refusal; store 7103 gets a different one because
            // it has no floor rows.
            Visitor("h7-e1b", 0);
            Assert.False(WXAttentionProc.GetWX_LCList(out msg, out err, out LClist lc, "h7-e1b"));
            Assert.Equal("您目前还未选择门店，请先选择查看内容门店p", msg);
            Visitor("h7-e1b", 7103);
            Db.Exec("delete from WX_MDLCDEF where WX_MDID=7103");
            Assert.False(WXAttentionProc.GetWX_LCList(out msg, out err, out lc, "h7-e1b"));
            Assert.Equal("暂未上线，敬请期待", msg);
            // An empty store id is refused before the floor argument is looked at.
            Assert.False(WXAttentionProc.GetLCSB(out msg, out err, out List<LCSB> brands, "", "1"));
            Assert.Equal("请选择门店！", msg);
        }

        /// <summary>
        /// Seeds category 7221 with brands 7231 (INX 2, with an intro) and 7232 (INX 1).
        /// Sub-category 7241 is linked to brand 7231 only, and product 7251 of that brand sits in
        /// store 7101. Follow records of both brands and both products are cleared, so follower
        /// counts start at zero.
        /// </summary>
        static void KindRows()
        {
            Db.Exec("delete from WX_FL where FLID=7221");
            Db.Exec("insert into WX_FL (FLID,FLMC,IMG,INX) values (7221,:p0,'k.png',1)", "服饰");
            Db.Exec("delete from WX_SB where SBID in (7231,7232)");
            Db.Exec("insert into WX_SB (SBID,SBMC,FLID,INX,SBJJ) values (7231,:p0,7221,2,:p1)", "衬衫铺", "简介");
            Db.Exec("insert into WX_SB (SBID,SBMC,FLID,INX) values (7232,:p0,7221,1)", "鞋铺");
            Db.Exec("delete from WX_XFL where XFLID=7241");
            Db.Exec("insert into WX_XFL (XFLID,XFLMC,IMG,INX) values (7241,:p0,'x.png',1)", "男装");
            Db.Exec("delete from WX_XFL_ITEM where XFLID=7241");
            Db.Exec("insert into WX_XFL_ITEM (FLID,SBID,XFLID) values (7221,7231,7241)");
            Db.Exec("delete from WX_SP where SPID in (7251,7252)");
            Db.Exec("insert into WX_SP (SPID,SBID,SPDM,SPMC,SHDM,WX_MDID,INX) values (7251,7231,'SP1',:p0,'SH1',7101,1)", "白衬衫");
            Db.Exec("delete from WX_SBDYJL where SBID in (7231,7232)");
            Db.Exec("delete from WX_SPDYJL where SPID in (7251,7252)");
        }

        [Fact]
        public void E2_CategoriesBrandsAndTheirFollowers()
        {
            Stores();
            Visitor("h7-e2", 7101);
            KindRows();
            Db.Exec("insert into WX_SBDYJL (OPENID,SBID,STATUS) values ('h7-e2',7231,0)");
            // Only h7-e2's STATUS 0 row is counted, which is why brand 7231 shows SCRS 1 below;
            // the STATUS 1 row of h7-e2x is left out.
            Db.Exec("insert into WX_SBDYJL (OPENID,SBID,STATUS) values ('h7-e2x',7231,1)");
            Db.Exec("insert into WX_SPDYJL (OPENID,SPID,STATUS) values ('h7-e2',7251,0)");

            Assert.True(WXAttentionProc.GetDFLSB(out msg, out err, out AttentionKind kind, "7221"), err);
            Assert.Equal("服饰", kind.KindName);
            // Brands come back in INX order: 鞋铺 (INX 1) before 衬衫铺 (INX 2). kind.item[1] is
            // therefore brand 7231.
            Assert.Equal(new[] { "鞋铺", "衬衫铺" }, kind.item.ConvertAll(b => b.LogoName));
            Assert.Equal(1, kind.item[1].SCRS);
            Assert.Equal("男装", Assert.Single(kind.itemFL).XFLMC);
            Assert.True(WXAttentionProc.GetFLbyID(out msg, out err, out kind, "7221"), err);
            Assert.Equal("k.png", kind.IMG);
            Assert.True(WXAttentionProc.GetXFLbyID(out msg, out err, out XFLXX xfl, "7241"), err);
            Assert.Equal("男装", xfl.xflmc);
            Assert.True(WXAttentionProc.Getlcxfl(out msg, out err, out List<LittleFlitem> xfls, "7221"), err);
            Assert.Equal(7241, Assert.Single(xfls).XFLID);
            Assert.True(WXAttentionProc.GetFLSB(out msg, out err, out List<FLSB> flsb, "7241"), err);
            Assert.Equal("衬衫铺", Assert.Single(flsb).sbmc);
            Assert.Equal(1, flsb[0].scrs);
            // This call takes the visitor's openid. status 0 on the product reflects h7-e2's
            // STATUS 0 follow row for 7251.
            Assert.True(WXAttentionProc.Getxflsp(out msg, out err, out LittleFlitem xflsp, "7241", "h7-e2"), err);
            SPDetail sp = Assert.Single(xflsp.item);
            Assert.Equal("白衬衫", sp.SPName);
            Assert.Equal("衬衫铺", sp.SBMC);
            Assert.Equal(1, sp.SCRS);
            Assert.Equal(0, sp.status);
            Assert.True(WXAttentionProc.GetSBSP(out msg, out err, out List<SBSP> sbsp, "7231"), err);
            Assert.Equal("SP1", Assert.Single(sbsp).spdm);
            // A second link row for the same sub-category still yields one itemFL entry, so
            // sub-categories are listed once per XFLID.
            Db.Exec("insert into WX_XFL_ITEM (FLID,SBID,XFLID) values (7221,7232,7241)");
            Assert.True(WXAttentionProc.GetDFLSB(out msg, out err, out kind, "7221"), err);
            Assert.Equal(7241, Assert.Single(kind.itemFL).XFLID);

            List<AttentionKind> kinds = new List<AttentionKind>();
            // kinds is filled in place, not returned as an out value, so the caller must pass a
            // created list.
            Assert.True(WXAttentionProc.GetWX_Attention_Kind(out msg, out err, out WeiXinStoreInformation store, kinds, "h7-e2"), err);
            Assert.Equal("H7店1", store.StoreName);
            Assert.Equal(2, kinds.Find(k => k.KindId == 7221).item.Count);
            Assert.True(WXAttentionProc.GetWX_Attention_Detail(out msg, out err, out AttentionKindItem detail, "h7-e2", "7231"), err);
            Assert.Equal("衬衫铺", detail.LogoName);
            Assert.Equal(0, detail.status);
        }

        [Fact]
        public void E3_VisitorsStoreIsReadAndChanged()
        {
            Stores();
            Visitor("h7-e3", 7101);
            Assert.True(WXAttentionProc.GetWX_StoreDetail_One(out msg, out err, out WeiXinStoreInformation store, "h7-e3"), err);
            Assert.Equal("H7店1", store.StoreName);
            // The store id is an int here but a string for Set_WX_MDChoice below.
            Assert.True(WXAttentionProc.SetWX_StoreChange(out msg, out err, 7102, "h7-e3"), err);
            Assert.True(WXAttentionProc.GetWX_StoreDetail_One(out msg, out err, out store, "h7-e3"), err);
            Assert.Equal(7102, store.StoreId);

            HYK_MDChoice choice = new HYK_MDChoice();
            Db.Exec("delete from WX_USER where OPENID='h7-e3b'");
            // No WX_USER row exists for h7-e3b, so the first call creates one. The second call
            // changes that row, and the count check shows no second row was added.
            Assert.True(choice.Set_WX_MDChoice("h7-e3b", "7103"));
            Assert.True(choice.Get_WX_MDChoice(out string mdmc, out int mdid, "h7-e3b"));
            Assert.Equal(7103, mdid);
            Assert.Equal("H7店3", mdmc);
            Assert.True(choice.Set_WX_MDChoice("h7-e3b", "7102"));
            Assert.True(choice.Get_WX_MDChoice(out mdmc, out mdid, "h7-e3b"));
            Assert.Equal("H7店2", mdmc);
            Assert.Equal(1, System.Convert.ToInt32(Db.Scalar("select count(*) from WX_USER where OPENID='h7-e3b'")));
        }

        [Fact]
        public void E3_UnknownVisitorCannotChangeStore()
        {
            Db.Exec("delete from WX_USER where OPENID='h7-e3c'");
            // A visitor with no WX_USER row is refused a store change, and Get_WX_MDChoice also
            // fails for them.
            Assert.False(WXAttentionProc.SetWX_StoreChange(out msg, out err, 7102, "h7-e3c"));
            Assert.Equal("请关注/重新关注WX微信，获得粉丝号！", msg);
            Assert.False(new HYK_MDChoice().Get_WX_MDChoice(out string mdmc, out int mdid, "h7-e3c"));
        }

        [Fact]
        public void E4_FollowTogglesAndIsListed()
        {
            KindRows();
            // KindRows cleared the follow rows, so the first call follows (status 0) and the count
            // becomes 1. Each later call flips the status, and the follower count counts only
            // status 0: the second call gives status 1 with SCRS 0, and the third returns to 0.
            Assert.True(WXAttentionProc.SetWX_Attention(out msg, out err, out int status, "h7-e4", "7231"), err);
            Assert.Equal(0, status);
            Assert.True(WXAttentionProc.SetWX_AttentionSP(out msg, out err, out status, "h7-e4", "7251"), err);
            Assert.Equal(0, status);
            Assert.True(WXAttentionProc.GetWX_AttentionJL(out msg, out err, out List<AttentionKindItem> brands, "h7-e4"), err);
            Assert.Equal("简介", Assert.Single(brands).sbjj);
            Assert.Equal(1, brands[0].SCRS);
            Assert.True(WXAttentionProc.GetWX_AttentionJLSP(out msg, out err, out List<SPDetail> goods, "h7-e4"), err);
            Assert.Equal("白衬衫", Assert.Single(goods).SPName);
            Assert.Equal(1, goods[0].SCRS);

            Assert.True(WXAttentionProc.SetWX_Attention(out msg, out err, out status, "h7-e4", "7231"), err);
            Assert.Equal(1, status);
            Assert.True(WXAttentionProc.SetWX_AttentionSP(out msg, out err, out status, "h7-e4", "7251"), err);
            Assert.Equal(1, status);
            Assert.True(WXAttentionProc.GetWX_AttentionJL(out msg, out err, out brands, "h7-e4"), err);
            // A brand stays in the followed list after being unfollowed, now carrying status 1.
            Assert.Equal(1, brands[0].status);
            Assert.Equal(0, brands[0].SCRS);
            Assert.True(WXAttentionProc.GetWX_AttentionJLSP(out msg, out err, out goods, "h7-e4"), err);
            Assert.Equal(1, goods[0].status);
            Assert.True(WXAttentionProc.SetWX_Attention(out msg, out err, out status, "h7-e4", "7231"), err);
            Assert.Equal(0, status);
        }

        [Fact]
        public void E5_ProductsAndLikes()
        {
            Stores();
            KindRows();
            // The explicit null test is needed because "not in" is never true for a null WX_MDID,
            // so such rows would otherwise survive.
            Db.Exec("delete from WX_SP where WX_MDID is null or WX_MDID not in (select WX_MDID from WX_MDDY)");
            Db.Exec("insert into WX_SP (SPID,SBID,SPDM,SPMC,SHDM,WX_MDID,INX,SPCS) values (7252,7231,'SP2',:p0,'SH1',7102,1,'spec')", "蓝衬衫");
            Db.Exec("delete from WX_SP_LOVE where OPENID='h7-e5'");
            Db.Exec("delete from WX_SP_LOVE_ID where OPENID='h7-e5'");
            // Liking requires a member row for the openid; E5_NonMemberCannotLike shows the
            // refusal without one.
            Member("h7-e5", 7261);

            Assert.True(WXAttentionProc.GetWX_SPList(out msg, out err, out List<SPList> stores, "h7-e5"), err);
            SPList store = stores.Find(s => s.StoreId == 7102);
            Assert.Equal("H7店2", store.StoreName);
            Assert.Equal("蓝衬衫", Assert.Single(store.item).SPName);

            // Product 7251 is liked by store 7101, code SP1 and shop SH1; a second like of the
            // same product is refused.
            Assert.True(WXAttentionProc.SetWX_SPLove(out msg, out err, 7101, "h7-e5", "SP1", "SH1"), err);
            Assert.True(WXAttentionProc.GetWX_SP_Detail(out msg, out err, out SPDetail sp, 7101, "h7-e5", "SP1", "SH1"), err);
            Assert.Equal(1, sp.Love);
            Assert.Equal("H7店1", sp.StoreName);
            Assert.False(WXAttentionProc.SetWX_SPLove(out msg, out err, 7101, "h7-e5", "SP1", "SH1"));
            Assert.Equal("此商品您已经赞过", msg);

            Assert.True(WXAttentionProc.SetWX_SPLovebyID(out msg, out err, "h7-e5", "7252"), err);
            Assert.True(WXAttentionProc.GetWX_SP_DetailbyID(out msg, out err, out sp, "h7-e5", "7252"), err);
            Assert.Equal(1, sp.Love);
            Assert.Equal("spec", sp.SPCS);
            Assert.Equal(1, sp.SCRS);
            Assert.Equal(1, sp.isLove);
            Assert.False(WXAttentionProc.SetWX_SPLovebyID(out msg, out err, "h7-e5", "7252"));
            Assert.Equal("此商品您已经赞过", msg);

            // Product 7251 was already liked by code and shop above, yet the like by id still
            // succeeds. The two like paths keep separate records, seen here as the separate
            // WX_SP_LOVE and WX_SP_LOVE_ID tables.
            Assert.True(WXAttentionProc.SetWX_AttentionSP(out msg, out err, out int status, "h7-e5", "7251"), err);
            Assert.True(WXAttentionProc.SetWX_SPLovebyID(out msg, out err, "h7-e5", "7251"), err);
            Assert.True(WXAttentionProc.GetWX_SP_DetailbyID(out msg, out err, out sp, "h7-e5", "7251"), err);
            Assert.Equal(1, sp.SCRS);
        }

        [Fact]
        public void E5_NonMemberCannotLike()
        {
            KindRows();
            Member("h7-e5b", 0);
            Assert.False(WXAttentionProc.SetWX_SPLove(out msg, out err, 7101, "h7-e5b", "SP1", "SH1"));
            Assert.Equal("您不是会员，无法进行点赞操作，请前往我的会员卡进行开卡/绑卡操作", msg);
            Assert.False(WXAttentionProc.SetWX_SPLovebyID(out msg, out err, "h7-e5b", "7251"));
            Assert.Equal("您不是会员，无法进行点赞操作，请前往我的会员卡进行开卡/绑卡操作", msg);
            // Both refusals leave CS of product 7251 null, so nothing was written for a
            // non-member.
            Assert.Equal(System.DBNull.Value, Db.Scalar("select CS from WX_SP where SPID=7251"));
        }

        [Fact]
        public void E6_BrandLists()
        {
            KindRows();
            // The flag is cleared on every other brand, so GetBrandShow can return only brand
            // 7231.
            Db.Exec("update WX_SB set BJ_SHOW=0 where BJ_SHOW=1");
            Db.Exec("update WX_SB set YWM='zh7',BJ_SHOW=1 where SBID=7231");
            Db.Exec("insert into WX_SBDYJL (OPENID,SBID,STATUS) values ('h7-e6',7231,0)");

            Assert.True(WXPromBrandProc.GetBrandList(out msg, out err, out WXPromBrandProc.BrandProcList all), err);
            Assert.Contains(all.BrandList, b => b.Sbid == 7232);
            Assert.True(WXPromBrandProc.GetBrandListByLetter(out msg, out err, out WXPromBrandProc.BrandProcLetter letters), err);
            // Brand 7231's YWM is 'zh7' and it lands in the "Z" group, so grouping uses the first
            // letter of YWM in upper case. SL must equal the group's list length.
            WXPromBrandProc.BrandProcListLetter z = letters.BrandListLetter.Find(l => l.Letter == "Z");
            Assert.Equal(z.SL, z.BrandList.Count);
            Assert.Contains(z.BrandList, b => b.Sbid == 7231);
            Assert.True(WXPromBrandProc.GetBrandShow(out msg, out err, out WXPromBrandProc.BrandProcList show, "h7-e6"), err);
            Assert.Equal(7231, Assert.Single(show.BrandList).Sbid);
            // isLove is 1 because of h7-e6's STATUS 0 follow row for 7231. GetBrandShowOne returns
            // 7232 even without its show flag, with isLove 0 since it has no follow row.
            Assert.Equal(1, show.BrandList[0].isLove);
            Assert.True(WXPromBrandProc.GetBrandShowOne(out msg, out err, out show, "7232", "h7-e6"), err);
            Assert.Equal("鞋铺", Assert.Single(show.BrandList).Sbmc);
            Assert.Equal(0, show.BrandList[0].isLove);
        }

        [Fact]
        public void E7_NavigationAndNewGoods()
        {
            KindRows();
            Db.Exec("update WX_SP set BJ_SHOW=1,SPJC=:p0,SPJG='99' where SPID=7251", "白衫");
            Db.Exec("delete from WX_NAVIGATIONDEF where LX=77");
            Db.Exec("insert into WX_NAVIGATIONDEF (ID,NAME,LX,BJ_TY) values (7271,:p0,77,0)", "首页");
            Db.Exec("delete from WX_NAVIGATIONDEFITEM where ID=7271");
            // INX 2 is inserted before INX 1, and the URLs are expected as u1 then u2, so items
            // are ordered by INX.
            Db.Exec("insert into WX_NAVIGATIONDEFITEM (ID,TURNID,INX,IMG,URL) values (7271,3,2,'b.png','u2')");
            Db.Exec("insert into WX_NAVIGATIONDEFITEM (ID,TURNID,INX,IMG,URL) values (7271,4,1,'a.png','u1')");
            Db.Exec("delete from WX_NAVIGATIONDEF_DETAIL where ID=7271");
            Db.Exec("insert into WX_NAVIGATIONDEF_DETAIL (ID,NAVIID,INX,NAME,VIEWNAME,IMG,URL) values (7271,5,1,'d','v','d.png','ud')");
            Db.Exec("delete from WX_NAVIGATIONDEF_SHOW where ID=7271");
            Db.Exec("insert into WX_NAVIGATIONDEF_SHOW (ID,SHOWID,INX,SHOWNAME,IMG,URL) values (7271,6,1,'s','s.png','us')");

            Assert.True(WXPromNAVIGATIONProc.GetNavigation(out msg, out err, out WXPromNAVIGATIONProc.NAVIGATION nav, "77"), err);
            Assert.Equal("首页", nav.Name);
            Assert.Equal(new[] { "u1", "u2" }, nav.item.ConvertAll(i => i.Url));
            Assert.Equal("v", Assert.Single(nav.itemDetail).ViewName);
            Assert.Equal(6, Assert.Single(nav.itemShow).ShowId);
            Assert.True(WXPromNAVIGATIONProc.GetNewGoods(out msg, out err, out WXPromNAVIGATIONProc.NEWGOODS goods), err);
            WXPromNAVIGATIONProc.GOODSItem g = goods.itemGoods.Find(i => i.SPID == 7251);
            // SPMC carries the SPJC value "白衫" set above, not the product's SPMC column "白衬衫".
            Assert.Equal("白衫", g.SPMC);
            Assert.Equal(7101, g.WX_MDID);
        }
    }
}
