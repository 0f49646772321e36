/*
 * Holds one sign-in rule for a member type together with its per-count items. FindRulItem returns
 * the first item that matches both the member type and the count exactly, or null.
 */
using System.Collections.Generic;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WeiXinSignRule
    {
        public int BillId;//规则编号
        public int VipType;//会员类型
        public double Point;//基础分值
        public List<WeiXinSinRuleItem> item;

        /// <summary>
        /// 获取会员类型的签到规则明细。
        /// </summary>
        /// <param name="VipType">会员类型</param>
        /// <param name="Count">连续签到天数</param>
        /// <returns></returns>
        public WeiXinSinRuleItem FindRulItem(int VipType, int Count)
        {
            // A null item list or no exact match gives null; for example Count 4 returns null when
            // only items for 3 and 5 exist.
            if (item != null)
            {
                foreach (WeiXinSinRuleItem Item in item)
                {
                    if (Item.VipType == VipType && Item.Count == Count)
                    {
                        return Item;
                    }
                }
            }
            return null;
        }
    }

    public class WeiXinSinRuleItem
    {
        public int VipType;//会员类型
        public int Count;//签到天数
        public double Point;
    }
}
