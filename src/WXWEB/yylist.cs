/*
 * Declares two plain data holders with public fields and no behaviour; int fields without an
 * initializer start at zero, and string fields start empty rather than null.
 */
namespace BravaLia.CrmWeb.Prom.WXWEB
{
    public class yylist
    {
        public int iID;
        public int StoreId;
        public int iBJ = 0;
        public int cjrs = 0;
        public int zrs = 0;
        public string name = string.Empty;
        public string img = string.Empty;
        public string sTime = string.Empty;
        public string sContent = string.Empty;
        public string sNR = string.Empty;
        public string address = string.Empty;
        /// <summary>
        /// Defaults to -1 rather than zero, so a status that was never assigned can be told apart
        /// from one set to zero.
        /// </summary>
        public int iStatus = -1;
    }

    public class yyjl
    {
        public int cjrs = 0;
        public int mdid;
        public int id;
    }
}
