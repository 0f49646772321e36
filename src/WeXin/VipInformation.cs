/*
 * Plain data holders for a member's account view. VipInformation gathers card identity and type,
 * several numeric totals, a validity time and a list of coupons; CouponList describes one coupon.
 */
using System;
using System.Collections.Generic;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class VipInformation
    {
        public int VipId;
        public string VipNumber = string.Empty;
        public string VipName = string.Empty;
        public int VipType;
        public int status;
        public string VipTypeName = string.Empty;
        public double ye;
        public double bnljjf;
        public double wcljf;
        public double ljxfje;
        public double cjje;
        public double sjjf;
        public double zxfje;
        /// <summary>
        /// DateTime.MinValue marks a validity time that was never set.
        /// </summary>
        public DateTime VaildTime = DateTime.MinValue;
        /// <summary>
        /// Stays null until a caller assigns a list.
        /// </summary>
        public List<CouponList> CouponItem;
        public string TrackContent = string.Empty;
        public string picture = string.Empty;
        /// <summary>
        /// Holds the local time at which the object was created, not the time it is used.
        /// </summary>
        public DateTime TimeNow = DateTime.Now;
        public string openid = string.Empty;
        public string newVipTypeName = string.Empty;
    }
    public class CouponList
    {
        public int CouponId;
        public double CouponMoney;
        public string CouponName = string.Empty;
        /// <summary>
        /// DateTime.MinValue marks an unset coupon date.
        /// </summary>
        public DateTime CouponVaildDate = DateTime.MinValue;
    }
}
