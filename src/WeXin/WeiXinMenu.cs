/*
 * Plain record for one WX_MENU row, filled by WeiXinMenuPool.
 */
namespace BravaLia.CrmWeb.Prom.WeXin
{
    public class WeiXinMenu
    {
        public int type;
        public string dm = string.Empty;
        public string name = string.Empty;
        public string nbdm = string.Empty;
        public string url = string.Empty;
    }
}
