using System;
using System.Collections.Generic;
using System.Data.Common;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// 新品活动预约(新品,店铺)
    /// </summary>
    public class NewActivity
    {
        /// <summary>
        /// 品牌请求id
        /// </summary>
        public int StoreId;

        /// <summary>
        /// 品牌请求name
        /// </summary>
        public string StoreName = string.Empty;

        /// <summary>
        /// 列表
        /// </summary>
        public List<NewActivityItem> item;
    }
    /// <summary>
    /// 列表
    /// </summary>
    public class NewActivityItem
    {
        /// <summary>
        /// 请求id
        /// </summary>
        public int Id;

        /// <summary>
        /// 类型1新品预约 2门店活动
        /// </summary>
        public int Type;

        /// <summary>
        /// 活动名称
        /// </summary>
        public string Name = string.Empty;

        /// <summary>
        /// 图片
        /// </summary>
        public string Img = string.Empty;

        /// <summary>
        /// 活动地点
        /// </summary>
        public string Address = string.Empty;

        /// <summary>
        /// 活动内容
        /// </summary>
        public string Content = string.Empty;

        /// <summary>
        /// 活动时间
        /// </summary>
        public string Times = string.Empty;

        /// <summary>
        /// 描述
        /// </summary>
        public string Desctibe = string.Empty;
    }

    /// <summary>
    /// 体验店(新品,店铺)
    /// </summary>
    public class Company
    {
        /// <summary>
        /// 厂商请求StoreId
        /// </summary>
        public int StoreId;

        /// <summary>
        /// 厂商请求name
        /// </summary>
        public string StoreName = string.Empty;

        /// <summary>
        /// 列表
        /// </summary>
        public List<CompanyItem> item;
    }
    /// <summary>
    /// 体验店列表
    /// </summary>
    public class CompanyItem
    {
        /// <summary>
        /// id请求
        /// </summary>
        public int Id;

        public string StoreName = string.Empty;

        /// <summary>
        /// 体验店名称
        /// </summary>
        public string CompanyName = string.Empty;

        /// <summary>
        /// 类型1厂商2专柜
        /// </summary>
        public int shlx;

        /// <summary>
        /// 体验店logo
        /// </summary>
        public string CompanyLittleImg = string.Empty;

        /// <summary>
        /// 体验店纬度
        /// </summary>
        public double lat;
        /// <summary>
        /// 体验店经度
        /// </summary>
        public double len;
        /// <summary>
        /// 菜的单价
        /// </summary>
        public double rjdj;

        /// <summary>
        /// 人数
        /// </summary>
        public int scrs;

        /// <summary>
        /// 体验店图片
        /// </summary>
        public string Img = string.Empty;

        /// <summary>
        /// 体验店简介
        /// </summary>
        public string Content = string.Empty;

        /// <summary>
        /// 体验店地址
        /// </summary>
        public string Address = string.Empty;

        /// <summary>
        /// 体验店电话
        /// </summary>
        public string Phone = string.Empty;

        /// <summary>
        /// 体验店到本机的距离
        /// </summary>
        public string Ip = string.Empty;
        
        /// <summary>
        /// 1表示点过，2表示没点过
        /// </summary>
        public int isLove;
        
        public string title = string.Empty;

        public string hdzt = string.Empty;

        public string yysj = string.Empty;

        public string maptitle = string.Empty;

        public string mapcontent = string.Empty;

        public string yhhdjs = string.Empty;
        
        /// <summary>
        /// The item list is never created by this class, so it is null until a caller assigns it.
        /// </summary>
        public List<ItemAct> item;

        public string Name = string.Empty;

        public string Img_NK = string.Empty;

        public string NR = string.Empty;

        public int Type;
    }

    public class ItemAct
    {
        public int id;
        public int hdid;
        public string hdmc = string.Empty ;
        public string hdnr = string.Empty;
    }
}
