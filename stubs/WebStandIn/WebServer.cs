// Stand-in for the web hosts that the program reaches and that can't be had here, on 127.0.0.1:
// the everyWhere web service (SOAP: Ping1 checks the company and password of
// $STANDIN_DATA/everywhere/company.json, genericMethod calls are recorded in everywhere/calls.txt),
// Requea (a POST of rqFromDate/rqToDate answers the bookings of requea/bookings.json in that range)
// and the files under $STANDIN_DATA/web (iCal feeds, RSS, Drive downloads).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace WebStandIn
{
    public class WebServer
    {
        readonly HttpListener listener = new HttpListener();
        public readonly int Port;
        public readonly string DataDir;

        public WebServer(string dataDir, int port)
        {
            DataDir = dataDir;
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        void Answer(HttpListenerContext context)
        {
            try
            {
                string file = Path.Combine(DataDir, "web", Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                string posted = context.Request.HttpMethod == "POST" ? new StreamReader(context.Request.InputStream).ReadToEnd() : "";
                if (context.Request.Headers["SOAPAction"] != null) Reply(context, "text/xml; charset=utf-8", Soap(posted));
                else if (context.Request.HttpMethod == "POST") Reply(context, "application/json", Requea(posted));
                else if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else context.Response.StatusCode = 404;
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                Console.WriteLine(e.Message);
            }
            context.Response.Close();
        }

        static void Reply(HttpListenerContext context, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>The bookings whose start and end overlap the posted range.</summary>
        string Requea(string posted)
        {
            var range = json.Deserialize<Dictionary<string, object>>(posted);
            DateTime from = DateTime.Parse((string)range["rqFromDate"]), to = DateTime.Parse((string)range["rqToDate"]);
            var bookings = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(DataDir, "requea", "bookings.json")));
            return json.Serialize(bookings.Where(b => DateTime.Parse((string)b["start"]) < to && DateTime.Parse((string)b["end"]) > from).ToList());
        }

        int sessions;
        readonly object callsLock = new object();

        /// <summary>The everyWhere operations, SOAP 1.1 document/literal.</summary>
        string Soap(string request)
        {
            XElement call = XDocument.Parse(request).Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
            XNamespace ns = call.Name.Namespace;
            Func<string, string> arg = n => (string)call.Element(ns + n) ?? "";
            string everywhere = Path.Combine(DataDir, "everywhere");
            XElement result;
            switch (call.Name.LocalName)
            {
                case "Ping1":
                    var company = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(everywhere, "company.json")));
                    bool ok = arg("company") == (string)company["company"] && arg("password") == (string)company["password"];
                    result = new XElement(ns + "Ping1Result", new XElement(ns + "res", ok ? company["companyID"].ToString() : "0"));
                    break;
                case "StartAdminSession":
                    result = new XElement(ns + "StartAdminSessionResult", Interlocked.Increment(ref sessions));
                    break;
                case "genericMethod":
                    lock (callsLock) File.AppendAllText(Path.Combine(everywhere, "calls.txt"), string.Join(",", new[] { "com", "val1", "val2", "s1" }.Select(arg)) + "," + arg("s2") + Environment.NewLine);
                    result = new XElement(ns + "genericMethodResult", "ok");
                    break;
                default:
                    result = null;
                    break;
            }
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            return new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ns + (call.Name.LocalName + "Response"), result)))).ToString();
        }

        // WebStandIn <port>: serves $STANDIN_DATA until stopped.
        static void Main(string[] args)
        {
            string dir = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? ".";
            WebServer server = new WebServer(dir, args.Length > 0 ? int.Parse(args[0]) : 8090);
            server.Start();
            Console.WriteLine("web stand-in on http://127.0.0.1:" + server.Port + "/, data in " + dir);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
