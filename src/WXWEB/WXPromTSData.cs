/*
 * Plain data holders filled by WXPromTSProc and passed to the pages: a store entry, a complaint
 * type, a submitted complaint, a stored complaint record with its reply, and a tip text. The
 * holders have no behavior, and string fields default to empty rather than null.
 */
using System;
using System.Data.Common;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom;
using BravaLia.CrmWeb.Prom.WeXin;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class MDList
    {
        public int mdid;
        public string mdmc = string.Empty;
        public string logo = string.Empty;

        public MDList()
        {
        }
    }
    public class TSList
    {
        public int TSLXID;
        public string LXMC = string.Empty;
        public string BZ = string.Empty;

        public TSList()
        {
        }
    }
    /// <summary>
    /// 填写提问
    /// </summary>
    public class HYTSXX
    {
        public int TSLXID;
        public int MDID;
        public string sTSNR = string.Empty;
        public string PHONE = string.Empty;
        public string NAME = string.Empty;
      
        public HYTSXX()
        {
        }
    }
    /// <summary>
    /// 查看回答
    /// </summary>
    public class TSNR12
    {
        /// <summary>
        /// Filled from STATUS; records are inserted with 0, and a 0 record blocks another
        /// submission of the same type.
        /// </summary>
        public int status;
        public int iTSLX;
        public string tsnr = string.Empty;
        /// <summary>
        /// Stays DateTime.MinValue until set from the record's TSRQ.
        /// </summary>
        public DateTime TSRQ = DateTime.MinValue;
        public string CLYJ = string.Empty;
        public TSNR12()
        {
        }
    }
    /// <summary>
    /// 查看提示
    /// </summary>
    public class TSNR
    {
        public int TXLXID;
        public string sTXNR = string.Empty;
        public TSNR()
        {
        }
    }
}
