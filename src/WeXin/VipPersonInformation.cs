/*
 * Plain holder of a member's personal details; every text field starts empty rather than null.
 */
namespace BravaLia.CrmWeb.Prom.WeXin
{
    //会员基本信息
    public class VipPersonInformation
    {
        public string VipNumber = string.Empty;
        //编号
        public string VipName = string.Empty;
        //名字
        public int sex = -1;  //0->女; 1->男
        public string phone = string.Empty;
        //联系方式
        public string idno = string.Empty;
        //身份证号
        public string address = string.Empty;
        //居住地址
        public string email = string.Empty;                //邮箱
    }
}
