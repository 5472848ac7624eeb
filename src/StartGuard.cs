/*
 * Runs a local watcher that checks Docker containers, the dashboard port and the backend every two
 * seconds, and turns what it finds into a GuardFall snapshot. It also serves a small HTTP status
 * page and action endpoints on a loopback port. Start launches the Beobachten thread, which calls
 * Ermitteln, publishes the result under _sperre, and then lets PflegeDashboardBindung bind or
 * release fallback listeners on the dashboard port and extra ports. Each listener gets a Horchen
 * thread that hands every connection to Bedienen on the thread pool, which parses the header and
 * answers through Beantworten. Dispose clears _laeuft, stops all fallback listeners and stops the
 * guard listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DrameZo
{
    sealed class StartGuard : IDisposable
    {
        /// <summary>
        /// Process id, formatted once and written into every log line, so lines appended by several
        /// processes to the same shared log can be told apart.
        /// </summary>
        private static readonly string _pid =
            Process.GetCurrentProcess().Id.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Guards _zustand, _freigabeBis and the check-and-set of _startLaeuft; the _ersatz list is
        /// locked on itself instead.
        /// </summary>
        private readonly object _sperre = new object();
        /// <summary>
        /// Latest published snapshot. Beobachten builds a new object each cycle and swaps in the
        /// reference, so readers copy the reference under the lock and then read that snapshot's
        /// fields.
        /// </summary>
        private GuardZustand _zustand = new GuardZustand();

        /// <summary>
        /// Fallback listeners currently bound on the dashboard port or extra ports, each served by
        /// its own Horchen thread.
        /// </summary>
        private readonly List<TcpListener> _ersatz = new List<TcpListener>();

        /// <summary>
        /// UTC moment until which no fallback listener may be bound. GibDashboardPortFrei only
        /// moves it forward; PflegeDashboardBindung sets it to now plus 180 s when it sees a fresh
        /// release file.
        /// </summary>
        private DateTime _freigabeBis = DateTime.MinValue;

        /// <summary>
        /// Time of the last Docker query; setting it to MinValue makes the next FrischeDockerDaten
        /// call query again instead of using the cache.
        /// </summary>
        private DateTime _dockerStand = DateTime.MinValue;
        private bool _dockerVorhanden = true;
        /// <summary>
        /// Container name to lowercased state, as last parsed from docker ps; replaced as a whole,
        /// never edited in place.
        /// </summary>
        private Dictionary<string, string> _containerZustaende =
            new Dictionary<string, string>();
        /// <summary>
        /// UTC time since which at least one core container has been running, MinValue when none
        /// is; drives the 300 s grace period in Ermitteln.
        /// </summary>
        private DateTime _laufenSeit = DateTime.MinValue;

        /// <summary>
        /// Set when /aktion/start is accepted; anchors the five-minute window in which a failed
        /// start is reported as Stoerung.
        /// </summary>
        private DateTime _startBefohlen = DateTime.MinValue;
        /// <summary>
        /// Time of the last unpause attempt, used for the 10 s and 10 min back-off in
        /// PausenAufheben.
        /// </summary>
        private DateTime _letzterAufhebeVersuch = DateTime.MinValue;
        /// <summary>
        /// Time of the last logged pause incident, so a pause that lasts is counted at most once
        /// per 60 s.
        /// </summary>
        private DateTime _letztePauseErkannt = DateTime.MinValue;

        /// <summary>
        /// Written by thread-pool threads and read by the watcher and request threads, hence
        /// volatile.
        /// </summary>
        private volatile bool _startLaeuft;
        private volatile bool _startFehl;

        private TcpListener _wache;
        private Thread _wacheThread;
        private Thread _beobachter;
        private volatile bool _laeuft;

        private bool _dockerLaeuft;

        /// <summary>
        /// Unpause attempts in a row without any container coming back; reset to zero on success or
        /// when nothing is paused.
        /// </summary>
        private int _aufhebeVersucheInFolge;
        private int _pausenGesamt;
        /// <summary>
        /// Set once two or more pause incidents have been counted; it is never cleared again.
        /// </summary>
        private volatile bool _pauseHaeufig;

        /// <summary>
        /// Appends one timestamped line to starthelfer.log under TORDENIA_DATA_ROOT, or under
        /// CommonApplicationData\Tordenia Local when that variable is empty, creating the logs
        /// folder on demand; every error is swallowed.
        /// </summary>
        internal static void Protokoll(string zeile)
        {
            try
            {
                string basis = Environment.GetEnvironmentVariable("TORDENIA_DATA_ROOT");
                if (String.IsNullOrEmpty(basis))
                    basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Tordenia Local");
                string ordner = Path.Combine(basis, "logs");
                if (!Directory.Exists(ordner))
                    Directory.CreateDirectory(ordner);

                // Example line: "14:03:07.215 [4711] Start: Wache-Port 8090 gebunden" followed by
                // CRLF.
                byte[] bytes = Encoding.UTF8.GetBytes(
                    DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) +
                    " [" + _pid + "] " + zeile + "\r\n");

                // The file is opened per line in append mode with FileShare.ReadWrite, so other
                // writers can keep it open at the same time.
                using (var f = new FileStream(Path.Combine(ordner, "starthelfer.log"),
                           FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    f.Write(bytes, 0, bytes.Length);
                }
            }
            catch { /* Diagnose darf nie an der Aufgabe scheitern */ }
        }

        public void Start()
        {
            // A second call returns at once because _laeuft is already set, so no second pair of
            // threads is started.
            if (_laeuft) return;
            _laeuft = true;

            // PATH is extended before the watcher starts, so docker.exe lookups made later in this
            // process see the Docker Desktop folder.
            ErgaenzeDockerPfad();

            // If the guard port is already taken, binding yields null; the watcher still runs, but
            // no status page is served.
            _wache = BindeExklusiv(GuardConfig.WachePort);
            Protokoll("Start: Wache-Port " +
                GuardConfig.WachePort.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (_wache != null ? " gebunden" : " NICHT gebunden"));
            if (_wache != null)
            {
                _wacheThread = new Thread(Horchen) { IsBackground = true };
                _wacheThread.Start(_wache);
            }

            _beobachter = new Thread(Beobachten) { IsBackground = true };
            _beobachter.Start();
        }

        public void Dispose()
        {
            // Clearing the flag ends the Beobachten loop after its current sleep and stops each
            // Horchen loop after its next accept.
            _laeuft = false;
            // Zero leaves the release window as it is and only stops the fallback listeners;
            // stopping a listener makes its blocked AcceptTcpClient throw, which ends that Horchen
            // thread.
            GibDashboardPortFrei(TimeSpan.Zero);
            try
            {
                // Stopping the guard listener unblocks its Horchen thread in the same way.
                if (_wache != null)
                    _wache.Stop();
            }
            catch { }
            _wache = null;
        }

        /// <summary>
        /// Optionally extends the window in which no fallback may be held, then stops every
        /// fallback listener so another process can bind those ports.
        /// </summary>
        public void GibDashboardPortFrei(TimeSpan sperrfrist)
        {
            lock (_sperre)
            {
                if (sperrfrist > TimeSpan.Zero)
                {
                    DateTime bis = DateTime.UtcNow.Add(sperrfrist);
                    // The window only grows. Example: the current end is 12:04, and a call at
                    // 12:00 with 180 s gives 12:03, so 12:04 is kept.
                    if (bis > _freigabeBis)
                        _freigabeBis = bis;
                }
            }

            var freizugeben = new List<TcpListener>();
            lock (_ersatz)
            {
                // The list is copied and cleared under the lock, and Stop runs outside it, so Stop
                // is never called while the lock is held.
                freizugeben.AddRange(_ersatz);
                _ersatz.Clear();
            }
            for (int i = 0; i < freizugeben.Count; i++)
            {
                try { freizugeben[i].Stop(); }
                catch { }
            }
        }

        /// <summary>
        /// Reports whether one of this class's own fallback listeners is bound to the given port.
        /// </summary>
        private bool HaeltErsatzPort(int port)
        {
            lock (_ersatz)
            {
                for (int i = 0; i < _ersatz.Count; i++)
                {
                    var ende = _ersatz[i].LocalEndpoint as IPEndPoint;
                    if (ende != null && ende.Port == port)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the dashboard port first, then the ports from TORDENIA_START_ERSATZPORTS, or
        /// "80" when the variable is unset. Entries that do not parse, fall outside 1 to 65535 or
        /// repeat are dropped. Example: "80, 8080,abc,80" gives [dashboard, 80, 8080]; a set but
        /// empty variable gives only the dashboard port.
        /// </summary>
        private static int[] ErsatzPorts()
        {
            var ports = new List<int>();
            ports.Add(GuardConfig.DashboardPort);
            string gewollt = Environment.GetEnvironmentVariable("TORDENIA_START_ERSATZPORTS");
            if (gewollt == null) gewollt = "80";
            string[] teile = gewollt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < teile.Length; i++)
            {
                int port;
                if (Int32.TryParse(teile[i].Trim(), out port) && port > 0 && port < 65536 &&
                    !ports.Contains(port))
                    ports.Add(port);
            }
            return ports.ToArray();
        }

        public string WacheAdresse()
        {
            return "http://127.0.0.1:" +
                GuardConfig.WachePort.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/";
        }

        /// <summary>
        /// Watcher loop: refresh the snapshot, adjust the port bindings, and log only when the case
        /// key changes, so an unchanged state writes no repeated lines. Exceptions are logged and
        /// the loop carries on after the usual 2 s pause.
        /// </summary>
        private void Beobachten()
        {
            string vorherigeFallkennung = null;
            while (_laeuft)
            {
                try
                {
                    GuardZustand z = Ermitteln();
                    // Publish first, then adjust the bindings from the same snapshot, so the page
                    // and the bindings agree on one state.
                    lock (_sperre) { _zustand = z; }
                    PflegeDashboardBindung(z);

                    string fall = z.SchluesselFall();
                    if (fall != vorherigeFallkennung)
                    {
                        Protokoll("Zustand: " + fall + " (" +
                            z.DiensteBereit.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                            z.DiensteGesamt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                        vorherigeFallkennung = fall;
                    }
                }
                catch (Exception ex)
                {
                    Protokoll("Beobachten: " + ex.Message);
                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Classifies the current state. Order matters: a fully ready system wins, then an aborted
        /// setup, missing Docker, a stopped daemon, unpausing, counting, restarting containers, a
        /// recent failed start, a running start, no containers, and the grace period. Each return
        /// ends the check at the first case that fits.
        /// </summary>
        private GuardZustand Ermitteln()
        {
            var z = new GuardZustand();

            // A start counts as running while the start job is active or while the release file
            // was written in the last 240 s.
            z.StartLaeuft = _startLaeuft || FreigabeDateiFrisch();
            z.LetzterStartFehl = _startFehl;

            // --- Antwortet schon etwas auf dem Dashboard-Port? ---
            int dashPort = GuardConfig.DashboardPort;
            int backendPort = GuardConfig.BackendPort;
            bool dashboardAntwortet = false;
            // The dashboard port is skipped while a fallback listener of this class holds it,
            // because that listener would answer with this class's own page and look like a live
            // dashboard.
            if (!HaeltErsatzPort(dashPort) && PortOffen(dashPort, 400))
            {
                var antwort = BackendClient.HttpGet(
                    "http://127.0.0.1:" + dashPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/", 2500);
                // Any status below 500 counts as answering, including redirects and 404.
                dashboardAntwortet = antwort.Sent && antwort.StatusCode < 500;
            }
            bool backendGesund = false;
            if (PortOffen(backendPort, 400))
            {
                var antwort = BackendClient.HttpGet(
                    AppConfig.BackendUrl + "/health", 2500);
                // The backend only counts as healthy when /health answers with exactly 200.
                backendGesund = antwort.Sent && antwort.StatusCode == 200;
            }
            // A dashboard that answers while the backend is unhealthy falls through to the
            // container-based checks below.
            if (dashboardAntwortet)
            {
                if (backendGesund)
                {
                    z.Fall = GuardFall.Bereit;
                    // Ready means every service is counted as ready, the running timer is cleared,
                    // and an old start failure is forgotten.
                    z.DiensteBereit = z.DiensteGesamt;
                    _laufenSeit = DateTime.MinValue;
                    _startFehl = false;
                    return z;
                }
            }

            // --- Ist die Einrichtung abgebrochen und bis heute nie zu Ende? ---
            string einrichtungsproblem;
            // A setup that aborted and was not completed afterwards takes precedence over any
            // Docker state.
            if (EinrichtungAbgebrochen(out einrichtungsproblem))
            {
                z.Fall = GuardFall.EinrichtungFehlt;
                z.EinrichtungGrund = einrichtungsproblem;
                z.DiensteBereit = 0;
                return z;
            }

            // Throttled to one real query every 6 s; otherwise the cached results are used.
            FrischeDockerDaten();
            if (!_dockerVorhanden)
            {
                z.Fall = GuardFall.NichtEingerichtet;
                return z;
            }

            if (!_dockerLaeuft)
            {
                // With the daemon down, the case is Startet while a start is in progress, and
                // DockerAus otherwise.
                z.Fall = z.StartLaeuft ? GuardFall.Startet : GuardFall.DockerAus;
                z.DiensteBereit = 0;
                return z;
            }

            // If any container was resumed, PausenAufheben has reset _dockerStand, so this refresh
            // really queries again and the loop below sees the new states.
            int angehalten = PausenAufheben();
            if (angehalten > 0) FrischeDockerDaten();

            int bereit = 0, gesamt = 0;
            bool irgendeinNeustart = false, irgendeinerVorhanden = false;
            string[] dienste = KernDienste();
            for (int i = 0; i < dienste.Length; i++)
            {
                string zustand;
                if (_containerZustaende.TryGetValue(dienste[i], out zustand))
                {
                    gesamt++;
                    if (zustand == "running") bereit++;
                    if (zustand == "restarting") irgendeinNeustart = true;
                    if (zustand == "running" || zustand == "restarting" ||
                        zustand == "created" || zustand == "paused")
                        irgendeinerVorhanden = true;
                }
            }
            // Running core containers plus one for a healthy backend, capped at DiensteGesamt.
            // Example: three running and a healthy backend give 4, which is kept unless
            // DiensteGesamt is lower.
            z.DiensteBereit = bereit + (backendGesund ? 1 : 0);
            if (z.DiensteBereit > z.DiensteGesamt)
                z.DiensteBereit = z.DiensteGesamt;

            if (bereit > 0)
            {
                // The timer starts in the first cycle with any running container and is cleared as
                // soon as none runs, so it measures the current uninterrupted run.
                if (_laufenSeit == DateTime.MinValue)
                    _laufenSeit = DateTime.UtcNow;
            }
            else
            {
                _laufenSeit = DateTime.MinValue;
            }

            // A container stuck in restarting is reported as Stoerung at once.
            if (irgendeinNeustart)
            {
                z.Fall = GuardFall.Stoerung;
                return z;
            }

            if (_startFehl)
            {
                // A failed start shows as Stoerung only for five minutes after the start command;
                // after that the other checks decide.
                TimeSpan seitDemStart = DateTime.UtcNow - _startBefohlen;
                if (seitDemStart.TotalMinutes < 5)
                {
                    z.Fall = GuardFall.Stoerung;
                    return z;
                }
            }

            if (z.StartLaeuft)
            {
                z.Fall = GuardFall.Startet;
                return z;
            }

            // No core container exists at all. This is EinrichtungFehlt when the app folder exists
            // without a completion marker, and DiensteAus otherwise.
            if (gesamt == 0)
            {
                if (EinrichtungNieAbgeschlossen())
                {
                    z.Fall = GuardFall.EinrichtungFehlt;
                    z.DiensteBereit = 0;
                    return z;
                }
                z.Fall = GuardFall.DiensteAus;
                return z;
            }

            if (irgendeinerVorhanden)
            {
                // Containers exist in an active state. Within 300 s of continuous running the case
                // is Startet, and after that it is Stoerung. Example: running since 6 min gives
                // 360 > 300, so Stoerung. With nothing running the timer is MinValue, giving 0 s
                // and Startet.
                double sekundenLaufend = _laufenSeit == DateTime.MinValue
                    ? 0
                    : (DateTime.UtcNow - _laufenSeit).TotalSeconds;
                z.Fall = sekundenLaufend <= 300 ? GuardFall.Startet : GuardFall.Stoerung;
                return z;
            }

            // Core containers exist, but none is running, restarting, created or paused, for
            // example all are exited.
            z.Fall = GuardFall.DiensteAus;
            return z;
        }

        /// <summary>
        /// Names the core containers. A non-empty TORDENIA_START_DIENSTE list, trimmed and without
        /// blanks, wins. Otherwise each role takes the first alternative present in the current
        /// container map, or its first alternative when none is present. Example: if only
        /// "bookkeeping-redis" exists, the second role picks it.
        /// </summary>
        private string[] KernDienste()
        {
            string gewollt = Environment.GetEnvironmentVariable("TORDENIA_START_DIENSTE");
            if (!String.IsNullOrEmpty(gewollt))
            {
                string[] teile = gewollt.Split(
                    new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var liste = new List<string>();
                for (int i = 0; i < teile.Length; i++)
                {
                    string name = teile[i].Trim();
                    if (name.Length > 0)
                        liste.Add(name);
                }
                if (liste.Count > 0)
                    return liste.ToArray();
            }

            var muster = KernRollen();
            string[] gefunden = new string[muster.Length];
            // The field is read once, so the whole search runs against a single map even if a
            // refresh replaces it.
            var container = _containerZustaende;
            for (int i = 0; i < muster.Length; i++)
            {
                gefunden[i] = muster[i][0];
                for (int j = 0; j < muster[i].Length; j++)
                    if (container != null && container.ContainsKey(muster[i][j]))
                        { gefunden[i] = muster[i][j]; break; }
            }
            return gefunden;
        }

        /// <summary>
        /// The frontend is taken to be the last name in the service list; with an environment
        /// override, the last listed name plays that role.
        /// </summary>
        private string FrontendContainer()
        {
            string[] dienste = KernDienste();
            return dienste[dienste.Length - 1];
        }

        /// <summary>
        /// Four roles, each with two alternative container names; the order is relied on, with the
        /// frontend last.
        /// </summary>
        private static string[][] KernRollen()
        {
            return new string[][]
            {
                new[] { "tordenia-local-postgres", "bookkeeping-postgres" },
                new[] { "tordenia-local-redis", "bookkeeping-redis" },
                new[] { "tordenia-local-backend", "bookkeeping-backend" },
                new[] { "tordenia-local-frontend", "bookkeeping-frontend" },
            };
        }

        /// <summary>
        /// Resumes paused core containers and returns how many came back in this call. Incidents
        /// are logged and counted at most once per 60 s. Attempts are at least 10 s apart, and
        /// after three attempts in a row without success the next one waits until 10 min have
        /// passed since the last attempt.
        /// </summary>
        private int PausenAufheben()
        {
            if (!_dockerLaeuft) return 0;

            var pausiert = new List<string>();

            string[] kerndienste = KernDienste();
            for (int i = 0; i < kerndienste.Length; i++)
            {
                string zustand;
                if (_containerZustaende.TryGetValue(kerndienste[i], out zustand) &&
                    zustand == "paused")
                {
                    pausiert.Add(kerndienste[i]);
                }
            }
            if (pausiert.Count == 0)
            {
                _aufhebeVersucheInFolge = 0;
                return 0;
            }

            if ((DateTime.UtcNow - _letztePauseErkannt).TotalSeconds > 60)
            {
                _pausenGesamt++;
                _letztePauseErkannt = DateTime.UtcNow;
                Protokoll("Angehalten vorgefunden: " + String.Join(", ", pausiert.ToArray()) +
                          " (Vorfall " + _pausenGesamt.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                          " seit dem Start dieses Rechners). Tordenia ist in diesem Zustand " +
                          "fuer den Benutzer nicht erreichbar, obwohl der Port belegt bleibt.");
                // From the second counted incident on, the pause is flagged as frequent for
                // PauseIstHaeufig.
                if (_pausenGesamt >= 2) _pauseHaeufig = true;
            }

            // Example: attempts at 0 s, 10 s and 20 s all fail, so the counter reaches 3 and the
            // next attempt comes no earlier than 620 s.
            if (_aufhebeVersucheInFolge >= 3)
            {
                TimeSpan seitLetztem = DateTime.UtcNow - _letzterAufhebeVersuch;
                if (seitLetztem.TotalMinutes < 10)
                    return 0;
            }
            if ((DateTime.UtcNow - _letzterAufhebeVersuch).TotalSeconds < 10)
                return 0;

            _letzterAufhebeVersuch = DateTime.UtcNow;
            _aufhebeVersucheInFolge++;

            int erfolg = 0;
            for (int i = 0; i < pausiert.Count; i++)
            {
                // Each paused container gets its own docker unpause call through Docker.Run, so
                // one failure does not block the others.
                ProcResult r = Docker.Run("docker", new[] { "unpause", pausiert[i] }, 15000);
                if (r.Ok)
                {
                    erfolg++;
                    Protokoll("Pause aufgehoben: " + pausiert[i]);
                }
                else
                {
                    string fehlerMeldung = r.StdErr;
                    if (String.IsNullOrEmpty(fehlerMeldung)) fehlerMeldung = "(ohne Meldung)";
                    Protokoll("Pause NICHT aufhebbar: " + pausiert[i] + " - " + fehlerMeldung.Trim());
                }
            }

            if (erfolg > 0)
            {
                _aufhebeVersucheInFolge = 0;
                // Any success resets the back-off and forces a fresh Docker query on the next
                // refresh.
                _dockerStand = DateTime.MinValue;
            }
            return erfolg;
        }

        /// <summary>
        /// Number of pause incidents counted since this process started.
        /// </summary>
        internal int PausenVorfaelle { get { return _pausenGesamt; } }
        internal bool PauseIstHaeufig { get { return _pauseHaeufig; } }

        /// <summary>
        /// Refreshes the Docker cache at most every 6 s. The timestamp is set before the query, so
        /// a slow or failing query is not repeated in every cycle. With Docker missing or the
        /// daemon down, the map is emptied.
        /// </summary>
        private void FrischeDockerDaten()
        {
            if ((DateTime.UtcNow - _dockerStand).TotalSeconds < 6)
                return;
            _dockerStand = DateTime.UtcNow;

            _dockerVorhanden = DockerVorhanden();
            if (!_dockerVorhanden)
            {
                _dockerLaeuft = false;
                _containerZustaende = new Dictionary<string, string>();
                return;
            }
            _dockerLaeuft = Docker.IsDaemonUp();
            if (!_dockerLaeuft)
            {
                _containerZustaende = new Dictionary<string, string>();
                return;
            }

            var neu = new Dictionary<string, string>();
            ProcResult r = Docker.Run("docker",
                new[] { "ps", "-a", "--format", "{{.Names}};;{{.State}}" }, 10000);
            if (r.Ok && !String.IsNullOrEmpty(r.StdOut))
            {
                string[] zeilen = r.StdOut.Split(
                    new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < zeilen.Length; i++)
                {
                    string zeile = zeilen[i].Trim();
                    int sep = zeile.IndexOf(";;", StringComparison.Ordinal);
                    if (sep > 0)
                    {
                        string name = zeile.Substring(0, sep).Trim();
                        string status = zeile.Substring(sep + 2).Trim().ToLowerInvariant();
                        if (name.Length > 0)
                            neu[name] = status;
                    }
                }
            }
            _containerZustaende = neu;
        }

        /// <summary>
        /// Looks for docker.exe in each PATH entry and then in the Docker Desktop install folder;
        /// any error counts as not found.
        /// </summary>
        private static bool DockerVorhanden()
        {
            try
            {
                string pfad = Environment.GetEnvironmentVariable("PATH");
                if (!String.IsNullOrEmpty(pfad))
                {
                    string[] teile = pfad.Split(';');
                    for (int i = 0; i < teile.Length; i++)
                    {
                        if (teile[i].Length == 0) continue;
                        try
                        {
                            if (File.Exists(Path.Combine(teile[i].Trim(), "docker.exe")))
                                return true;
                        }
                        catch { }
                    }
                }
                return File.Exists(@"C:\Program Files\Docker\Docker\resources\bin\docker.exe");
            }
            catch { return false; }
        }

        /// <summary>
        /// Puts the Docker Desktop bin folder in front of this process's PATH, but only if the
        /// folder exists and PATH does not already contain it, compared case-insensitively as a
        /// substring. Child processes started later inherit the changed PATH.
        /// </summary>
        private static void ErgaenzeDockerPfad()
        {
            try
            {
                const string dockerBin =
                    @"C:\Program Files\Docker\Docker\resources\bin";
                if (!Directory.Exists(dockerBin)) return;

                string pfad = Environment.GetEnvironmentVariable("PATH");
                if (pfad == null) pfad = "";
                if (pfad.IndexOf(dockerBin, StringComparison.OrdinalIgnoreCase) >= 0)
                    return;
                Environment.SetEnvironmentVariable("PATH", dockerBin + ";" + pfad);
            }
            catch { }
        }

        /// <summary>
        /// Decides who owns the dashboard port. Fallback listeners are bound only when no release
        /// window is active, the release file is not fresh, the case is neither Bereit nor Startet,
        /// and the frontend container does not claim the port; otherwise all fallbacks are
        /// released.
        /// </summary>
        private void PflegeDashboardBindung(GuardZustand z)
        {
            bool freigabeAktiv;
            lock (_sperre) { freigabeAktiv = DateTime.UtcNow < _freigabeBis; }
            if (!freigabeAktiv && FreigabeDateiFrisch())
            {
                // A fresh release file opens a 180 s window, so the port stays free even after the
                // file ages past its 240 s freshness.
                lock (_sperre) { _freigabeBis = DateTime.UtcNow.AddSeconds(180); }
                freigabeAktiv = true;
            }

            bool dashboardZustaendig = z.Fall == GuardFall.Bereit || z.Fall == GuardFall.Startet ||
                            ContainerBelegtPort();
            if (freigabeAktiv || dashboardZustaendig)
            {
                GibDashboardPortFrei(TimeSpan.Zero);
                return;
            }

            // Ports not yet held are tried in every cycle; a port already bound by another process
            // just yields null and is tried again in the next cycle.
            int[] ports = ErsatzPorts();
            for (int i = 0; i < ports.Length; i++)
            {
                if (HaeltErsatzPort(ports[i])) continue;
                TcpListener l = BindeExklusiv(ports[i]);
                if (l != null)
                {
                    lock (_ersatz) { _ersatz.Add(l); }
                    var th = new Thread(Horchen) { IsBackground = true };
                    th.Start(l);
                    Protokoll("Ersatz-Antwort auf Port " +
                        ports[i].ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " uebernommen");
                }
            }
        }

        /// <summary>
        /// The frontend container counts as holding the port in the states running, restarting,
        /// created and paused; a missing container does not.
        /// </summary>
        private bool ContainerBelegtPort()
        {
            string frontend;
            if (!_containerZustaende.TryGetValue(FrontendContainer(), out frontend))
                return false;
            return frontend == "running" || frontend == "restarting" ||
                   frontend == "created" || frontend == "paused";
        }

        /// <summary>
        /// True when the setup error file exists and no completion file was written at the same
        /// time or later. The reason is taken from the non-blank lines after the first, joined with
        /// spaces and cut to 400 characters; it may stay null while the result is true. Any I/O
        /// error gives false.
        /// </summary>
        private static bool EinrichtungAbgebrochen(out string grund)
        {
            grund = null;
            try
            {
                string datei = GuardConfig.EinrichtungFehlerDatei;
                if (!File.Exists(datei))
                    return false;
                string fertig = GuardConfig.EinrichtungFertigDatei;
                if (File.Exists(fertig) &&
                    File.GetLastWriteTimeUtc(fertig) >= File.GetLastWriteTimeUtc(datei))
                    return false;
                string[] zeilen = File.ReadAllLines(datei, Encoding.UTF8);
                var text = new List<string>();
                for (int i = 1; i < zeilen.Length; i++)
                {
                    string zeile = zeilen[i].Trim();
                    if (zeile.Length > 0)
                        text.Add(zeile);
                }
                if (text.Count > 0)
                {
                    grund = String.Join(" ", text.ToArray());
                    if (grund.Length > 400)
                        grund = grund.Substring(0, 400);
                }
                return true;
            }
            catch
            {
                grund = null;
                return false;
            }
        }

        /// <summary>
        /// True only when the completion file is missing but an app folder exists under the data
        /// root.
        /// </summary>
        private static bool EinrichtungNieAbgeschlossen()
        {
            try
            {
                if (File.Exists(GuardConfig.EinrichtungFertigDatei))
                    return false;
                return Directory.Exists(Path.Combine(GuardConfig.DatenWurzel(), "app"));
            }
            catch { return false; }
        }

        /// <summary>
        /// The release file counts as fresh when it was last written less than 240 s ago.
        /// </summary>
        private static bool FreigabeDateiFrisch()
        {
            try
            {
                string freigabedatei = GuardConfig.FreigabeDatei;
                if (!File.Exists(freigabedatei)) return false;
                return (DateTime.UtcNow -
                        File.GetLastWriteTimeUtc(freigabedatei)).TotalSeconds < 240;
            }
            catch { return false; }
        }

        /// <summary>
        /// Binds on loopback only, with ExclusiveAddressUse so no other socket can share the port,
        /// and a backlog of 16; any failure gives null.
        /// </summary>
        private static TcpListener BindeExklusiv(int port)
        {
            try
            {
                var l = new TcpListener(IPAddress.Loopback, port);
                l.Server.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.ExclusiveAddressUse, true);
                l.Start(16);
                return l;
            }
            catch { return null; }
        }

        /// <summary>
        /// Connects to the loopback port and gives up after timeoutMs; on timeout the client is
        /// disposed and the result is false.
        /// </summary>
        private static bool PortOffen(int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult versuch = client.BeginConnect(IPAddress.Loopback, port, null, null);
                    if (!versuch.AsyncWaitHandle.WaitOne(timeoutMs))
                        return false;
                    client.EndConnect(versuch);
                    return client.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// One loop per listener. It ends when the accept call throws, for example after the
        /// listener was stopped, or when _laeuft is false after the next accept.
        /// </summary>
        private void Horchen(object zustandsObjekt)
        {
            var lauscher = (TcpListener)zustandsObjekt;
            while (_laeuft)
            {
                TcpClient client;
                try
                {
                    client = lauscher.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    Protokoll("Horchen beendet: " + ex.Message);
                    return;
                }
                ThreadPool.QueueUserWorkItem(Bedienen, client);
            }
            Protokoll("Horchen: Schleife verlassen (laeuft=false)");
        }

        /// <summary>
        /// Serves exactly one request per connection, with a 5 s receive and 10 s send timeout; the
        /// client is closed in every case.
        /// </summary>
        private void Bedienen(object obj)
        {
            var client = (TcpClient)obj;
            try
            {
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 10000;
                using (NetworkStream strom = client.GetStream())
                {
                    string kopf = LiesKopf(strom);
                    if (kopf == null)
                        return;
                    Beantworten(strom, kopf);
                }
            }
            catch (Exception ex)
            {
                Protokoll("Bedienen: " + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                try { client.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Reads byte by byte until the blank line that ends the header, or 8192 bytes, or end of
        /// stream, so nothing beyond the header is consumed. Each byte becomes one char. It returns
        /// null only when nothing was read, and a cut-off header is passed on as is.
        /// </summary>
        private static string LiesKopf(NetworkStream s)
        {
            var kopf = new StringBuilder();
            byte[] puffer = new byte[1];
            int gelesen = 0;
            while (gelesen < 8192)
            {
                int n = s.Read(puffer, 0, 1);
                if (n <= 0)
                    break;
                gelesen++;
                kopf.Append((char)puffer[0]);
                if (kopf.Length >= 4 && kopf.ToString(kopf.Length - 4, 4) == "\r\n\r\n")
                    break;
            }
            string text = kopf.ToString();
            return text.Length != 0 ? text : null;
        }

        /// <summary>
        /// Routes on the request line. OPTIONS and favicon get an empty 204, /zustand returns the
        /// JSON snapshot, action paths need an allowed origin, and any other path returns the HTML
        /// page.
        /// </summary>
        private void Beantworten(NetworkStream s, string kopf)
        {
            string[] zeilen = kopf.Split('\n');
            string ersteZeile = zeilen.Length > 0 ? zeilen[0].Trim() : "";
            string[] teile = ersteZeile.Split(' ');
            string methode = teile.Length > 0 ? teile[0].ToUpperInvariant() : "GET";
            string ziel = teile.Length > 1 ? teile[1] : "/";
            int frage = ziel.IndexOf('?');
            // The query string is cut off for routing, but ziel keeps it for the preview lookup
            // below.
            string pfad = frage >= 0 ? ziel.Substring(0, frage) : ziel;
            string herkunft = KopfWert(zeilen, "origin");

            if (methode == "OPTIONS")
            {
                Senden(s, 204, "text/plain; charset=utf-8", new byte[0], herkunft);
                return;
            }
            if (pfad == "/favicon.ico")
            {
                Senden(s, 204, "image/x-icon", new byte[0], herkunft);
                return;
            }
            if (pfad == "/zustand")
            {
                Senden(s, 200, "application/json; charset=utf-8",
                    Encoding.UTF8.GetBytes(ZustandAlsJson()), herkunft);
                return;
            }
            if (pfad.StartsWith("/aktion/", StringComparison.Ordinal) || pfad == "/intern/freigeben")
            {
                // With an Origin header, it must match the allow list. Without one, the request is
                // refused only when Sec-Fetch-Site says cross-site; a missing header lets it
                // through.
                bool zugelassen = String.IsNullOrEmpty(herkunft)
                    ? !String.Equals(KopfWert(zeilen, "sec-fetch-site"), "cross-site",
                        StringComparison.OrdinalIgnoreCase)
                    : HerkunftErlaubt(herkunft);
                if (!zugelassen)
                {
                    Senden(s, 403, "application/json; charset=utf-8",
                        Encoding.UTF8.GetBytes("{\"ok\":false,\"grund\":\"herkunft\"}"), herkunft);
                    return;
                }
                string ergebnis = Ausfuehren(pfad);
                Senden(s, 200, "application/json; charset=utf-8",
                    Encoding.UTF8.GetBytes(ergebnis), herkunft);
                return;
            }

            string json = ZustandAlsJson();
            string vorschau = AbfrageWert(ziel, "vorschau");
            // Preview is honoured only when TORDENIA_START_VORSCHAU is exactly "1".
            if (!String.IsNullOrEmpty(vorschau) &&
                Environment.GetEnvironmentVariable("TORDENIA_START_VORSCHAU") == "1")
                json = VorschauJson(json, vorschau);
            Senden(s, 200, "text/html; charset=utf-8",
                Encoding.UTF8.GetBytes(GuardSeite.Bauen(json)), herkunft);
        }

        /// <summary>
        /// Returns the unescaped value of the first pair whose name matches exactly; pairs without
        /// a name before "=" are skipped. Example: "/?vorschau=startet&amp;x=1" with "vorschau"
        /// gives "startet".
        /// </summary>
        private static string AbfrageWert(string pfad, string name)
        {
            int frage = pfad.IndexOf('?');
            if (frage < 0)
                return null;
            string[] paare = pfad.Substring(frage + 1).Split('&');
            for (int i = 0; i < paare.Length; i++)
            {
                int gleich = paare[i].IndexOf('=');
                if (gleich > 0 && paare[i].Substring(0, gleich) == name)
                    return Uri.UnescapeDataString(paare[i].Substring(gleich + 1));
            }
            return null;
        }

        /// <summary>
        /// Overwrites the case in the snapshot JSON with a preview value from the fixed list and
        /// marks it as preview; "startet" also shows 3 of 5. Unknown values or JSON that fails to
        /// parse return the input unchanged.
        /// </summary>
        private static string VorschauJson(string json, string fall)
        {
            string[] erlaubt =
            {
                "bereit", "docker_aus", "dienste_aus", "startet",
                "stoerung", "unbekannt", "nicht_eingerichtet"
            };
            bool bekannt = false;
            for (int i = 0; i < erlaubt.Length; i++)
            {
                if (erlaubt[i] == fall)
                {
                    bekannt = true;
                    break;
                }
            }
            if (!bekannt)
                return json;

            try
            {
                var serializer = new JavaScriptSerializer();
                var werte = serializer.Deserialize<Dictionary<string, object>>(json);
                werte["fall"] = fall;
                werte["vorschau"] = true;
                if (fall == "startet")
                {
                    werte["bereit"] = 3;
                    werte["gesamt"] = 5;
                }
                return serializer.Serialize(werte);
            }
            catch { return json; }
        }

        /// <summary>
        /// Runs one action and returns its JSON result; unknown paths give grund "unbekannt".
        /// </summary>
        private string Ausfuehren(string pfad)
        {
            if (pfad == "/intern/freigeben")
            {
                // Opens a 180 s window and stops the fallback listeners at once.
                GibDashboardPortFrei(TimeSpan.FromSeconds(180));
                return "{\"ok\":true}";
            }
            if (pfad == "/aktion/erneut")
            {
                // Forces a real Docker query in the next watcher cycle.
                _dockerStand = DateTime.MinValue;
                return "{\"ok\":true}";
            }
            if (pfad == "/aktion/diagnose")
            {
                string skript = GuardConfig.DiagnoseSkript();
                if (String.IsNullOrEmpty(skript))
                    return "{\"ok\":false,\"grund\":\"fehlt\"}";
                try
                {
                    // Starts the diagnosis script through the shell, with the script's folder as
                    // working directory, and does not wait for it.
                    Process.Start(new ProcessStartInfo(skript)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(skript)
                    });
                    return "{\"ok\":true}";
                }
                catch
                {
                    return "{\"ok\":false,\"grund\":\"start\"}";
                }
            }
            if (pfad == "/aktion/start")
            {
                // While a start is in progress, further start requests are acknowledged without
                // queuing a second one. Check and set share the lock, as requests run in parallel.
                lock (_sperre)
                {
                    if (_startLaeuft)
                        return "{\"ok\":true,\"grund\":\"laeuft\"}";
                    _startLaeuft = true;
                }
                // The old failure is cleared at once, and the timestamp starts the five-minute
                // Stoerung window used in Ermitteln.
                _startFehl = false;
                _startBefohlen = DateTime.UtcNow;
                ThreadPool.QueueUserWorkItem(StartAusfuehren);
                return "{\"ok\":true}";
            }
            return "{\"ok\":false,\"grund\":\"unbekannt\"}";
        }

        /// <summary>
        /// If the daemon is down, starts Docker Desktop and polls every 2 s, at most 150 times
        /// (about 5 min) or until Dispose, and records a failure if it is still down. It then frees
        /// the dashboard port for 240 s before composing. The finally block clears the start flag
        /// and forces a fresh Docker query.
        /// </summary>
        private void StartAusfuehren(object unbenutzt)
        {
            try
            {
                if (!Docker.IsDaemonUp())
                {
                    Docker.StartDockerDesktop();
                    for (int i = 0; i < 150 && _laeuft; i++)
                    {
                        Thread.Sleep(2000);
                        if (Docker.IsDaemonUp())
                            break;
                    }
                    if (!Docker.IsDaemonUp())
                    {
                        _startFehl = true;
                        return;
                    }
                }
                // Fallback listeners are released and kept away before compose, so the frontend
                // container can bind the dashboard port; the short sleep gives the stopped sockets
                // time to close.
                GibDashboardPortFrei(TimeSpan.FromSeconds(240));
                Thread.Sleep(500);
                ProcResult r = Docker.ComposeUpCore();
                _startFehl = !r.Ok;
            }
            catch
            {
                _startFehl = true;
            }
            finally
            {
                _startLaeuft = false;
                _dockerStand = DateTime.MinValue;
            }
        }

        private static bool HerkunftErlaubt(string herkunft)
        {
            if (String.IsNullOrEmpty(herkunft))
                return true;
            string h = herkunft.Trim().TrimEnd('/').ToLowerInvariant();
            string wache = GuardConfig.WachePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string dash = GuardConfig.DashboardPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string[] erlaubt =
            {
                "http://localhost:" + wache,
                "http://127.0.0.1:" + wache,
                "http://localhost:" + dash,
                "http://127.0.0.1:" + dash,
                "http://tordenia.localhost"
            };
            for (int i = 0; i < erlaubt.Length; i++)
            {
                if (h == erlaubt[i])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the trimmed value of the first header line whose name matches
        /// case-insensitively; the request line and lines starting with a colon are skipped.
        /// </summary>
        private static string KopfWert(string[] zeilen, string name)
        {
            for (int i = 1; i < zeilen.Length; i++)
            {
                string zeile = zeilen[i].Trim();
                int doppelpunkt = zeile.IndexOf(':');
                if (doppelpunkt > 0 &&
                    String.Equals(zeile.Substring(0, doppelpunkt).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return zeile.Substring(doppelpunkt + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// Serializes the published snapshot together with configuration values for the page;
        /// einrichtungGrund becomes an empty string instead of null.
        /// </summary>
        private string ZustandAlsJson()
        {
            GuardZustand z;
            lock (_sperre) { z = _zustand; }

            var werte = new Dictionary<string, object>();
            werte["fall"] = z.SchluesselFall();
            werte["bereit"] = z.DiensteBereit;
            werte["gesamt"] = z.DiensteGesamt;
            werte["startLaeuft"] = z.StartLaeuft;
            werte["startFehl"] = z.LetzterStartFehl;
            werte["einrichtungGrund"] = z.EinrichtungGrund ?? "";
            werte["sprache"] = I18n.Lang;
            werte["dashboard"] = AppConfig.DashboardUrl;
            werte["dashboardPort"] = GuardConfig.DashboardPort;
            werte["wacheBasis"] = "http://127.0.0.1:" +
                GuardConfig.WachePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            werte["diagnoseMoeglich"] = !String.IsNullOrEmpty(GuardConfig.DiagnoseSkript());
            return new JavaScriptSerializer().Serialize(werte);
        }

        /// <summary>
        /// Writes a complete response with ASCII headers. Codes without a mapped reason phrase fall
        /// back to "OK". CORS headers are echoed only for allowed origins, and Connection: close
        /// matches the one request per connection in Bedienen.
        /// </summary>
        private static void Senden(NetworkStream s, int code, string typ, byte[] koerper, string herkunft)
        {
            string text;
            switch (code)
            {
                case 200: text = "OK"; break;
                case 204: text = "No Content"; break;
                case 403: text = "Forbidden"; break;
                default: text = "OK"; break;
            }

            var kopf = new StringBuilder();
            kopf.Append("HTTP/1.1 ").Append(code.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(' ').Append(text).Append("\r\n");
            kopf.Append("Content-Type: ").Append(typ).Append("\r\n");
            kopf.Append("Content-Length: ")
                .Append(koerper.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
            kopf.Append("Cache-Control: no-store, must-revalidate\r\n");
            kopf.Append("X-Content-Type-Options: nosniff\r\n");
            kopf.Append("Referrer-Policy: no-referrer\r\n");
            if (!String.IsNullOrEmpty(herkunft) && HerkunftErlaubt(herkunft))
            {
                kopf.Append("Access-Control-Allow-Origin: ").Append(herkunft).Append("\r\n");
                kopf.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                kopf.Append("Access-Control-Allow-Headers: Content-Type\r\n");
                kopf.Append("Vary: Origin\r\n");
            }
            kopf.Append("Connection: close\r\n\r\n");

            byte[] kopfBytes = Encoding.ASCII.GetBytes(kopf.ToString());
            s.Write(kopfBytes, 0, kopfBytes.Length);
            // An empty body needs no second write.
            if (koerper.Length > 0)
                s.Write(koerper, 0, koerper.Length);
            s.Flush();
        }
    }
}
