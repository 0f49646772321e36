using System;
using System.IO;
using System.Web;

namespace BravaLia.CrmWeb.Prom
{
    /// <summary>
    /// web/InterFace.ashx: hands the request body to CrmWebInterface.InterFace and writes back its
    /// reply, or msg where the reply is empty.
    /// </summary>
    public class InterFaceHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            string msg;
            string reply = Reply(out msg, new StreamReader(context.Request.InputStream, context.Request.ContentEncoding).ReadToEnd());
            context.Response.ContentType = "text/plain";
            context.Response.Write(String.IsNullOrEmpty(reply) ? msg : reply);
        }

        protected virtual string Reply(out string msg, string content)
        {
            return new CrmWebInterface().InterFace(out msg, content);
        }

        public bool IsReusable { get { return false; } }
    }

    /// <summary>
    /// web/InterFace_Out.ashx: the same for CrmWebInterface.InterFace_Out.
    /// </summary>
    public class InterFace_OutHandler : InterFaceHandler
    {
        protected override string Reply(out string msg, string content)
        {
            return new CrmWebInterface().InterFace_Out(out msg, content);
        }
    }
}
