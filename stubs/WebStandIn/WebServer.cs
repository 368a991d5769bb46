// Stand-in for the web hosts that the program reaches and that can't be had here: it serves the
// files under $STANDIN_DATA/web (iCal feeds, RSS, Drive downloads) on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Threading;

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
                if (File.Exists(file))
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
