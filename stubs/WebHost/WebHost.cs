// Stand-in for the web app's ASP.NET host (IIS; on Debian xsp4, which fails to load under this
// Mono with a TypeLoadException in Mono.Security): an HttpListener on 127.0.0.1 that hands each
// request to Mono's own System.Web through System.Web.Hosting.
// Usage: mono web/bin/WebHost.exe [port, default 8080] [web root, default the folder above bin/]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    // Lives in the web app's domain (made by ApplicationHost) and runs each request there.
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public byte[] Process(string verb, string page, string query, string contentType, byte[] body, out int status)
        {
            Request wr = new Request(verb, page, query, contentType, body);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            status = wr.Status;
            return wr.Output.ToArray();
        }
    }

    // A worker request that carries the verb and the body, and keeps the reply's status and bytes.
    class Request : SimpleWorkerRequest
    {
        readonly string verb, contentType;
        readonly byte[] body;
        public int Status = 200;
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public Request(string verb, string page, string query, string contentType, byte[] body) : base(page, query, TextWriter.Null)
        {
            this.verb = verb; this.contentType = contentType; this.body = body;
        }

        public override string GetHttpVerbName() { return verb; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderContentLength ? body.Length.ToString() : index == HeaderContentType ? contentType : base.GetKnownRequestHeader(index);
        }
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        public override void EndOfRequest() { Done.Set(); }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8080") + "/");
            listener.Start();
            Console.WriteLine("WebHost: serving " + root + " on " + listener.Prefixes.ElementAt(0));
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    MemoryStream body = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(body);
                    int status = 500;
                    byte[] reply = null;
                    while (reply == null)
                    {
                        try { reply = host.Process(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath.TrimStart('/'), ctx.Request.Url.Query.TrimStart('?'), ctx.Request.ContentType, body.ToArray(), out status); }
                        // ASP.NET unloads the web app's domain when Web.config or bin/ changes: start it anew.
                        catch (AppDomainUnloadedException) { host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root); }
                    }
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                });
            }
        }
    }
}
