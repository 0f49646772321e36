/*
 * Checks the numbering helpers, the lookup of a store by its code, and the label and dropdown
 * helpers of Global_Variables, all against the database.
 */
using System.Data;
using Xunit;

namespace BravaLia.CrmWeb.Prom.Tests
{
    [Collection("db")]
    public class PlatformTests
    {
        [Fact]
        public void GetSeqCountsUpFromOneUnderTheDatabaseId()
        {
            // Clearing the BHZT rows for the T_SEQ names restarts every counter this test uses.
            Db.Exec("delete from BHZT where TBLNAME like 'T_SEQ%'");
            // GetSeq puts 7 ahead of an eight-digit counter: 7 × 100000000 + 1. GetSeq_CD below
            // gives the bare counter.
            Assert.Equal(700000001, SeqGenerator.GetSeq("T_SEQ"));
            Assert.Equal(700000002, SeqGenerator.GetSeq("T_SEQ"));
            Assert.Equal(1, SeqGenerator.GetSeq_CD("T_SEQ_CD"));
            Assert.Equal(2, SeqGenerator.GetSeq_CD("T_SEQ_CD"));
            // GetSeq2 adds 7 to a counter that steps by the given 5: 12, then 17.
            Assert.Equal(7 + 5, SeqGenerator.GetSeq2("T_SEQ2", 5));
            Assert.Equal(7 + 10, SeqGenerator.GetSeq2("T_SEQ2", 5));
            // With an explicit 3 and a step of 10: 300000000 + 10, then + 20.
            Assert.Equal(300000010, SeqGenerator.GetSeq("CRMDB", 3, "T_SEQ3", 10));
            Assert.Equal(300000020, SeqGenerator.GetSeq("CRMDB", 3, "T_SEQ3", 10));
        }

        [Fact]
        public void StoreNotYetUploadedStaysUnfoundUntilItHasAnId()
        {
            Db.Exec("delete from MDDY where MDDM='A1M0'");
            // A store row whose MDID is 0 is treated as not yet uploaded.
            Db.Exec("insert into MDDY (MDID,SHDM,MDDM) values (0,'S0','A1M0')");
            try
            {
                WeXin.CrmStoreInfo store = new WeXin.CrmStoreInfo { StoreCode = "A1M0" };
                string msg;
                Assert.False(WeXin.WXServerPlatform.GetStoreInfo(out msg, store));
                // Asked twice, it is still not found, so the miss is not kept and the id set later
                // is picked up.
                Assert.False(WeXin.WXServerPlatform.GetStoreInfo(out msg, store));
                Assert.Equal("门店代码 A1M0 还没有上传到 CRM 库", msg);
                Db.Exec("update MDDY set MDID=6801 where MDDM='A1M0'");
                Assert.True(WeXin.WXServerPlatform.GetStoreInfo(out msg, store));
                // StoreId comes from MDID and Company from SHDM.
                Assert.Equal("6801 S0", store.StoreId + " " + store.Company);
            }
            finally
            {
                Db.Exec("delete from MDDY where MDDM='A1M0'");
            }
        }

        [Fact]
        public void LabelsAndDropdowns()
        {
            Global_Variables g = new Global_Variables();
            Assert.Equal("消费", g.typeCZK_CLLX_JK(Global_Variables.CZK_CLLX_XF));
            Assert.Equal("无效卡", g.typeHYK_STATUSStatName(Global_Variables.HYXX_STATUS_KX));
            // A status with no label gives empty text.
            Assert.Equal("", g.typeHYK_STATUSStatName(11));
            DataTable status = g.Get_CBL_HYK_STATUS_DATE();
            Assert.Equal("-4", status.Rows[0]["id"]);
            Assert.Equal("0", g.Get_CBL_CZK_CLLX_DATE().Rows[0]["id"]);
        }
    }
}
