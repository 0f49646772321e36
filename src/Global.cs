using System;
using System.Threading;
using System.Web;
using BravaLia.CrmWeb.Prom.WeXin;
using BravaLia.CrmWeb.Prom.WebIF;

namespace BravaLia.CrmWeb.Prom
{
    /// <summary>
    /// The web app's application class (web/Global.asax): starts the platform and the background
    /// push loop, and cleans up the platform when the application ends.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            WXServerPlatform.InitiateData();
            Thread thread = new Thread(new BackgroundProc().AutoRollBackTrans);
            thread.IsBackground = true;
            thread.Start();
        }

        protected void Application_End(object sender, EventArgs e)
        {
            WXServerPlatform.FinalizeData();
        }
    }
}
