/*
 * Holds integer code groups (CZK_CLLX, HYXX_STATUS, HYK_JFBDCLLX, CZK_STAT, PointCLLX, PointBJ,
 * Coupon) and turns some of them into Chinese display text. Each typeXxx method tests its input
 * against every code in its group with independent if statements. When two tested codes share a
 * value, the last matching test decides the text, and an unmatched code gives an empty string. The
 * Get_CBL methods build two-column DataTables of id and name rows that a list control can bind to.
 * No instance state is kept, because every method reads only the constants.
 */
using System;
using System.Data;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom
{
    /// <summary>
    /// 说明：存储全局用到的变量类
    /// </summary>
    public class Global_Variables
    {
        #region 初始化会员

        /// <summary>
        /// 建卡记录
        /// </summary>
        public const int CZK_CLLX_JK = 0;
        /// <summary>
        /// 存款记录
        /// </summary>
        public const int CZK_CLLX_CK = 1;
        /// <summary>
        /// 取款记录
        /// </summary>
        public const int CZK_CLLX_QK = 2;
        /// <summary>
        /// 作废记录
        /// </summary>
        public const int CZK_CLLX_ZF = 3;
        /// <summary>
        /// 有效期变动
        /// </summary>
        public const int CZK_CLLX_BD = 4;
        /// <summary>
        /// 并卡
        /// </summary>
        public const int CZK_CLLX_BK = 5;
        /// <summary>
        /// 退卡
        /// </summary>
        public const int CZK_CLLX_TK = 6;
        /// <summary>
        /// 消费
        /// </summary>
        public const int CZK_CLLX_XF = 7;
        /// <summary>
        /// 挂失
        /// </summary>
        public const int CZK_CLLX_KX = 8;
        /// <summary>
        /// 换卡
        /// </summary>
        public const int CZK_CLLX_WK = 9;
        /// <summary>
        /// 前台返券
        /// </summary>
        public const int CZK_CLLX_FQ = 10;
        /// <summary>
        /// 销售调整
        /// </summary>
        public const int CZK_CLLX_TZ = 11;
        /// <summary>
        /// 余额清零
        /// </summary>
        public const int CZK_CLLX_QL = 12;

        /// <summary>
        /// Maps a CZK_CLLX code to its label. All thirteen codes from 0 through 12 have a text, and
        /// any other value, including a negative one, returns an empty string. Every if is
        /// evaluated even after a match, but the values are distinct, so at most one test matches.
        /// </summary>
        public string typeCZK_CLLX_JK(int values)
        {
            // Starting from an empty string rather than null means an unmatched code still yields
            // a usable string.
            String sStr = "";
            if (values == Global_Variables.CZK_CLLX_JK) { sStr = "建卡记录"; }
            if (values == Global_Variables.CZK_CLLX_CK) { sStr = "存款记录"; }
            if (values == Global_Variables.CZK_CLLX_QK) { sStr = "取款记录"; }
            if (values == Global_Variables.CZK_CLLX_ZF) { sStr = "作废记录"; }
            if (values == Global_Variables.CZK_CLLX_BD) { sStr = "有效期变动"; }
            if (values == Global_Variables.CZK_CLLX_BK) { sStr = "并卡"; }
            if (values == Global_Variables.CZK_CLLX_TK) { sStr = "退卡"; }
            if (values == Global_Variables.CZK_CLLX_XF) { sStr = "消费"; }
            if (values == Global_Variables.CZK_CLLX_KX) { sStr = "挂失"; }
            if (values == Global_Variables.CZK_CLLX_WK) { sStr = "换卡"; }
            if (values == Global_Variables.CZK_CLLX_FQ) { sStr = "前台返券"; }
            if (values == Global_Variables.CZK_CLLX_TZ) { sStr = "销售调整"; }
            if (values == Global_Variables.CZK_CLLX_QL) { sStr = "余额清零"; }
            return sStr;
        }

        /// <summary>
        /// 将卡流水类型放到列表
        /// </summary>
        /// <returns></returns>
        public DataTable Get_CBL_CZK_CLLX_DATE()
        {
            // Rows are added in code order 0 through 9, ten rows in all. Codes 10, 11 and 12 (FQ,
            // TZ, QL) have labels in typeCZK_CLLX_JK but no row here, so they cannot be picked
            // from this list.
            DataTable dt = new DataTable();
            // DataColumnCollection.Add with only a name creates a string-typed column, so the
            // integer constants are stored as text. For example, CZK_CLLX_WK is stored as "9", and
            // a bound control's selected value has to be converted back to int before it is
            // compared with the constants.
            dt.Columns.Add("id");
            dt.Columns.Add("name");
            // Each row comes from NewRow so it carries this table's schema, is filled by position
            // (0 = id, 1 = name) and is then appended. dr is reassigned before every row because a
            // DataRow can belong to a table only once, and adding the same row again throws.
            DataRow dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_JK;
            dr[1] = "建卡记录";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_CK;
            dr[1] = "存款记录";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_QK;
            dr[1] = "取款记录";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_ZF;
            dr[1] = "作废记录";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_BD;
            dr[1] = "有效期变动";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_BK;
            dr[1] = "并卡";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_TK;
            dr[1] = "退卡";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_XF;
            dr[1] = "消费";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_KX;
            dr[1] = "挂失";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.CZK_CLLX_WK;
            dr[1] = "换卡";
            dt.Rows.Add(dr);
            // A new table is built on each call, so a caller may change the returned rows without
            // affecting later calls.
            return dt;
        }

        #endregion

        #region 会员信息

        /// <summary>
        /// 已作废
        /// </summary>
        public const int HYXX_STATUS_ZD = -5;
        /// <summary>
        /// 退用
        /// </summary>
        public const int HYXX_STATUS_TY = -4;
        /// <summary>
        /// 已挂失
        /// </summary>
        public const int HYXX_STATUS_KX = -3;
        /// <summary>
        /// 已退卡 
        /// </summary>
        public const int HYXX_STATUS_TK = -2;
        /// <summary>
        /// 已清零
        /// </summary>
        public const int HYXX_STATUS_ZF = -1;
        /// <summary>
        /// 已发售
        /// </summary>
        public const int HYXX_STATUS_FS = 0;
        /// <summary>
        ///已消费
        /// </summary>
        public const int HYXX_STATUS_XF = 1;
        /// <summary>
        /// 已开卡
        /// </summary>
        public const int HYXX_STATUS_KK = 2;
        /// <summary>
        /// 已生码
        /// </summary>
        public const int HYXX_STATUS_SM = 3;
        /// <summary>
        /// 已异常
        /// </summary>
        public const int HYXX_STATUS_YC = 4;
        /// <summary>
        /// 空状态1
        /// </summary>
        public const int HYXX_STATUS_NULL1 = 5;
        /// <summary>
        /// 空状态2
        /// </summary>
        public const int HYXX_STATUS_NULL2 = 6;
        /// <summary>
        /// NULL3 to NULL5 continue the NULL series after NULL2 with the values 7, 8 and 9.
        /// </summary>
        public const int HYXX_STATUS_NULL3 = 7;
        public const int HYXX_STATUS_NULL4 = 8;
        public const int HYXX_STATUS_NULL5 = 9;
        /// <summary>
        /// HYXX_STATUS sits just above the NULL series at 10. typeHYK_STATUSStatName labels it 未开通,
        /// apart from both the 无效卡 and the 有效卡 groups.
        /// </summary>
        public const int HYXX_STATUS = 10; //会员状态

        /// <summary>
        /// Collapses HYXX_STATUS codes into coarse labels. The five negative codes from -5 to -1
        /// give 无效卡, codes 0 to 4 give 有效卡, 10 gives 未开通, and any code outside -5..10 gives an
        /// empty string. For example, HYXX_STATUS_KX (-3) and HYXX_STATUS_ZF (-1) both return 无效卡,
        /// so the specific state cannot be recovered from the text.
        /// </summary>
        public string typeHYK_STATUSStatName(int values)
        {
            String sStr = "";
            if (values == Global_Variables.HYXX_STATUS_ZD) { sStr = "无效卡"; }
            if (values == Global_Variables.HYXX_STATUS_TY) { sStr = "无效卡"; }
            if (values == Global_Variables.HYXX_STATUS_KX) { sStr = "无效卡"; }
            if (values == Global_Variables.HYXX_STATUS_TK) { sStr = "无效卡"; }
            if (values == Global_Variables.HYXX_STATUS_ZF) { sStr = "无效卡"; }
            if (values == Global_Variables.HYXX_STATUS_FS) { sStr = "有效卡"; }
            if (values == Global_Variables.HYXX_STATUS_XF) { sStr = "有效卡"; }
            if (values == Global_Variables.HYXX_STATUS_KK) { sStr = "有效卡"; }
            if (values == Global_Variables.HYXX_STATUS_SM) { sStr = "有效卡"; }
            if (values == Global_Variables.HYXX_STATUS_YC) { sStr = "有效卡"; }
            // Among the NULL codes, only 5 gets 空状态1.
            if (values == Global_Variables.HYXX_STATUS_NULL1) { sStr = "空状态1"; }
            if (values == Global_Variables.HYXX_STATUS_NULL2) { sStr = "空状态2"; }
            // NULL3, NULL4 and NULL5 (7, 8 and 9) return the same 空状态2 text as NULL2 (6), so codes
            // 6 to 9 cannot be told apart by their label.
            if (values == Global_Variables.HYXX_STATUS_NULL3) { sStr = "空状态2"; }
            if (values == Global_Variables.HYXX_STATUS_NULL4) { sStr = "空状态2"; }
            if (values == Global_Variables.HYXX_STATUS_NULL5) { sStr = "空状态2"; }
            if (values == Global_Variables.HYXX_STATUS) { sStr = "未开通"; }
            return sStr;
        }

        /// <summary>
        /// 将会员状态放到列表
        /// </summary>
        /// <returns></returns>
        public DataTable Get_CBL_HYK_STATUS_DATE()
        {
            // Builds the HYXX_STATUS list source with six rows, in the order -4, -3, -2, -1, 0, 1.
            // HYXX_STATUS_ZD (-5), the codes from 2 upward and HYXX_STATUS (10) have no row. As in
            // Get_CBL_CZK_CLLX_DATE, the id column is string-typed, so -4 is stored as "-4".
            DataTable dt = new DataTable();
            dt.Columns.Add("id");
            dt.Columns.Add("name");
            DataRow dr = dt.NewRow();
            dr = dt.NewRow();
            // The labels here are more specific than those of typeHYK_STATUSStatName. That method
            // returns only 无效卡 for -4, while this row reads 无效卡(异常卡), so a list and the lookup
            // method show different text for the same code.
            dr[0] = Global_Variables.HYXX_STATUS_TY;
            dr[1] = "无效卡(异常卡)";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.HYXX_STATUS_KX;
            dr[1] = "无效卡(挂失卡)";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.HYXX_STATUS_TK;
            dr[1] = "无效卡(退卡)";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.HYXX_STATUS_ZF;
            dr[1] = "无效卡(清零卡)";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.HYXX_STATUS_FS;
            dr[1] = "有效卡(发售卡)";
            dt.Rows.Add(dr);
            dr = dt.NewRow();
            dr[0] = Global_Variables.HYXX_STATUS_XF;
            dr[1] = "有效卡(已消费卡)";
            dt.Rows.Add(dr);
            return dt;
        }

        #endregion

        #region 会员卡交易变动明细表

        /// <summary>
        /// 更换卡类型
        /// </summary>
        public const int HYK_JFBDCLLX_GHKLX = 0;
        /// <summary>
        /// 积分变动单
        /// </summary>
        public const int HYK_JFBDCLLX_JFBDD = 1;
        /// <summary>
        /// 积分调整单
        /// </summary>
        public const int HYK_JFBDCLLX_JFTZD = 2;
        /// <summary>
        /// 升级换卡
        /// </summary>
        public const int HYK_JFBDCLLX_SJHK = 3;
        /// <summary>
        /// 取历史记录升级换卡
        /// </summary>
        public const int HYK_JFBDCLLX_SJHK_LS = 4;
        /// <summary>
        /// 有效期延长
        /// </summary>
        public const int HYK_JFBDCLLX_YXQYC = 5;
        /// <summary>
        /// 会员休眠
        /// </summary>
        public const int HYK_JFBDCLLX_XM = 6;
        /// <summary>
        /// 积分返利执行与冲正
        /// </summary>
        public const int HYK_JFBDCLLX_JFFLZX_CZ = 7;
        /// <summary>
        /// 老卡换新卡
        /// </summary>
        public const int HYK_JFBDCLLX_LKHXK = 8;
        /// <summary>
        /// 老卡并新卡
        /// </summary>
        public const int HYK_JFBDCLLX_BK = 9;

        /// <summary>
        /// 前台消费积分
        /// </summary>
        public const int HYK_JFBDCLLX_QTXF = 31;
        /// <summary>
        /// 用钱买积分
        /// </summary>
        public const int HYK_JFBDCLLX_QMJF = 11;
        /// <summary>
        /// 解除终止清积分
        /// </summary>
        public const int HYK_JFBDCLLX_JCZZ = 12;
        /// <summary>
        /// 降级换卡
        /// </summary>
        public const int HYK_JFBDCLLX_JJHK = 13;
        /// <summary>
        /// 清积分
        /// </summary>
        public const int HYK_JFBDCLLX_QJF = 14;
        /// <summary>
        /// 积分换购
        /// </summary>
        public const int HYK_JFBDCLLX_JFHG = 15;
        /// <summary>
        /// 积分转储
        /// </summary>
        public const int HYK_JFBDCLLX_JFZC = 16;
        /// <summary>
        /// 批量存款返积分
        /// </summary>
        public const int HYK_JFBDCLLX_PLCKFJF = 17;

        /// <summary>
        /// Takes the code as a string and compares it with each constant turned into text by + "",
        /// which gives its plain decimal form. The input must match that form exactly: "5" matches
        /// HYK_JFBDCLLX_YXQYC, while "05", " 5" or null match nothing and return an empty string.
        /// Both the HYK_JFBDCLLX group (0 to 9, 11 to 17, and 31) and the PointCLLX group (31 to
        /// 43) are checked, so one method labels codes from either table.
        /// </summary>
        public string typeHYK_JFBDCLLXStatName(string values)
        {
            String sStr = "";
            if (values == Global_Variables.HYK_JFBDCLLX_GHKLX + "") { sStr = "更换卡类型"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JFBDD + "") { sStr = "积分变动单"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JFTZD + "") { sStr = "积分调整单"; }
            if (values == Global_Variables.HYK_JFBDCLLX_SJHK + "") { sStr = "升级换卡"; }
            if (values == Global_Variables.HYK_JFBDCLLX_SJHK_LS + "") { sStr = "取历史记录升级换卡"; }
            if (values == Global_Variables.HYK_JFBDCLLX_YXQYC + "") { sStr = "有效期延长"; }
            if (values == Global_Variables.HYK_JFBDCLLX_XM + "") { sStr = "会员卡休眠"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JFFLZX_CZ + "") { sStr = "积分返利执行与冲正"; }
            if (values == Global_Variables.HYK_JFBDCLLX_LKHXK + "") { sStr = "老卡换新卡"; }
            if (values == Global_Variables.HYK_JFBDCLLX_BK + "") { sStr = "老卡并新卡"; }
            // HYK_JFBDCLLX_QTXF and PointCLLX_QTXF are both 31. Because the ifs are independent,
            // "31" first gets 前台消费积分 here and is then overwritten with 前台消费 by the PointCLLX_QTXF
            // test further down. 前台消费 is the text actually returned.
            if (values == Global_Variables.HYK_JFBDCLLX_QTXF + "") { sStr = "前台消费积分"; }
            
            // Code 10 has no HYK_JFBDCLLX constant, so "10" returns an empty string. The group
            // resumes at 11 with HYK_JFBDCLLX_QMJF.
            if (values == Global_Variables.HYK_JFBDCLLX_QMJF + "") { sStr = "用钱买积分"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JCZZ + "") { sStr = "解除终止清积分"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JJHK + "") { sStr = "降级换卡"; }
            if (values == Global_Variables.HYK_JFBDCLLX_QJF + "") { sStr = "清积分"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JFHG + "") { sStr = "积分换购"; }
            if (values == Global_Variables.HYK_JFBDCLLX_JFZC + "") { sStr = "积分转储"; }
            if (values == Global_Variables.HYK_JFBDCLLX_PLCKFJF + "") { sStr = "批量存款返积分"; }
            // PointCLLX codes run from 31 to 43, above every HYK_JFBDCLLX value except QTXF. Apart
            // from the shared 31, they add labels without overwriting any earlier one.
            if (values == Global_Variables.PointCLLX_QTXF+"") { sStr = "前台消费"; }
            if (values == Global_Variables.PointCLLX_JFBDD+"") { sStr = "积分变动单"; }
            if (values == Global_Variables.PointCLLX_JFTZD+"") { sStr = "积分调整单"; }
            if (values == Global_Variables.PointCLLX_JFZC+"") { sStr = "积分转储"; }
            if (values == Global_Variables.PointCLLX_JFFLZX_CZ+"") { sStr = "积分返利执行与冲正"; }
            if (values == Global_Variables.PointCLLX_QMJF+"") { sStr = "购买积分"; }
            if (values == Global_Variables.PointCLLX_JFQL+"") { sStr = "积分清零"; }
            if (values == Global_Variables.PointCLLX_GHKLX+"") { sStr = "更换卡类型"; }
            if (values == Global_Variables.PointCLLX_SJHK+"") { sStr = "升级换卡"; }
            if (values == Global_Variables.PointCLLX_JJHK+"") { sStr = "降级换卡"; }
            if (values == Global_Variables.PointCLLX_CZKFKSF+"") { sStr = "储值卡发卡送分"; }
            if (values == Global_Variables.PointCLLX_WGJF+"") { sStr = "网购积分"; }
            if (values == Global_Variables.PointCLLX_JFDX+"") { sStr = "积分抵现"; }

            return sStr;
        }

        #endregion


        #region 面值卡表

        /// <summary>
        /// 建卡
        /// </summary>
        public const int CZK_STAT_JK = 0;
        /// <summary>
        /// 领用
        /// </summary>
        public const int CZK_STAT_LY = 1;
        /// <summary>
        /// 发售
        /// </summary>
        public const int CZK_STAT_FS = 2;
        /// <summary>
        /// 退卡
        /// </summary>
        public const int CZK_STAT_TK = 3;
        /// <summary>
        /// 停用
        /// </summary>
        public const int CZK_STAT_TY = 4;
        /// <summary>
        /// 作废
        /// </summary>
        public const int CZK_STAT_ZF = 5;
        /// <summary>
        /// 挂失
        /// </summary>
        public const int CZK_STAT_GS = 6;
        /// <summary>
        /// 销售
        /// </summary>
        public const int CZK_STAT_XS = 7;
        /// <summary>
        /// 密卡
        /// </summary>
        public const int CZK_STAT_KK = 8;

        /// <summary>
        /// Labels CZK_STAT codes 0 through 7. CZK_STAT_KK (8) is tested, but its label is an empty
        /// string, the same result as an unknown code, so 8 cannot be told apart from an unmatched
        /// value by the return.
        /// </summary>
        public string typeCZKStatName(int values)
        {
            String sStr = "";
            if (values == Global_Variables.CZK_STAT_JK) { sStr = "建卡"; }
            if (values == Global_Variables.CZK_STAT_LY) { sStr = "领用"; }
            if (values == Global_Variables.CZK_STAT_FS) { sStr = "发售"; }
            if (values == Global_Variables.CZK_STAT_TK) { sStr = "退卡"; }
            if (values == Global_Variables.CZK_STAT_TY) { sStr = "停用"; }
            if (values == Global_Variables.CZK_STAT_ZF) { sStr = "作废"; }
            if (values == Global_Variables.CZK_STAT_GS) { sStr = "挂失"; }
            if (values == Global_Variables.CZK_STAT_XS) { sStr = "销售"; }
            if (values == Global_Variables.CZK_STAT_KK) { sStr = ""; }
            return sStr;
        }

        /// <summary>
        /// String overload of typeCZKStatName with the same table. The input must be the plain
        /// decimal text of the code: "2" gives 发售, while "2 " or null gives an empty string. C#
        /// overload resolution picks this version whenever the argument is typed string.
        /// </summary>
        public string typeCZKStatName(string values)
        {
            String sStr = "";
            if (values == Global_Variables.CZK_STAT_JK + "") { sStr = "建卡"; }
            if (values == Global_Variables.CZK_STAT_LY + "") { sStr = "领用"; }
            if (values == Global_Variables.CZK_STAT_FS + "") { sStr = "发售"; }
            if (values == Global_Variables.CZK_STAT_TK + "") { sStr = "退卡"; }
            if (values == Global_Variables.CZK_STAT_TY + "") { sStr = "停用"; }
            if (values == Global_Variables.CZK_STAT_ZF + "") { sStr = "作废"; }
            if (values == Global_Variables.CZK_STAT_GS + "") { sStr = "挂失"; }
            if (values == Global_Variables.CZK_STAT_XS + "") { sStr = "销售"; }
            if (values == Global_Variables.CZK_STAT_KK + "") { sStr = ""; }
            return sStr;
        }

        #endregion

        #region 公共名称转名称

        /// <summary>
        /// 性别转男女
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string Get_Sex(int value)
        {
            // Only 0 and 1 are recognised, as 男 and 女. Any other value, such as -1 or 2, falls
            // through to an empty string rather than raising an error.
            if (value == 0) { return "男"; }
            if (value == 1) { return "女"; }
            return "";
        }

        #endregion

        #region 积分产生类型

        /// <summary>
        /// 前台消费
        /// </summary>
        public const int PointCLLX_QTXF = 31;
        /// <summary>
        /// 积分变动单
        /// </summary>
        public const int PointCLLX_JFBDD = 32;
        /// <summary>
        /// 积分调整单
        /// </summary>
        public const int PointCLLX_JFTZD = 33;
        /// <summary>
        /// 积分转储
        /// </summary>
        public const int PointCLLX_JFZC = 34;
        /// <summary>
        /// 积分返利执行与冲正
        /// </summary>
        public const int PointCLLX_JFFLZX_CZ = 35;
        /// <summary>
        /// 购买积分
        /// </summary>
        public const int PointCLLX_QMJF = 36;
        /// <summary>
        /// 积分清零
        /// </summary>
        public const int PointCLLX_JFQL = 37;
        /// <summary>
        /// 更换卡类型
        /// </summary>
        public const int PointCLLX_GHKLX = 38;
        /// <summary>
        /// 升级换卡
        /// </summary>
        public const int PointCLLX_SJHK = 39;
        /// <summary>
        /// 降级换卡
        /// </summary>
        public const int PointCLLX_JJHK = 40;
        /// <summary>
        /// 储值卡发卡送分
        /// </summary>
        public const int PointCLLX_CZKFKSF = 41;
        /// <summary>
        /// 网购积分
        /// </summary>
        public const int PointCLLX_WGJF = 42;
        /// <summary>
        /// 积分抵现
        /// </summary>
        public const int PointCLLX_JFDX = 43;
        #endregion

        #region 积分变动标记

        /// <summary>
        /// 签到
        /// </summary>
        public const int PontBJ_Sign = 1;
        /// <summary>
        /// 调查问卷
        /// </summary>
        public const int PointBJ_DC = 2;
        /// <summary>
        /// 游戏
        /// </summary>
        public const int PointBJ_Game = 3;
        /// <summary>
        /// 办卡
        /// </summary>
        public const int PointBJ_OpenCard = 4;
        /// <summary>
        /// 绑卡
        /// </summary>
        public const int PointBJ_BindCard = 5;
        /// <summary>
        /// 领取优惠券
        /// </summary>
        public const int PointBJ_Coupon = 6;
        /// <summary>
        /// 领取礼品
        /// </summary>
        public const int PointBJ_Gift = 7;
        #endregion

        #region 优惠券分类

        /// <summary>
        /// 游戏优惠券
        /// </summary>
        public const int CouponWXGameType = 1;
        /// <summary>
        /// 调查问卷优惠券
        /// </summary>
        public const int CouponWXDCType = 2;
        /// <summary>
        /// 办卡优惠券
        /// </summary>
        public const int CouponWXOpenCardType = 3;
        /// <summary>
        /// 绑卡优惠券
        /// </summary>
        public const int CouponWXBindCardType = 4;
        /// <summary>
        ///  领取优惠券
        /// </summary>
        public const int CouponWXGetType = 5;
        /// <summary>
        /// 单个分类
        /// </summary>
        public const int CouponWXFL = 6;

        #endregion
    }
}
