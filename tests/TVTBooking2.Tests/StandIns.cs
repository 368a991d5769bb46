using System;
using System.IO;
using QuaviZo.sources;
using SqlServerStandIn;

namespace TVTBooking2.Tests
{
    /// <summary>Starts the SQL Server stand-in once, on a free port, over a fresh data folder.</summary>
    public static class StandIns
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tvtbooking2-tests-" + Guid.NewGuid().ToString("N"));
        static TdsServer sql;

        /// <summary>The stand-ins' data folder; it starts with README's example Exchange store.</summary>
        public static readonly string Data = Path.Combine(Folder, "standin");

        static StandIns()
        {
            Environment.SetEnvironmentVariable("STANDIN_DATA", Data);
            foreach (string store in new[] { "exchange", "google", "web", "requea", "everywhere" }) ResetStore(store);
        }

        static WebStandIn.WebServer web;

        /// <summary>The web stand-in over the stand-ins' data folder, started on a free port.</summary>
        public static WebStandIn.WebServer Web()
        {
            lock (Data)
            {
                if (web == null)
                {
                    System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                    free.Start();
                    int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
                    free.Stop();
                    web = new WebStandIn.WebServer(Data, port);
                    web.Start();
                }
                return web;
            }
        }

        /// <summary>Puts back README's example store of a stand-in ("exchange", "google").</summary>
        public static void ResetStore(string name)
        {
            string store = Path.Combine(Data, name);
            if (Directory.Exists(store)) Directory.Delete(store, true);
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", name);
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(store, file.Substring(example.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public static string ConnectionString(string database)
        {
            lock (Folder)
            {
                if (sql == null)
                {
                    sql = new TdsServer(Path.Combine(Folder, "sqlserver"), 0);
                    sql.Start();
                    string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example");
                    sql.RunScripts("braralinEVW", new[] { Path.Combine(example, "everyWhere.sql"), Path.Combine(example, "everywhere-options.sql") });
                }
            }
            return "Data Source=127.0.0.1," + sql.Port + ";Initial Catalog=" + database + ";User ID=sa;Password=standin;";
        }

        /// <summary>Waits until the condition holds (the service's tasks run on their own), at most the given seconds.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) System.Threading.Thread.Sleep(100);
            return condition();
        }

        /// <summary>A SQL Server stand-in of its own, over an empty folder; returns its data source.</summary>
        public static string NewSqlServer()
        {
            TdsServer server = new TdsServer(Path.Combine(Folder, Guid.NewGuid().ToString("N")), 0);
            server.Start();
            return "127.0.0.1," + server.Port;
        }

        /// <summary>
        /// A data folder and a local folder holding README's example settings, pointed at a new
        /// database seeded with README's example data and then the given statements.
        /// </summary>
        public static void NewExample(out string dataDir, out string localDir, params string[] statements)
        {
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example"), root = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            dataDir = Path.Combine(root, "data");
            localDir = Path.Combine(root, "local");
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(localDir);
            string database = "booking" + Guid.NewGuid().ToString("N");
            ConnectionString(database);
            string extra = Path.Combine(root, "extra.sql"), seed = Path.Combine(root, "seed.sql"), web = "127.0.0.1:" + Web().Port;
            File.WriteAllText(extra, string.Join("\nGO\n", statements));
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(example, "seed.sql")).Replace("127.0.0.1:8090", web));
            sql.RunScripts(database, new[] { Path.Combine(example, "schema.sql"), seed, extra });
            File.WriteAllText(Path.Combine(localDir, "QuaviZoOptions.xml"), File.ReadAllText(Path.Combine(example, "QuaviZoOptions.xml"))
                .Replace("127.0.0.1,14330", "127.0.0.1," + sql.Port).Replace("<database>booking<", "<database>" + database + "<").Replace("127.0.0.1:8090", web));
        }

        /// <summary>A data layer over a new, empty database with the schema created.</summary>
        public static BraraLinLocalDatabase NewLocalDatabase(masterTELREVEXClass logger = null)
        {
            string cs = ConnectionString("local" + Guid.NewGuid().ToString("N"));
            BraraLinLocalDatabase db = new BraraLinLocalDatabase(logger ?? new masterTELREVEXClass(), cs, cs);
            db.updateDatabaseDefinition();
            return db;
        }
    }
}
