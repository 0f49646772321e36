/*
 * Plain data classes with public fields and no behaviour, filled and read elsewhere in the web
 * layer. Several classes share one shape, a StoreId and StoreName plus an item list of detail
 * records. AttentionKind nests furthest, holding merchant items and LittleFlitem entries that each
 * carry their own SPDetail list. String fields start as empty strings, but no list field has an
 * initializer, so every list is null until code assigns one.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

using System.Security.Cryptography.X509Certificates;

using System.Net.Sockets;
using System.Security.Cryptography;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// 关注业种：前四个图片
    /// </summary>
    public class AttentionKind
    {
        public int KindId;
        //店ID
        public int StoreId;
        //业种名
        public string KindName = string.Empty;
        //图片路径
        public string IMG = string.Empty;
        //店名称
        public string StoreName = string.Empty;
        /// <summary>
        /// Null until assigned, so code must create the list before adding to it, or check for null
        /// before reading it.
        /// </summary>
        public List<AttentionKindItem> item;//商家列表
        /// <summary>
        /// Also null by default; each LittleFlitem holds its own SPDetail list, giving a kind, then
        /// subcategory, then product nesting.
        /// </summary>
        public List<LittleFlitem> itemFL;
    }

    public class AttentionKindItem
    {
        public int LogoCode;
        public int KindId;
        public string CompanyCode = string.Empty;
        public string LogoName = string.Empty;
        /// <summary>
        /// 收藏数
        /// </summary>
        public int SCRS;
        public string Picture = string.Empty;
        public string Content = string.Empty;
        public string LogoPicture = string.Empty;
        public string Address = string.Empty;
        public string Phone = string.Empty;
        public string Ip = string.Empty;
        /// <summary>
        /// Starts at -1 instead of the int default of 0, so a status that was never set differs
        /// from one set to 0.
        /// </summary>
        public int status = -1;
        public string sbjj = string.Empty;//商家简介
    }

    public class LittleFlitem
    {
        public int XFLID;
        public string XFLMC = string.Empty;
        public string IMG = string.Empty;
        public int FLID;

        /// <summary>
        /// No initializer, so this list is null until filled, like the other item lists.
        /// </summary>
        public List<SPDetail> item;
    }

    /// <summary>
    /// Pairs a store with AttentionKindItem records, reusing the same item type as
    /// AttentionKind.item.
    /// </summary>
    public class MyAttrntion
    {
        public int StoreId;
        public string StoreName = string.Empty;
        public List<AttentionKindItem> item;
    }

    /// <summary>
    /// Same store-plus-list shape as MyAttrntion, but its items are SPDetail records.
    /// </summary>
    public class SPList
    {
        public int StoreId;
        public string StoreName = string.Empty;
        public List<SPDetail> item;
    }

    public class SPDetail
    {
        public int Love;//app中使用",积分
        public int SPID;
        public int SCRS;
        public int SBID;
        /// <summary>
        /// Held as an int rather than a bool, so any value other than 0 or 1 passes through
        /// unchecked.
        /// </summary>
        public int isLove;
        public string CompanyCode = string.Empty;
        public string SPCode = string.Empty;
        public string SPName = string.Empty;
        public string Picture = string.Empty;
        public string Content = string.Empty;
        public string LogoPicture = string.Empty;
        public string Address = string.Empty;
        public string Phone = string.Empty;
        /// <summary>
        /// Kept as a string, so any parsing or formatting of the amount is left to the code that
        /// fills or reads it.
        /// </summary>
        public string Money = string.Empty;
        public string Ip = string.Empty;
        public string StoreName = string.Empty;
        /// <summary>
        /// Defaults to -1, as in AttentionKindItem.
        /// </summary>
        public int status = -1;
        public string SBMC = string.Empty;
        public string SPCS = string.Empty;
    }

    /// <summary>
    /// Store-plus-list shape again, with LCdetail entries in the list.
    /// </summary>
    public class LClist
    {
        public int StoreId;
        public string StoreName = string.Empty;
        public List<LCdetail> item;
    }

    public class LCdetail
    {
        public int lcid;
        public string name = string.Empty;
        public string picture = string.Empty;
        public string content = string.Empty;
    }

    /// <summary>
    /// 铭店楼层的的分类
    /// </summary>
    public class LCFL
    {
        public int mdid;
        public int flid;
        public int inx;
        public string flmc = string.Empty;
        public string IMG = string.Empty;
    }

    /// <summary>
    /// Shares mdid, sbdm, sbmc, logo and shdm with LCSBFL; this class adds lcname and lcimg, while
    /// LCSBFL adds flid.
    /// </summary>
    public class LCSB
    {
        public int mdid;
        public int sbdm;
        public string sbmc = string.Empty;
        public string logo = string.Empty;
        public string shdm = string.Empty;
        //铭店楼层名称
        public string lcname = string.Empty;
        public string lcimg = string.Empty;
    }

    public class LCSBFL
    {
        public int mdid;
        public int flid;
        public int sbdm;
        public string sbmc = string.Empty;
        public string logo = string.Empty;
        public string shdm = string.Empty;
    }

    /// <summary>
    /// Holds both xflid and flid, matching the XFLID and FLID pair in LittleFlitem, so one record
    /// carries both levels.
    /// </summary>
    public class FLSB
    {
        public int sbid;
        public int xflid;
        public int flid;
        public int scrs;
        public string sbmc = string.Empty;
        public string img = string.Empty;
        public string logo = string.Empty;
        public string xflmc = string.Empty;
    }

    /// <summary>
    /// Lower-case counterpart of SPDetail fields; spjg is a string, like SPDetail.Money.
    /// </summary>
    public class SBSP
    {
        public int spid;
        public int scrs;
        public string spdm = string.Empty;
        public string spmc = string.Empty;
        public string img = string.Empty;
        public string logo = string.Empty;
        public string content = string.Empty;
        public string spjg = string.Empty;
        public string dz = string.Empty;
        public string phone = string.Empty;
        public string ip = string.Empty;
        public string spjc = string.Empty;
    }

    public class MDLCdetail
    {
        public int mdid;
        public int inx;
        public string name = string.Empty;
        public string describe = string.Empty;
        public string img = string.Empty;
    }

    /// <summary>
    /// Holds only xflmc and no id, so it cannot be matched back to a LittleFlitem by id.
    /// </summary>
    public class XFLXX
    {
        public string xflmc = string.Empty;
    }
}
