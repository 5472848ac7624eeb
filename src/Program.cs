/*
 * Starts and stops a Docker Compose stack and its AI service, polls a backend over HTTP, and
 * manages a per-user autostart registry entry. Main dispatches on the first command-line argument
 * to the autostart switches, a background helper, or a standalone chat window; with no known
 * argument it runs one application context guarded by a machine-wide mutex. AppConfig resolves
 * URLs and paths from environment variables with fallbacks. BackendClient tries the backend's HTTP
 * endpoints first and falls back to compose commands run through Docker.Run. Results come back as
 * small mutable classes rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DrameZo
{
    /// <summary>
    /// Manages one value under the current user's Run key, which Windows reads at logon to launch
    /// programs; every method swallows exceptions and reports failure through its return value.
    /// </summary>
    internal static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Enable, Disable and IsEnabled must all use this same value name.
        /// </summary>
        private const string ValueName = "DrameZo";

        /// <summary>Return the path of the currently running EXE (for the registry value).</summary>
        public static string ExePath()
        {
            // If reading the assembly location throws, the path falls back to DrameZo.exe in the
            // application base directory.
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().Location;
            }
            catch
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DrameZo.exe");
            }
        }

        /// <summary>
        /// Creates the Run key if it is absent and writes the EXE path wrapped in double quotes, so
        /// a path containing spaces stays one command. A null key or any exception gives false.
        /// </summary>
        public static bool EnableRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null) return false;
                    key.SetValue(ValueName, "\"" + ExePath() + "\"", Microsoft.Win32.RegistryValueKind.String);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing Run key or missing value counts as already disabled and returns true; only an
        /// exception gives false.
        /// </summary>
        public static bool DisableRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (key == null) return true;
                    // Both the GetValue check and throwOnMissingValue false keep an absent value
                    // from raising an exception.
                    if (key.GetValue(ValueName) != null) key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports only whether the value exists, not whether it still points at the current EXE
        /// path.
        /// </summary>
        public static bool IsEnabled()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    if (key == null) return false;
                    return key.GetValue(ValueName) != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Each setting reads its TORDENIA_* environment variable first, and an unset or empty variable
    /// falls back to a default. RepoDir and ComposeFile store their result in static fields; the
    /// URLs and LogsDir are recomputed on every access.
    /// </summary>
    internal static class AppConfig
    {
        /// <summary>
        /// Null means unresolved. If FindRepoDir returns null, the field stays null and the search
        /// runs again on the next access.
        /// </summary>
        private static string _repoDir;
        /// <summary>
        /// Never null after the first access, because every branch of ComposeFile assigns a string.
        /// </summary>
        private static string _composeFile;

        public static string BackendUrl
        {
            get { return Env("TORDENIA_BACKEND_URL", "http://localhost:8101"); }
        }

        public static string DashboardUrl
        {
            get { return Env("TORDENIA_DASHBOARD_URL", "http://localhost:3100"); }
        }

        public static string ChatUrl
        {
            get
            {
                var ov = Environment.GetEnvironmentVariable("TORDENIA_CHAT_URL");
                if (!string.IsNullOrEmpty(ov)) return ov;
                // Dashboard: open chat pane overlay
                return DashboardUrl.TrimEnd('/') + "/?chat=open";
            }
        }

        public static string PrivacyUrl
        {
            get { return Env("TORDENIA_PRIVACY_URL", "https://vendor.example/datenschutz"); }
        }

        public static string SupportUrl
        {
            get { return Env("TORDENIA_SUPPORT_URL", "https://vendor.example/support"); }
        }

        /// <summary>
        /// The override is taken only if that directory exists; otherwise the upward search from
        /// the base directory decides.
        /// </summary>
        public static string RepoDir
        {
            get
            {
                if (_repoDir != null) return _repoDir;
                var ov = Environment.GetEnvironmentVariable("TORDENIA_REPO_DIR");
                if (!string.IsNullOrEmpty(ov) && Directory.Exists(ov))
                {
                    _repoDir = ov;
                    return _repoDir;
                }
                _repoDir = FindRepoDir();
                return _repoDir;
            }
        }

        /// <summary>
        /// Unlike RepoDir, the override is not checked for existence. With no repo the value stays
        /// a bare relative file name, and AddComposeFile passes it to docker only if File.Exists
        /// finds it.
        /// </summary>
        public static string ComposeFile
        {
            get
            {
                if (_composeFile != null) return _composeFile;
                var ov = Environment.GetEnvironmentVariable("TORDENIA_COMPOSE_FILE");
                if (!string.IsNullOrEmpty(ov))
                {
                    _composeFile = ov;
                    return _composeFile;
                }
                var repo = RepoDir;
                if (!string.IsNullOrEmpty(repo))
                    _composeFile = Path.Combine(repo, "docker-compose.yml");
                else
                    _composeFile = "docker-compose.yml";
                return _composeFile;
            }
        }

        /// <summary>
        /// Uses the repo's logs folder only when it exists, otherwise the application base
        /// directory.
        /// </summary>
        public static string LogsDir
        {
            get
            {
                var ov = Environment.GetEnvironmentVariable("TORDENIA_LOGS_DIR");
                if (!string.IsNullOrEmpty(ov)) return ov;
                var repo = RepoDir;
                if (!string.IsNullOrEmpty(repo))
                {
                    var logs = Path.Combine(repo, "logs");
                    if (Directory.Exists(logs)) return logs;
                }
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        private static string Env(string key, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(key);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        /// <summary>
        /// Walks upward from the base directory for at most eight iterations, returning the first
        /// directory that contains docker-compose.yml. Reaching a root, running out of iterations,
        /// or any exception gives null.
        /// </summary>
        private static string FindRepoDir()
        {
            try
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                for (int i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++)
                {
                    if (File.Exists(Path.Combine(dir, "docker-compose.yml")))
                        return dir;
                    var parent = Directory.GetParent(dir);
                    if (parent == null) break;
                    dir = parent.FullName;
                }
            }
            catch
            {
            }
            return null;
        }
    }

    /// <summary>
    /// Filled by BackendClient.Poll. The defaults (false, 0 and an empty Mode) stand for
    /// unreachable or unknown.
    /// </summary>
    internal sealed class StatusSnapshot
    {
        public bool BackendReachable;
        public bool AiRunning;
        /// <summary>
        /// Set only when the ai-status body deserialized into a non-null dictionary.
        /// </summary>
        public bool StatusKnown;
        public bool GpuAvailable;
        public long GpuFreeMb;
        public long GpuTotalMb;
        public string Mode = "";
    }

    /// <summary>
    /// Conflict is set only on HTTP 409 from start-ai. Message then holds "gpu_conflict"; otherwise
    /// it holds a shortened process error or stays empty.
    /// </summary>
    internal sealed class ActionResult
    {
        public bool Ok;
        public bool Conflict;
        public string Message = "";
    }

    /// <summary>
    /// Sent is true whenever any HTTP response arrived, including error statuses, and false when no
    /// response came back at all.
    /// </summary>
    internal sealed class HttpResult
    {
        public bool Sent;
        public int StatusCode;
        public string Body = "";
    }

    internal static class BackendClient
    {
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        /// <summary>
        /// Stops after the health check unless it returns 200, so an unreachable backend costs one
        /// request of up to 3 seconds and leaves every other field at its default.
        /// </summary>
        public static StatusSnapshot Poll()
        {
            var snap = new StatusSnapshot();
            var health = HttpGet(AppConfig.BackendUrl + "/health", 3000);
            snap.BackendReachable = health.Sent && health.StatusCode == 200;
            if (!snap.BackendReachable) return snap;

            var ai = HttpGet(AppConfig.BackendUrl + "/api/v1/system/ai-status", 3500);
            if (ai.Sent && ai.StatusCode == 200 && !string.IsNullOrEmpty(ai.Body))
            {
                try
                {
                    // JavaScriptSerializer turns nested JSON objects into Dictionary<string,
                    // object>, which is why gpu is cast to that type; a gpu value that is not an
                    // object is ignored.
                    var dict = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(ai.Body);
                    if (dict != null)
                    {
                        snap.StatusKnown = true;
                        snap.AiRunning = AsBool(dict, "tordenia_ollama_running");
                        object mode;
                        if (dict.TryGetValue("mode", out mode) && mode != null)
                            snap.Mode = mode.ToString();
                        object gpu;
                        if (dict.TryGetValue("gpu", out gpu))
                        {
                            var g = gpu as System.Collections.Generic.Dictionary<string, object>;
                            if (g != null)
                            {
                                snap.GpuAvailable = AsBool(g, "available");
                                snap.GpuFreeMb = AsLong(g, "free_mb");
                                snap.GpuTotalMb = AsLong(g, "total_mb");
                            }
                        }
                    }
                }
                catch
                {
                    // A body that is not valid JSON throws before any field is set, leaving
                    // StatusKnown false.
                    snap.StatusKnown = false;
                }
            }
            return snap;
        }

        /// <summary>
        /// Only 200 and 409 from the backend end the call. Any other status, or no response at all,
        /// falls back to starting the AI compose profile directly. force is sent as a JSON boolean
        /// literal.
        /// </summary>
        public static ActionResult StartAi(bool force)
        {
            var res = new ActionResult();
            var body = force ? "{\"force\": true}" : "{\"force\": false}";
            var resp = HttpPost(AppConfig.BackendUrl + "/api/v1/system/start-ai", body, 65000);
            if (resp.Sent)
            {
                if (resp.StatusCode == 200) { res.Ok = true; return res; }
                if (resp.StatusCode == 409) { res.Conflict = true; res.Message = "gpu_conflict"; return res; }
            }

            // Fallback: docker compose --profile ai up -d tordenia-ollama
            var proc = Docker.ComposeUpAi();
            res.Ok = proc.Ok;
            if (!proc.Ok) res.Message = proc.ErrorShort();
            return res;
        }

        /// <summary>
        /// Any status other than 200, or no response, falls back to stopping the compose service
        /// directly; unlike StartAi, a 409 gets no special handling.
        /// </summary>
        public static ActionResult StopAi()
        {
            var res = new ActionResult();
            var resp = HttpPost(AppConfig.BackendUrl + "/api/v1/system/stop-ai", "{}", 35000);
            if (resp.Sent && resp.StatusCode == 200) { res.Ok = true; return res; }

            var proc = Docker.ComposeStopService("tordenia-ollama");
            res.Ok = proc.Ok;
            if (!proc.Ok) res.Message = proc.ErrorShort();
            return res;
        }

        /// <summary>
        /// Proxy = null makes the request skip any configured proxy. Timeout covers GetResponse,
        /// and ReadWriteTimeout covers reading the body.
        /// </summary>
        public static HttpResult HttpGet(string url, int timeoutMs)
        {
            var result = new HttpResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Proxy = null;
                ReadResponse(req, result);
            }
            catch (WebException wex)
            {
                HandleWebException(wex, result);
            }
            catch
            {
                result.Sent = false;
            }
            return result;
        }

        /// <summary>
        /// ContentLength must be set before GetRequestStream is opened. A null body is sent as an
        /// empty one.
        /// </summary>
        public static HttpResult HttpPost(string url, string body, int timeoutMs)
        {
            var result = new HttpResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Proxy = null;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                req.ContentLength = bytes.Length;
                using (var stream = req.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                ReadResponse(req, result);
            }
            catch (WebException wex)
            {
                HandleWebException(wex, result);
            }
            catch
            {
                result.Sent = false;
            }
            return result;
        }

        /// <summary>
        /// For non-success statuses GetResponse throws WebException, which reaches
        /// HandleWebException through the caller's catch.
        /// </summary>
        private static void ReadResponse(HttpWebRequest req, HttpResult result)
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                result.Sent = true;
                result.StatusCode = (int)resp.StatusCode;
                result.Body = ReadBody(resp);
            }
        }

        /// <summary>
        /// Protocol errors carry a Response and count as sent with their real status code, which is
        /// how StartAi can see 409. Timeouts and connection failures carry no response and give
        /// Sent false.
        /// </summary>
        private static void HandleWebException(WebException wex, HttpResult result)
        {
            var resp = wex.Response as HttpWebResponse;
            if (resp != null)
            {
                result.Sent = true;
                result.StatusCode = (int)resp.StatusCode;
                result.Body = ReadBody(resp);
                resp.Close();
                return;
            }
            result.Sent = false;
        }

        /// <summary>
        /// A failure while reading the body yields an empty string instead of failing the whole
        /// request.
        /// </summary>
        private static string ReadBody(HttpWebResponse resp)
        {
            try
            {
                using (var stream = resp.GetResponseStream())
                {
                    if (stream == null) return "";
                    using (var sr = new StreamReader(stream, Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts a JSON boolean or a string that bool.TryParse accepts, such as "True". A missing
        /// key, null or anything else gives false.
        /// </summary>
        private static bool AsBool(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
            {
                if (v is bool) return (bool)v;
                bool b;
                if (bool.TryParse(v.ToString(), out b)) return b;
            }
            return false;
        }

        /// <summary>
        /// Example: 8192 parses as a long. 8191.7 fails the long parse, then parses as a double and
        /// truncates to 8191. Missing or unparsable values give 0.
        /// </summary>
        private static long AsLong(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
            {
                long l;
                if (long.TryParse(v.ToString(), out l)) return l;
                double dbl;
                if (double.TryParse(v.ToString(), out dbl)) return (long)dbl;
            }
            return 0;
        }
    }

    internal sealed class ProcResult
    {
        public bool Ok;
        public int ExitCode;
        public string StdOut = "";
        public string StdErr = "";

        /// <summary>
        /// Prefers stderr and uses stdout when stderr is blank. Example: a 350-character stderr
        /// returns its first 200 characters.
        /// </summary>
        public string ErrorShort()
        {
            var s = (StdErr ?? "").Trim();
            if (s.Length == 0) s = (StdOut ?? "").Trim();
            if (s.Length > 200) s = s.Substring(0, 200);
            return s;
        }
    }

    internal static class Docker
    {
        /// <summary>
        /// Counts the daemon as up when the command exits 0 within 8 seconds. A missing docker
        /// executable also gives false, through Run's exception path.
        /// </summary>
        public static bool IsDaemonUp()
        {
            return Run("docker", new[] { "version", "--format", "{{.Server.Version}}" }, 8000).Ok;
        }

        /// <summary>
        /// Returns true without starting anything if a process named "Docker Desktop" is running.
        /// Otherwise it tries the Program Files folder for this process's bitness, then a fixed C:
        /// path. True means only that the launch was issued, not that the daemon is ready.
        /// </summary>
        public static bool StartDockerDesktop()
        {
            try
            {
                var procs = Process.GetProcessesByName("Docker Desktop");
                if (procs != null && procs.Length > 0) return true;
                var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var exe = Path.Combine(pf, "Docker", "Docker", "Docker Desktop.exe");
                if (!File.Exists(exe))
                {
                    exe = @"C:\Program Files\Docker\Docker\Docker Desktop.exe";
                    if (!File.Exists(exe)) return false;
                }
                Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// NetworkInfo.WriteEnv receives the compose file path and runs before compose up; the core
        /// profile gets a 180-second timeout.
        /// </summary>
        public static ProcResult ComposeUpCore()
        {
            NetworkInfo.WriteEnv(AppConfig.ComposeFile);
            return RunCompose(new[] { "--profile", "core", "up", "-d" }, 180000);
        }

        /// <summary>
        /// Passes no profile, so it stops whatever services compose resolves by default.
        /// </summary>
        public static ProcResult ComposeStopAll()
        {
            return RunCompose(new[] { "stop" }, 120000);
        }

        public static ProcResult ComposeUpAi()
        {
            return RunCompose(new[] { "--profile", "ai", "up", "-d", "tordenia-ollama" }, 120000);
        }

        public static ProcResult ComposeStopService(string service)
        {
            return RunCompose(new[] { "stop", service }, 60000);
        }

        private static ProcResult RunCompose(string[] composeArgs, int timeoutMs)
        {
            var args = new System.Collections.Generic.List<string>();
            args.Add("compose");
            AddComposeFile(args);
            args.AddRange(composeArgs);
            var r = Run("docker", args.ToArray(), timeoutMs);
            if (r.Ok) return r;

            // Retry with docker-compose (v1)
            var args2 = new System.Collections.Generic.List<string>();
            AddComposeFile(args2);
            args2.AddRange(composeArgs);
            var r2 = Run("docker-compose", args2.ToArray(), timeoutMs);
            if (r2.Ok) return r2;

            return r;
        }

        /// <summary>
        /// Adds -f only when the file exists. Otherwise compose falls back to its own lookup in the
        /// working directory, which Run sets to RepoDir when that exists.
        /// </summary>
        private static void AddComposeFile(System.Collections.Generic.List<string> args)
        {
            var file = AppConfig.ComposeFile;
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                args.Add("-f");
                args.Add(file);
            }
        }

        /// <summary>
        /// Never throws. A start failure such as an executable not found becomes Ok false, ExitCode
        /// -1 and the exception message in StdErr. Both streams are read asynchronously into
        /// buffers, which avoids the well-known deadlock where the child blocks on one full pipe
        /// while the parent waits on the other.
        /// </summary>
        public static ProcResult Run(string exe, string[] args, int timeoutMs)
        {
            var result = new ProcResult();
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = BuildArgs(args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                var repo = AppConfig.RepoDir;
                if (!string.IsNullOrEmpty(repo) && Directory.Exists(repo))
                    psi.WorkingDirectory = repo;

                using (var p = new Process())
                {
                    p.StartInfo = psi;
                    var outBuf = new System.Text.StringBuilder();
                    var errBuf = new System.Text.StringBuilder();
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) outBuf.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) errBuf.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout the process is killed and the result reports ExitCode -1 with
                    // StdErr "timeout"; output gathered so far is discarded.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        result.Ok = false;
                        result.ExitCode = -1;
                        result.StdErr = "timeout";
                        return result;
                    }
                    // Waits for the asynchronous readers too, so StdOut and StdErr are complete.
                    p.WaitForExit();
                    result.ExitCode = p.ExitCode;
                    result.StdOut = outBuf.ToString();
                    result.StdErr = errBuf.ToString();
                    result.Ok = p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.ExitCode = -1;
                result.StdErr = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Joins the arguments with spaces and wraps any argument containing a space in double
        /// quotes. Example: {"-f", "C:\My Repo\docker-compose.yml"} becomes -f "C:\My
        /// Repo\docker-compose.yml".
        /// </summary>
        private static string BuildArgs(string[] args)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                var a = args[i];
                if (a.IndexOf(' ') >= 0)
                {
                    sb.Append('"');
                    sb.Append(a);
                    sb.Append('"');
                }
                else sb.Append(a);
            }
            return sb.ToString();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Only args[0] is examined. It is trimmed and lower-cased, and unknown values fall through
        /// to the normal instance. The autostart switches exit with 0 on success and 1 on failure.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                var arg = args[0].Trim().ToLowerInvariant();
                if (arg == "--install-autostart")
                {
                    return Autostart.EnableRegistry() ? 0 : 1;
                }
                if (arg == "--uninstall-autostart")
                {
                    return Autostart.DisableRegistry() ? 0 : 1;
                }
                // Starts StartGuard, then keeps the main thread alive with an endless sleep loop,
                // so this branch never returns and skips the single-instance mutex.
                if (arg == "--starthelfer")
                {
                    I18n.Init();
                    var helfer = new StartGuard();
                    helfer.Start();
                    while (true)
                        Thread.Sleep(60000);
                }
                // Runs its own message loop outside the single-instance mutex, so it can open
                // alongside a running instance; HideOnClose false lets closing the window end the
                // loop.
                if (arg == "--chat")
                {
                    I18n.Init();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new ChatWindow(AppConfig.ChatUrl, IconFactory.LoadBaseIcon()) { HideOnClose = false });
                    return 0;
                }
            }

            I18n.Init();
            bool createdNew;
            // The Global\ prefix makes the mutex name visible across all sessions on the machine.
            // A later launch sees createdNew false and exits with 0, and the using block keeps the
            // mutex held for the whole message loop.
            using (var mutex = new Mutex(true, "Global\\DrameZo_SingleInstance", out createdNew))
            {
                if (!createdNew) return 0;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var ctx = new TrayContext())
                {
                    Application.Run(ctx);
                }
            }
            return 0;
        }
    }
}
