/*
 * Runs the tray application: a NotifyIcon with a context menu, a five-second timer that polls the
 * backend on pool threads, and menu actions that call BackendClient, Docker and a StartGuard. Work
 * leaves the UI thread through the ThreadPool and returns through a hidden pump form, which
 * UiInvoke and UiInvokeSync marshal onto. ApplyStatus is the one place where poll results become
 * icon, tooltip and menu state. Long actions go through RunBackground, which sets a busy flag that
 * disables the action items; when the action finishes, it clears the flag and triggers a fresh
 * poll.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrameZo
{
    /// <summary>
    /// Der eigentliche Tray-Prozess. Baut das Kontextmenue, pollt den Status auf einem UI-Timer
    /// und startet/stoppt die KI sowie die Container per Menue.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon _tray;
        private readonly ContextMenuStrip _menu;
        private readonly Timer _pollTimer;
        /// <summary>
        /// The pump form is never shown; it provides a window handle to marshal background calls
        /// onto and serves as the owner of the message boxes.
        /// </summary>
        private readonly Form _pump;

        private System.Windows.Forms.ToolStripMenuItem _statusItem;
        private System.Windows.Forms.ToolStripMenuItem _dashboardItem;
        private System.Windows.Forms.ToolStripMenuItem _chatItem;
        private System.Windows.Forms.ToolStripMenuItem _aiToggleItem;
        private System.Windows.Forms.ToolStripMenuItem _startContainersItem;
        private System.Windows.Forms.ToolStripMenuItem _stopContainersItem;
        private System.Windows.Forms.ToolStripMenuItem _logsItem;
        private System.Windows.Forms.ToolStripMenuItem _privacyItem;
        private System.Windows.Forms.ToolStripMenuItem _supportItem;
        private System.Windows.Forms.ToolStripMenuItem _quitItem;

        // Persistentes In-App-Chat-Fenster (Built-in-mini-browser).
        private ChatWindow _chat;

        /// <summary>
        /// Built once from the base icon: green when the AI is running, yellow when the backend is
        /// reachable but the AI is paused or its state is unknown, gray when the backend is
        /// unreachable.
        /// </summary>
        private readonly Icon _iconGreen;
        private readonly Icon _iconYellow;
        private readonly Icon _iconGray;
        private readonly Icon _baseIcon;

        /// <summary>
        /// _busy is true while a RunBackground job runs; reachability and AI state are copied from
        /// each applied snapshot so that ToggleAi and OpenDashboard can read them later.
        /// </summary>
        private bool _busy;
        private bool _lastAiRunning;
        private bool _lastReachable;
        /// <summary>
        /// Watchdog state used only on pool threads: whether a Docker check is in progress and when
        /// the last Docker Desktop start was attempted; MinValue lets the first check run at once.
        /// </summary>
        private bool _dockerCheckRunning;
        private DateTime _lastDockerStartAttempt = DateTime.MinValue;
        private readonly StartGuard _guard = new StartGuard();

        public TrayContext()
        {
            _baseIcon = IconFactory.LoadBaseIcon();
            _iconGreen  = IconFactory.MakeStatusIcon(_baseIcon, System.Drawing.Color.FromArgb(46, 204, 113));
            _iconYellow = IconFactory.MakeStatusIcon(_baseIcon, System.Drawing.Color.FromArgb(241, 196, 15));
            _iconGray   = IconFactory.MakeStatusIcon(_baseIcon, System.Drawing.Color.FromArgb(149, 165, 166));

            // Fensterloser Pumpe-Form, damit Invoke/BeginInvoke vom Hintergrund-Thread wirkt.
            _pump = new Form();
            _pump.ShowInTaskbar = false;
            _pump.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            _pump.StartPosition = FormStartPosition.Manual;
            _pump.Location = new System.Drawing.Point(-2000, -2000);
            _pump.Size = new System.Drawing.Size(1, 1);
            // Reading Handle creates the native window, which InvokeRequired and BeginInvoke need
            // before any background callback arrives.
            IntPtr pumpHandle = _pump.Handle;
            GC.KeepAlive(pumpHandle);

            _menu = BuildMenu();

            _tray = new NotifyIcon();
            _tray.Icon = _iconGray;
            // NotifyIcon.Text rejects strings longer than 63 characters, so the text is truncated
            // here and again in ApplyStatus.
            _tray.Text = Truncate(I18n.T("app_name") + ": " + I18n.T("status_checking"), 63);
            _tray.ContextMenuStrip = _menu;
            _tray.Visible = true;
            _tray.DoubleClick += delegate { OpenDashboard(); };

            _pollTimer = new Timer();
            // Each tick queues a new poll without waiting for the previous one, so slow polls can
            // overlap.
            _pollTimer.Interval = 5000;
            _pollTimer.Tick += delegate { PollAsync(); };
            _pollTimer.Start();

            // Zentraler Start-Waechter.
            try { _guard.Start(); } catch { }

            // The first poll runs right away instead of after five seconds; until it is applied,
            // the icon stays gray with the checking text.
            PollAsync();
            ShowBalloon(I18n.T("balloon_bg_title"), I18n.T("balloon_bg_text"));
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;

            _statusItem = new ToolStripMenuItem(I18n.T("status_checking"));
            // The status entry is disabled and serves only as a label whose text ApplyStatus
            // rewrites.
            _statusItem.Enabled = false;

            _dashboardItem = new ToolStripMenuItem(I18n.T("menu_open_dashboard"));
            _dashboardItem.Click += delegate { OpenDashboard(); };

            _chatItem = new ToolStripMenuItem(I18n.T("menu_open_chat"));
            _chatItem.Click += delegate { OpenChat(); };

            // The toggle starts with the resume label and is relabeled by ApplyStatus once a poll
            // shows the AI running.
            _aiToggleItem = new ToolStripMenuItem(I18n.T("menu_resume_ai"));
            _aiToggleItem.Click += delegate { ToggleAi(); };

            _startContainersItem = new ToolStripMenuItem(I18n.T("menu_start_containers"));
            _startContainersItem.Click += delegate { StartContainers(); };

            _stopContainersItem = new ToolStripMenuItem(I18n.T("menu_stop_containers"));
            _stopContainersItem.Click += delegate { StopContainers(); };

            _logsItem = new ToolStripMenuItem(I18n.T("menu_open_logs"));
            _logsItem.Click += delegate { OpenLogs(); };

            _privacyItem = new ToolStripMenuItem(I18n.T("menu_privacy"));
            _privacyItem.Click += delegate { OpenUrl(AppConfig.PrivacyUrl); };

            _supportItem = new ToolStripMenuItem(I18n.T("menu_support"));
            _supportItem.Click += delegate { OpenUrl(AppConfig.SupportUrl); };

            _quitItem = new ToolStripMenuItem(I18n.T("menu_quit"));
            _quitItem.Click += delegate { QuitFlow(); };

            m.Items.Add(_statusItem);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(_dashboardItem);
            m.Items.Add(_chatItem);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(_aiToggleItem);
            m.Items.Add(_startContainersItem);
            m.Items.Add(_stopContainersItem);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(_logsItem);
            m.Items.Add(_privacyItem);
            m.Items.Add(_supportItem);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(_quitItem);
            return m;
        }

        // ------------------------------------------------------------------
        // Polling
        // ------------------------------------------------------------------
        private void PollAsync()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // The snapshot is fetched on the pool thread and handed to the UI thread, where
                // all menu and tray updates happen.
                StatusSnapshot snap = BackendClient.Poll();
                UiInvoke(delegate { ApplyStatus(snap); });

                // Watchdog: ist der Docker-Daemon selbst aus (nicht nur das Backend), Docker
                // Desktop hochziehen — max. alle 5 Minuten.
                if (!snap.BackendReachable && !_dockerCheckRunning)
                {
                    // Example: an attempt at minute 0 blocks further attempts until minute 5; the
                    // timestamp only moves when the daemon is found down, so a running daemon is
                    // checked again on every poll that cannot reach the backend.
                    if ((DateTime.UtcNow - _lastDockerStartAttempt).TotalMinutes >= 5)
                    {
                        // The flag keeps overlapping polls from running the Docker check twice,
                        // and finally clears it even if the check throws.
                        _dockerCheckRunning = true;
                        try
                        {
                            if (!Docker.IsDaemonUp())
                            {
                                _lastDockerStartAttempt = DateTime.UtcNow;
                                bool started = Docker.StartDockerDesktop();
                                UiInvoke(delegate
                                {
                                    ShowBalloon(I18n.T("docker_down_title"),
                                                started ? I18n.T("docker_starting_text") : I18n.T("docker_start_failed_text"));
                                });
                            }
                        }
                        catch { }
                        finally { _dockerCheckRunning = false; }
                    }
                }
            });
        }

        private void ApplyStatus(StatusSnapshot snap)
        {
            // These fields hold the most recent snapshot, not live backend state, when ToggleAi or
            // OpenDashboard read them.
            _lastReachable = snap.BackendReachable;
            _lastAiRunning = snap.AiRunning;

            Icon icon;
            string statusText;

            // Case order matters: an unreachable backend wins, then an unknown status, then the AI
            // flag; only the running case offers pause on the toggle.
            if (!snap.BackendReachable)
            {
                icon = _iconGray;
                statusText = I18n.T("status_stopped");
                _aiToggleItem.Text = I18n.T("menu_resume_ai");
            }
            else if (!snap.StatusKnown)
            {
                icon = _iconYellow;
                statusText = I18n.T("status_running") + " / " + I18n.T("status_unknown");
                _aiToggleItem.Text = I18n.T("menu_resume_ai");
            }
            else if (snap.AiRunning)
            {
                icon = _iconGreen;
                statusText = I18n.T("status_running") + " / " + I18n.T("status_gpu_active");
                _aiToggleItem.Text = I18n.T("menu_pause_ai");
            }
            else
            {
                icon = _iconYellow;
                statusText = I18n.T("status_running") + " / " + I18n.T("status_gpu_paused");
                _aiToggleItem.Text = I18n.T("menu_resume_ai");
            }

            // Hinweis anhaengen, wenn der Waechter haeufige Pausen meldet.
            if (_guard.PauseIstHaeufig)
            {
                // The guard's hint is appended in every case, including stopped.
                statusText = statusText + " / " + I18n.T("status_pause_haeufig");
            }

            _statusItem.Text = statusText;
            _tray.Icon = icon;
            _tray.Text = Truncate(I18n.T("app_name") + ": " + statusText, 63);

            // Stop needs a reachable backend while start is offered even without one; both stay
            // disabled while a job is busy, matching SetBusy.
            _stopContainersItem.Enabled = !_busy && snap.BackendReachable;
            _startContainersItem.Enabled = !_busy;
        }

        // ------------------------------------------------------------------
        // Aktionen
        // ------------------------------------------------------------------
        private void ToggleAi()
        {
            // The busy check and wasRunning are evaluated on the UI thread before the job starts,
            // so a poll arriving mid-job cannot change which branch runs.
            if (_busy) return;
            // Both flags are required, so with an unreachable backend the toggle always tries to
            // start.
            bool wasRunning = _lastAiRunning && _lastReachable;

            RunBackground(delegate
            {
                if (wasRunning)
                {
                    ActionResult r = BackendClient.StopAi();
                    NotifyResult(r.Ok, I18n.T("notify_paused"), I18n.T("notify_error"));
                }
                else
                {
                    ActionResult r = BackendClient.StartAi(false);
                    // On a conflict the user is asked synchronously from the pool thread;
                    // declining ends the job without a balloon, while confirming repeats the start
                    // with force set.
                    if (r.Conflict)
                    {
                        if (AskForce())
                        {
                            ActionResult f = BackendClient.StartAi(true);
                            NotifyResult(f.Ok, I18n.T("notify_resumed"), I18n.T("notify_error"));
                        }
                    }
                    else
                    {
                        NotifyResult(r.Ok, I18n.T("notify_resumed"), I18n.T("notify_error"));
                    }
                }
            });
        }

        // "Start Container": startet die Kern-Container im Hintergrund.
        private void StartContainers()
        {
            if (_busy) return;
            RunBackground(delegate
            {
                // Vor dem eigentlichen Start den Dashboard-Port freigeben.
                try { _guard.GibDashboardPortFrei(TimeSpan.FromSeconds(240)); } catch { }

                // Any exception from the guard call is ignored, so the compose start runs
                // regardless; the guard is passed a 240-second TimeSpan.
                ProcResult r = Docker.ComposeUpCore();
                NotifyResult(r.Ok, I18n.T("notify_containers_started"),
                             I18n.T("notify_error") + ": " + r.ErrorShort());
            });
        }

        // "Stop Container": fragt vorher per Dialog nach und stoppt dann alle Container.
        private void StopContainers()
        {
            if (_busy) return;
            // The confirmation runs on the UI thread before the busy flag is set, so declining
            // leaves the menu untouched.
            DialogResult dr = System.Windows.Forms.MessageBox.Show(
                _pump,
                I18n.T("stop_containers_confirm"),
                I18n.T("app_name"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes) return;

            RunBackground(delegate
            {
                ProcResult r = Docker.ComposeStopAll();
                NotifyResult(r.Ok, I18n.T("notify_containers_stopped"),
                             I18n.T("notify_error") + ": " + r.ErrorShort());
            });
        }

        private void OpenDashboard()
        {
            // Ohne erreichbares Backend die Adresse des Waechters oeffnen.
            if (!_lastReachable)
            {
                // _lastReachable is false until the first poll is applied, so an early
                // double-click opens the guard address.
                OpenUrl(_guard.WacheAdresse());
                return;
            }
            OpenUrl(AppConfig.DashboardUrl);
        }

        // Oeffnet/fokussiert das persistente In-App-Chat-Fenster.
        private void OpenChat()
        {
            try
            {
                // A window is only built when none exists or the previous one was disposed;
                // otherwise the hidden instance is reused with its page state.
                if (_chat == null || _chat.IsDisposed)
                    _chat = new ChatWindow(AppConfig.ChatUrl, _baseIcon);
                _chat.ShowChat();
            }
            catch { }
        }

        // Oeffnet den Log-Ordner im Explorer.
        private void OpenLogs()
        {
            try
            {
                string dir = AppConfig.LogsDir;
                // The path is quoted so a folder name with spaces reaches explorer.exe as one
                // argument.
                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                else
                    ShowBalloon(I18n.T("app_name"), I18n.T("logs_missing"));
            }
            catch { }
        }

        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
            }
            catch { }
        }

        private void QuitFlow()
        {
            DialogResult dr = System.Windows.Forms.MessageBox.Show(
                _pump,
                I18n.T("quit_prompt_text"),
                I18n.T("quit_prompt_title"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Yes exits at once and leaves the containers as they are; No first stops all
            // containers in the background and exits afterwards, whatever the stop result.
            if (dr == DialogResult.Yes)
            {
                ExitTray();
                return;
            }

            RunBackground(delegate
            {
                Docker.ComposeStopAll();
                UiInvoke(delegate { ExitTray(); });
            });
        }

        private void ExitTray()
        {
            // Hiding the icon removes it from the notification area at once; ExitThread then ends
            // the context's message loop.
            try { _pollTimer.Stop(); _tray.Visible = false; } catch { }
            try { _guard.Dispose(); } catch { }
            ExitThread();
        }

        // ------------------------------------------------------------------
        // Hilfsfunktionen
        // ------------------------------------------------------------------
        private void RunBackground(System.Threading.ThreadStart work)
        {
            // SetBusy runs on the calling UI thread before the job is queued, so a second click is
            // rejected by the _busy checks.
            SetBusy(true);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Exceptions from the job are swallowed, and finally always returns to the UI
                // thread to clear the busy flag and poll, so the menu reflects the outcome.
                try { work(); }
                catch { }
                finally
                {
                    UiInvoke(delegate
                    {
                        SetBusy(false);
                        PollAsync();
                    });
                }
            });
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // The four action items are disabled together, quit included, so quitting from the
            // menu waits for the job; ApplyStatus can set start and stop again, but only from
            // _busy.
            _aiToggleItem.Enabled = !busy;
            _startContainersItem.Enabled = !busy;
            _stopContainersItem.Enabled = !busy;
            _quitItem.Enabled = !busy;
        }

        private bool AskForce()
        {
            // From a pool thread, Invoke blocks until the dialog is answered; if the pump is
            // disposed, the action never runs and false is returned.
            bool result = false;
            UiInvokeSync(delegate
            {
                DialogResult dr = System.Windows.Forms.MessageBox.Show(
                    _pump,
                    I18n.T("gpu_conflict_text"),
                    I18n.T("gpu_conflict_title"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                result = (dr == DialogResult.Yes);
            });
            return result;
        }

        private void NotifyResult(bool ok, string okText, string errText)
        {
            // Callable from pool threads because the balloon itself is marshalled to the UI
            // thread.
            UiInvoke(delegate { ShowBalloon(I18n.T("app_name"), ok ? okText : errText); });
        }

        private void ShowBalloon(string title, string text)
        {
            try
            {
                // Title and text are cut to 63 and 255 characters before the balloon is shown; any
                // failure to show it is ignored.
                _tray.BalloonTipTitle = Truncate(title, 63);
                _tray.BalloonTipText = Truncate(text, 255);
                _tray.ShowBalloonTip(4000);
            }
            catch { }
        }

        private void UiInvoke(Action action)
        {
            try
            {
                // Actions are dropped once the pump is disposed; on the UI thread they run inline,
                // otherwise BeginInvoke queues them without waiting.
                if (_pump.IsDisposed) return;
                if (_pump.InvokeRequired) _pump.BeginInvoke(action);
                else action();
            }
            catch { }
        }

        private void UiInvokeSync(Action action)
        {
            try
            {
                if (_pump.IsDisposed) return;
                // Unlike UiInvoke, this waits for the action to finish, which AskForce relies on
                // to read the result.
                if (_pump.InvokeRequired) _pump.Invoke(action);
                else action();
            }
            catch { }
        }

        private static string Truncate(string s, int max)
        {
            // Null and empty strings pass through unchanged; with max 63, a 70-character string
            // returns its first 63 characters.
            if (string.IsNullOrEmpty(s)) return s;
            return (s.Length <= max) ? s : s.Substring(0, max);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Owned objects are released one at a time, each guarded so that one failure does
                // not stop the rest; the tray icon is hidden before disposal so it does not
                // linger.
                try { if (_pollTimer != null) _pollTimer.Dispose(); } catch { }
                try
                {
                    if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
                }
                catch { }
                try { if (_menu != null) _menu.Dispose(); } catch { }
                try { if (_chat != null && !_chat.IsDisposed) _chat.Dispose(); } catch { }
                try { if (_pump != null && !_pump.IsDisposed) _pump.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
