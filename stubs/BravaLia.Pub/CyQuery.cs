// Stand-in for the maker's query class CyQuery: SQL text built line by line, parameters by name on
// its command, and a result read a row at a time or whole.
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace BravaLia.Pub
{
    public class CyQuery
    {
        readonly DbConnection conn;
        DataTable result;
        DbDataReader reader;

        public CyQuery(DbConnection conn)
        {
            this.conn = conn;
            Command = conn.CreateCommand();
            SQL = new CySql();
            Params = new CyParams(this);
        }

        public CySql SQL { get; private set; }
        public CyParams Params { get; private set; }
        public DbCommand Command { get; private set; }
        public string StoreProcName { get; set; }
        public bool Eof { get; private set; }
        public bool IsEmpty { get { return result == null || result.Rows.Count == 0; } }
        public DbDataReader DataReader { get { return reader; } }
        public string SqlText { get { return Command.CommandText ?? SQL.Text; } }

        public void SetTrans(DbTransaction trans)
        {
            Command.Transaction = trans;
        }

        public CyParam ParamByName(string name)
        {
            foreach (DbParameter p in Command.Parameters)
                if (string.Equals(p.ParameterName.TrimStart(':', '@'), name, StringComparison.OrdinalIgnoreCase))
                    return new CyParam(p);
            DbParameter added = Command.CreateParameter();
            added.ParameterName = name;
            Command.Parameters.Add(added);
            return new CyParam(added);
        }

        public void AddInputParam(string name, DbType type, int size, object value)
        {
            CyParam p = ParamByName(name);
            p.Parameter.Size = size;
            p.SetParamValue(type, value);
        }

        public void Open()
        {
            Close();
            Command.CommandText = SQL.Text;
            result = new DataTable();
            using (DbDataReader r = Command.ExecuteReader())
                result.Load(r);
            reader = result.CreateDataReader();
            Next();
        }

        public void Next()
        {
            Eof = !reader.Read();
        }

        public void Close()
        {
            if (reader != null)
                reader.Close();
            reader = null;
            result = null;
            Eof = true;
        }

        public int ExecSQL()
        {
            Close();
            Command.CommandText = string.IsNullOrEmpty(StoreProcName) ? SQL.Text : "call " + StoreProcName;
            StoreProcName = null;
            return Command.ExecuteNonQuery();
        }

        public DataTable GetDataTable()
        {
            return result == null ? new DataTable() : result.Copy();
        }

        public CyField FieldByName(string name)
        {
            return new CyField(Eof ? DBNull.Value : reader[name]);
        }
    }

    public class CySql
    {
        readonly StringBuilder text = new StringBuilder();

        public string Text
        {
            get { return text.ToString(); }
            set { text.Clear().Append(value); }
        }

        public void Clear() { text.Clear(); }

        public CySql Add(object s)
        {
            text.Append(s);
            return this;
        }

        public CySql AddLine(string s)
        {
            text.Append("\n").Append(s);
            return this;
        }
    }

    public class CyParams
    {
        readonly CyQuery query;

        public CyParams(CyQuery query)
        {
            this.query = query;
        }

        public void Clear() { query.Command.Parameters.Clear(); }
        public CyParam ParamByName(string name) { return query.ParamByName(name); }
    }

    public class CyParam
    {
        public readonly DbParameter Parameter;

        public CyParam(DbParameter parameter)
        {
            Parameter = parameter;
        }

        public void SetParamValue(DbType type, object value)
        {
            Parameter.DbType = type;
            Parameter.Value = value is char[] ? new string((char[])value) : value ?? DBNull.Value;
        }

        public string AsString { set { SetParamValue(DbType.String, value); } }
        public string AsChineseString { set { SetParamValue(DbType.String, value); } }
        public int AsInteger { set { SetParamValue(DbType.Int32, value); } }
        public decimal AsDecimal { set { SetParamValue(DbType.Decimal, value); } }
        public double AsFloat { set { SetParamValue(DbType.Double, value); } }
        public DateTime AsDateTime { set { SetParamValue(DbType.DateTime, value); } }
    }

    public class CyField
    {
        readonly object value;

        public CyField(object value)
        {
            this.value = value;
        }

        public bool IsNull { get { return value == null || value is DBNull; } }
        public string AsString { get { return IsNull ? "" : Convert.ToString(value); } }
        public int AsInteger { get { return IsNull ? 0 : Convert.ToInt32(value); } }
        public decimal AsDecimal { get { return IsNull ? 0 : Convert.ToDecimal(value); } }
        public double AsFloat { get { return IsNull ? 0 : Convert.ToDouble(value); } }
        public DateTime AsDateTime { get { return IsNull ? DateTime.MinValue : Convert.ToDateTime(value); } }

        public string GetChineseString(int maxLength)
        {
            string s = AsString;
            return s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }
    }
}
