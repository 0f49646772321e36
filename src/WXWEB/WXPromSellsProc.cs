/*
 * Looks up a WeChat user's card record by openId and returns that holder's purchase records or
 * point-change records for a time range, as plain data objects read from the CRM database. Each of
 * the three WXPromSellsProc methods opens its own connection and first checks that HYK_HYXX has a
 * row with a positive HYID for the openId. It then runs one query for the main rows and one more
 * query per main row for its details, reusing a single command, StringBuilder and reader
 * throughout. Results come back through out parameters, and the bool return is true only when msg
 * is still empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Configuration;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    /// <summary>
    /// Plain holder for a begin/end pair; until a caller sets them, both fields hold
    /// DateTime.MinValue.
    /// </summary>
    public class Time
    {
        //BeginTime跟EndTime为促销的开始时间跟结束时间
        public DateTime BeginTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;
    }
    /// <summary>
    /// One purchase record as returned by ProcFindVipSells, with its payment names in skfs and its
    /// product lines in item.
    /// </summary>
    public class Sells 
    {
        /// <summary>
        /// XFJLID of the record, which is the key the payment-name and product queries use to find
        /// the rows that belong to this record.
        /// </summary>
        public int SellBillId;
        /// <summary>
        /// MDMC from MDDY, joined to the record on MDID.
        /// </summary>
        public string StoreName = string.Empty;
        public string SktNumber = string.Empty;
        public int iJLBH;
        public DateTime SellTime = DateTime.MinValue;
        public double SellMoney ;
        public double SellPoint;
        public double ZKMoney;
        public double ZKMoney_Vip;
        /// <summary>
        /// Set to "11" when the row is read, then always overwritten by the payment-name loop: the
        /// names are joined with "+", or the value is empty when no payment rows match.
        /// </summary>
        public string skfs = string.Empty;

        /// <summary>
        /// Stays null until the product loop creates it, so a record read from a query whose detail
        /// loop never ran would have no list.
        /// </summary>
        public List<SellsItem> item;
       
    }

    /// <summary>
    /// One product line of a purchase record, read from XSJE, JF, SPMC and XSSL in that order.
    /// </summary>
    public class SellsItem
    {
        public double ProductMoney ;
        public string ProductName = string.Empty;
        public double ProductNumber;
        public double ProductPoint;
    }

    /// <summary>
    /// One point-change row from HYK_JFBDJLMX, used both as a flat list entry and as a detail entry
    /// under PointDay.
    /// </summary>
    public class Point
    {
        /// <summary>
        /// WCLJFBD of the row; its sign is kept as stored.
        /// </summary>
        public double ExchangePoint;
        public DateTime ExchangeTime = DateTime.MinValue;
        /// <summary>
        /// ZY of the row, or, when that is empty, the name Global_Variables gives for the row's
        /// CLLX code.
        /// </summary>
        public string ExchangeNote = string.Empty;
        public string StoreName = string.Empty;
    }

    /// <summary>
    /// Point changes of one calendar day: ZJFBD is the day's summed WCLJFBD and item holds the rows
    /// behind that sum.
    /// </summary>
    public class PointDay
    {
        public DateTime Day = DateTime.MinValue;
        /// <summary>
        /// SUM(WCLJFBD) over the day, e.g. rows of 10, -5 and 20 give 25.
        /// </summary>
        public double ZJFBD ;
        /// <summary>
        /// Created empty by the detail loop before any rows are added, so it is never null once
        /// ProcFindVipPointExchangeByRQ returns normally.
        /// </summary>
        public List<Point> item;
    }


    /// <summary>
    /// Static query methods that share one pattern: open a connection, resolve the openId to an
    /// HYID, query, then fill out-lists, with failures reported through msg and ErrorMsg instead of
    /// thrown.
    /// </summary>
    public class WXPromSellsProc
    {
        /// <summary>
        /// Read once when the type is first used. A missing key gives false, because
        /// Convert.ToBoolean treats a null string as false, but a value that is not a boolean
        /// string makes the type initializer throw. Every name and note is read through GetString
        /// with this flag and the length 100.
        /// </summary>
        private static bool V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

       

        /// <summary>
        /// Returns the purchase records between BeginTime and EndTime for the holder bound to
        /// openId. Rows from HYK_XFJL, read only when the server's current date falls in the range,
        /// come first, followed by rows from HYXFJL. Each group is ordered newest first, but the
        /// two groups are not merged into one order. On failure, SellList keeps whatever was added
        /// before the error.
        /// </summary>
        public static bool ProcFindVipSells(out string msg, out string ErrorMsg, string openId,out List<Sells> SellList, DateTime BeginTime, DateTime EndTime)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;

            // Assigned before anything can fail, so callers always receive a list, never null.
            SellList = new List<Sells>();

            DbConnection connCrm = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmdCrm = connCrm.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader drCrm = null;

            // A failed Open sets msg and skips the whole query block; the connection is not closed
            // here, since the finally block that closes it lies inside that block.
            try
            {
                //连接数据库
                connCrm.Open();
            }
            catch (Exception ex)
            {
                msg = "数据库连接出错";
                ErrorMsg = msg + " " + ex.Message;
            }

            // Every later stage is gated by msg staying empty, so the first message set decides
            // the return value.
            if (msg.Length == 0)
            {
                try
                {
                    #region 检验是否是微信会员
                    int iHYID = 0;
                    string HYKNoFind = string.Empty, sHYKNo = string.Empty;
                    sbSql.Length = 0;
                    // Single quotes in the openId are doubled and null is treated as empty before
                    // the value is placed inside the quoted literal. Only the first row returned
                    // is read.
                    sbSql.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID = '").Append((openId ?? string.Empty).Replace("'", "''")).Append("'");
                    cmdCrm.CommandText = sbSql.ToString();
                    drCrm = cmdCrm.ExecuteReader();
                    // With no matching row iHYID stays 0, which leads to the membership message
                    // below.
                    if (drCrm.Read())
                    {
                        iHYID = DbUtils.GetInt(drCrm, 0);
                        int iHYKTYPE = DbUtils.GetInt(drCrm, 1);
                        sHYKNo = DbUtils.GetString(drCrm, 2);
                    }
                    drCrm.Close();
                    // This message is user-facing and leaves ErrorMsg empty, so the method returns
                    // false with no technical detail.
                    if (iHYID <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }         
                    #endregion

                    if (msg.Length == 0)
                    {
                        // The database server's clock is used here rather than the web server's
                        // clock. Its date part, with the time removed, is compared inclusively
                        // against both ends of the range.
                        DateTime curDate = DbUtils.GetDbServerTime(cmdCrm);
                        if(curDate.Date>=BeginTime && curDate.Date<=EndTime)
                        {//当前日期与会员查询开始日期之间只查询HYK_XFJL表与HYK_XFJL_SP、HYK_XFJL_ZFFS
                            #region 查询现在卡消费记录
                            // The command still holds no parameters from the lookup, but clearing
                            // keeps KSSJ and JSSJ from being added twice if this block moves after
                            // another query.
                            cmdCrm.Parameters.Clear();
                            sbSql.Length = 0;
                            sbSql.Append(" select L.XFJLID,Y.MDMC,L.SKTNO,L.JLBH,L.XFSJ,L.JE,L.JF,L.ZK,L.ZK_HY");
                            sbSql.Append(" from HYK_XFJL L,MDDY Y");
                            sbSql.Append(" where L.MDID=Y.MDID and L.STATUS=1");
                            sbSql.Append(" and L.HYID=").Append(iHYID);
                            sbSql.Append(" and L.XFSJ>= ");
                            // Writes the KSSJ placeholder in the SQL text; the parameter added
                            // below with the same name supplies its value.
                            DbUtils.SpellSqlParameter(connCrm, sbSql, "", "KSSJ", "");
                            sbSql.Append(" and L.XFSJ<= ");
                            DbUtils.SpellSqlParameter(connCrm, sbSql, "", "JSSJ", "");
                            sbSql.Append(" order by L.XFSJ desc");
                            cmdCrm.CommandText = sbSql.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "KSSJ", BeginTime);
                            DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "JSSJ", EndTime);
                            drCrm = cmdCrm.ExecuteReader();
                            while (drCrm.Read())
                            {
                                Sells entity = new Sells();
                                entity.SellBillId = DbUtils.GetInt(drCrm, 0);
                                entity.StoreName = DbUtils.GetString(drCrm, 1, V_CrmDbCharSetIsNotChinese, 100);
                                entity.SktNumber = DbUtils.GetString(drCrm, 2);
                                entity.iJLBH = DbUtils.GetInt(drCrm, 3);
                                entity.SellTime = DbUtils.GetDateTime(drCrm, 4);
                                entity.SellMoney = DbUtils.GetDouble(drCrm, 5);
                                // Only these rows are rounded to two decimals, e.g. 12.346 becomes
                                // 12.35; the HYXFJL rows below keep the stored value.
                                entity.SellMoney = Math.Round(entity.SellMoney, 2);

                                entity.SellPoint = DbUtils.GetDouble(drCrm, 6);
                                entity.ZKMoney = DbUtils.GetDouble(drCrm, 7);
                                entity.ZKMoney_Vip = DbUtils.GetDouble(drCrm, 8);
                                // Temporary value that the payment-name loop below always
                                // replaces.
                                entity.skfs = "11";
                                SellList.Add(entity);
                            }
                            drCrm.Close();

                            //--------压入支付方式串----------------
                            for (int i = 0; i < SellList.Count; i++)
                            {
                                // j counts the names read so far, so the first name is taken as is
                                // and each later one is joined with "+", e.g. rows A, B and C give
                                // "A+B+C".
                                int j = 0;
                                string payNames = string.Empty;
                                cmdCrm.Parameters.Clear();
                                sbSql.Length = 0;
                                // The id comes from the database as an int, so it is appended
                                // straight into the SQL text without a parameter; the Clear above
                                // removes KSSJ and JSSJ, which this query has no use for.
                                sbSql.Append("select J.ZFFSMC from SHZFFS J,HYK_XFJL_ZFFS K where K.ZFFSID=J.SHZFFSID and K.XFJLID=").Append(SellList[i].SellBillId);
                                cmdCrm.CommandText = sbSql.ToString();
                                drCrm = cmdCrm.ExecuteReader();
                                while (drCrm.Read())
                                {
                                    string payName = DbUtils.GetString(drCrm, 0, V_CrmDbCharSetIsNotChinese, 100);
                                    if (j == 0)
                                        payNames = payName;
                                    else
                                        payNames = payNames + "+" + payName;
                                    j++;
                                }
                                drCrm.Close();
                                // Runs once per record and opens a new reader each time, so N
                                // records cost N extra round trips.
                                SellList[i].skfs = payNames;    
                            }

                            //---------------------压入商品
                            for (int i = 0; i < SellList.Count; i++)
                            {
                                // Guards against adding to a null list; each record gets its
                                // product lines only from its own XFJLID.
                                if (SellList[i].item == null)
                                {
                                    SellList[i].item = new List<SellsItem>();
                                }

                                cmdCrm.Parameters.Clear();
                                sbSql.Length = 0;
                                sbSql.Append(" select P.XSJE,P.JF,X.SPMC,P.XSSL");
                                sbSql.Append(" from HYK_XFJL_SP P,SHSPXX X");
                                // The join to SHSPXX supplies the product name, so a line whose
                                // SHSPID has no SHSPXX row is left out.
                                sbSql.Append(" where P.SHSPID=X.SHSPID and P.XFJLID=").Append(SellList[i].SellBillId);
                                cmdCrm.CommandText = sbSql.ToString();
                                drCrm = cmdCrm.ExecuteReader();
                                while (drCrm.Read())
                                {
                                    SellsItem entity = new SellsItem();
                                    entity.ProductMoney = DbUtils.GetDouble(drCrm, 0);
                                    entity.ProductPoint = DbUtils.GetDouble(drCrm, 1);
                                    entity.ProductName = DbUtils.GetString(drCrm, 2,V_CrmDbCharSetIsNotChinese, 100);
                                    entity.ProductNumber = DbUtils.GetDouble(drCrm, 3);
                                    SellList[i].item.Add(entity);
                                }
                                drCrm.Close();
                            }
                            #endregion
                        }

                        #region 查询脱机卡消费记录
                        // Rows from HYXFJL are gathered in a separate list first and copied into
                        // SellList one by one after their details are loaded, so they always
                        // follow any HYK_XFJL rows.
                        List<Sells> ltSell1 = new List<Sells>();
                        cmdCrm.Parameters.Clear();
                        sbSql.Length = 0;
                        sbSql.Append(" select L.XFJLID,Y.MDMC,L.SKTNO,L.JLBH,L.XFSJ,L.JE,L.JF,L.ZK,L.ZK_HY");
                        sbSql.Append(" from HYXFJL L,MDDY Y");
                        // Unlike the query above, no STATUS filter is applied to these rows.
                        sbSql.Append(" where L.MDID=Y.MDID");
                        sbSql.Append(" and L.HYID=").Append(iHYID);
                        sbSql.Append(" and L.XFSJ>= ");
                        DbUtils.SpellSqlParameter(connCrm, sbSql, "", "KSSJ", "");
                        sbSql.Append(" and L.XFSJ<= ");
                        DbUtils.SpellSqlParameter(connCrm, sbSql, "", "JSSJ", "");
                        sbSql.Append(" order by L.XFSJ desc");
                        cmdCrm.CommandText = sbSql.ToString();
                        DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "KSSJ", BeginTime);
                        DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "JSSJ", EndTime);

                        drCrm = cmdCrm.ExecuteReader();
                        while (drCrm.Read())
                        {
                            Sells entity = new Sells();
                            entity.SellBillId = DbUtils.GetInt(drCrm, 0);
                            entity.StoreName = DbUtils.GetString(drCrm, 1, V_CrmDbCharSetIsNotChinese, 100);
                            entity.SktNumber = DbUtils.GetString(drCrm, 2);
                            entity.iJLBH = DbUtils.GetInt(drCrm, 3);
                            entity.SellTime = DbUtils.GetDateTime(drCrm, 4);
                            entity.SellMoney = DbUtils.GetDouble(drCrm, 5);
                            entity.SellPoint = DbUtils.GetDouble(drCrm, 6);
                            entity.ZKMoney = DbUtils.GetDouble(drCrm, 7);
                            entity.ZKMoney_Vip = DbUtils.GetDouble(drCrm, 8);
                            entity.skfs = "11";
                            ltSell1.Add(entity);
                        }
                        drCrm.Close();

                        //--------压入支付方式串----------------
                        for (int i = 0; i < ltSell1.Count; i++)
                        {
                            // Same payment-name joining as above, but it reads HYXFJL_ZFFS for
                            // these records.
                            int j = 0;
                            string payNames = string.Empty;
                            cmdCrm.Parameters.Clear();
                            sbSql.Length = 0;
                            sbSql.Append("select J.ZFFSMC from SHZFFS J,HYXFJL_ZFFS K where K.ZFFSID=J.SHZFFSID and K.XFJLID=").Append(ltSell1[i].SellBillId);
                            cmdCrm.CommandText = sbSql.ToString();
                            drCrm = cmdCrm.ExecuteReader();
                            while (drCrm.Read())
                            {
                                string payName = DbUtils.GetString(drCrm, 0, V_CrmDbCharSetIsNotChinese, 100);
                                if (j == 0)
                                    payNames = payName;
                                else
                                    payNames = payNames + "+" + payName;
                                j++;
                            }
                            drCrm.Close();
                            ltSell1[i].skfs = payNames;
                        }

                        //---------------------压入商品
                        for (int i = 0; i < ltSell1.Count; i++)
                        {
                            if (ltSell1[i].item == null)
                            {
                                ltSell1[i].item = new List<SellsItem>();
                            }

                            cmdCrm.Parameters.Clear();
                            sbSql.Length = 0;
                            sbSql.Append(" select P.XSJE,P.JF,X.SPMC,P.XSSL");
                            sbSql.Append(" from HYXFJL_SP P,SHSPXX X");
                            sbSql.Append(" where P.SHSPID=X.SHSPID and P.XFJLID=").Append(ltSell1[i].SellBillId);
                            cmdCrm.CommandText = sbSql.ToString();
                            drCrm = cmdCrm.ExecuteReader();
                            while (drCrm.Read())
                            {
                                SellsItem entity = new SellsItem();
                                entity.ProductMoney = DbUtils.GetDouble(drCrm, 0);
                                entity.ProductPoint = DbUtils.GetDouble(drCrm, 1);
                                entity.ProductName = DbUtils.GetString(drCrm, 2, V_CrmDbCharSetIsNotChinese, 100);
                                entity.ProductNumber = DbUtils.GetDouble(drCrm, 3);
                                ltSell1[i].item.Add(entity);
                            }
                            drCrm.Close();

                            // A record is appended only after its product lines are loaded, so an
                            // error partway through leaves out the record being processed.
                            SellList.Add(ltSell1[i]);
                        }
                        #endregion
                    }                    
                }
                catch (Exception ex)
                {
                    // Any failure after Open, whether from a query or from reading a value, ends
                    // up here with the same user message.
                    msg = "微信服务处理出错";
                    if (ex is MyDbException)
                    {
                        ErrorMsg = msg + " " + ex.Message;
                    }
                    else
                    {
                        // For errors other than MyDbException, the last SQL text is added to
                        // ErrorMsg. This includes parameter placeholders but not their values.
                        ErrorMsg = msg + " " + ex.Message + " " + cmdCrm.CommandText;
                    }
                }
                finally
                {
                    // Runs whenever the connection was opened, so every path inside the block
                    // closes it.
                    connCrm.Close();
                }
            }

            // True only when no message was set, which covers connection, membership and query
            // failures alike.
            return msg.Length == 0;
        }

        /// <summary>
        /// Returns the point-change rows between BeginTime and EndTime for the holder bound to
        /// openId, newest first, using the same connection, lookup and error pattern as
        /// ProcFindVipSells.
        /// </summary>
        public static bool ProcFindVipPointExchange(out string msg, out string ErrorMsg, string openId, out List<Point> PointList, DateTime BeginTime, DateTime EndTime)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;

            // Assigned before anything can fail, so callers always receive a list, never null.
            PointList = new List<Point>();

            DbConnection connCrm = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmdCrm = connCrm.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader drCrm = null;

            try
            {
                //连接数据库
                connCrm.Open();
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
                    #region 检验是否是微信会员
                    int iHYID = 0;
                    string HYKNoFind = string.Empty, sHYKNo = string.Empty;
                    sbSql.Length = 0;
                    sbSql.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID = '").Append((openId ?? string.Empty).Replace("'", "''")).Append("'");
                    cmdCrm.CommandText = sbSql.ToString();
                    drCrm = cmdCrm.ExecuteReader();
                    if (drCrm.Read())
                    {
                        iHYID = DbUtils.GetInt(drCrm, 0);
                        int iHYKTYPE = DbUtils.GetInt(drCrm, 1);
                        sHYKNo = DbUtils.GetString(drCrm, 2);
                    }
                    drCrm.Close();
                    if (iHYID <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }
                    #endregion

                    if (msg.Length == 0)
                    {
                        #region 查询积分变动明细
                        sbSql.Length = 0;
                        sbSql.Append(" select a.WCLJFBD,a.CLSJ,a.ZY,a.CLLX,b.MDMC");
                        sbSql.Append(" from HYK_JFBDJLMX a,MDDY b");
                        sbSql.Append(" where a.CZMD=b.MDID and a.HYID=").Append(iHYID);
                        sbSql.Append(" and a.CLSJ>= ");
                        DbUtils.SpellSqlParameter(connCrm, sbSql, "", "KSSJ", "");
                        sbSql.Append(" and a.CLSJ<= ");
                        DbUtils.SpellSqlParameter(connCrm, sbSql, "", "JSSJ", "");
                        // The ORDER BY column is written qualified for a database reported as
                        // SYBASE and unqualified for any other; the sort itself is the same.
                        if (DbUtils.GetDbSystemName(connCrm) == "SYBASE")
                        {
                            sbSql.Append(" order by a.CLSJ desc");
                        }
                        else
                        {
                            sbSql.Append(" order by CLSJ desc");
                        }
                        cmdCrm.CommandText = sbSql.ToString();
                        DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "KSSJ", BeginTime);
                        DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "JSSJ", EndTime);
                        drCrm = cmdCrm.ExecuteReader();
                        while (drCrm.Read())
                        {
                            Point entity = new Point();
                            // The entity is added before its fields are filled; because the list
                            // holds the same object, the values assigned below still appear in it.
                            PointList.Add(entity);
                            entity.ExchangePoint = DbUtils.GetDouble(drCrm, 0);
                            entity.ExchangeTime = DbUtils.GetDateTime(drCrm, 1);
                            entity.ExchangeNote = DbUtils.GetString(drCrm, 2, V_CrmDbCharSetIsNotChinese, 100);
                            int cllx = DbUtils.GetInt(drCrm, 3);
                            entity.StoreName = DbUtils.GetString(drCrm, 4, V_CrmDbCharSetIsNotChinese, 100);

                            // Only an empty ZY is replaced; a non-empty ZY is kept even when a
                            // CLLX name exists.
                            if (entity.ExchangeNote.Length == 0)
                            {
                                Global_Variables myclass = new Global_Variables();
                                entity.ExchangeNote = myclass.typeHYK_JFBDCLLXStatName(cllx.ToString());
                            }
                        }
                        drCrm.Close();
                        #endregion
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
                        ErrorMsg = msg + " " + ex.Message + " " + cmdCrm.CommandText;
                    }
                }
                finally
                {
                    connCrm.Close();
                }
            }

            return msg.Length == 0;
        }

        /// <summary>
        /// Returns point changes between BeginTime and EndTime grouped by calendar day, newest day
        /// first, with each day's rows attached. It runs one summary query, then one detail query
        /// per day, so D days cost D+1 queries after the membership lookup.
        /// </summary>
        public static bool ProcFindVipPointExchangeByRQ(out string msg, out string ErrorMsg, string openId, out List<PointDay> PointDayList, DateTime BeginTime, DateTime EndTime)
        {
            msg = string.Empty;
            ErrorMsg = string.Empty;

            PointDayList = new List<PointDay>();

            DbConnection connCrm = CyDbConnManager.GetDbConnection("CRMDB");
            DbCommand cmdCrm = connCrm.CreateCommand();
            StringBuilder sbSql = new StringBuilder();
            DbDataReader drCrm = null;

            try
            {
                //连接数据库
                connCrm.Open();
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
                    #region 检验是否是微信会员
                    int iHYID = 0;
                    string HYKNoFind = string.Empty, sHYKNo = string.Empty;
                    sbSql.Length = 0;
                    sbSql.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID = '").Append((openId ?? string.Empty).Replace("'", "''")).Append("'");
                    cmdCrm.CommandText = sbSql.ToString();
                    drCrm = cmdCrm.ExecuteReader();
                    if (drCrm.Read())
                    {
                        iHYID = DbUtils.GetInt(drCrm, 0);
                        int iHYKTYPE = DbUtils.GetInt(drCrm, 1);
                        sHYKNo = DbUtils.GetString(drCrm, 2);
                    }
                    drCrm.Close();
                    if (iHYID <= 0)
                    {
                        msg = "只有会员才能享受此功能！请绑定微信会员卡！p";
                    }
                    #endregion

                    if (msg.Length == 0)
                    {
                        #region 根据日期来查询
                        sbSql.Length = 0;
                        // trunc removes the time of day, so every row on the same date falls into
                        // one group, and ZJFBD is that group's total.
                        sbSql.Append(" select trunc(a.CLSJ) as RQ,sum(a.WCLJFBD) as WCLJFBD");
                        sbSql.Append(" from HYK_JFBDJLMX a,MDDY b");
                        sbSql.Append(" where a.CZMD=b.MDID and a.HYID=").Append(iHYID);
                        sbSql.Append(" and a.CLSJ>= ");
                        DbUtils.SpellSqlParameter(connCrm, sbSql, "", "KSSJ", "");
                        sbSql.Append(" and a.CLSJ<= ");
                        DbUtils.SpellSqlParameter(connCrm, sbSql, "", "JSSJ", "");
                        // The range filter is applied before grouping, so a day cut by BeginTime
                        // or EndTime sums only the rows inside the range.
                        sbSql.Append(" group by trunc(a.CLSJ)");
                        // The ORDER BY clause depends on the name GetDbSystemName reports; other
                        // databases sort by the truncated day.
                        if (DbUtils.GetDbSystemName(connCrm) == "SYBASE")
                        {
                            sbSql.Append(" order by a.CLSJ desc");
                        }
                        else
                        {
                            sbSql.Append(" order by trunc(a.CLSJ) desc");
                        }
                        cmdCrm.CommandText = sbSql.ToString();
                        DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "KSSJ", BeginTime);
                        DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "JSSJ", EndTime);
                        drCrm = cmdCrm.ExecuteReader();
                        while (drCrm.Read())
                        {
                            PointDay entity = new PointDay();
                            PointDayList.Add(entity);
                            entity.Day = DbUtils.GetDateTime(drCrm, 0);
                            entity.ZJFBD = DbUtils.GetDouble(drCrm, 1);
                        }
                        drCrm.Close();

                        cmdCrm.Parameters.Clear();
                        for (int i = 0; i < PointDayList.Count; i++)
                        {
                            // Clearing on every pass is needed because KSSJ, JSSJ and RQ are added
                            // again below for each day; otherwise the parameter names would
                            // repeat.
                            cmdCrm.Parameters.Clear();
                            if (PointDayList[i].item == null)
                            {
                                PointDayList[i].item = new List<Point>();
                            }

                            #region 查询积分变动明细
                            sbSql.Length = 0;
                            sbSql.Append(" select a.WCLJFBD,a.CLSJ,a.ZY,a.CLLX,b.MDMC");
                            sbSql.Append(" from HYK_JFBDJLMX a,MDDY b");
                            sbSql.Append(" where a.CZMD=b.MDID and a.HYID=").Append(iHYID);
                            sbSql.Append(" and a.CLSJ>= ");
                            DbUtils.SpellSqlParameter(connCrm, sbSql, "", "KSSJ", "");
                            sbSql.Append(" and a.CLSJ<= ");
                            DbUtils.SpellSqlParameter(connCrm, sbSql, "", "JSSJ", "");
                            // The day filter is added on top of the same range, so a day's details
                            // match the rows its ZJFBD was summed from.
                            sbSql.Append(" and trunc(a.CLSJ)= ");
                            DbUtils.SpellSqlParameter(connCrm, sbSql, "", "RQ", "");

                            if (DbUtils.GetDbSystemName(connCrm) == "SYBASE")
                            {
                                sbSql.Append(" order by a.CLSJ desc");
                            }
                            else
                            {
                                sbSql.Append(" order by CLSJ desc");
                            }
                            cmdCrm.CommandText = sbSql.ToString();
                            DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "KSSJ", BeginTime);
                            DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "JSSJ", EndTime);
                            // Binds the day value read from the summary row, whose time of day is
                            // already removed, so it matches trunc(a.CLSJ) exactly.
                            DbUtils.AddDatetimeInputParameterAndValue(cmdCrm, "RQ", PointDayList[i].Day);
                            drCrm = cmdCrm.ExecuteReader();
                            while (drCrm.Read())
                            {
                                Point entity = new Point();                                
                                entity.ExchangePoint = DbUtils.GetDouble(drCrm, 0);
                                entity.ExchangeTime = DbUtils.GetDateTime(drCrm, 1);
                                entity.ExchangeNote = DbUtils.GetString(drCrm, 2, V_CrmDbCharSetIsNotChinese, 100);
                                int cllx = DbUtils.GetInt(drCrm, 3);
                                entity.StoreName = DbUtils.GetString(drCrm, 4, V_CrmDbCharSetIsNotChinese, 100);

                                if (entity.ExchangeNote.Length == 0)
                                {
                                    Global_Variables myclass = new Global_Variables();
                                    entity.ExchangeNote = myclass.typeHYK_JFBDCLLXStatName(cllx.ToString());
                                }

                                // Each Point goes only under the day whose query returned it; days
                                // keep the order of the summary query.
                                PointDayList[i].item.Add(entity);
                            }
                            drCrm.Close();
                            #endregion
                        }
                        #endregion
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
                        ErrorMsg = msg + " " + ex.Message + " " + cmdCrm.CommandText;
                    }
                }
                finally
                {
                    connCrm.Close();
                }
            }

            return msg.Length == 0;
        }

  }
    

    /// <summary>
    /// Plain string holder for a share title, description, image and link; every field starts
    /// empty.
    /// </summary>
    public class WeiXinShareDetail
    {
        public string title = string.Empty;
        public string describe = string.Empty;
        public string img = string.Empty;
        public string url = string.Empty;
    }
    /// <summary>
    /// String and number fields named after the settings the WeChat JS-SDK config call takes; every
    /// string starts empty.
    /// </summary>
    public class WeiXinJSSDKConfig
    {
        public string appId = string.Empty;
        /// <summary>
        /// A plain int that is 0 until a caller sets it.
        /// </summary>
        public int timestamp;
        public string nonceStr = string.Empty;
        public string signature = string.Empty;
    }
}
