// Stand-in for the maker's DbUtils and CyDbSystem: reading values off readers, adding parameters,
// and the database's own names for the server time and null functions (Oracle's).
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace BravaLia.Pub
{
    public static class DbUtils
    {
        public static string GetString(DbDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i));
        }

        public static string GetString(DbDataReader reader, int i, bool notChinese, int maxLength)
        {
            string s = GetString(reader, i);
            return s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        public static string GetString(DbDataReader reader, int i, bool notChinese, BaseConfig.TextEncode encode)
        {
            return GetString(reader, i);
        }

        public static int GetInt(DbDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? 0 : Convert.ToInt32(reader.GetValue(i));
        }

        public static double GetDouble(DbDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? 0 : Convert.ToDouble(reader.GetValue(i));
        }

        public static DateTime GetDateTime(DbDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(i));
        }

        public static DateTime GetDbServerTime(DbCommand cmd)
        {
            string text = cmd.CommandText;
            cmd.CommandText = "select" + CyDbSystem.GetDbServerTimeFuncSql(cmd.Connection) + "from dual";
            try
            {
                return Convert.ToDateTime(cmd.ExecuteScalar());
            }
            finally
            {
                cmd.CommandText = text;
            }
        }

        public static string GetDbSystemName(DbConnection conn)
        {
            return "ORACLE";
        }

        public static void SpellSqlParameter(DbConnection conn, StringBuilder sb, string prefix, string name)
        {
            SpellSqlParameter(conn, sb, prefix, name, null, name);
        }

        public static void SpellSqlParameter(DbConnection conn, StringBuilder sb, string prefix, string name, string op)
        {
            SpellSqlParameter(conn, sb, prefix, name, op, name);
        }

        public static void SpellSqlParameter(DbConnection conn, StringBuilder sb, string prefix, string name, string op, string paramName)
        {
            sb.Append(prefix);
            if (!string.IsNullOrWhiteSpace(op))
                sb.Append(name).Append(op);
            sb.Append(":").Append(paramName);
        }

        static void AddParameter(DbCommand cmd, string name, DbType type, object value)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = type;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        public static void AddStrInputParameterAndValue(DbCommand cmd, int size, string name, string value, bool notChinese)
        {
            AddParameter(cmd, name, DbType.String, value);
        }

        public static void AddIntInputParameterAndValue(DbCommand cmd, string name, string value)
        {
            AddParameter(cmd, name, DbType.Int32, Convert.ToInt32(value));
        }

        public static void AddDatetimeInputParameterAndValue(DbCommand cmd, string name, DateTime value)
        {
            AddParameter(cmd, name, DbType.DateTime, value);
        }
    }

    public static class CyDbSystem
    {
        public static string GetDbServerTimeFuncSql(DbConnection conn) { return " sysdate "; }
        public static string GetIsNullFuncName(DbConnection conn) { return "nvl"; }
        public static string GetDataLengthFuncName(DbConnection conn) { return "length"; }
        public static string GetDbSystemName(DbConnection conn) { return DbUtils.GetDbSystemName(conn); }
        public static DateTime GetDbServerTime(CyQuery query) { return DbUtils.GetDbServerTime(query.Command); }
    }

    public class MyDbException : Exception
    {
        public MyDbException(string msg, bool isConnError) : base(msg)
        {
            IsConnError = isConnError;
            Sql = "";
        }

        public MyDbException(string msg, string sql) : base(msg)
        {
            Sql = sql ?? "";
        }

        public bool IsConnError { get; private set; }
        public string Sql { get; private set; }
    }

    public static class BaseConfig
    {
        public enum TextEncode { UTF8DB }
    }
}
