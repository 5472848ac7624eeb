using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The tests share process-wide environment variables, so they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DrameZo.Tests
{
    /// <summary>
    /// One temporary install folder, data root and docker state for the whole test run (AppConfig
    /// caches the install folder), the docker stand-in first on PATH, and fresh ports per test.
    /// </summary>
    internal static class TestUmgebung
    {
        public static readonly string Wurzel = Path.Combine(Path.GetTempPath(), "dramezo-tests-" + Path.GetRandomFileName());
        public static readonly string Repo = Path.Combine(Wurzel, "repo");
        public static readonly string Daten = Path.Combine(Wurzel, "data");
        public static readonly string DockerDatei = Path.Combine(Wurzel, "docker.json");
        public static readonly string StubBin;
        private static readonly BlockingCollection<Action> UiAufgaben = new BlockingCollection<Action>();

        static TestUmgebung()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "bin", "docker")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            StubBin = Path.Combine(dir, "stubs", "bin");
            Directory.CreateDirectory(Repo);
            File.Copy(Path.Combine(dir, "stubs", "tordenia", "docker-compose.yml"), Path.Combine(Repo, "docker-compose.yml"));
            Environment.SetEnvironmentVariable("TORDENIA_REPO_DIR", Repo);
            Environment.SetEnvironmentVariable("TORDENIA_DATA_ROOT", Daten);
            Environment.SetEnvironmentVariable("DOCKER_STAND_IN_STATE", DockerDatei);
            Environment.SetEnvironmentVariable("TORDENIA_START_ERSATZPORTS", ",");
            Environment.SetEnvironmentVariable("PATH", StubBin + ";:" + StubBin + ":" + Environment.GetEnvironmentVariable("PATH"));

            var ui = new Thread(() => { foreach (Action a in UiAufgaben.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// Runs window code on the one STA thread of the whole run (Mono's Windows Forms does not end a
        /// message loop on a second UI thread); false when it did not finish in time.
        /// </summary>
        public static bool ImUi(Action aktion, int ms = 60000)
        {
            var fertig = new ManualResetEvent(false);
            Exception fehler = null;
            UiAufgaben.Add(() =>
            {
                try { aktion(); }
                catch (Exception e) { fehler = e; }
                finally { fertig.Set(); }
            });
            if (!fertig.WaitOne(ms)) return false;
            if (fehler != null) throw new Exception("UI thread", fehler);
            return true;
        }

        /// <summary>Fresh ports for the helper, the dashboard and the backend; returns the helper's.</summary>
        public static int NeuePorts()
        {
            Environment.SetEnvironmentVariable("TORDENIA_DASHBOARD_URL", "http://127.0.0.1:" + FreierPort());
            Environment.SetEnvironmentVariable("TORDENIA_BACKEND_URL", "http://127.0.0.1:" + FreierPort());
            int wache = FreierPort();
            Environment.SetEnvironmentVariable("TORDENIA_START_PORT", wache.ToString());
            return wache;
        }

        public static int FreierPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Writes the docker stand-in's state: engine, containers as "name:state" pairs.</summary>
        public static void Docker(string engine, params string[] container)
        {
            var sb = new StringBuilder();
            foreach (string c in container)
            {
                string[] t = c.Split(':');
                sb.Append(sb.Length > 0 ? "," : "").Append("\"" + t[0] + "\":\"" + t[1] + "\"");
            }
            File.WriteAllText(DockerDatei, "{\"engine\":\"" + engine + "\",\"containers\":{" + sb +
                "},\"gpu\":{\"available\":true,\"free_mb\":4096,\"total_mb\":8192,\"busy\":false}}");
        }

        public static string DockerZustand()
        {
            return File.ReadAllText(DockerDatei).Replace(" ", "");
        }

        public static bool Warte(Func<bool> bedingung, int ms = 10000)
        {
            var uhr = Stopwatch.StartNew();
            while (!bedingung())
            {
                if (uhr.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Sends one raw HTTP request to 127.0.0.1 and returns the whole response.</summary>
        public static string Anfrage(int port, string methode, string pfad, string kopfzeilen = "")
        {
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                byte[] b = Encoding.ASCII.GetBytes(methode + " " + pfad + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" +
                    kopfzeilen + "Content-Length: 0\r\n\r\n");
                s.Write(b, 0, b.Length);
                return new StreamReader(s, Encoding.UTF8).ReadToEnd();
            }
        }
    }

    /// <summary>A plain HTTP server on 127.0.0.1 whose answer the test gives as status and body per request.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _l = new HttpListener();
        public readonly System.Collections.Generic.List<string> Anfragen = new System.Collections.Generic.List<string>();

        /// <param name="antwort">gets "METHOD /path body", returns "STATUS body"</param>
        public TestServer(string url, Func<string, string> antwort)
        {
            _l.Prefixes.Add(url.TrimEnd('/') + "/");
            _l.Start();
            new Thread(() =>
            {
                while (_l.IsListening)
                {
                    try
                    {
                        var ctx = _l.GetContext();
                        string anfrage = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " +
                            new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        lock (Anfragen) Anfragen.Add(anfrage);
                        string a = antwort(anfrage);
                        int leer = a.IndexOf(' ');
                        ctx.Response.StatusCode = int.Parse(leer < 0 ? a : a.Substring(0, leer));
                        byte[] b = Encoding.UTF8.GetBytes(leer < 0 ? "" : a.Substring(leer + 1));
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _l.Stop(); _l.Close(); } catch { }
        }
    }
}
