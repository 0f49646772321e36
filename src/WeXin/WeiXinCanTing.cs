/*
 * Declares an empty WeiXinCanTing class with no members or behavior.
 */
using System.Data.Common;
using BravaLia.Pub;

namespace BravaLia.CrmWeb.Prom.WeXin
{
     public class WeiXinCanTing
     { 
        
     }
}
