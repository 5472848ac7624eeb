/*
 * Provides four supporting pieces for a tray application: localized UI text, detection of the
 * machine's LAN IPv4 addresses, ports and file paths derived from environment variables and URLs,
 * and a small record of guard state. I18n fills a static table once in its static constructor.
 * Init chooses the language, and T reads that choice on every lookup, so Init has to run before
 * any text is shown. NetworkInfo.WriteEnv calls GetLanCandidates and rewrites the .env file next
 * to a compose file. GuardConfig reads the environment again on every property access instead of
 * caching it. GuardZustand is a mutable holder whose SchluesselFall turns its current case into a
 * lowercase string key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DrameZo {
// =========================================================
// ====================== LOCALISATION =====================
// =========================================================
internal static class I18n
{
    /// <summary>
    /// Starts as "de" and stays that way until Init runs, so any text fetched before Init comes
    /// back in German.
    /// </summary>
    private static string _lang = "de";
    /// <summary>
    /// The outer key is a language code and the inner key is a string id. Only the static
    /// constructor writes to it, through Add, so each of the four inner maps ends up with the same
    /// set of keys.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>();

    /// <summary>
    /// The runtime runs this once, before any member of the class is used, so T never sees a
    /// half-filled table. Each row gives the key first, then the de, en, fr and it texts in that
    /// order. Putting the columns in a different order would file text under the wrong language.
    /// </summary>
    static I18n()
    {
        // ---- Common tray strings ----
        Add("app_name",               "DrameZo",                                    "DrameZo",                                    "DrameZo",                                  "DrameZo");
        Add("status_running",         "Laeuft",                                          "Running",                                         "En cours",                                       "In esecuzione");
        Add("status_gpu_active",      "GPU aktiv",                                       "GPU active",                                      "GPU active",                                     "GPU attiva");
        Add("status_gpu_paused",      "GPU pausiert",                                    "GPU paused",                                      "GPU en pause",                                   "GPU in pausa");
        Add("status_stopped",         "Gestoppt",                                        "Stopped",                                         "Arrete",                                         "Fermato");
        Add("status_pause_haeufig",   "Dienst wurde angehalten, automatisch fortgesetzt","Service was paused, resumed automatically",        "Service mis en pause, repris automatiquement",    "Servizio messo in pausa, ripreso automaticamente");
        Add("status_unknown",         "Status unbekannt",                                "Status unknown",                                  "Statut inconnu",                                 "Stato sconosciuto");
        Add("status_backend_down",    "Backend nicht erreichbar",                        "Backend not reachable",                           "Backend injoignable",                            "Backend non raggiungibile");
        Add("status_checking",        "Pruefe Status...",                                "Checking status...",                              "Verification...",                                "Verifica in corso...");
        Add("menu_open_dashboard",    "Dashboard oeffnen",                               "Open dashboard",                                  "Ouvrir le tableau de bord",                      "Apri dashboard");
        Add("menu_open_chat",         "Chatbot oeffnen",                                 "Open chatbot",                                    "Ouvrir le chatbot",                              "Apri chatbot");
        Add("menu_pause_ai",          "AI/GPU pausieren",                                "Pause AI/GPU",                                    "Mettre l'IA/GPU en pause",                       "Metti in pausa AI/GPU");
        Add("menu_resume_ai",         "AI/GPU fortsetzen",                               "Resume AI/GPU",                                   "Reprendre l'IA/GPU",                             "Riprendi AI/GPU");
        Add("menu_start_containers",  "Container starten",                               "Start containers",                                "Demarrer les conteneurs",                        "Avvia container");
        Add("menu_stop_containers",   "Container stoppen",                               "Stop containers",                                 "Arreter les conteneurs",                         "Ferma container");
        Add("menu_open_logs",         "Logs oeffnen",                                    "Open logs",                                       "Ouvrir les journaux",                            "Apri log");
        Add("menu_privacy",           "Datenschutz",                                     "Privacy",                                         "Protection des donnees",                         "Protezione dati");
        Add("menu_support",           "Support",                                         "Support",                                         "Assistance",                                     "Assistenza");
        Add("menu_quit",              "Tordenia beenden",                                 "Quit Tordenia",                                    "Quitter Tordenia",                                "Esci da Tordenia");
        Add("quit_prompt_title",      "Tordenia beenden",                                 "Quit Tordenia",                                    "Quitter Tordenia",                                "Esci da Tordenia");
        Add("quit_prompt_text",       "Hintergrund-Dienst weiterlaufen lassen?",         "Keep the background service running?",            "Garder le service en arriere-plan actif?",       "Mantenere attivo il servizio in background?");
        Add("stop_containers_confirm","Alle Tordenia-Container jetzt stoppen? Das Dashboard ist danach offline.", "Stop all Tordenia containers now? The dashboard will go offline.", "Arreter tous les conteneurs Tordenia? Le tableau de bord sera hors ligne.", "Fermare ora tutti i container Tordenia? La dashboard sara offline.");
        Add("chat_title",             "Tordenia Assistent",                               "Tordenia Assistant",                               "Assistant Tordenia",                              "Assistente Tordenia");
        Add("chat_open_browser",      "Im Browser oeffnen",                              "Open in browser",                                 "Ouvrir dans le navigateur",                      "Apri nel browser");
        Add("chat_reload",            "Neu laden",                                       "Reload",                                          "Recharger",                                      "Ricarica");
        Add("chat_ontop",             "Immer im Vordergrund",                            "Always on top",                                   "Toujours au premier plan",                       "Sempre in primo piano");
        Add("chat_loading",           "Chat wird geladen...",                            "Loading chat...",                                 "Chargement du chat...",                          "Caricamento chat...");
        Add("notify_paused",          "AI/GPU pausiert",                                 "AI/GPU paused",                                   "IA/GPU en pause",                                "AI/GPU in pausa");
        Add("notify_resumed",         "AI/GPU fortgesetzt",                              "AI/GPU resumed",                                  "IA/GPU reprise",                                 "AI/GPU ripresa");
        Add("notify_containers_started","Container gestartet",                            "Containers started",                              "Conteneurs demarres",                            "Container avviati");
        Add("notify_containers_stopped","Container gestoppt",                             "Containers stopped",                              "Conteneurs arretes",                             "Container fermati");
        Add("notify_error",           "Aktion fehlgeschlagen",                           "Action failed",                                   "Echec de l'action",                              "Azione non riuscita");
        Add("working",                "Bitte warten...",                                 "Please wait...",                                  "Veuillez patienter...",                          "Attendere prego...");
        Add("gpu_conflict_title",      "GPU belegt",                                      "GPU busy",                                        "GPU occupee",                                    "GPU occupata");
        Add("gpu_conflict_text",       "Die GPU ist von anderen Aufgaben belegt. Tordenia-AI trotzdem starten?", "The GPU is busy with other tasks. Start Tordenia AI anyway?", "Le GPU est occupe par d'autres taches. Demarrer Tordenia IA quand meme?", "La GPU e occupata da altre attivita. Avviare comunque Tordenia AI?");
        Add("balloon_bg_title",        "Tordenia laeuft im Hintergrund",                   "Tordenia runs in the background",                  "Tordenia fonctionne en arriere-plan",             "Tordenia funziona in background");
        Add("balloon_bg_text",         "Tordenia bleibt in der Taskleiste aktiv. Rechtsklick fuer Optionen.", "Tordenia stays active in the tray. Right click for options.", "Tordenia reste actif dans la barre. Clic droit pour les options.", "Tordenia resta attivo nella barra. Clic destro per le opzioni.");
        Add("already_running",         "DrameZo laeuft bereits.",                    "DrameZo is already running.",                "DrameZo est deja en cours.",               "DrameZo e gia in esecuzione.");
        Add("docker_down_title",       "Docker laeuft nicht",                             "Docker is not running",                           "Docker ne fonctionne pas",                       "Docker non e in esecuzione");
        Add("docker_starting_text",    "Docker Desktop laeuft nicht. Tordenia startet es jetzt automatisch, das dauert etwa eine Minute.", "Docker Desktop is not running. Tordenia is starting it automatically, this takes about a minute.", "Docker Desktop ne fonctionne pas. Tordenia le demarre automatiquement, cela prend environ une minute.", "Docker Desktop non e in esecuzione. Tordenia lo avvia automaticamente, ci vuole circa un minuto.");
        Add("docker_start_failed_text","Docker Desktop konnte nicht gestartet werden. Bitte den Computer neu starten oder den Support kontaktieren.", "Docker Desktop could not be started. Please restart the computer or contact support.", "Docker Desktop n'a pas pu etre demarre. Veuillez redemarrer l'ordinateur ou contacter le support.", "Impossibile avviare Docker Desktop. Riavviare il computer o contattare il supporto.");
        Add("logs_missing",            "Log-Ordner nicht gefunden.",                      "Log folder not found.",                           "Dossier de journaux introuvable.",               "Cartella log non trovata.");
    }

    /// <summary>
    /// Chooses the active language in this order: the TORDENIA_LANG environment variable, then the
    /// system UI language, then "de". Calling it again re-evaluates the choice and replaces the
    /// previous one.
    /// </summary>
    public static void Init()
    {
        // preference order: TORDENIA_LANG env var, system language, otherwise de
        string chosen = null;
        string envLang = Environment.GetEnvironmentVariable("TORDENIA_LANG");
        if (!string.IsNullOrEmpty(envLang))
        {
            // Only the first two characters are kept. For example, " EN-us " trims and lowercases
            // to "en-us" and is then cut to "en".
            chosen = envLang.Trim().ToLowerInvariant();
            if (chosen.Length > 2) chosen = chosen.Substring(0, 2);
        }

        // The system UI language is consulted only when TORDENIA_LANG is unset or empty. A
        // whitespace-only value trims to "" and also reaches this branch.
        if (string.IsNullOrEmpty(chosen))
        {
            try
            {
                // For a French Windows UI this yields "fr". If it throws, the catch below sets
                // "de".
                chosen = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            }
            catch { chosen = "de"; }
        }

        // Any code outside the four table languages, such as "es" or a two-character prefix of an
        // unrelated value, falls back to "de". This guarantees _lang always names a key that
        // exists in Table.
        if (chosen != "de" && chosen != "en" && chosen != "fr" && chosen != "it")
            chosen = "de";

        _lang = chosen;
    }

    public static string Lang { get { return _lang; } }

    /// <summary>
    /// Looks a key up in the active language first, then in the German map, and finally returns the
    /// key itself. The result is never null.
    /// </summary>
    public static string T(string key)
    {
        Dictionary<string, string> map;
        if (Table.TryGetValue(_lang, out map))
        {
            string v;
            if (map.TryGetValue(key, out v)) return v;
        }
        // fall back to de
        if (Table.TryGetValue("de", out map))
        {
            string v;
            if (map.TryGetValue(key, out v)) return v;
        }
        // When a key is missing from every map, the raw id appears in the UI. For example,
        // T("no_such_key") returns "no_such_key".
        return key;
    }

    /// <summary>
    /// Writes one key into all four language maps at once. If a key is added a second time, the
    /// later call overwrites the earlier texts.
    /// </summary>
    private static void Add(string key, string de, string en, string fr, string it)
    {
        Ensure("de")[key] = de;
        Ensure("en")[key] = en;
        Ensure("fr")[key] = fr;
        Ensure("it")[key] = it;
    }

    /// <summary>
    /// Creates a language's inner map on first use. This lets Add write a new language without
    /// checking for it first.
    /// </summary>
    private static Dictionary<string, string> Ensure(string lang)
    {
        Dictionary<string, string> map;
        if (!Table.TryGetValue(lang, out map))
        {
            map = new Dictionary<string, string>();
            Table[lang] = map;
        }
        return map;
    }
}

// =========================================================
// =============== NETWORK / .ENV HELPERS ==================
// =========================================================
internal static class NetworkInfo
{
    // Returns all LAN IPv4 addresses of "Up" network adapters, ignoring
    // Loopback, virtual adapters and APIPA (169.254.0.0/16) addresses.
    public static List<string> GetLanCandidates()
    {
        // The list keeps insertion order and holds no duplicates, because every Add below is
        // preceded by a Contains check.
        List<string> list = new List<string>();

        // The routed outbound address goes in first, so it becomes ips[0] and is written as
        // TORDENIA_HOST_LAN_IP. Adapter addresses follow only if they are not already in the list.
        string outbound = RouteOutboundIp();
        // The outbound address may be null, or it may be outside the accepted ranges, such as a
        // 172.20.x.x address. In either case IsLanIp rejects it and the list starts with adapter
        // addresses instead.
        if (IsLanIp(outbound) && !list.Contains(outbound)) list.Add(outbound);

        try
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in nics)
            {
                // Adapters that are down, loopback, or match the virtual-name filter are skipped
                // before their addresses are read.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (IsVirtualAdapter(nic)) continue;

                IPInterfaceProperties props = nic.GetIPProperties();
                foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                {
                    // Only IPv4 addresses are kept; IPv6 unicast entries are skipped.
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    if (!IsLanIp(ip)) continue;
                    // If an adapter address already came first as the outbound address, it is not
                    // added a second time.
                    if (!list.Contains(ip)) list.Add(ip);
                }
            }
        }
        catch { }

        return list;
    }

    // The local address the OS would use for real outbound traffic. A UDP
    // "connect" sends nothing, it only asks the routing table which
    // interface and source address it would pick.
    private static string RouteOutboundIp()
    {
        try
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // A datagram Connect only fixes the remote endpoint, which makes the OS choose a
                // local source address for it. If no route exists, the call throws and the method
                // returns null.
                s.Connect("8.8.8.8", 65530);
                IPEndPoint localEp = s.LocalEndPoint as IPEndPoint;
                if (localEp != null) return localEp.Address.ToString();
            }
        }
        catch { }
        return null;
    }

    // Adapters that carry virtual traffic: exclude them from the LAN candidates.
    private static bool IsVirtualAdapter(NetworkInterface nic)
    {
        string hay = "";
        // Name and description are joined and lowercased so a single substring test covers both.
        // If reading them throws, hay is "", which matches no pattern, and the adapter is treated
        // as not virtual.
        try { hay = ((nic.Name ?? "") + " " + (nic.Description ?? "")).ToLowerInvariant(); } catch { hay = ""; }
        // This is plain substring matching. Any adapter whose name or description contains one of
        // these words is excluded, including a physical card described with the word "virtual".
        return hay.Contains("vethernet") || hay.Contains("docker") || hay.Contains("wsl")
            || hay.Contains("hyper-v") || hay.Contains("virtualbox") || hay.Contains("vmware")
            || hay.Contains("loopback") || hay.Contains("bluetooth") || hay.Contains("tap-")
            || hay.Contains("tunnel") || hay.Contains("virtual");
    }

    // Returns true for 10.x and 192.168.x. Excludes 127.x, 169.254.x and 172.16-31.x.
    public static bool IsLanIp(string ip)
    {
        // Null or empty input, including the null from a failed RouteOutboundIp, yields false.
        if (string.IsNullOrEmpty(ip)) return false;

        string[] parts = ip.Split('.');
        // The text must split into exactly four dot-separated parts. "10.0.0" gives three parts
        // and is rejected.
        if (parts.Length != 4) return false;

        int a, b;
        if (!int.TryParse(parts[0], out a)) return false;
        if (!int.TryParse(parts[1], out b)) return false;
        // Only the first two octets are parsed and range-checked. The last two parts are not
        // examined.
        if (a < 0 || a > 255 || b < 0 || b > 255) return false;

        if (a == 127 || a == 0) return false;
        if (a == 169 && b == 254) return false;
        if (a == 172 && b >= 16 && b <= 31) return false;
        if (a == 192 && b == 168) return true;
        if (a == 10) return true;

        return false;
    }

    // Patches the .env file next to the compose file with the detected LAN
    // IPs. ASCII only, no BOM, simple KEY=value lines.
    public static void WriteEnv(string composeFile)
    {
        try
        {
            if (string.IsNullOrEmpty(composeFile)) return;

            string composeDir = System.IO.Path.GetDirectoryName(composeFile);
            if (string.IsNullOrEmpty(composeDir) || !System.IO.Directory.Exists(composeDir)) return;

            List<string> ips = GetLanCandidates();
            // With no candidates the method returns early, so an existing .env keeps its old LAN
            // lines unchanged.
            if (ips.Count == 0) return;

            string envPath = System.IO.Path.Combine(composeDir, ".env");

            List<string> existing = new List<string>();
            if (System.IO.File.Exists(envPath))
            {
                string[] lines = System.IO.File.ReadAllLines(envPath);
                foreach (string line in lines)
                {
                    string trimmed = line.TrimStart();
                    // replace any prior LAN IP lines so we keep file tidy
                    if (trimmed.StartsWith("TORDENIA_HOST_LAN_IP=")) continue;
                    // A separate test is needed because "TORDENIA_HOST_LAN_IP=" cannot match this
                    // key: the '=' sits where the 'S' is here.
                    if (trimmed.StartsWith("TORDENIA_HOST_LAN_IPS=")) continue;
                    // Every other line is kept exactly as it was, including leading whitespace and
                    // its original position.
                    existing.Add(line);
                }
            }

            existing.Add("TORDENIA_HOST_LAN_IP=" + ips[0]);
            existing.Add("TORDENIA_HOST_LAN_IPS=" + string.Join(",", ips.ToArray()));

            // UTF8 without BOM, ASCII content
            System.IO.File.WriteAllLines(envPath, existing.ToArray(), new UTF8Encoding(false));
        }
        catch { }
    }
}

// =========================================================
// =================== GUARD CONFIG =======================
// =========================================================
internal static class GuardConfig
{
    public static int WachePort
    {
        // Takes TORDENIA_START_PORT when it parses to a value from 1 to 65535, and otherwise uses
        // 3199.
        get { return EnvPort("TORDENIA_START_PORT", 3199); }
    }

    public static int DashboardPort
    {
        // Reads the port from AppConfig.DashboardUrl. For a URL with a known scheme and no
        // explicit port, Uri reports the scheme's default port, such as 80 for http. So 3100 is
        // used only when the URL fails to parse or its port is unknown.
        get { return PortAus(AppConfig.DashboardUrl, 3100); }
    }

    public static int BackendPort
    {
        get { return PortAus(AppConfig.BackendUrl, 8101); }
    }

    /// Startfreigabe-Marker im Datenverzeichnis.
    public static string FreigabeDatei
    {
        // Each call re-reads the environment, so a changed TORDENIA_DATA_ROOT is picked up without
        // a restart.
        get { return Path.Combine(DatenWurzel(), "start-freigabe"); }
    }

    /// First-Run-Marker-Datei fuer einen erfolgreichen First-Run-Abschluss.
    public static string EinrichtungFertigDatei
    {
        // Built on DatenWurzel like the other marker paths, so all of these files sit in the same
        // directory.
        get { return Path.Combine(DatenWurzel(), ".first-run-complete"); }
    }

    /// <summary>
    /// This marker path sits beside .first-run-complete in the same data root. Only the path is
    /// built here; nothing is created or checked.
    /// </summary>
    public static string EinrichtungFehlerDatei
    {
        get { return Path.Combine(DatenWurzel(), ".first-run-failed"); }
    }

    public static string DatenWurzel()
    {
        // An empty TORDENIA_DATA_ROOT counts as unset. Otherwise the value is used as given,
        // without checking that the directory exists.
        string envDataRoot = Environment.GetEnvironmentVariable("TORDENIA_DATA_ROOT");
        if (string.IsNullOrEmpty(envDataRoot))
            envDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordenia Local");
        return envDataRoot;
    }

    /// <summary>
    /// Returns the full path of the first diagnose-bundle.cmd that exists, or null if none does.
    /// Callers must handle null.
    /// </summary>
    public static string DiagnoseSkript()
    {
        // Gesucht wird neben der Exe, im Unterordner scripts\, eine Ebene
        // hoeher und zuletzt im Repo unter build\windows\scripts\.
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        // Candidates are checked in array order, so a copy next to the executable takes precedence
        // over one in a parent or repository folder.
        string[] roh = new string[] {
            Path.Combine(exeDir, "scripts\\diagnose-bundle.cmd"),
            Path.Combine(exeDir, "diagnose-bundle.cmd"),
            Path.Combine(exeDir, "..\\scripts\\diagnose-bundle.cmd"),
            Path.Combine(exeDir, "build\\windows\\scripts\\diagnose-bundle.cmd")
        };
        for (int i = 0; i < roh.Length; i++)
        {
            try
            {
                // GetFullPath resolves the "..\\" segment. For example, an executable folder of
                // C:\App\bin\ makes the third candidate C:\App\scripts\diagnose-bundle.cmd. A path
                // that fails to resolve is skipped through the catch.
                string voll = Path.GetFullPath(roh[i]);
                if (File.Exists(voll)) return voll;
            }
            catch { }
        }
        // AppConfig.RepoDir is consulted only after all four local candidates are missing. A null
        // or empty value skips this step.
        string appRoot = AppConfig.RepoDir;
        if (!string.IsNullOrEmpty(appRoot))
        {
            string repo = Path.Combine(appRoot, "build\\windows\\scripts\\diagnose-bundle.cmd");
            if (File.Exists(repo)) return repo;
        }
        return null;
    }

    /// <summary>
    /// The value is trimmed before parsing. For example, " 8080 " gives 8080, while "70000", "0" or
    /// "abc" give the fallback.
    /// </summary>
    private static int EnvPort(string key, int fallback)
    {
        string v = Environment.GetEnvironmentVariable(key);
        int erg;
        if (!string.IsNullOrEmpty(v) && int.TryParse(v.Trim(), out erg) && erg > 0 && erg < 65536)
            return erg;
        return fallback;
    }

    /// <summary>
    /// Extracts the port from a URL. A null, relative or malformed URL throws inside the try and
    /// yields the fallback.
    /// </summary>
    private static int PortAus(string url, int fallback)
    {
        try
        {
            Uri uri = new Uri(url);
            // Uri.Port is -1 when the scheme is unknown and the URL has no explicit port, so that
            // case also falls back.
            if (uri.Port > 0) return uri.Port;
        }
        catch { }
        return fallback;
    }
}

// =========================================================
// =================== GUARD ZUSTAND ======================
// =========================================================
internal sealed class GuardZustand
{
    /// <summary>
    /// Every field is public and mutable, and the class does no synchronization. The values below
    /// are the defaults a new instance has before anyone updates it.
    /// </summary>
    public GuardFall Fall = GuardFall.Unbekannt;
    public int DiensteBereit = 0;
    public int DiensteGesamt = 5;
    public bool StartLaeuft = false;
    public bool LetzterStartFehl = false;
    public string EinrichtungGrund = null;
    /// <summary>
    /// Set once, in UTC, when the instance is created. Nothing in this class updates it afterwards.
    /// </summary>
    public DateTime Stand = DateTime.UtcNow;

    /// <summary>
    /// Maps the current Fall to a stable lowercase key string.
    /// </summary>
    public string SchluesselFall()
    {
        switch (Fall)
        {
            case GuardFall.EinrichtungFehlt: return "einrichtung_fehlt";
            case GuardFall.Bereit: return "bereit";
            case GuardFall.DockerAus: return "docker_aus";
            case GuardFall.DiensteAus: return "dienste_aus";
            case GuardFall.Startet: return "startet";
            case GuardFall.Stoerung: return "stoerung";
            case GuardFall.NichtEingerichtet: return "nicht_eingerichtet";
            // Unknown and any unlisted enum value both map to "unbekannt", so the method always
            // returns a key.
            default: return "unbekannt";
        }
    }
}
}
