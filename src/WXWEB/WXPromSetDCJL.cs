/*
 * Plain data holders: WeiXinSetDCJL pairs a jlbh number with a list of WeiXinSetDCJLitem entries,
 * each carrying an id and an nrid.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.OleDb;
using System.Collections.Generic;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class WeiXinSetDCJL
    {
        public Int32 jlbh;
        public List<WeiXinSetDCJLitem> item;
    }
    public class WeiXinSetDCJLitem
    {
        public Int32 id;
        public Int32 nrid;
    }

}
