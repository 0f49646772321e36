// Part of the Oracle database stand-in: rewrites what the project's Oracle (and old Sybase) SQL
// says and MariaDB in sql_mode=ORACLE does not take. String literals are left untouched.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BravaLia.Pub
{
    public static class OracleSql
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        static readonly Regex Literal = new Regex(@"'(?:[^']|'')*'|""[^""]*""|`[^`]*`");
        static readonly Regex Masked = new Regex("\u0001(\\d+)\u0001");

        /// <summary>
        /// Only trunc(x)+n is rewritten, with no parentheses inside x and a literal day count.
        /// Other date sums such as sysdate+1 or trunc(d)-1 pass through unchanged, whereas Oracle
        /// adds or subtracts days there.
        /// </summary>
        public static string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            List<string> literals = new List<string>();
            string s = Literal.Replace(sql, m => { literals.Add(m.Value); return "\u0001" + (literals.Count - 1) + "\u0001"; });

            s = Regex.Replace(s, @"(?<![\w:@]):(?=[A-Za-z_])", "@");
            s = Regex.Replace(s, @"^(\s*delete\s+)(?!from\b)", "$1from ", I);
            s = Regex.Replace(s, @"\bDESCRIBE\b", "`$0`", I);
            // Oracle adds days to a date by +, MariaDB adds numbers: trunc(d)+n.
            s = Regex.Replace(s, @"\btrunc\s*\(([^()]*)\)\s*\+\s*(\d+)\b", "date_add(trunc($1), interval $2 day)", I);
            if (s.Contains("(+)") || s.Contains("*="))
                s = OuterJoins(s);

            return Masked.Replace(s, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        static int[] Depths(string s)
        {
            int[] d = new int[s.Length + 1];
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ')') depth--;
                d[i] = depth;
                if (s[i] == '(') depth++;
            }
            d[s.Length] = depth;
            return d;
        }

        static List<Match> TopLevel(string s, string pattern)
        {
            int[] d = Depths(s);
            return Regex.Matches(s, pattern, I).Cast<Match>().Where(m => d[m.Index] == 0).ToList();
        }

        static List<string> SplitTop(string s, string separator)
        {
            List<string> parts = new List<string>();
            int start = 0;
            foreach (Match m in TopLevel(s, separator))
            {
                parts.Add(s.Substring(start, m.Index - start));
                start = m.Index + m.Length;
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        // Oracle's col(+) and Sybase's *= outer joins, on the statement's own FROM and WHERE.
        static string OuterJoins(string s)
        {
            Match from = TopLevel(s, @"\bfrom\b").FirstOrDefault();
            if (from == null)
                return s;
            Match where = TopLevel(s, @"\bwhere\b").FirstOrDefault(m => m.Index > from.Index);
            if (where == null)
                return s;
            Match end = TopLevel(s, @"\b(group\s+by|order\s+by|having|union)\b").FirstOrDefault(m => m.Index > where.Index);
            int endAt = end == null ? s.Length : end.Index;

            List<string> kept = new List<string>();
            Dictionary<string, List<string>> joins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string pending = null;
            foreach (string part in SplitTop(s.Substring(where.Index + 5, endAt - where.Index - 5), @"\band\b"))
            {
                string cond = pending == null ? part : pending + " and " + part;
                pending = null;
                if (Regex.IsMatch(cond, @"\bbetween\b", I) && !Regex.IsMatch(cond, @"\bbetween\b[\s\S]*\band\b", I))
                {
                    pending = cond;
                    continue;
                }
                string optional = null;
                Match plus = Regex.Match(cond, @"(\w+)\.\w+\s*\(\+\)");
                Match star = Regex.Match(cond, @"(\w+)\.\w+\s*(\*=|=\*)\s*(\w+)\.\w+");
                if (plus.Success)
                {
                    optional = plus.Groups[1].Value;
                    cond = cond.Replace("(+)", "");
                }
                else if (star.Success)
                {
                    optional = star.Groups[2].Value == "*=" ? star.Groups[3].Value : star.Groups[1].Value;
                    cond = cond.Replace(star.Groups[2].Value, "=");
                }
                if (optional == null)
                    kept.Add(cond.Trim());
                else
                {
                    if (!joins.ContainsKey(optional))
                        joins[optional] = new List<string>();
                    joins[optional].Add(cond.Trim());
                }
            }

            List<string> inner = new List<string>();
            StringBuilder outer = new StringBuilder();
            foreach (string item in SplitTop(s.Substring(from.Index + 4, where.Index - from.Index - 4), ","))
            {
                string alias = Regex.Match(item.Trim(), @"(\w+)$").Groups[1].Value;
                if (joins.ContainsKey(alias))
                    outer.Append(" left join ").Append(item.Trim()).Append(" on ").Append(string.Join(" and ", joins[alias]));
                else
                    inner.Add(item.Trim());
            }

            return s.Substring(0, from.Index) + "from " + string.Join(" cross join ", inner) + outer
                + (kept.Count > 0 ? " where " + string.Join(" and ", kept) : "") + " " + s.Substring(endAt);
        }
    }
}
