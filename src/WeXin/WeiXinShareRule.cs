/*
 * Plain record for one share-with-gift rule: limits per member, per member per day and per
 * promotion, the gift it grants, a coupon amount, dates and a note. It has no behaviour of its
 * own.
 */
using System;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WeiXinShareRule
    {
        public int BillId;

        public string Name = string.Empty;

        public int LimitNumberOfSingleMember;

        public int LimitNumberOfSingleMemberEveryDay;

        public int LimitNumberOfOnePromotion;

        public int GiftId;

        public int GiftType;

        public double CouponMoney;

        public DateTime prizeValidDate = DateTime.MinValue;

        public string Note = string.Empty;

        public DateTime CouponValidDate = DateTime.MinValue;
    }
}
