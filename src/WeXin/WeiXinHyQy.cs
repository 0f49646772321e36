using System;
using System.Collections.Generic;
using BravaLia.Pub;
using System.Data.Common;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    /// <summary>
    /// 会员权益
    /// </summary>
   public class WeiXinHyQy
    {
        public string Name = string.Empty;
        /// <summary>
        /// 显示类型  0图片形式   1列表展示
        /// </summary>
        public int Type;
        public string HeadMsg = string.Empty;
        public string Img = string.Empty;
        public string LittleImg = string.Empty;        
        /// <summary>
        /// Filled by WXPromHyQyPool.CreateQyList in Xh order (the query sorts by XH).
        /// </summary>
        public List<WeiXinHyQyItem> item;//列表
    }
    public class WeiXinHyQyItem
    {
       public int Type;//图片类型  0图片 1 文字
       public int Xh;//顺序号
       public string Nr = string.Empty;
       public string Img = string.Empty;

   }
}
