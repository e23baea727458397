// Stand-in for IIS, which can't run here (and Debian's xsp4 fails at start): a console host that
// serves an ASP.NET web root through the hosting API, with an HttpListener on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    public class Program : MarshalByRefObject
    {
        private const string VirtualPath = "/ScrumForTeamSystem/3.0";

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: AspNetHost <web root folder> <port>");
                Environment.Exit(1);
            }

            // The hosting type must load in the web application's domain, from the web root's bin/.
            var webRoot = Path.GetFullPath(args[0]);
            var hostAssembly = typeof(Program).Assembly.Location;
            File.Copy(hostAssembly, Path.Combine(webRoot, "bin", Path.GetFileName(hostAssembly)), true);
            var host = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), VirtualPath, webRoot);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + VirtualPath + "/");
            listener.Start();
            Console.WriteLine("Serving " + webRoot + " at http://127.0.0.1:" + args[1] + VirtualPath + "/");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }

                int status;
                string contentType;
                var page = request.Url.AbsolutePath.Substring(VirtualPath.Length).TrimStart('/');
                // Requests are served one at a time. Of the request headers, only the content
                // type, the body length and SOAPAction reach ASP.NET, unlike IIS, which passes
                // every header and serves requests concurrently.
                var response = host.Process(request.HttpMethod, page, request.Url.Query.TrimStart('?'), request.ContentType, request.Headers["SOAPAction"], body, out status, out contentType);
                var bytes = Encoding.UTF8.GetBytes(response);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs one request through ASP.NET in the web application's domain.
        /// </summary>
        public string Process(string verb, string page, string query, string requestContentType, string soapAction, byte[] body, out int status, out string contentType)
        {
            using (var output = new StringWriter())
            {
                var workerRequest = new WorkerRequest(page, query, output, verb, requestContentType, soapAction, body);
                HttpRuntime.ProcessRequest(workerRequest);
                workerRequest.Ended.WaitOne();
                status = workerRequest.Status;
                contentType = workerRequest.ContentType;
                return output.ToString();
            }
        }

        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string verb;
            private readonly string requestContentType;
            private readonly string soapAction;
            private readonly byte[] body;

            public WorkerRequest(string page, string query, TextWriter output, string verb, string requestContentType, string soapAction, byte[] body)
                : base(page, query, output)
            {
                this.verb = verb;
                this.requestContentType = requestContentType;
                this.soapAction = soapAction;
                this.body = body;
            }

            public System.Threading.ManualResetEvent Ended { get; } = new System.Threading.ManualResetEvent(false);

            public int Status { get; private set; } = 200;

            public string ContentType { get; private set; } = "text/html";

            public override string GetHttpVerbName()
            {
                return this.verb;
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return this.body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return true;
            }

            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentType:
                        return this.requestContentType;
                    case HeaderContentLength:
                        return this.body.Length.ToString();
                    default:
                        return base.GetKnownRequestHeader(index);
                }
            }

            public override string GetUnknownRequestHeader(string name)
            {
                return string.Equals(name, "SOAPAction", StringComparison.OrdinalIgnoreCase) ? this.soapAction : base.GetUnknownRequestHeader(name);
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                this.Status = statusCode;
            }

            /// <summary>
            /// Only the content type is kept among the response headers, and the status description
            /// is dropped; IIS sends all headers on to the client.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType)
                {
                    this.ContentType = value;
                }
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                this.Ended.Set();
            }
        }
    }
}
