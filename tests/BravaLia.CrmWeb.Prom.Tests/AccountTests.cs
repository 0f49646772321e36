/*
 * Checks the WeChat account services against seeded tables: menu click replies built as XML, the
 * menu posted as JSON, keyword answers and their media, mass messages, the subscribe, bind and
 * unsubscribe life of a user row, click and keyword logs, and a restaurant's dish categories. Each
 * test first deletes the rows its own keys could collide with and then inserts just what it needs,
 * so it can run again on the same database. The keys and openids are mostly kept in their own
 * ranges (61xx, D1…, o_d5_…), so tests do not read each other's rows.
 */
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one after another, never in parallel, so these
    /// tests and the other "db" classes never work on the shared tables at the same time.
    /// </summary>
    [Collection("db")]
    public class AccountTests
    {
        [Fact]
        public void MenuClickRepliesWithTextImageAndNewsXml()
        {
            // All three menu tables are cleared by the D1 prefix. The D1_MANY rows added further
            // down are then gone too before the next run inserts them again.
            Db.Exec("delete from WX_MENU where DM like 'D1%'");
            Db.Exec("delete from WX_MENUITEM where DM like 'D1%'");
            Db.Exec("delete from WX_MENUITEMDETAIL where DM like 'D1%'");
            Db.Exec("delete from WX_ASKDEF where JLBH in (6101,6102,6103)");
            // The TYPE column of WX_ASKDEF is what the assertions tie to each reply: text gives
            // Content, image gives a MediaId, and news gives Articles.
            Db.Exec("insert into WX_ASKDEF (JLBH,NAME,TYPE) values (6101,'文本','text'),(6102,'图片','image'),(6103,'图文','news')");
            Db.Exec("insert into WX_MENU (DM,NAME,NBDM,TYPE) values ('D1TXT','t','D1_TEXT',1),('D1IMG','i','D1_IMAGE',1),('D1NEWS','n','D1_NEWS',1)");
            Db.Exec("insert into WX_MENUITEM (DM,GZJLBH,TEXT,WX_MID) values ('D1TXT',6101,'欢迎光临',null),('D1IMG',6102,null,'MEDIA61'),('D1NEWS',6103,null,null)");
            // The article rows are inserted with INX 2 before INX 1. The expected XML lists 第一篇
            // first, so the reply must order the articles by INX, not by insertion.
            Db.Exec("insert into WX_MENUITEMDETAIL (DM,INX,NAME,\"DESCRIBE\",URL,IMG) values ('D1NEWS',2,'第二篇','d2','http://u/2','http://p/2'),('D1NEWS',1,'第一篇','d1','http://u/1','http://p/1')");
            Z_WXBASE wx = new Z_WXBASE();
            string msg;

            Assert.Contains("<MsgType><![CDATA[text]]></MsgType> <Content><![CDATA[欢迎光临]]></Content>", wx.Get_WX_MenuItem_Xml(out msg, "D1_TEXT", "text"));
            Assert.Contains("<Image><MediaId><![CDATA[MEDIA61]]></MediaId></Image>", wx.Get_WX_MenuItem_Xml(out msg, "D1_IMAGE", "image"));
            string news = wx.Get_WX_MenuItem_Xml(out msg, "D1_NEWS", "news");
            Assert.Contains("<ArticleCount>2</ArticleCount><Articles><item><Title><![CDATA[第一篇]]></Title> <Description><![CDATA[d1]]></Description>"
                + "<PicUrl><![CDATA[http://p/1]]></PicUrl><Url><![CDATA[http://u/1]]></Url></item><item><Title><![CDATA[第二篇]]></Title>", news);
            // A key with no menu row is expected to give an empty string, not null and not an
            // error.
            Assert.Equal("", wx.Get_WX_MenuItem_Xml(out msg, "D1_NONE", "text"));

            // eleven articles: the reply holds ten and says so
            Db.Exec("insert into WX_MENU (DM,NAME,NBDM,TYPE) values ('D1MANY','m','D1_MANY',1)");
            Db.Exec("insert into WX_MENUITEM (DM,GZJLBH) values ('D1MANY',6103)");
            for (int i = 1; i <= 11; i++)
                Db.Exec("insert into WX_MENUITEMDETAIL (DM,INX,NAME) values ('D1MANY',:p0,'篇')", i);
            news = wx.Get_WX_MenuItem_Xml(out msg, "D1_MANY", "news");
            Assert.Contains("<ArticleCount>10</ArticleCount>", news);
            // Splitting on "<item>" gives one more piece than there are items, so 11 pieces means
            // 10 articles. This checks that the eleventh article is really dropped and not only
            // left out of the count.
            Assert.Equal(10, news.Split(new[] { "<item>" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void PostMenuPutsChildrenUnderTheirButtonsAndAsJson()
        {
            // DM lengths of 2 and 4 cover every top-level button and every child row, so no
            // earlier menu leaks into the exact JSON compared below.
            Db.Exec("delete from WX_MENU where length(DM) in (2,4)");
            // '0102' is inserted before '0101', but the expected sub_button lists 积分 (0101) first,
            // so children must come out in DM order. Each child hangs under the button whose DM is
            // its first two characters.
            Db.Exec("insert into WX_MENU (DM,NAME,NBDM,TYPE,URL) values ('01','会员',null,0,null),('0102','商城',null,2,'http://m/shop'),"
                + "('0101','积分','K_JF',1,null),('02','签到','K_QD',1,null),('0201','x','K_X',1,null)");
            string msg;

            // Button '02' has TYPE 1 and the expectation gives it a null sub_button, although
            // '0201' exists. So only the TYPE 0 button carries children here. TYPE 1 maps to
            // "click" with the key, and TYPE 2 maps to "view" with the url. Top-level objects
            // start with name, while children start with type.
            Assert.Equal("{\"button\":[{\"name\":\"会员\",\"type\":null,\"key\":null,\"url\":null,\"sub_button\":["
                + "{\"type\":\"click\",\"name\":\"积分\",\"key\":\"K_JF\",\"url\":null},{\"type\":\"view\",\"name\":\"商城\",\"key\":null,\"url\":\"http://m/shop\"}]},"
                + "{\"name\":\"签到\",\"type\":\"click\",\"key\":\"K_QD\",\"url\":null,\"sub_button\":null}]}",
                new Z_WXBASE().Get_WX_PostMenu_Json(out msg));
        }

        [Fact]
        public void KeywordAnswersComeFromTheirRows()
        {
            // Every WX_ASK row is removed, not only this test's, because GetAnswerList reads the
            // whole table and the assertions count its results.
            Db.Exec("delete from WX_ASK");
            Db.Exec("delete from WX_ANSWER where ANSWERID in (6301,6302)");
            Db.Exec("delete from WX_ANSWERITEM where JLBH=6320");
            Db.Exec("delete from WX_ASKDEF where JLBH in (6,6311)");
            Db.Exec("insert into WX_ASKDEF (JLBH,NAME,TYPE) values (6,'图文','news'),(6311,'文本','text')");
            // 6303 has STATUS 0 and is expected to be missing from both lists below.
            Db.Exec("insert into WX_ASK (ID,ASK,STATUS,BJ_DY,BJ_NONE) values (6301,'积分',1,1,0),(6302,'活动',1,0,1),(6303,'停用',0,1,1)");
            Db.Exec("insert into WX_ANSWER (JLBH,ANSWERID,GZJLBH,ANSWER) values (6310,6301,6311,'查积分请点菜单'),(6320,6302,6,null)");
            Db.Exec("insert into WX_ANSWERITEM (JLBH,TITLE,DESCRIPTION,URL,PIC_URL) values (6320,'春季活动','d','http://u/a','http://p/a')");
            string msg, err;
            List<Z_WX_Class.WX_AskItem> asks;

            Assert.True(Z_WX_ASK_ANSWER.GetAnswerList(out msg, out err, out asks), err);
            // The result order is not pinned, so the test sorts by askid before indexing.
            asks.Sort((a, b) => string.CompareOrdinal(a.askid, b.askid));
            Assert.Equal(new[] { "积分", "活动" }, asks.ConvertAll(a => a.ask));
            Assert.Equal("text", asks[0].item.wx_msgtype);
            Assert.Equal("查积分请点菜单", asks[0].item.text);
            Assert.Null(asks[0].item.Articles);
            Assert.Equal("news", asks[1].item.wx_msgtype);
            Assert.Equal("春季活动", Assert.Single(asks[1].item.Articles).title);

            // With the extra argument 1, only 6301 is expected. Among the active rows, it alone
            // has BJ_DY 1 and BJ_NONE 0.
            Assert.True(Z_WX_ASK_ANSWER.GetAnswerList(out msg, out err, out asks, 1));
            Assert.Equal("6301", Assert.Single(asks).askid);
        }

        [Fact]
        public void AnswerMediaIsReadAndSet()
        {
            Db.Exec("delete from WX_ANSWER where ANSWERID=6401");
            Db.Exec("delete from WX_ASKDEF where JLBH=6402");
            Db.Exec("insert into WX_ASKDEF (JLBH,NAME,TYPE) values (6402,'图片','image')");
            Db.Exec("insert into WX_ANSWER (JLBH,ANSWERID,GZJLBH,WX_MID) values (6403,6401,6402,'OLD')");
            Z_WX_ASK_ANSWER answers = new Z_WX_ASK_ANSWER();

            DataRow row = (DataRow)Assert.Single(answers.Get_Answer_media("6401", "6402").Rows);
            // JLBH comes back as the text "6403", followed by the definition's name and type.
            Assert.Equal(new object[] { "6403", "图片", "image" }, row.ItemArray);
            Assert.True(answers.Set_Answer_media("6403", "NEWMEDIA"));
            Assert.Equal("NEWMEDIA", Db.Scalar("select WX_MID from WX_ANSWER where JLBH=6403"));
        }

        [Fact]
        public void MassMessageAndItsRecipients()
        {
            Db.Exec("delete from WX_SENDMSG where JLBH=6501");
            Db.Exec("delete from WX_SENDMSGITEM where JLBH=6501");
            Db.Exec("insert into WX_SENDMSG (JLBH,NAME,TEXT) values (6501,'周末通知','本周六店庆')");
            Db.Exec("insert into WX_SENDMSGITEM (JLBH,OPENID) values (6501,'o_d4_a'),(6501,'o_d4_b')");
            Z_WX_SendMsg send = new Z_WX_SendMsg();

            DataTable to = send.Get_WX_SendMsg("6501");
            // The recipients are expected in the order they were inserted.
            Assert.Equal(new[] { "o_d4_a", "o_d4_b" }, new[] { to.Rows[0]["OPENID"], to.Rows[1]["OPENID"] });
            Assert.Equal(2, to.Rows.Count);
            // The row carries TEXT before NAME.
            Assert.Equal(new object[] { "本周六店庆", "周末通知" }, ((DataRow)Assert.Single(send.Get_WX_SendMsgGZ("6501").Rows)).ItemArray);
        }

        [Fact]
        public void SubscribeBindAndUnsubscribeMoveOneUserRow()
        {
            Db.Exec("delete from WX_USER where OPENID='o_d5_user'");
            // Clearing the WX_NO entry of BHZT is what lets the first user number be expected as
            // 700000001.
            Db.Exec("delete from BHZT where TBLNAME='WX_NO'");
            Z_WX_Statistics stat = new Z_WX_Statistics();
            string msg;

            // Each step should set the status (1, then 2, then 3) and its own time column (DJSJ,
            // KKSJ, QXSJ) on the same row, keeping the number it got at subscribe.
            Assert.True(stat.Set_WX_Subscribe(out msg, "o_d5_user"));
            Assert.Equal("1 700000001 1", UserRow("o_d5_user", "DJSJ"));
            Assert.True(stat.Set_WX_CardBind(out msg, "o_d5_user"));
            Assert.Equal("2 700000001 1", UserRow("o_d5_user", "KKSJ"));
            Assert.True(stat.Set_WX_UnSubscribe(out msg, "o_d5_user"));
            Assert.Equal("3 700000001 1", UserRow("o_d5_user", "QXSJ"));
            // The three calls must update a single row, never add one per event.
            Assert.Equal(1L, System.Convert.ToInt64(Db.Scalar("select count(*) from WX_USER where OPENID='o_d5_user'")));
        }

        [Fact]
        public void UnsubscribeOfAnUnknownOpenidAddsARow()
        {
            Db.Exec("delete from WX_USER where OPENID='o_d5_new'");
            Db.Exec("delete from BHZT where TBLNAME='WX_NO'");
            string msg;

            // Unsubscribing an openid that has no row is expected to create one, already in status
            // 3 with a fresh number.
            Assert.True(new Z_WX_Statistics().Set_WX_UnSubscribe(out msg, "o_d5_new"));
            Assert.Equal("3 700000001 1", UserRow("o_d5_new", "QXSJ"));
        }

        /// <summary>
        /// The group holds one row per openid, so count(column) is 1 when that time column is set
        /// and 0 when it is null. The column name is joined into the SQL text, so only the fixed
        /// names passed by these tests belong here.
        /// </summary>
        static string UserRow(string openid, string timeColumn)
        {
            return (string)Db.Scalar("select STATUS||' '||WX_NO||' '||count(" + timeColumn + ") from WX_USER where OPENID=:p0 group by STATUS,WX_NO", openid);
        }

        [Fact]
        public void ClicksViewsAndKeywordsAreLoggedWithTheMenuName()
        {
            Db.Exec("delete from WX_MENU where DM like 'D6%'");
            Db.Exec("delete from WX_ZLOG where OPENID='o_d6'");
            Db.Exec("delete from WX_WORD_ZLOG where OPENID='o_d6'");
            Db.Exec("insert into WX_MENU (DM,NAME,NBDM,TYPE,URL) values ('D6A','会员卡','D6_CARD',1,null),('D6B','商城','D6_SHOP',2,'http://m/d6shop')");
            Z_WX_Statistics stat = new Z_WX_Statistics();
            string msg;

            // The click log is expected to hold the menu's NBDM with its NAME. For the view, the
            // URL is matched back to row D6B, which gives "D6_SHOP 商城".
            Assert.True(stat.Set_WX_PostStatistics(out msg, "o_d6", "D6_CARD"));
            Assert.True(stat.Set_WX_PostUrl(out msg, "o_d6", "http://m/d6shop"));
            Assert.True(stat.Set_KeyWord(out msg, "6301", "积分", "我的积分", "o_d6"));
            // "DJSJ is not null" also checks that each log row got its time, and ordering by ID
            // keeps the click before the view.
            Assert.Equal("D6_CARD 会员卡,D6_SHOP 商城", Db.Scalar("select group_concat(NBDM||' '||NAME order by ID) from WX_ZLOG where OPENID='o_d6' and DJSJ is not null"));
            Assert.Equal("6301 积分 我的积分", Db.Scalar("select ASKID||' '||ASK||' '||MSG from WX_WORD_ZLOG where OPENID='o_d6' and DJSJ is not null"));
        }

        [Fact]
        public void DishListHasEveryCategoryOfTheRestaurant()
        {
            Db.Exec("delete from CY_CTXXDY where CTID in (6901,6902)");
            Db.Exec("delete from CY_CPLXDY where CTID in (6901,6902)");
            Db.Exec("insert into CY_CTXXDY (CTID) values (6901)");
            // 6911 is inserted after 6912 and is expected first, so the list is ordered by CPLXID.
            // 6913 belongs to restaurant 6902.
            Db.Exec("insert into CY_CPLXDY (CPLXID,CPLXNAME,CTID) values (6912,'热菜',6901),(6911,'凉菜',6901),(6913,'别家',6902)");
            string msg, err;
            List<WeXin.WXCaiPin> dishes;

            Assert.True(WeXin.WXCaiPin.GetMenuList(out msg, out err, out dishes, "6901"), err);
            Assert.Equal(new[] { "6911 凉菜 6901", "6912 热菜 6901" }, dishes.ConvertAll(d => d.iCPLXID + " " + d.sCPLXNAME + " " + d.iCTID));
            // With "-1" the range 6911–6913 yields 6911 and 6912 but not 6913, whose restaurant
            // 6902 has no CY_CTXXDY row.
            Assert.True(WeXin.WXCaiPin.GetMenuList(out msg, out err, out dishes, "-1"), err);
            Assert.Equal(new[] { 6911, 6912 }, dishes.FindAll(d => d.iCPLXID > 6910 && d.iCPLXID < 6914).ConvertAll(d => d.iCPLXID));
        }
    }
}
