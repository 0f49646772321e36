/*
功能说明：赠品兑换
变更纪录
Date:2013/08/20建立
*/
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.Common;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    #region   --- 赠品信息类 ---
    /// <summary>
    /// A gift category read from WX_JFLPFL by GetPromGiftBillByType; typeId holds FLID, the same
    /// value stored in GiftItem.GiftType.
    /// </summary>
    public class WXGiftType
    {
        public int typeId = 0;
        public String typeName = string.Empty;
    }
    #endregion

    /// <summary>
    /// The exchange request from the page: GiftNumber must be above 0, WXPromProc rejects when
    /// vipType no longer matches the member's card type, and WXPromProcFL overwrites billId with
    /// the active rule's GZID.
    /// </summary>
    public class WXGiftChange
    {
        public int GiftId = 0;
        public int GiftNumber = 0;
        public int billId = 0;
        public int vipType = 0;
        public int storeId = 0;
    }
    #region   --- 积分兑换赠品单类 ---
    /// <summary>
    /// One active WX_JFFLGZ_LP row chosen in GetPromGiftBill; iCLFS is what that method passes to
    /// ProcAccount as the balance mode.
    /// </summary>
    public class GiftBill
    {
        public int billId = 0;
        public int storeId = 0;
        public int iCLFS = 0;       // 券生成方式1:固定，2:随机
    }
    #endregion
    #region   ---会员积分兑换赠品JSON类---
    /// <summary>
    /// Result of the gift list pages: Point is the balance from ProcAccount, item holds the gifts
    /// and typeitem the categories; GetPromGiftBill leaves typeitem null.
    /// </summary>
    public class MyPoint
    {
        public string vipName = string.Empty;
        public List<WXGiftType> typeitem;
        public int billId = 0;
        public double Point = 0;
        public int vipType = 0;
        public int StoreId = 0;
        public string StoreName = string.Empty;
        public string Note = string.Empty;
        public string vipTypeName = string.Empty;
        public List<GiftItem> item;
    }
    /// <summary>
    /// One listed gift; GetPromGiftBill sets isok and LimitNote from the balance and ydhsl to the
    /// number of redemption rows for the gift.
    /// </summary>
    public class GiftItem
    {
        public int GiftType = 0;
        public int GiftId = 0;
        public string GiftName = string.Empty;
        public string LimitNote = string.Empty;
        public string SmallPicture = string.Empty;
        public string Picture = string.Empty;
        public string GiftNote = string.Empty;
        public double GiftPoint = 0;
        public bool isok = false;       // 是否兑换赠品，默认为不兑换
        public double lpje = 0;
        public int ydhsl=0;

    }
    #endregion

    #region   ---会员赠品列表类 ---
    /// <summary>
    /// One redemption row of the member, filled by GetPromGiftPrizeItem; iStauts holds the row's
    /// STATUS.
    /// </summary>
    public class GiftList
    {
        public string GiftName = string.Empty;
        public int GiftNumber = 0;
        public string StoreName = string.Empty;
        public DateTime VailDate = DateTime.MinValue;
        public int iStauts = 0;
    }
    #endregion
    #region   --- JSON格式---
    /// <summary>
    /// One WX_JFFLGZ coupon rule row; iYHQFS 1 makes the coupon valid for iYHQDAY days from the
    /// server date, otherwise CouponVaildDate is used.
    /// </summary>
    public class WeiXinGiftCouponRule
    {
        public int billId = 0;
        public int iCLFS = 0;
        public int iKCSYJF = 0;
        public int vipType = 0;
        public int iYHQFS = 0;
        public int CouponId = 0;
        public int iYHQDAY = 0;
        public int iJFCLFS = 0;
        public int storeId = 0;
        public DateTime CouponVaildDate = DateTime.MinValue;
        public string CouponName = string.Empty;
    }
    #endregion
    #region   --- 赠送优惠券 ---
    /// <summary>
    /// Coupon computed by GetPromPointExchangeBill: CouponMoney is rounded to two decimals and
    /// ExchangePoint holds the points to deduct.
    /// </summary>
    public class CouponNews
    {
        public string CouponName = string.Empty;
        public int billId = 0;
        public int CouponId = 0;
        public DateTime CouponValidDate = DateTime.MinValue;
        public double CouponMoney = 0;
        public double ExchangePoint = 0;
        public int iJFCLFS = 0;
        public int storeId = 0;
        public int iWXtype = 0;
    }
    #endregion
    #region   --- 会员兑换判断 ---
    public class GiftCouponSetInformation
    {
        public bool isSet = false;
        public double Point = 0;
    }
    #endregion

}
