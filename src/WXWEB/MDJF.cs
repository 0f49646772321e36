/*
 * Plain data holder for one store's figures: an integer store id and five double point totals,
 * with an empty constructor and no behavior.
 */
using BravaLia.Pub;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class MDJF
    {
        public int iMDID;//门店ID
        public double fWCLJF;//往次活动积分
        public double fBQJF;//本期
        public double fBNLJJF;//本年累计积分
        public double fLJJF;//累计
        public double fFTJF;//奉堂积分
        public MDJF()
        {
        }

    }
}
