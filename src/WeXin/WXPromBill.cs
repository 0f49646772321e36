/*
 * Data-only types with no behavior, used to carry promotion and prize data. WXUser holds two prize
 * lists, WXPrize and WXDCPrize; each WXPrize carries its WXPrizeItem entries. A WXPromBill holds
 * its WXGiftGroup entries and its WXPromBillItem entries, and each WXGiftGroup carries
 * WXGiftGroupItem and WXGiftGroupVal entries. Unset dates default to DateTime.MinValue, except
 * PrizeValidDate in WXPromBill.
 */
using System;
using System.Collections.Generic;


namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WXUser
    {
        public string WXNumber = String.Empty;

        /// <summary>
        /// item and dcitem start null, unlike WXPrize.items, so code must create them before adding
        /// entries.
        /// </summary>
        public List<WXPrize> item;

        public List<WXDCPrize> dcitem;
    }

    public class WXDCPrize
    {
        public int GiftId;
        public int GiftType;
        public double CouponMoney;
        public int Status;
        public string promName = String.Empty;
        public string GiftName = String.Empty;
        public DateTime prizeValidDate = DateTime.MinValue;
        public DateTime CouponValidDate = DateTime.MinValue;
    }

    public class WXPrize
    {
        public int Inx;
        public int GiftGroupId;
        public string GiftGroupName = String.Empty; 
        public int GiftGroupNumber;
        public int LimitGiftGroupNumber;
        public string Note = String.Empty;
        public int Val;
        public int seq;
        public int promId;
        public string promName = String.Empty;
        public DateTime prizeValidDate = DateTime.MinValue;
        public int WonNum;
        public int DJLX;
        public DateTime DJSJ=DateTime.MinValue;
        /// <summary>
        /// Created with each WXPrize, so it is empty rather than null unless reassigned.
        /// </summary>
        public List<WXPrizeItem> items = new List<WXPrizeItem>();
    }

    public class WXPrizeItem
    {
        public int GiftId;
        public int GiftType;
        public string GiftName = String.Empty; 
        public double CouponMoney;
        public DateTime CouponValidDate = DateTime.MinValue;
        public int Status;
        public int GiftNumber;
    }

    public class WXPromBill
    {

        public int BillId;
        public int BillType;
        public int RuleId;
        public string RuleName = String.Empty; 
        public int PromId;
        public int StoreId;
        public DateTime BeginTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;
        public int hyxzsl;
        /// <summary>
        /// Defaults to DateTime.MaxValue, unlike the other dates here, so an unset value compares
        /// as later than any real date.
        /// </summary>
        public DateTime PrizeValidDate = DateTime.MaxValue;
        public int LimitNumberOfSingleMember;
        public string NoteOfLimitSingleMember = String.Empty; 
        public int LimitNumberOfSingleMemberEveryDay;
        public string NoteOfLimitSingleMemberEveryDay = String.Empty;
        public int LimitNumberOfOnePromotion;
        public string NoteOfLimitOnePromotion = String.Empty;
        /// <summary>
        /// GiftGroups and Items start null and must be created before use.
        /// </summary>
        public List<WXGiftGroup> GiftGroups;
        public List<WXPromBillItem> Items;
    }

    public class WXPromBillItem
    {
        public int PromDate;
        public int LimitNumber;
        public string Note = String.Empty; 
    }

    public class WXGiftGroup
    {
        public int Inx;
        public int GiftGroupId;
        /// <summary>
        /// Spelled GiftGoupName, unlike WXPrize.GiftGroupName, so copying between the two types
        /// needs an explicit mapping.
        /// </summary>
        public string GiftGoupName = String.Empty; 
        public int GiftGroupNumber;
        public int LimitGiftGroupNumber;
        public string Note = String.Empty; 
        public List<WXGiftGroupItem> GiftGroupItems;
        /// <summary>
        /// ValList is created with each group, while GiftGroupItems starts null.
        /// </summary>
        public List<WXGiftGroupVal> ValList = new List<WXGiftGroupVal>();

    }
    public class WXGiftGroupVal
    {
        public int Val;
    }

    public class WXGiftGroupItem
    {
        public int GiftId;
        public int GiftType;
        public DateTime ValidDate = DateTime.MinValue;
        public double WonMoney;
    }
}
