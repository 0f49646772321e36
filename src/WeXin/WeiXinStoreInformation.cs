/*
 * Carries one store's details, filled from WX_MDDY by WXPromStorePool.CreateStoreList.
 */
using System;

namespace BravaLia.CrmWeb.Prom.WeXin
{
    /// <summary>
    /// 微信门店详细信息
    /// </summary>
    public class WeiXinStoreInformation
    {
        /// <summary>
        /// GetStoreDetail looks stores up by this field.
        /// </summary>
        public int StoreId;
        public string StoreName = String.Empty;
        public string Picture = String.Empty;//门店图片
        public string Address = String.Empty;
        public string Subway = String.Empty;
        public string Drive = String.Empty;
        public string Bus = String.Empty;
        public string Times = String.Empty;
        public string Phone = String.Empty;
        public string Park = String.Empty;
        public string Yhxx = String.Empty;
        public string Pay = String.Empty;
        public string Ip = String.Empty;
        public string Content = String.Empty;
        /// <summary>
        /// MapLat and MapLen are 0 until they are set; they are read from the LAT and LEN columns.
        /// </summary>
        public double MapLat;
        public double MapLen;
        public string MapContent = String.Empty;
        public string MapTitle = String.Empty;
    }
}
