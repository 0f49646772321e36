// Stand-in for the maker's CrmBaseFc: input checks, and the card type's number length and expiry
// from HYKDEF (HMCD: digits in a card number; YXQCD: months a new card is valid, none for no limit).
using System;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace BravaLia.Pub
{
    public class CrmBaseFc
    {
        public bool IsNull(string s) { return string.IsNullOrWhiteSpace(s); }
        public bool IsInt(string s) { return s != null && Regex.IsMatch(s, @"^\d+$"); }
        public bool IsTelePhone(string s) { return s != null && Regex.IsMatch(s, @"^(1\d{10}|0\d{2,3}-?\d{7,8})$"); }
        public bool IsIDCard(string s) { return s != null && Regex.IsMatch(s, @"^\d{17}[\dXx]$"); }
        public bool IsEMail(string s) { return s != null && Regex.IsMatch(s, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$"); }
        public bool IsValidString(string s) { return s != null && !Regex.IsMatch(s, @"['"";<>\\]"); }

        public bool IsDate(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, out d);
        }

        public int Get_HYKDEF_HMCD(string hyktype)
        {
            object v = HykDef("HMCD", hyktype);
            return v is DBNull ? 0 : Convert.ToInt32(v);
        }

        public DateTime Get_HYK_YXQ(out string msg, string hyktype)
        {
            msg = "";
            object v = HykDef("YXQCD", hyktype);
            if (v is DBNull || Convert.ToInt32(v) <= 0)
                return new DateTime(2099, 12, 31);
            return DateTime.Today.AddMonths(Convert.ToInt32(v));
        }

        static object HykDef(string column, string hyktype)
        {
            using (DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB"))
            {
                conn.Open();
                DbCommand cmd = conn.CreateCommand();
                cmd.CommandText = "select " + column + " from HYKDEF where HYKTYPE=:HYKTYPE";
                DbUtils.AddIntInputParameterAndValue(cmd, "HYKTYPE", hyktype);
                return cmd.ExecuteScalar() ?? DBNull.Value;
            }
        }
    }
}
