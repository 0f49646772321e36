/*
 * Checks the cached lookups of PromRuleSearcher for HTML pages, menus, member benefits, stores and
 * cities, each built from rows the test writes first.
 */
using System.Collections.Generic;
using BravaLia.CrmWeb.Prom.WeXin;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    // The whole-table pools load once per process: each test puts its rows in, then gives
    // PromRuleSearcher a fresh pool, so the order of the tests does not matter. The pools by key
    // (pages, menus) cache only what they find, and the tests use keys of their own.
    [Collection("db")]
    public class PoolTests
    {
        /// <summary>
        /// Filled by the out parameters of the static calls in each test.
        /// </summary>
        string msg, err;

        [Fact]
        public void HtmlPageComesWithItsItemsInOrder()
        {
            Db.Exec("delete from WX_HTML where PAGEID=6801");
            Db.Exec("delete from WX_HTMLITEM where PAGEID=6801");
            Db.Exec("insert into WX_HTML (PAGEID,\"DESCRIBE\",IMG) values (6801,'会员专区','http://p/head')");
            // The items go in out of XH order, and the page lists them by XH.
            Db.Exec("insert into WX_HTMLITEM (PAGEID,XH,NAME,\"DESCRIBE\",URL,IMG) values (6801,2,'积分','d2','http://u/2','i2'),(6801,1,'卡券','d1','http://u/1','i1')");

            WeiXinHTMLList page = PromRuleSearcher.HtmlList.GetHtml(6801);
            Assert.Equal("会员专区 http://p/head", page.describe + " " + page.img);
            Assert.Equal(new[] { "卡券 d1 http://u/1 i1", "积分 d2 http://u/2 i2" }, page.item.ConvertAll(i => i.name + " " + i.describe + " " + i.url + " " + i.img));
            // An unknown page id gives null.
            Assert.Null(PromRuleSearcher.HtmlList.GetHtml(6809));
        }

        [Fact]
        public void MenuIsFoundByKeyAndByUrl()
        {
            Db.Exec("delete from WX_MENU where DM='D8M'");
            Db.Exec("insert into WX_MENU (DM,NAME,NBDM,TYPE,URL) values ('D8M','微商城','D8_MALL',2,'http://m/d8mall')");

            WeiXinMenu menu = PromRuleSearcher.Menu.GetMenu_Event("D8_MALL");
            Assert.Equal("D8M 微商城 2 http://m/d8mall", menu.dm + " " + menu.name + " " + menu.type + " " + menu.url);
            // The menu found by event key is the same object found by its URL.
            Assert.Same(menu, PromRuleSearcher.Menu.GetMenu_View("http://m/d8mall"));
            Assert.Null(PromRuleSearcher.Menu.GetMenu_Event("D8_NONE"));
        }

        [Fact]
        public void BenefitsComeWithTheirItems()
        {
            Benefits();
            PromRuleSearcher.HyQyInformation = new WXPromHyQyPool();

            List<WeiXinHyQy> list = PromRuleSearcher.HyQyInformation.GetQyList();
            // Benefits come in TYPE order although 6822 was inserted first. Their items come in XH
            // order, and a benefit without items gets an empty list.
            Assert.Equal(new[] { "6821 生日礼 logo1 每年一次 img1", "6822 停车 logo2 免费两小时 img2" },
                list.ConvertAll(q => q.Type + " " + q.Name + " " + q.LittleImg + " " + q.HeadMsg + " " + q.Img));
            Assert.Equal(new[] { "1 第一条", "2 第二条" }, list[0].item.ConvertAll(i => i.Xh + " " + i.Nr));
            Assert.Empty(list[1].item);
            // GetQyDetail hands back the same object held in the list.
            Assert.Same(list[1], PromRuleSearcher.HyQyInformation.GetQyDetail(6822));
            Assert.Null(PromRuleSearcher.HyQyInformation.GetQyDetail(6829));
        }

        [Fact]
        public void NewBenefitListIsFilledForMembersAndOthers()
        {
            Benefits();
            Db.Exec("delete from HYK_HYXX where OPENID='o_d8_member'");
            // A member row with STATUS 0 is enough to be treated as a member here.
            Db.Exec("insert into HYK_HYXX (HYID,OPENID,STATUS) values (6831,'o_d8_member',0)");
            WXPromHyQyPool.HYQYList hyqy;

            Assert.True(WXPromHyQyPool.GetNewQYList(out msg, out err, out hyqy, "o_d8_member"), err);
            // A null QYNR shows as empty text.
            Assert.Equal(new[] { "6821 生日礼 生日当月送礼", "6822 停车 " }, hyqy.QYList.ConvertAll(q => q.Type + " " + q.Name + " " + q.QYNR));
            // For an openid with no member the call returns false with a message, yet the list is
            // still filled.
            Assert.False(WXPromHyQyPool.GetNewQYList(out msg, out err, out hyqy, "o_d8_other"));
            Assert.Equal("您还不是会员，请开通微信会员卡p", msg);
            Assert.Equal(2, hyqy.QYList.Count);
        }

        static void Benefits()
        {
            // Clears the whole WX_HYQY table, so the benefit list holds only these two.
            Db.Exec("delete from WX_HYQY");
            Db.Exec("delete from WX_HYQYITEM where TYPE in (6821,6822)");
            Db.Exec("insert into WX_HYQY (TYPE,NAME,LOGO,HEAD,IMG,QYNR) values (6822,'停车','logo2','免费两小时','img2',null),(6821,'生日礼','logo1','每年一次','img1','生日当月送礼')");
            Db.Exec("insert into WX_HYQYITEM (TYPE,XH,NR,IMG) values (6821,2,'第二条','b'),(6821,1,'第一条','a')");
        }

        [Fact]
        public void StoresAndCitiesComeFromTheirRows()
        {
            Db.Exec("delete from WX_MDDY where WX_MDID between 96811 and 96813");
            Db.Exec("delete from CITY where ID in (6801,6802)");
            Db.Exec("insert into CITY (ID,NAME) values (6802,'北京'),(6801,'上海')");
            // Three stores: two with a city and a location, and one with no city or location.
            Db.Exec("insert into WX_MDDY (WX_MDID,CITYID,MDMC,ADDRESS,LAT,LEN,TITLE,CONTENT) values (96811,6801,'一店','南京路1号',31.2,121.4,'标题','内容'),"
                + "(96812,6802,'二店','长安街2号',39.9,116.4,null,null),(96813,null,'三店',null,null,null,null,null)");
            try
            {
                PromRuleSearcher.WXStorePool = new WXPromStorePool();
                WeiXinStoreInformation one = PromRuleSearcher.WXStorePool.GetStoreList().Find(s => s.StoreId == 96811);
                Assert.Equal("一店 南京路1号 31.2 121.4 标题 内容", one.StoreName + " " + one.Address + " " + one.MapLat + " " + one.MapLen + " " + one.MapTitle + " " + one.MapContent);
                // All three appear in the pool's store list.
                Assert.Equal(3, PromRuleSearcher.WXStorePool.GetStoreList().FindAll(s => s.StoreId > 96810 && s.StoreId < 96814).Count);

                WXPromStorePool.CityList cities;
                Assert.True(WXPromStorePool.GetCityList(out msg, out err, out cities), err);
                // Cities come in id order although 6802 was inserted first.
                Assert.Equal(new[] { "6801 上海", "6802 北京" }, cities.CityDetailList.FindAll(c => c.ID == 6801 || c.ID == 6802).ConvertAll(c => c.ID + " " + c.NAME));

                WXPromStorePool.CityMDList stores;
                Assert.True(WXPromStorePool.GetCityMDList(out msg, out err, out stores, "6801"), err);
                // For one city, only its store comes back, with the city name as CSMC.
                Assert.Equal("96811 一店 上海", string.Join(",", stores.CityMDDetailList.ConvertAll(s => s.StoreId + " " + s.StoreName + " " + s.CSMC)));
                Assert.True(WXPromStorePool.GetCityMDList(out msg, out err, out stores, "-1"), err);
                // With -1, the stores of every city come back, and 96813, which has no city, is
                // left out.
                Assert.Equal(new[] { 96811, 96812 }, stores.CityMDDetailList.FindAll(s => s.StoreId > 96810).ConvertAll(s => s.StoreId));
            }
            finally
            {
                // Other areas take the lowest store id as the visitor's default store.
                Db.Exec("delete from WX_MDDY where WX_MDID between 96811 and 96813");
                PromRuleSearcher.WXStorePool = new WXPromStorePool();
            }
        }
    }
}
