/*
 * Serves the data behind a WeChat store guide from the CRMDB connection: floors of a store,
 * categories and sub-categories, the WX_SB brands and WX_SP products under them, per-user follow
 * rows and like counters. Every public method follows the same shape. It sets its out values to
 * empty defaults, opens its own connection, builds SQL in one reused StringBuilder and DbCommand,
 * and closes the connection in a finally block. Success means msg is empty: a user-facing text
 * goes into msg and diagnostic detail into ErrorMsg. Methods keyed by openId find the store
 * through WX_USER, and some fall back to the lowest WX_MDID in WX_MDDY. The write methods read the
 * current state first, then change rows inside one transaction that commits only while msg is
 * still empty.
 */
using System;
using System.Text;
using System.Configuration;
using System.Data.Common;
using System.Collections.Generic;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;
namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Static class with no instance state; each call owns its connection, command and builder, so
    /// calls share nothing in this class but the configuration flag below.
    /// </summary>
    public class WXAttentionProc
    {
        /// <summary>
        /// Read once, when the class is first used. Convert.ToBoolean returns false when the
        /// setting is missing (null) and throws FormatException for text other than true or false,
        /// which surfaces as a type initialization failure on the first call. The flag is passed
        /// with a length limit to every DbUtils.GetString call that takes one, and to the one
        /// string-parameter call in this class.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

        /// <summary>
        /// Returns the floors of the caller's store from WX_MDLCDEF in INX order. The store comes
        /// from WX_USER for openId; when that yields 0, the lowest WX_MDID in WX_MDDY is used
        /// instead. If both yield 0, the list stays empty and the method still returns true. LClist
        /// is created before any database work, so callers get an empty, non-null list on every
        /// failure path.
        /// </summary>
        public static bool GetLCList(out string msg, out string ErrorMsg, out List<MDLCdetail> LClist,string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            LClist = new List<MDLCdetail>();
            // Each call gets its own connection for the "CRMDB" entry from CyDbConnManager and
            // closes it itself; nothing is kept between calls.
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                // A failure to open is recorded in msg rather than thrown. The non-empty msg then
                // skips every query below, and the finally that closes the connection is never
                // entered.
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            // Every later step is gated on msg, so the string doubles as the error flag for the
            // rest of the method.
            if (msg.Length == 0)
            {
                try
                {
                    int mdid = 0;
                    strSql.Length = 0;
                    // QuoteSql doubles embedded single quotes before the value is placed between
                    // quotes, so O'x becomes 'O''x'. A null openId appends nothing, and the
                    // literal becomes ''.
                    strSql.Append(" select WX_MDID from WX_USER where OPENID='").Append(QuoteSql(openId)).Append("' ");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    // With several WX_USER rows for one openId, the loop keeps the value from the
                    // last row returned, and the query does not fix that order.
                    while (dataReader.Read())
                    {
                        mdid = DbUtils.GetInt(dataReader, 0);
                    }
                    // Each reader is closed before the next ExecuteReader on the same command and
                    // connection. ADO.NET providers such as SqlClient without MARS refuse a second
                    // open reader on one connection, so this order must be kept.
                    dataReader.Close();

                    // A value of 0 covers both "no WX_USER row" and a row whose WX_MDID reads as
                    // 0.
                    if (mdid == 0)
                    {
                        strSql.Length = 0;
                        // This is the fallback store. ORDER BY WX_MDID with a single Read picks
                        // the smallest id, so stores 3, 7 and 12 give 3.
                        strSql.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            mdid = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();

                    }

                    

                    if (mdid > 0)
                    {
                        strSql.Length = 0;
                        // The join to WX_MDDY keeps only floors of a store that has a WX_MDDY row.
                        // mdid is an int, so it is appended without quoting. Rows are ordered by
                        // INX, not LCID.
                        strSql.Append(" select  A.WX_MDID,A.LCID,A.NAME,A.IMG from WX_MDLCDEF A,WX_MDDY B where B.WX_MDID=A.WX_MDID and A.WX_MDID=").Append(mdid).Append(" order by A.INX ");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        while (dataReader.Read())
                        {
                            MDLCdetail fl = new MDLCdetail();
                            fl.mdid = DbUtils.GetInt(dataReader, 0);
                            // inx is filled from column 1, which is LCID, not INX, so consumers of
                            // MDLCdetail.inx receive the floor id.
                            fl.inx = DbUtils.GetInt(dataReader, 1);
                            fl.name = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 30);
                            fl.img = DbUtils.GetString(dataReader, 3);
                            LClist.Add(fl);
                        }
                        dataReader.Close();
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    // A MyDbException is reported without SQL. Any other exception also gets the
                    // current CommandText appended. That is the last statement assigned, not
                    // necessarily the one that failed, for example when SqlNumber throws while the
                    // next statement is still being built. Every method below repeats this
                    // handling.
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    // Runs on every path once the connection has opened.
                    dbConn.Close();
                }
            }
            // Returns true only when no step set msg; LClist may still be empty on success.
            return msg.Length == 0;
        }

        // 获取楼层上的服务品牌
        public static bool GetLCFLsb(out string msg, out string ErrorMsg, out List<LCSBFL> ListLCFLSB, string mdid,string inx,string flid)
        {
            // Lists WX_SB rows that WX_LCSB places on floor inx of store mdid and that belong to
            // category flid. All three ids must parse as integers; otherwise SqlNumber throws and
            // the catch turns that into the generic processing error. An empty mdid returns false
            // with the choose-store message and an empty ErrorMsg.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ListLCFLSB = new List<LCSBFL>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {

                    

                    // A null mdid throws here, inside the try. It ends as the generic processing
                    // error rather than the choose-store message.
                    if (mdid.Length > 0)
                    {
                        strSql.Length = 0;
                        // SqlNumber normalizes the text through long.Parse, so " 007" becomes 7.
                        // It throws for "", "3a" or values beyond the long range.
                        strSql.Append(" select B.MDID,A.SBID,A.SBMC,A.FLID,A.LOGO from WX_SB A,WX_LCSB B where B.MDID=").Append(SqlNumber(mdid)).Append(" ");
                        strSql.Append(" and B.LCID=").Append(SqlNumber(inx)).Append(" and A.FLID=").Append(SqlNumber(flid)).Append(" and A.SBID=B.SBID ");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        while (dataReader.Read())
                        {
                            LCSBFL fl = new LCSBFL();
                            fl.mdid = DbUtils.GetInt(dataReader, 0);
                            // sbdm holds the numeric SBID from column 1.
                            fl.sbdm = DbUtils.GetInt(dataReader, 1);
                            fl.sbmc = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 30);
                            fl.flid = DbUtils.GetInt(dataReader, 3);
                            fl.logo = DbUtils.GetString(dataReader, 4);
                            ListLCFLSB.Add(fl);
                        }
                        dataReader.Close();
                    }
                    else
                    {
                        msg = "请选择门店！";
                        // Returning from inside the try still runs the finally, so the connection
                        // is closed; ErrorMsg stays empty on this path.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }


        // 获取楼层
        public static bool GetLCSB(out string msg, out string ErrorMsg, out List<LCSB> ListLCSB, string mdid, string inx)
        {
            // Lists the WX_SB rows placed on floor inx of store mdid, each carrying the floor's
            // name and image from WX_MDLCDEF. No ORDER BY is given, so row order is whatever the
            // database returns. Empty mdid and non-numeric ids are handled as in GetLCFLsb.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ListLCSB = new List<LCSB>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (mdid.Length > 0)
                    {
                        strSql.Length = 0;
                        strSql.Append(" select B.MDID,A.SBID,A.SBMC,A.LOGO,C.NAME,C.IMG from WX_SB A,WX_LCSB B,WX_MDLCDEF C where B.MDID=").Append(SqlNumber(mdid)).Append(" ");
                        // WX_MDLCDEF is joined on LCID and on the store, so every brand row
                        // repeats the name and image of this store's floor.
                        strSql.Append(" and B.LCID=").Append(SqlNumber(inx)).Append(" and A.SBID=B.SBID and B.LCID=C.LCID and C.WX_MDID=B.MDID");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        while (dataReader.Read())
                        {
                            LCSB fl = new LCSB();
                            fl.mdid = DbUtils.GetInt(dataReader, 0);
                            fl.sbdm = DbUtils.GetInt(dataReader, 1);
                            fl.sbmc = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 30);
                            fl.logo = DbUtils.GetString(dataReader, 3);
                            // The floor name and image are read with a 200 limit, against 30 for
                            // the brand name above.
                            fl.lcname = DbUtils.GetString(dataReader, 4, V_CrmDbCharSetIsNotChinese, 200);
                            fl.lcimg = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                            ListLCSB.Add(fl);
                        }
                        dataReader.Close();
                    }
                    else
                    {
                        msg = "请选择门店！";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }



        /// <summary>
        /// Builds one category view for flid: the WX_FL header, its WX_SB rows in INX order each
        /// with a follower count, and its sub-categories from WX_XFL. A flid with no WX_FL row
        /// still returns true, with default header fields and whatever brand and sub-category rows
        /// match. For N brands the method runs 3 + N queries on one connection.
        /// </summary>
        public static bool GetDFLSB(out string msg, out string ErrorMsg, out AttentionKind AttentionKind, string flid)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            AttentionKind = new AttentionKind();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append("select distinct C.FLID,C.FLMC,C.IMG from WX_FL C where C.FLID=").Append(SqlNumber(flid));
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    // DISTINCT with a single Read uses only the first row; if FLID repeats in
                    // WX_FL, which row wins is not fixed.
                    if (dataReader.Read())
                    {
                        AttentionKind.KindId = DbUtils.GetInt(dataReader, 0);
                        AttentionKind.KindName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        AttentionKind.IMG = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dataReader.Close();

                    // The check does not assume whether the AttentionKind constructor creates
                    // item; either way, the Add calls below and the callers never meet a null
                    // list.
                    if (AttentionKind.item == null)
                    {
                        AttentionKind.item = new List<AttentionKindItem>();
                    }
                    strSql.Length = 0;
                    strSql.Append(" select SBID,SBMC,IMG,CONTENT,LOGO,DZ,PHONE,IP from WX_SB ");
                    strSql.Append(" where FLID=").Append(SqlNumber(flid)).Append(" order by INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        AttentionKindItem fl = new AttentionKindItem();
                        fl.LogoCode = DbUtils.GetInt(dataReader, 0);
                        fl.LogoName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        fl.Picture = DbUtils.GetString(dataReader, 2);
                        // Content is read with a 100000 limit, far above the other text columns.
                        fl.Content = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 100000);
                        fl.LogoPicture = DbUtils.GetString(dataReader, 4);
                        fl.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        fl.Phone = DbUtils.GetString(dataReader, 6);
                        fl.Ip = DbUtils.GetString(dataReader, 7);
                        AttentionKind.item.Add(fl);
                    }
                    dataReader.Close();

                    // One count query runs per brand, after the reader above is closed. SCRS
                    // counts rows from any openId with STATUS 0, the value a new row receives in
                    // SetWX_Attention. For example, three STATUS 0 rows and one STATUS 1 row give
                    // 3.
                    for (int i = 0; i < AttentionKind.item.Count; i++)
                    {

                        strSql.Length = 0;
                        strSql.Append(" select count(*)");
                        // LogoCode is an int read from the database, so it goes into the SQL
                        // without SqlNumber.
                        strSql.Append(" from WX_SBDYJL where SBID=").Append(AttentionKind.item[i].LogoCode);
                        strSql.Append(" and STATUS=0");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            AttentionKind.item[i].SCRS = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();

                    }


                    if (AttentionKind.itemFL == null)
                    {
                        AttentionKind.itemFL = new List<LittleFlitem>();
                    }
                    strSql.Length = 0;
                    // Unlike Getlcxfl, this query has no ORDER BY. DISTINCT lists a sub-category
                    // linked to the category through several WX_XFL_ITEM rows once.
                    strSql.Append(" select distinct A.XFLID,A.XFLMC,A.IMG,B.FLID from WX_XFL A,WX_XFL_ITEM B where A.XFLID=B.XFLID and B.FLID=").Append(SqlNumber(flid));
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        LittleFlitem fl = new LittleFlitem();
                        fl.XFLID = DbUtils.GetInt(dataReader, 0);
                        fl.XFLMC = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        fl.IMG = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        fl.FLID = DbUtils.GetInt(dataReader, 3);
                        AttentionKind.itemFL.Add(fl);
                    }
                    dataReader.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        // 通过小分类ID获取分类服务品牌
        public static bool GetFLSB(out string msg, out string ErrorMsg, out List<FLSB> ListFLSB, string xflid)
        {
            // Lists brands linked to sub-category xflid through WX_XFL_ITEM, in WX_SB.INX order,
            // each with its follower count. The join yields one row per WX_XFL_ITEM link, so a
            // brand linked twice to the same sub-category appears twice, each with its own count
            // query. flid comes from the link row, not from WX_SB.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ListFLSB = new List<FLSB>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append(" select A.SBID,A.SBMC,A.IMG,A.LOGO,B.XFLID,B.XFLMC,C.FLID from WX_SB A,WX_XFL B,WX_XFL_ITEM C where A.SBID=C.SBID and B.XFLID=C.XFLID and B.XFLID=").Append(SqlNumber(xflid));
                    strSql.Append(" order by A.INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        FLSB fl = new FLSB();
                        fl.sbid = DbUtils.GetInt(dataReader, 0);
                        fl.sbmc = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        fl.img = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        fl.logo = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        fl.xflid = DbUtils.GetInt(dataReader, 4);
                        fl.xflmc = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        fl.flid = DbUtils.GetInt(dataReader, 6);
                        ListFLSB.Add(fl);
                    }
                    dataReader.Close();
                    // N brands cost N extra queries; the counts follow the same STATUS 0 rule as
                    // GetDFLSB.
                    for (int i = 0; i < ListFLSB.Count; i++)
                    {
                        strSql.Length = 0;
                        strSql.Append(" select count(*)");
                        strSql.Append(" from WX_SBDYJL where SBID=").Append(ListFLSB[i].sbid);
                        strSql.Append(" and STATUS=0");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            ListFLSB[i].scrs = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();

                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }


        /// <summary>
        /// Reads only the header of category flid (id, name, image), without brands or
        /// sub-categories. A missing row leaves the defaults and still returns true; a non-numeric
        /// flid ends as the processing error.
        /// </summary>
        public static bool GetFLbyID(out string msg, out string ErrorMsg, out AttentionKind AttentionKind, string flid)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            AttentionKind = new AttentionKind();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append(" select FLID,FLMC,IMG from WX_FL where FLID=").Append(SqlNumber(flid));
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        AttentionKind.KindId = DbUtils.GetInt(dataReader, 0);
                        AttentionKind.KindName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        AttentionKind.IMG = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dataReader.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }




        
        /// <summary>
        /// Reads only the name of sub-category xflid into a new XFLXX; other XFLXX members keep
        /// their defaults. A missing row still counts as success.
        /// </summary>
        public static bool GetXFLbyID(out string msg, out string ErrorMsg, out XFLXX XFLXX, string xflid)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            XFLXX = new XFLXX();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append(" select XFLMC from WX_XFL where XFLID=").Append(SqlNumber(xflid));
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        XFLXX.xflmc = DbUtils.GetString(dataReader, 0, V_CrmDbCharSetIsNotChinese, 100);
                    }
                    dataReader.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        //后台选择服务品牌列表
        public static bool GetSBSP(out string msg, out string ErrorMsg, out List<SBSP> ListSBSP,string sbid)
        {
            // Lists the WX_SP products of brand sbid in INX order. Each gets scrs, the number of
            // WX_SPDYJL rows for that product with STATUS 0, from one query per product. Every
            // text column is read with the charset flag and a 200 limit, except spdm at 100.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ListSBSP = new List<SBSP>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append(" select SPID,SPDM,SPMC,IMG,LOGO,CONTENT,SPJG,DZ,PHONE,IP,SPJC from WX_SP where SBID=").Append(SqlNumber(sbid));
                    strSql.Append(" order by INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        SBSP fl = new SBSP();
                        fl.spid = DbUtils.GetInt(dataReader, 0);
                        fl.spdm = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 100);
                        fl.spmc = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        fl.img = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        fl.logo = DbUtils.GetString(dataReader, 4, V_CrmDbCharSetIsNotChinese, 200);
                        fl.content = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        fl.spjg = DbUtils.GetString(dataReader, 6, V_CrmDbCharSetIsNotChinese, 200);
                        fl.dz = DbUtils.GetString(dataReader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        fl.phone = DbUtils.GetString(dataReader, 8, V_CrmDbCharSetIsNotChinese, 200);
                        fl.ip = DbUtils.GetString(dataReader, 9, V_CrmDbCharSetIsNotChinese, 200);
                        fl.spjc = DbUtils.GetString(dataReader, 10, V_CrmDbCharSetIsNotChinese, 200);
                        ListSBSP.Add(fl);
                    }
                    dataReader.Close();
                    for (int i = 0; i < ListSBSP.Count; i++)
                    {
                        strSql.Length = 0;
                        strSql.Append(" select count(*)");
                        // spid comes from the integer column read above, so no parsing is needed
                        // here.
                        strSql.Append(" from WX_SPDYJL where SPID=").Append(ListSBSP[i].spid);
                        strSql.Append(" and STATUS=0");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            ListSBSP[i].scrs = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();

                    }

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }




        


        // 通过楼层ID和门店ID获取获取楼层上面的服务分类 
        public static bool Getlcfl(out string msg, out string ErrorMsg, out List<LCFL> ListLCFL, string inx, string mdid)
        {
            // Lists the categories present on floor inx of store mdid, derived from the brands
            // placed there: WX_LCSB gives the brands, WX_SB their FLID and WX_FL the category
            // name. There is no DISTINCT, so a category with three brands on the floor yields
            // three entries, ordered by FLID. An empty mdid returns the choose-store message.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            ListLCFL = new List<LCFL>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (mdid.Length > 0)
                    {
                        strSql.Length = 0;
                        strSql.Append(" select A.MDID,A.LCID,B.FLID,B.FLMC,C.IMG from WX_LCSB A,WX_FL B,WX_SB C ");
                        // C.IMG is the brand's image from WX_SB, so each repeated category entry
                        // carries the picture of a different brand.
                        strSql.Append(" where A.MDID=").Append(SqlNumber(mdid)).Append(" and A.LCID=").Append(SqlNumber(inx)).Append(" and A.SBID=C.SBID and C.FLID=B.FLID order by B.FLID");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        while (dataReader.Read())
                        {
                            LCFL fl = new LCFL();
                            fl.mdid = DbUtils.GetInt(dataReader, 0);
                            fl.inx = DbUtils.GetInt(dataReader, 1);
                            fl.flid = DbUtils.GetInt(dataReader, 2);
                            fl.flmc = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 50);
                            fl.IMG = DbUtils.GetString(dataReader, 4, V_CrmDbCharSetIsNotChinese, 200);
                            ListLCFL.Add(fl);
                        }
                        dataReader.Close();
                    }
                    else
                    {
                        msg = "请选择门店！";
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        //通过大类ID获取小分类
        public static bool Getlcxfl(out string msg, out string ErrorMsg, out List<LittleFlitem> LittleFlitem,  string flid)
        {
            // Lists sub-categories linked to category flid through WX_XFL_ITEM, ordered by the
            // sub-category's INX. A.INX is selected but never read, because with DISTINCT common
            // databases require the ORDER BY column in the select list. B.FLID is fixed by the
            // filter and the other columns come from WX_XFL, so each sub-category appears once.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            LittleFlitem = new List<LittleFlitem>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {

                    strSql.Length = 0;
                    strSql.Append(" select distinct A.XFLID,A.XFLMC,A.IMG,B.FLID,A.INX from WX_XFL A,WX_XFL_ITEM B where A.XFLID=B.XFLID");
                    strSql.Append(" and B.FLID=").Append(SqlNumber(flid));
                    strSql.Append(" order by A.INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        LittleFlitem fl = new LittleFlitem();
                        fl.XFLID = DbUtils.GetInt(dataReader, 0);
                        fl.XFLMC = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        fl.IMG = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        fl.FLID = DbUtils.GetInt(dataReader, 3);
                        LittleFlitem.Add(fl);
                    }
                    dataReader.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        //查看楼层小分类下所属的服务品牌门店
        public static bool Getxflsp(out string msg, out string ErrorMsg, out LittleFlitem LittleFlitem, string xflid, string openId)
        {
            // Loads sub-category xflid and every WX_SP product whose brand WX_XFL_ITEM links to
            // it. Each product comes with its follower count and the caller's own follow status. A
            // product appears once per matching WX_XFL_ITEM row of its brand. For N products the
            // method runs 2 + 2N queries.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            LittleFlitem = new LittleFlitem();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    if (LittleFlitem.item == null)
                    {
                        LittleFlitem.item = new List<SPDetail>();
                    }
                    strSql.Length = 0;
                    strSql.Append(" select distinct A.XFLID,A.XFLMC,A.IMG from WX_XFL A where A.XFLID=").Append(SqlNumber(xflid));
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        LittleFlitem.XFLID = DbUtils.GetInt(dataReader, 0);
                        LittleFlitem.XFLMC = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        LittleFlitem.IMG = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dataReader.Close();

                    strSql.Length = 0;
                    // The null-replacing function name comes from CyDbSystem for this connection,
                    // so a NULL CS reads as 0 in Love.
                    strSql.Append(" select a.SHDM,a.SPDM,a.SPMC,a.IMG,a.CONTENT,a.DZ,a.PHONE,a.SPJG,a.IP,").Append(CyDbSystem.GetIsNullFuncName(dbConn)).Append("(a.CS,0) as CS,a.SPID,a.SBID,c.SBMC,a.LOGO ");                  
                    strSql.Append(" from WX_SP a,WX_XFL_ITEM b,WX_SB c");
                    strSql.Append(" where a.SBID=b.SBID and a.SBID=c.SBID and b.XFLID=").Append(SqlNumber(xflid)).Append(" order by a.INX");             
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        SPDetail Spitem = new SPDetail();
                        Spitem.CompanyCode = DbUtils.GetString(dataReader, 0);
                        Spitem.SPCode = DbUtils.GetString(dataReader, 1);
                        Spitem.SPName = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        Spitem.Picture = DbUtils.GetString(dataReader, 3);
                        Spitem.Content = DbUtils.GetString(dataReader, 4, V_CrmDbCharSetIsNotChinese, 100000);
                        Spitem.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        Spitem.Phone = DbUtils.GetString(dataReader, 6);
                        Spitem.Money = DbUtils.GetString(dataReader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        Spitem.Ip = DbUtils.GetString(dataReader, 8);
                        Spitem.Love = DbUtils.GetInt(dataReader, 9);
                        Spitem.SPID = DbUtils.GetInt(dataReader, 10);
                        Spitem.SBID = DbUtils.GetInt(dataReader, 11);
                        Spitem.SBMC = DbUtils.GetString(dataReader, 12, V_CrmDbCharSetIsNotChinese, 200);
                        Spitem.LogoPicture = DbUtils.GetString(dataReader, 13, V_CrmDbCharSetIsNotChinese, 200);
                        LittleFlitem.item.Add(Spitem);
                        
                    }
                    dataReader.Close();


                     // Two queries run per product: the total of STATUS 0 rows and the caller's
                     // own row. If the caller has no row, status keeps the value SPDetail gave it;
                     // with several rows, the first one returned wins.
                     for (int i = 0; i < LittleFlitem.item.Count; i++)
                     {
                         strSql.Length = 0;
                         strSql.Append(" select count(*)");
                         strSql.Append(" from WX_SPDYJL where SPID=").Append(LittleFlitem.item[i].SPID);
                         strSql.Append(" and STATUS=0");
                         dbComm.CommandText = strSql.ToString();
                         dataReader = dbComm.ExecuteReader();
                         if (dataReader.Read())
                         {
                             LittleFlitem.item[i].SCRS = DbUtils.GetInt(dataReader, 0);
                         }
                         dataReader.Close();

                         strSql.Length = 0;
                         strSql.Append("select STATUS from WX_SPDYJL");
                         strSql.Append(" where  SPID=").Append(LittleFlitem.item[i].SPID).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                         dbComm.CommandText = strSql.ToString();
                         dataReader = dbComm.ExecuteReader();
                         if (dataReader.Read())
                         {
                             LittleFlitem.item[i].status = DbUtils.GetInt(dataReader, 0);
                         }
                         dataReader.Close();
                     }
                    

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }

        //商户 获取门店信息
        public static bool GetWX_StoreDetail_One(out string msg, out string ErrorMsg, out WeiXinStoreInformation StoreList, string openId)
        {
            // Resolves the caller's store like GetLCList, but with a single Read of WX_USER, then
            // takes its details from PromRuleSearcher.WXStorePool. When WX_MDDY is also empty, the
            // fallback id stays 0 and the pool is asked for store 0; what it returns then is up to
            // the pool.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            StoreList = new WeiXinStoreInformation();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "服务器繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int StoreId = 0;
                    strSql.Length = 0;
                    strSql.Append(" select WX_MDID from WX_USER where OPENID='").Append(QuoteSql(openId)).Append("' ");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        StoreId = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();

                    if (StoreId > 0)
                    {
                        StoreList = PromRuleSearcher.WXStorePool.GetStoreDetail(StoreId);
                    }
                    else
                    {

                        strSql.Length = 0;
                        strSql.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            StoreId = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();
                        StoreList = PromRuleSearcher.WXStorePool.GetStoreDetail(StoreId);
                    }

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }

        //选择门店更改openId所属门店
        public static bool SetWX_StoreChange(out string msg, out string ErrorMsg, int StoreId, string openId)
        {
            // Points the caller's WX_USER row at StoreId inside a transaction, without checking
            // StoreId against WX_MDDY. Zero updated rows means no WX_USER row exists for openId.
            // msg then asks the user to follow the account named by the zy_tit setting, and the
            // transaction is rolled back. If several rows share the openId, all are updated.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            try
            {
                dbConn.Open();              
            }
          
            catch (Exception ex)
            {
                // Here msg itself carries the connection text, instead of the busy text the
                // readers use.
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // BeginTransaction sits inside the outer try, so a failure to start it is
                    // caught and reported like any other processing error.
                    DbTransaction ts = dbConn.BeginTransaction();
                    try
                    {
                        // The command must be enlisted explicitly; providers such as SqlClient
                        // throw when a command runs without its Transaction set while one is open
                        // on the connection.
                        dbComm.Transaction = ts;

                        dbComm.Parameters.Clear();
                        strSql.Length = 0;
                        strSql.Append(" update WX_USER set");
                        strSql.Append(" WX_MDID=").Append(StoreId);
                        strSql.Append(" where OPENID='").Append(QuoteSql(openId)).Append("'");
                        dbComm.CommandText = strSql.ToString();
                        if (dbComm.ExecuteNonQuery() == 0)
                        {
                            // If the zy_tit setting is missing, ToString on null throws. The inner
                            // catch then rolls back, and the call ends as the processing error.
                            msg = "请关注/重新关注" +  ConfigurationManager.AppSettings["zy_tit"].ToString() + "微信，获得粉丝号！";
                        }

                        // The commit happens only on an empty msg, so the zero-row case above
                        // leaves the database untouched.
                        if (msg.Length > 0)
                        {
                            ts.Rollback();
                        }
                        else
                        {
                            ts.Commit();
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Any exception rolls the update back and is rethrown to the outer catch,
                        // which fills msg and ErrorMsg.
                        ts.Rollback();
                        throw ex1;
                    }
                    finally
                    {

                    }              
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }

            }
            return msg.Length == 0;
        }
        #region 微信使用接口
        // 根据门店获取商户分类
        public static bool GetWX_Attention_Kind(out string msg, out string ErrorMsg, out WeiXinStoreInformation StoreList, List<AttentionKind> AttentionKindList, string openId)
        {
            // Fills the caller-supplied AttentionKindList, which must not be null, with every
            // WX_FL category that has at least one WX_SB row, ordered by INX, and attaches each
            // category's brands. The store id from openId only gates the work and chooses
            // StoreList; the category and brand queries do not filter by store. Rows are appended,
            // so entries already in the list are kept and also get their item list rebuilt.
            msg = string.Empty;
            ErrorMsg = string.Empty;
           
            StoreList = new WeiXinStoreInformation();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int StoreId = 0;
                    strSql.Length = 0;
                    strSql.Append(" select WX_MDID from WX_USER where OPENID='").Append(QuoteSql(openId)).Append("' ");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        StoreId = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();
                    // The store details are fetched before the fallback, possibly for id 0, and
                    // fetched again after it; StoreList ends with the last result.
                    StoreList = PromRuleSearcher.WXStorePool.GetStoreDetail(StoreId);

                    if (StoreId == 0)
                    {

                        strSql.Length = 0;
                        strSql.Append(" select WX_MDID from WX_MDDY order by WX_MDID ");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            StoreId = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();
                        StoreList = PromRuleSearcher.WXStorePool.GetStoreDetail(StoreId);

                    }


                    // StoreId is non-zero here unless WX_MDDY had no row either.
                    if (StoreId > 0)
                    {

                        strSql.Length = 0;
                        // WX_SB is joined only to test existence; DISTINCT collapses the
                        // one-row-per-brand join to one row per category, and C.INX is selected so
                        // it can drive ORDER BY under DISTINCT.
                        strSql.Append(" select distinct C.FLID,C.FLMC,C.INX from WX_SB B,WX_FL C where ");
                        strSql.Append(" B.FLID=C.FLID ");
                        strSql.Append(" order by C.INX");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        while (dataReader.Read())
                        {
                            AttentionKind fl = new AttentionKind();
                            fl.KindId = DbUtils.GetInt(dataReader, 0);
                            fl.KindName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                            AttentionKindList.Add(fl);
                        }
                        dataReader.Close();


                         // An empty list after loading means no category has a brand; that becomes
                         // the not-yet-online message and makes the method return false.
                         if (AttentionKindList != null && AttentionKindList.Count > 0)
                         {

                             for (int i = 0; i < AttentionKindList.Count; i++)
                             {
                                 // Any existing item list is replaced, so repeated calls with the
                                 // same list do not duplicate brands. KindId is an int and is
                                 // appended without parsing.
                                 AttentionKindList[i].item = new List<AttentionKindItem>();
                                 strSql.Length = 0;
                                 strSql.Append(" select SBID,SBMC,IMG,CONTENT,LOGO,DZ,PHONE,IP from WX_SB ");
                                 strSql.Append(" where FLID=").Append(AttentionKindList[i].KindId).Append(" order by INX");
                                 dbComm.CommandText = strSql.ToString();
                                 dataReader = dbComm.ExecuteReader();
                                 while (dataReader.Read())
                                 {
                                     AttentionKindItem fl = new AttentionKindItem();
                                     fl.LogoCode = DbUtils.GetInt(dataReader, 0);
                                     fl.LogoName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                                     fl.Picture = DbUtils.GetString(dataReader, 2);
                                     fl.Content = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 100000);
                                     fl.LogoPicture = DbUtils.GetString(dataReader, 4);
                                     fl.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                                     fl.Phone = DbUtils.GetString(dataReader, 6);
                                     fl.Ip = DbUtils.GetString(dataReader, 7);
                                     AttentionKindList[i].item.Add(fl);
                                 }
                                 dataReader.Close();

                             }
                         }
                         else
                         {
                             msg = "暂未上线，敬请期待";
                         }

                    }
                    else
                    {
                        // Reached only when both WX_USER and WX_MDDY gave 0.
                        msg = "您目前还未选择门店，请先选择查看内容门店p";
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
       
        // 获取门店楼层列表
        public static bool GetWX_LCList(out string msg, out string ErrorMsg, out LClist LCDetail, string openId)
        {
            // Lists the floors of the caller's store from WX_MDLCDEF ordered by LCID, with the
            // store name from the pool. Unlike GetLCList there is no WX_MDDY fallback, so a caller
            // without a WX_USER store gets the choose-store message. A store with no floors gets
            // the not-yet-online message, and both cases return false.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            LCDetail = new LClist();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    int StoreId = 0;
                    strSql.Length = 0;
                    strSql.Append(" select WX_MDID from WX_USER where OPENID='").Append(QuoteSql(openId)).Append("' ");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        StoreId = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();

                    
                    // This is fetched before the StoreId check, so the pool is also asked for id
                    // 0; the result is used only when StoreId > 0.
                    WeiXinStoreInformation storeInfo = PromRuleSearcher.WXStorePool.GetStoreDetail(StoreId);
                   
                    if (StoreId > 0)
                    {
                        LCDetail.StoreName = storeInfo.StoreName;
                        LCDetail.StoreId = StoreId;
                        if (LCDetail.item == null)
                        {
                            LCDetail.item = new List<LCdetail>();
                        }
                        strSql.Length = 0;
                        strSql.Append(" select LCID,NAME,IMG from WX_MDLCDEF ");
                        strSql.Append(" where WX_MDID=").Append(StoreId).Append(" order by LCID ");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        while (dataReader.Read())
                        {
                            LCdetail fl = new LCdetail();
                            // Adding the entry before filling it works only while LCdetail is a
                            // class; as a struct, the list would keep an empty copy.
                            LCDetail.item.Add(fl);
                            fl.lcid = DbUtils.GetInt(dataReader, 0);
                            fl.name = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                            fl.picture = DbUtils.GetString(dataReader, 2);
                        }
                        dataReader.Close();
                        // An empty floor list counts as failure: callers get false with the
                        // not-yet-online message.
                        if (LCDetail.item.Count <= 0)
                        {
                            msg = "暂未上线，敬请期待";
                        }
                    }
                    else
                    {
                        msg = "您目前还未选择门店，请先选择查看内容门店p";
                    }

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        
        //  获取分类下的商户信息
        public static bool GetWX_Attention_Detail(out string msg, out string ErrorMsg, out AttentionKindItem KindDetail, string openId,string LogoCode)
        {
            // Returns one brand, LogoCode, with the caller's follow status from WX_SBDYJL. The
            // status is read first and the brand fields after. A brand without a WX_SB row
            // therefore still returns true, with status set and default brand fields. A
            // non-numeric LogoCode throws while the first query is built.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            KindDetail = new AttentionKindItem();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append("select STATUS from WX_SBDYJL");
                    strSql.Append(" where  SBID=").Append(SqlNumber(LogoCode)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        KindDetail.status = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();


                    strSql.Length = 0;
                    strSql.Append(" select SBID,SBMC,IMG,CONTENT,LOGO,DZ,PHONE,IP  ");
                    strSql.Append(" from WX_SB");
                    strSql.Append(" where SBID=")
                        .Append(SqlNumber(LogoCode)).Append(" order by INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    // A single Read keeps the first WX_SB row for the id.
                    if (dataReader.Read())
                    {
                        KindDetail.LogoCode = DbUtils.GetInt(dataReader, 0);
                        KindDetail.LogoName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        KindDetail.Picture = DbUtils.GetString(dataReader, 2);
                        KindDetail.Content = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 100000);
                        KindDetail.LogoPicture = DbUtils.GetString(dataReader, 4);
                        KindDetail.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        KindDetail.Phone = DbUtils.GetString(dataReader, 6);
                        KindDetail.Ip = DbUtils.GetString(dataReader, 7);
                        
                    }
                    dataReader.Close();

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        
        
        //设置关注
        public static bool SetWX_Attention(out string msg, out string ErrorMsg, out int tp_status, string openId, string LogoCode)
        {
            // Toggles the caller's follow of brand LogoCode and returns the new state in
            // tp_status. No row (-1) inserts a row with STATUS 0; 0 updates to 1; 1 updates back
            // to 0; any other stored value is rejected. For example, follow, unfollow and follow
            // again leaves STATUS 0, with QXSJ set by the last change and DYSJ by the first.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            tp_status = -1;
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // The timestamp comes from the database server and is taken once, so every
                    // statement of this call uses the same value.
                    DateTime currentTime = DbUtils.GetDbServerTime(dbComm);
                    strSql.Length = 0;
                    strSql.Append("select STATUS from WX_SBDYJL");
                    strSql.Append(" where SBID=").Append(SqlNumber(LogoCode)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        // tp_status stays -1 when the caller has no row, and that value selects
                        // the insert branch below. If several rows exist, only the first one read
                        // decides.
                        tp_status = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();

                    if (msg.Length == 0)
                    {

                        DbTransaction ts = dbConn.BeginTransaction();
                        try
                        {
                            dbComm.Transaction = ts;
                            switch (tp_status)
                            {
                                case -1:
                                    // The command object is reused, and clearing removes
                                    // parameters bound by earlier statements, so only DYSJ is
                                    // bound for this insert.
                                    dbComm.Parameters.Clear();
                                    strSql.Length = 0;
                                    strSql.Append("insert into WX_SBDYJL(OPENID,SBID,DYSJ,STATUS)");
                                    strSql.Append("values(");
                                    strSql.Append("'").Append(QuoteSql(openId));
                                    strSql.Append("',").Append(SqlNumber(LogoCode));
                                    // This writes the separator and a placeholder for DYSJ, built
                                    // for this connection, into the SQL. The value is bound under
                                    // the same name just below, so the two names must match.
                                    DbUtils.SpellSqlParameter(dbConn, strSql, ",", "DYSJ", "");
                                    strSql.Append(",0");
                                    strSql.Append(")");
                                    dbComm.CommandText = strSql.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(dbComm, "DYSJ", currentTime);
                                    // One inserted row is success and sets tp_status to 0. Zero
                                    // rows sets msg, which rolls back below and makes the method
                                    // return false.
                                    if (dbComm.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                case 0:
                                    dbComm.Parameters.Clear();
                                    strSql.Length = 0;
                                    strSql.Append(" update WX_SBDYJL set");
                                    // Both updates stamp QXSJ, including the update back to 0;
                                    // DYSJ keeps the time of the first insert.
                                    strSql.Append(" STATUS=1,QXSJ=");
                                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "QXSJ", "");
                                    strSql.Append(" where SBID=").Append(SqlNumber(LogoCode)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                                    dbComm.CommandText = strSql.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(dbComm, "QXSJ", currentTime);
                                    if (dbComm.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 1;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                case 1:
                                    dbComm.Parameters.Clear();
                                    strSql.Length = 0;
                                    strSql.Append(" update WX_SBDYJL set");
                                    strSql.Append(" STATUS=0,QXSJ=");
                                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "QXSJ", "");
                                    strSql.Append(" where SBID=").Append(SqlNumber(LogoCode)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                                    dbComm.CommandText = strSql.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(dbComm, "QXSJ", currentTime);
                                    if (dbComm.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                // A STATUS other than -1, 0 or 1 changes nothing and returns false
                                // with the error-data message; tp_status keeps the stored value.
                                default:
                                    msg = "错误数据！";
                                    break;
                            }
                            // msg decides between commit and rollback, so a branch that found
                            // nothing to change leaves the database as it was.
                            if (msg.Length > 0)
                            {
                                ts.Rollback();
                            }
                            else
                            {
                                ts.Commit();
                            }
                        }
                        catch (Exception ex1)
                        {
                            ts.Rollback();
                            throw ex1;
                        }
                        finally
                        {

                        }
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        /// <summary>
        /// Lists every brand the caller has a WX_SBDYJL row for, with STATUS 0 or 1, in WX_SB.INX
        /// order, with the caller's status and the SBJJ text. Each entry then gets SCRS, the count
        /// of STATUS 0 rows from all users, from one query per entry. A caller with two rows for
        /// one brand sees that brand twice.
        /// </summary>
        public static bool GetWX_AttentionJL(out string msg, out string ErrorMsg, out List<AttentionKindItem> Attention, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            Attention = new List<AttentionKindItem>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                   
                    strSql.Append(" select B.SBID,B.SBMC,B.IMG,B.CONTENT,B.LOGO,B.DZ,B.PHONE,B.IP,A.STATUS,B.SBJJ");
                    strSql.Append(" from WX_SBDYJL A,WX_SB B");
                    strSql.Append(" where A.SBID=B.SBID ");
                    strSql.Append(" and A.OPENID='").Append(QuoteSql(openId)).Append("' order by B.INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        AttentionKindItem fl = new AttentionKindItem();
                        fl.LogoCode = DbUtils.GetInt(dataReader, 0);
                        fl.LogoName = DbUtils.GetString(dataReader, 1, V_CrmDbCharSetIsNotChinese, 200);
                        fl.Picture = DbUtils.GetString(dataReader, 2);
                        fl.Content = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 100000);
                        fl.LogoPicture = DbUtils.GetString(dataReader, 4);
                        fl.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        fl.Phone = DbUtils.GetString(dataReader, 6);
                        fl.Ip = DbUtils.GetString(dataReader, 7);
                        fl.status = DbUtils.GetInt(dataReader, 8);
                        // SBJJ is read with a 10000 limit.
                        fl.sbjj = DbUtils.GetString(dataReader, 9, V_CrmDbCharSetIsNotChinese, 10000);
                        Attention.Add(fl);
                    }
                    dataReader.Close();

                    for (int i = 0; i < Attention.Count; i++)
                    {

                        strSql.Length = 0;
                        strSql.Append(" select count(*)");
                        strSql.Append(" from WX_SBDYJL where SBID=").Append(Attention[i].LogoCode);
                        strSql.Append(" and STATUS=0");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            Attention[i].SCRS = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();

                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
               //设置关注
        public static bool SetWX_AttentionSP(out string msg, out string ErrorMsg, out int tp_status, string openId, string SPID)
        {
            // Applies the same toggle as SetWX_Attention to WX_SPDYJL, keyed by SPID: no row
            // inserts STATUS 0, 0 becomes 1, 1 becomes 0, and other values are rejected. The new
            // state comes back in tp_status. The rows written here are the ones Getxflsp, GetSBSP
            // and GetWX_AttentionJLSP count and read back.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            tp_status = -1;
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // The server time is taken once before the transaction, so DYSJ or QXSJ is the
                    // same for the read and the write of this call.
                    DateTime currentTime = DbUtils.GetDbServerTime(dbComm);
                    strSql.Length = 0;
                    strSql.Append("select STATUS from WX_SPDYJL");
                    strSql.Append(" where SPID=").Append(SqlNumber(SPID)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        tp_status = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();

                    if (msg.Length == 0)
                    {
                        DbTransaction ts = dbConn.BeginTransaction();
                        try
                        {
                            dbComm.Transaction = ts;
                            switch (tp_status)
                            {
                                case -1:
                                    dbComm.Parameters.Clear();
                                    strSql.Length = 0;
                                    strSql.Append("insert into WX_SPDYJL(OPENID,SPID,DYSJ,STATUS)");
                                    strSql.Append("values(");
                                    strSql.Append("'").Append(QuoteSql(openId));
                                    // A non-numeric SPID already throws in the status query above,
                                    // so this insert is reached only with a number that parses.
                                    strSql.Append("',").Append(SqlNumber(SPID));
                                    DbUtils.SpellSqlParameter(dbConn, strSql, ",", "DYSJ", "");
                                    strSql.Append(",0");
                                    strSql.Append(")");
                                    dbComm.CommandText = strSql.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(dbComm, "DYSJ", currentTime);
                                    if (dbComm.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    

                                    break;
                                case 0:
                                    dbComm.Parameters.Clear();
                                    strSql.Length = 0;
                                    strSql.Append(" update WX_SPDYJL set");
                                    strSql.Append(" STATUS=1,QXSJ=");
                                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "QXSJ", "");
                                    strSql.Append(" where SPID=").Append(SqlNumber(SPID)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                                    dbComm.CommandText = strSql.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(dbComm, "QXSJ", currentTime);
                                    if (dbComm.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 1;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }

                                    break;
                                case 1:
                                    dbComm.Parameters.Clear();
                                    strSql.Length = 0;
                                    strSql.Append(" update WX_SPDYJL set");
                                    strSql.Append(" STATUS=0,QXSJ=");
                                    DbUtils.SpellSqlParameter(dbConn, strSql, "", "QXSJ", "");
                                    strSql.Append(" where SPID=").Append(SqlNumber(SPID)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                                    dbComm.CommandText = strSql.ToString();
                                    DbUtils.AddDatetimeInputParameterAndValue(dbComm, "QXSJ", currentTime);
                                    if (dbComm.ExecuteNonQuery() > 0)
                                    {
                                        tp_status = 0;
                                    }
                                    else
                                    {
                                        msg = "错误数据！";
                                    }
                                    break;
                                default:
                                    msg = "错误数据！";
                                    break;
                            }
                            if (msg.Length > 0)
                            {
                                ts.Rollback();
                            }
                            else
                            {
                                ts.Commit();
                            }
                        }
                        catch (Exception ex1)
                        {
                            ts.Rollback();
                            throw ex1;
                        }
                        finally
                        {

                        }
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        /// <summary>
        /// Lists every WX_SP product the caller has a WX_SPDYJL row for, in WX_SP.INX order. Two
        /// queries then run per product: the total of STATUS 0 rows and the caller's own status.
        /// Unlike GetWX_AttentionJL, status is read again rather than taken from the joined row.
        /// With several rows for one product, each duplicate entry therefore gets the first status
        /// returned.
        /// </summary>
        public static bool GetWX_AttentionJLSP(out string msg, out string ErrorMsg, out List<SPDetail> SPDetail, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            SPDetail = new List<SPDetail>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    
                    strSql.Append(" select B.SHDM,B.SPDM,B.SPID,B.SPMC,B.IMG,B.CONTENT,B.LOGO,B.DZ,B.PHONE,B.IP,B.SPJG");
                    strSql.Append(" from WX_SPDYJL A,WX_SP B");
                    strSql.Append(" where A.SPID=B.SPID ");
                    strSql.Append(" and A.OPENID='").Append(QuoteSql(openId)).Append("' order by B.INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        SPDetail fl = new SPDetail();
                        fl.CompanyCode = DbUtils.GetString(dataReader, 0);
                        fl.SPCode = DbUtils.GetString(dataReader, 1);
                        fl.SPID = DbUtils.GetInt(dataReader, 2);
                        fl.SPName = DbUtils.GetString(dataReader, 3, V_CrmDbCharSetIsNotChinese, 200);
                        fl.Picture = DbUtils.GetString(dataReader, 4);
                        fl.Content = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 100000);
                        fl.LogoPicture = DbUtils.GetString(dataReader, 6);
                        fl.Address = DbUtils.GetString(dataReader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        fl.Phone = DbUtils.GetString(dataReader, 8);
                        fl.Ip = DbUtils.GetString(dataReader, 9);
                        // SPJG is read into Money.
                        fl.Money = DbUtils.GetString(dataReader, 10, V_CrmDbCharSetIsNotChinese, 200);  
                        SPDetail.Add(fl);
                    }
                    dataReader.Close();

                    for (int i = 0; i < SPDetail.Count; i++)
                    {

                        strSql.Length = 0;
                        strSql.Append(" select count(*)");
                        strSql.Append(" from WX_SPDYJL where SPID=").Append(SPDetail[i].SPID);
                        strSql.Append(" and STATUS=0");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            SPDetail[i].SCRS = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();

                        strSql.Length = 0;
                        strSql.Append("select STATUS from WX_SPDYJL");
                        strSql.Append(" where  SPID=").Append(SPDetail[i].SPID).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                        dbComm.CommandText = strSql.ToString();
                        dataReader = dbComm.ExecuteReader();
                        if (dataReader.Read())
                        {
                            SPDetail[i].status = DbUtils.GetInt(dataReader, 0);
                        }
                        dataReader.Close();
                    }
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        #region  服务品牌逻辑处理
        
        /// <summary>
        /// Groups all WX_SP products by store: one SPList per distinct WX_MDID, with the name from
        /// the store pool and the products in INX order. When no product exists at all, the method
        /// returns false with the not-yet-online message. For N stores it runs 1 + N queries and N
        /// pool lookups.
        /// </summary>
        public static bool GetWX_SPList(out string msg, out string ErrorMsg, out List<SPList> SpList, string openId)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;
            SpList = new List<SPList>();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    // DISTINCT with ORDER BY on the same column gives ascending store ids, so
                    // products in stores 7, 3 and 7 give [3, 7].
                    strSql.Append(" select distinct(WX_MDID) from WX_SP order by WX_MDID");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    while (dataReader.Read())
                    {
                        SPList fl = new SPList();
                        fl.StoreId = DbUtils.GetInt(dataReader, 0);
                        SpList.Add(fl);
                    }
                    dataReader.Close();

                    if (SpList.Count > 0 && SpList != null)
                    {
                        for (int i = 0; i < SpList.Count; i++)
                        {
                            WeiXinStoreInformation storeInfo = PromRuleSearcher.WXStorePool.GetStoreDetail(SpList[i].StoreId);

                            SpList[i].StoreName = storeInfo.StoreName;
                            if (SpList[i].item == null)
                            {
                                SpList[i].item = new List<SPDetail>();
                            }
                            strSql.Length = 0;
                            // WX_MDID is constant within one store, so INX alone decides the
                            // product order.
                            strSql.Append(" select SHDM,SPDM,SPMC,LOGO from WX_SP where WX_MDID=").Append(SpList[i].StoreId).Append("  order by WX_MDID,INX ");
                            dbComm.CommandText = strSql.ToString();
                            dataReader = dbComm.ExecuteReader();
                            while (dataReader.Read())
                            {
                                SPDetail spfl = new SPDetail();
                                // As with LCdetail above, adding before filling relies on SPDetail
                                // being a class.
                                SpList[i].item.Add(spfl);
                                spfl.CompanyCode = DbUtils.GetString(dataReader, 0);
                                spfl.SPCode = DbUtils.GetString(dataReader, 1);
                                spfl.SPName = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                                spfl.LogoPicture = DbUtils.GetString(dataReader, 3);
                            }
                            dataReader.Close();
                        }
                    }
                    else
                    {
                        msg = "暂未上线，敬请期待";
                    }


                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        //  获取商户详细
        public static bool GetWX_SP_Detail(out string msg, out string ErrorMsg, out SPDetail detail, int StoreId,string openId, string SPCode,string CompanyCode)
        {
            // Looks up one product by store id, SPDM and SHDM, joined to WX_MDDY for the store
            // name. Love is CS with NULL replaced by 0, so a product never liked reads 0. No
            // matching row, or a store missing from WX_MDDY, leaves the defaults and still returns
            // true.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            detail = new SPDetail();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append(" select a.SHDM,a.SPDM,a.SPMC,a.IMG,a.CONTENT,a.DZ,a.PHONE,a.SPJG,a.IP,").Append(CyDbSystem.GetIsNullFuncName(dbConn)).Append("(a.CS,0) as CS,b.MDMC ");                  
                    strSql.Append(" from WX_SP a,WX_MDDY b");
                    // SPDM and SHDM are text columns, so they go through QuoteSql rather than
                    // SqlNumber; StoreId is an int and is appended as is.
                    strSql.Append(" where a.WX_MDID=b.WX_MDID and a.SPDM='").Append(QuoteSql(SPCode)).Append("' and a.WX_MDID=").Append(StoreId).Append(" and a.SHDM='").Append(QuoteSql(CompanyCode)).Append("'  order by a.INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {

                        detail.CompanyCode = DbUtils.GetString(dataReader, 0);
                        detail.SPCode = DbUtils.GetString(dataReader, 1);
                        detail.SPName = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Picture = DbUtils.GetString(dataReader, 3);
                        detail.Content = DbUtils.GetString(dataReader, 4, V_CrmDbCharSetIsNotChinese, 100000);
                        detail.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Phone = DbUtils.GetString(dataReader, 6);
                        detail.Money = DbUtils.GetString(dataReader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Ip = DbUtils.GetString(dataReader, 8);
                        detail.Love = DbUtils.GetInt(dataReader, 9);
                        detail.StoreName = DbUtils.GetString(dataReader, 10, V_CrmDbCharSetIsNotChinese, 200);
                    }
                    dataReader.Close();
                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }

        // 根据ID 获取商户信息
        public static bool GetWX_SP_DetailbyID(out string msg, out string ErrorMsg, out SPDetail detail, string openId,  string spid)
        {
            // Looks up one product by SPID, with store name, like count, follower count and
            // whether the caller follows it. isLove is the number of the caller's STATUS 0 rows
            // for the product, so it is 1 when followed and 0 otherwise, unless duplicate rows
            // exist.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            detail = new SPDetail();
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();
            }
            catch (Exception ex)
            {
                msg = "系统繁忙，请稍后再试！";
                ErrorMsg = "数据库连接出错" + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    strSql.Length = 0;
                    strSql.Append(" select a.SHDM,a.SPDM,a.SPMC,a.IMG,a.CONTENT,a.DZ,a.PHONE,a.SPJG,a.IP,").Append(CyDbSystem.GetIsNullFuncName(dbConn)).Append("(a.CS,0) as CS,b.MDMC,a.SPID,a.SPCS ");
                    strSql.Append(" from WX_SP a,WX_MDDY b");
                    // SPID is compared with a quoted literal here, while the count queries below
                    // go through SqlNumber; a non-numeric spid therefore fails when the first
                    // count query is built, at the latest.
                    strSql.Append(" where a.WX_MDID=b.WX_MDID and a.SPID='").Append(QuoteSql(spid)).Append("'  order by a.INX");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        detail.CompanyCode = DbUtils.GetString(dataReader, 0);
                        detail.SPCode = DbUtils.GetString(dataReader, 1);
                        detail.SPName = DbUtils.GetString(dataReader, 2, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Picture = DbUtils.GetString(dataReader, 3);
                        detail.Content = DbUtils.GetString(dataReader, 4, V_CrmDbCharSetIsNotChinese, 100000);
                        detail.Address = DbUtils.GetString(dataReader, 5, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Phone = DbUtils.GetString(dataReader, 6);
                        detail.Money = DbUtils.GetString(dataReader, 7, V_CrmDbCharSetIsNotChinese, 200);
                        detail.Ip = DbUtils.GetString(dataReader, 8);
                        detail.Love = DbUtils.GetInt(dataReader, 9);
                        detail.StoreName = DbUtils.GetString(dataReader, 10, V_CrmDbCharSetIsNotChinese, 200);
                        detail.SPID = DbUtils.GetInt(dataReader, 11);
                        detail.SPCS = DbUtils.GetString(dataReader, 12, V_CrmDbCharSetIsNotChinese, 10000);
                    }
                    dataReader.Close();

                   

                    strSql.Length = 0;
                    strSql.Append(" select count(*)");
                    strSql.Append(" from WX_SPDYJL where SPID=").Append(SqlNumber(spid));
                    strSql.Append(" and STATUS=0");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        // SCRS counts STATUS 0 rows from all users; isLove below counts only the
                        // caller's.
                        detail.SCRS = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();


                    strSql.Length = 0;
                    strSql.Append(" select count(*)");
                    strSql.Append(" from WX_SPDYJL where SPID=").Append(SqlNumber(spid)).Append(" and OPENID='").Append(QuoteSql(openId)).Append("'");
                    strSql.Append(" and STATUS=0");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        detail.isLove = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }
            }
            return msg.Length == 0;
        }
        // 点赞
        public static bool SetWX_SPLove(out string msg, out string ErrorMsg, int StoreId, string openId, string SPCode, string CompanyCode)
        {
            // Records the caller's like for the product identified by store, SPDM and SHDM, and
            // adds one to its CS. The caller must be a member: an openId without a positive HYID
            // in HYK_HYXX is refused. A second like for the same product and openId is refused by
            // the count check. Both refusals return false with ErrorMsg empty.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();

            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    // The server time is read before the checks, so DJSJ is the time this call
                    // began its checks.
                    DateTime currentTime = DbUtils.GetDbServerTime(dbComm);
                    int hyid = 0;
                    strSql.Length = 0;
                    strSql.Append("select HYID from HYK_HYXX");
                    strSql.Append(" where OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        hyid = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();
                    // A missing HYK_HYXX row leaves hyid at 0, which is refused together with
                    // non-positive ids.
                    if (hyid <= 0)
                    {
                        msg = "您不是会员，无法进行点赞操作，请前往我的会员卡进行开卡/绑卡操作";
                        // Returning inside the try still closes the connection in the finally; no
                        // transaction has been opened yet.
                        return false;
                    }
                    int checknum = 0;
                    strSql.Length = 0;
                    strSql.Append("select count(*) from WX_SP_LOVE where  SPDM='").Append(QuoteSql(SPCode)).Append("'  and WX_MDID=").Append(StoreId).Append(" and SHDM='").Append(QuoteSql(CompanyCode)).Append("'  and OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        checknum = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();
                    // Any existing like by this openId for the same store, SPDM and SHDM refuses
                    // the request, so repeated calls by one openId do not raise the counter again.
                    if (checknum > 0)
                    {
                        msg = "此商品您已经赞过";
                        return false;
                    }
                    if (msg.Length == 0)
                    {

                        DbTransaction ts = dbConn.BeginTransaction();
                        try
                        {
                            dbComm.Transaction = ts;
                            dbComm.Parameters.Clear();
                            // 插入点赞记录
                            strSql.Length = 0;
                            strSql.Append("insert into WX_SP_LOVE(OPENID,WX_MDID,SHDM,SPDM,DJSJ,HYID)");
                            strSql.Append("values(");
                            strSql.Append("'").Append(QuoteSql(openId));
                            strSql.Append("',").Append(StoreId);
                            strSql.Append(",'").Append(QuoteSql(CompanyCode)).Append("'");
                            strSql.Append(",'").Append(QuoteSql(SPCode)).Append("'");
                            DbUtils.SpellSqlParameter(dbConn, strSql, ",", "DJSJ", "");
                            // The member id found above is stored with the like.
                            strSql.Append(",").Append(hyid);
                            strSql.Append(")");
                            dbComm.CommandText = strSql.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(dbComm, "DJSJ", currentTime);
                            // The affected-row count is not inspected here; a failing statement
                            // throws and reaches the rollback below.
                            dbComm.ExecuteNonQuery();
                            dbComm.Parameters.Clear();
                            // 增加服务品牌点赞数
                            strSql.Length = 0;
                            // The null-replacing function turns a NULL CS into 0 before adding, so
                            // NULL becomes 1 and 4 becomes 5. Every WX_SP row matching the store,
                            // SPDM and SHDM is incremented.
                            strSql.Append("update WX_SP set CS=").Append(CyDbSystem.GetIsNullFuncName(dbConn)).Append("(CS,0)+1 ");
                            strSql.Append("where SPDM='").Append(QuoteSql(SPCode)).Append("'  and WX_MDID=").Append(StoreId).Append(" and SHDM='").Append(QuoteSql(CompanyCode)).Append("'");
                            dbComm.CommandText = strSql.ToString();
                            dbComm.ExecuteNonQuery();

                            // msg cannot change between the checks and this point, so the
                            // transaction commits unless a statement threw.
                            if (msg.Length > 0)
                            {
                                ts.Rollback();
                            }
                            else
                            {
                                ts.Commit();
                            }
                        }
                        catch (Exception ex1)
                        {
                            ts.Rollback();
                            throw ex1;
                        }
                        finally
                        {

                        }
                    }

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }

            }
            return msg.Length == 0;
        }

        // 根据商户ID 更新商户VIP楼活动点赞数
        public static bool SetWX_SPLovebyID(out string msg, out string ErrorMsg,  string openId, string spid)
        {
            // Works like SetWX_SPLove, but keyed by SPID and recorded in WX_SP_LOVE_ID. In one
            // transaction it inserts the like, adds one to the product's CS and adds a follow row
            // when the caller has none. Membership and duplicate checks refuse the request as in
            // SetWX_SPLove.
            msg = string.Empty;
            ErrorMsg = string.Empty;
            DbConnection dbConn = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand dbComm = dbConn.CreateCommand();
            StringBuilder strSql = new StringBuilder();
            DbDataReader dataReader = null;
            try
            {
                dbConn.Open();

            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }
            if (msg.Length == 0)
            {
                try
                {
                    DateTime currentTime = DbUtils.GetDbServerTime(dbComm);
                    int hyid = 0;
                    strSql.Length = 0;
                    strSql.Append("select HYID from HYK_HYXX");
                    strSql.Append(" where OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        hyid = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();
                    if (hyid <= 0)
                    {
                        msg = "您不是会员，无法进行点赞操作，请前往我的会员卡进行开卡/绑卡操作";
                        return false;
                    }
                    int checknum = 0;
                    strSql.Length = 0;
                    // spid is compared here as a quoted literal, but it goes through SqlNumber in
                    // the statements below.
                    strSql.Append("select count(*) from WX_SP_LOVE_ID where  SPID='").Append(QuoteSql(spid)).Append("'  and OPENID='").Append(QuoteSql(openId)).Append("'");
                    dbComm.CommandText = strSql.ToString();
                    dataReader = dbComm.ExecuteReader();
                    if (dataReader.Read())
                    {
                        checknum = DbUtils.GetInt(dataReader, 0);
                    }
                    dataReader.Close();
                    if (checknum > 0)
                    {
                        msg = "此商品您已经赞过";
                        return false;
                    }
                    if (msg.Length == 0)
                    {

                        DbTransaction ts = dbConn.BeginTransaction();
                        try
                        {
                            dbComm.Transaction = ts;
                            dbComm.Parameters.Clear();
                            // 插入点赞记录
                            strSql.Length = 0;
                            strSql.Append("insert into WX_SP_LOVE_ID(OPENID,SPID,DJSJ,HYID)");
                            strSql.Append("values(");
                            strSql.Append("'").Append(QuoteSql(openId));
                            // A non-numeric spid throws here, inside the transaction, so the catch
                            // below rolls back before anything is written.
                            strSql.Append("',").Append(SqlNumber(spid));
                            DbUtils.SpellSqlParameter(dbConn, strSql, ",", "DJSJ", "");
                            strSql.Append(",").Append(hyid);
                            strSql.Append(")");
                            dbComm.CommandText = strSql.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(dbComm, "DJSJ", currentTime);
                            dbComm.ExecuteNonQuery();
                            dbComm.Parameters.Clear();
                            // 增加服务品牌点赞数
                            strSql.Length = 0;
                            // Only the product row with this SPID is incremented, so CS 9 becomes
                            // 10, and a NULL CS becomes 1.
                            strSql.Append("update WX_SP set CS=").Append(CyDbSystem.GetIsNullFuncName(dbConn)).Append("(CS,0)+1 ");
                            strSql.Append("where SPID=").Append(SqlNumber(spid));
                            dbComm.CommandText = strSql.ToString();
                            dbComm.ExecuteNonQuery();

                            dbComm.Parameters.Clear();
                            strSql.Length = 0;
                            // A like by product ID also inserts an active follow row (STATUS 0)
                            // for the same openId, unless it already has a follow row for the
                            // product, in the same transaction, so the like, the counter and the
                            // follow are committed together or not at all.
                            strSql.Append("insert into WX_SPDYJL(OPENID,SPID,DYSJ,STATUS)");
                            strSql.Append("select ");
                            strSql.Append("'").Append(QuoteSql(openId));
                            strSql.Append("',").Append(SqlNumber(spid));
                            DbUtils.SpellSqlParameter(dbConn, strSql, ",", "DYSJ", "");
                            strSql.Append(",0");
                            // The SELECT from dual yields one row, or none when NOT EXISTS finds
                            // any WX_SPDYJL row for the product and openId, whatever its STATUS. A
                            // follow already set to STATUS 1 therefore stays at 1 after a like.
                            // The statement relies on the database accepting the one-row dual
                            // table.
                            strSql.Append(" from dual where not exists (select 1 from WX_SPDYJL where SPID=").Append(SqlNumber(spid)).Append(" and OPENID");
                            DbUtils.SpellSqlParameter(dbConn, strSql, "=", "OPENID", "");
                            strSql.Append(")");
                            dbComm.CommandText = strSql.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(dbComm, "DYSJ", currentTime);
                            // The OPENID inside NOT EXISTS is bound as a string parameter of
                            // length 50 with the charset flag, while the inserted OPENID is a
                            // quoted literal; both carry the same openId.
                            DbUtils.AddStrInputParameterAndValue(dbComm, 50, "OPENID", openId, V_CrmDbCharSetIsNotChinese);
                            dbComm.ExecuteNonQuery();


                            if (msg.Length > 0)
                            {
                                ts.Rollback();
                            }
                            else
                            {
                                // All three statements commit together, and a failure in any of
                                // them rolls back all three.
                                ts.Commit();
                            }
                        }
                        catch (Exception ex1)
                        {
                            ts.Rollback();
                            throw ex1;
                        }
                        finally
                        {

                        }
                    }

                }
                catch (Exception ex)
                {
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        ErrorMsg = msg + " " + ex.Message + " " + dbComm.CommandText;
                    }
                }
                finally
                {
                    dbConn.Close();
                }

            }
            return msg.Length == 0;
        }
        #endregion
        #endregion

        // 字符串值转义单引号后拼入SQL
        private static string QuoteSql(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, so it's
            // becomes it''s. A null value is returned unchanged, and StringBuilder.Append of a
            // null string appends nothing, which leaves ''. It is used for text keys such as
            // OPENID, SPDM and SHDM, and in two places for SPID.
            return value == null ? value : value.Replace("'", "''");
        }

        // 数字值校验后拼入SQL，非数字时抛出异常由调用方捕获
        private static string SqlNumber(string value)
        {
            // Parses the text as a long and writes it back, so " 42" gives 42 and "-0" gives 0.
            // Empty or non-numeric text throws FormatException, null throws ArgumentNullException,
            // and values outside the long range throw OverflowException. Every caller builds its
            // SQL inside its try, where these exceptions become the generic processing error.
            return long.Parse(value).ToString();
        }
    }
}
