/*
 * Shows the chat URL in a resizable, always-on-top window placed near the bottom-right corner of
 * the primary screen, with a toolbar for reloading, opening the URL in the default browser and
 * toggling topmost. The constructor sets the size first, then the position, then adds the toolbar
 * and finally the browser engine. The engine is a WebView2 control loaded by reflection when its
 * DLLs sit beside the executable and a runtime reports a version; otherwise it is the built-in
 * WebBrowser, for which a registry emulation entry is written beforehand. A user close only hides
 * the window, so ShowChat can bring the same instance back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DrameZo
{
    /// <summary>
    /// Kleines, verschiebbares Chat-Fenster (unten rechts) — Mini-Browser fuer den Chat.
    /// Nutzt bevorzugt WebView2; ohne Runtime/DLLs Fallback auf das eingebaute
    /// WebBrowser-Control (IE11-Emulation).
    /// </summary>
    internal sealed class ChatWindow : Form
    {
        // Fibonacci-Masse fuer das Layout.
        private const int Fib5 = 5;
        private const int Fib8 = 8;
        private const int Fib13 = 13;
        private const int Fib34 = 34;
        /// <summary>
        /// 377 and 610 are the default width and height, and 377 is also the minimum in both
        /// directions, so the window can shrink to a 377-pixel square but no smaller.
        /// </summary>
        private const int Fib377 = 377;
        private const int Fib610 = 610;

        /// <summary>
        /// The chat address is used for the first navigation, for every reload and for the external
        /// browser.
        /// </summary>
        private readonly string _url;

        // WebView2 (dynamisch geladen) oder eingebautes WebBrowser-Control:
        private Control _engine;

        // Nur gesetzt, wenn das eingebaute WebBrowser-Control genutzt wird.
        private WebBrowser _webBrowser;

        /// <summary>
        /// When true, a close started by the user only hides the form; set it to false to let the
        /// form close and dispose normally.
        /// </summary>
        public bool HideOnClose = true;

        public ChatWindow(string url, Icon windowIcon)
        {
            _url = url;
            Text = I18n.T("chat_title");
            if (windowIcon != null) Icon = windowIcon;

            StartPosition = FormStartPosition.Manual;
            // Size must be set before PositionBottomRight, which computes the location from Width
            // and Height.
            Size = new Size(Fib377, Fib610);
            MinimumSize = new Size(Fib377, Fib377);
            TopMost = true;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = System.Drawing.Color.White;

            PositionBottomRight();
            BuildToolbar();
            BuildEngine();
        }

        // Unten rechts, Fibonacci-Inset 13 vom Rand.
        private void PositionBottomRight()
        {
            // Any exception here leaves Location unchanged.
            try
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // Example: a work area with right edge 1920 and bottom 1040 gives left 1920-377-13
                // = 1530 and top 1040-610-13 = 417.
                int left = wa.Right - Width - Fib13;
                int top = wa.Bottom - Height - Fib13;
                // The clamps pin a window that is larger than the work area to its left or top
                // edge, so the title bar stays reachable.
                if (left < wa.Left) left = wa.Left;
                if (top < wa.Top) top = wa.Top;
                Location = new Point(left, top);
            }
            catch { }
        }

        private void BuildToolbar()
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = Fib34 + Fib8;
            bar.Padding = new Padding(Fib8, Fib5, Fib8, Fib5);
            bar.BackColor = System.Drawing.Color.FromArgb(245, 246, 248);

            Button reload = new Button();
            reload.Text = I18n.T("chat_reload");
            reload.AutoSize = false;
            reload.Width = 89;
            reload.Height = Fib34;
            reload.Dock = DockStyle.Left;
            reload.FlatStyle = FlatStyle.System;
            reload.Click += delegate { ReloadEngine(); };

            Button openBrowser = new Button();
            openBrowser.Text = I18n.T("chat_open_browser");
            openBrowser.AutoSize = false;
            openBrowser.Width = 144;
            openBrowser.Height = Fib34;
            openBrowser.Dock = DockStyle.Left;
            openBrowser.FlatStyle = FlatStyle.System;
            openBrowser.Click += delegate { OpenInDefaultBrowser(); };

            CheckBox onTop = new CheckBox();
            onTop.Text = I18n.T("chat_ontop");
            onTop.Checked = true;
            onTop.AutoSize = true;
            onTop.Dock = DockStyle.Right;
            onTop.Padding = new Padding(Fib8, Fib5, 0, 0);
            // Unchecking drops TopMost at once; ShowChat sets TopMost back to true without
            // updating this box.
            onTop.CheckedChanged += delegate { TopMost = onTop.Checked; };

            // Docked controls are laid out in reverse order of addition, so reload, added last,
            // ends up leftmost with openBrowser to its right, and onTop sits at the right edge.
            bar.Controls.Add(onTop);
            bar.Controls.Add(openBrowser);
            bar.Controls.Add(reload);

            Controls.Add(bar);
        }

        // Bevorzugt WebView2; sonst eingebautes WebBrowser.
        private void BuildEngine()
        {
            // The emulation entry is written before the engine is chosen, so it is in the registry
            // even when WebView2 is used.
            SetBrowserEmulation();

            // A null result covers missing DLLs, a missing runtime and any reflection failure
            // alike.
            Control wv2 = TryCreateWebView2();
            if (wv2 != null)
            {
                _engine = wv2;
                wv2.Dock = DockStyle.Fill;
                Controls.Add(wv2);
                // Index 0 moves the Fill control to the front of the z-order, so it is docked
                // after the toolbar and takes only the area below it instead of being overlapped
                // by the toolbar.
                Controls.SetChildIndex(wv2, 0);
                return;
            }

            // Fallback: eingebautes WebBrowser-Control. IE11-Emulation ist gesetzt.
            _webBrowser = new WebBrowser();
            _webBrowser.Dock = DockStyle.Fill;
            // These settings keep the page from raising script-error dialogs, from navigating away
            // when something is dropped on it, and from showing the browser's own context menu.
            _webBrowser.ScriptErrorsSuppressed = true;
            _webBrowser.AllowWebBrowserDrop = false;
            _webBrowser.IsWebBrowserContextMenuEnabled = false;
            _engine = _webBrowser;
            Controls.Add(_webBrowser);
            Controls.SetChildIndex(_webBrowser, 0);
            // A failed navigation is swallowed; the page stays empty until the toolbar reload
            // retries.
            try { _webBrowser.Navigate(_url); } catch { }
        }

        private void ReloadEngine()
        {
            // The fallback navigates again. WebView2 skips a Source equal to the current one, so
            // its Reload method is called.
            if (_webBrowser != null)
            {
                try { _webBrowser.Navigate(_url); } catch { }
                return;
            }
            if (_engine != null)
            {
                // If no parameterless Reload exists, GetMethod returns null and the resulting
                // exception is caught, so the button silently does nothing.
                try { _engine.GetType().GetMethod("Reload", Type.EmptyTypes).Invoke(_engine, null); } catch { }
            }
        }

        private void OpenInDefaultBrowser()
        {
            try
            {
                Process.Start(new ProcessStartInfo(_url));
            }
            catch { }
        }

        // Laedt WebView2 dynamisch, sofern die DLLs und die Runtime vorhanden sind.
        private Control TryCreateWebView2()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string wrapper = Path.Combine(baseDir, "Microsoft.Web.WebView2.WinForms.dll");
                string core = Path.Combine(baseDir, "Microsoft.Web.WebView2.Core.dll");
                // Both assemblies must be in the application base directory; no other location is
                // searched.
                if (!File.Exists(wrapper) || !File.Exists(core)) return null;

                Assembly coreAsm = Assembly.LoadFrom(core);
                Type coreEnvType = coreAsm.GetType("Microsoft.Web.WebView2.Core.CoreWebView2Environment");
                // If the environment type or its version method cannot be found, the runtime check
                // is skipped and creation is attempted anyway.
                if (coreEnvType != null)
                {
                    MethodInfo get = coreEnvType.GetMethod("GetAvailableBrowserVersionString", new Type[] { typeof(string) });
                    if (get != null)
                    {
                        // Passing null asks for the installed runtime rather than a custom browser
                        // folder; a null or empty answer means there is no usable runtime and no
                        // control is created.
                        object ver = get.Invoke(null, new object[] { null });
                        if (ver == null || string.IsNullOrEmpty(ver.ToString())) return null;
                    }
                }

                Assembly wrapperAsm = Assembly.LoadFrom(wrapper);
                Type webViewType = wrapperAsm.GetType("Microsoft.Web.WebView2.WinForms.WebView2");
                if (webViewType == null) return null;

                // The control is created without a parent; BuildEngine docks it and adds it to the
                // form afterwards.
                Control c = Activator.CreateInstance(webViewType) as Control;
                if (c == null) return null;

                // Navigation is set up before the control is returned; if setting Source fails,
                // the control is still returned, just without a page.
                TrySetWebView2Source(c, _url);
                return c;
            }
            catch
            {
                return null;
            }
        }

        // Belegt WebView2.Source (System.Uri) per Reflection.
        private void TrySetWebView2Source(object control, string url)
        {
            try
            {
                PropertyInfo p = control.GetType().GetProperty("Source");
                if (p != null)
                {
                    // new Uri throws for a relative or malformed address; the exception is
                    // swallowed and Source stays unset.
                    p.SetValue(control, new Uri(url), null);
                }
            }
            catch { }
        }

        // WebBrowser-Fallback: FEATURE_BROWSER_EMULATION fuer den aktuellen EXE-Dateinamen auf
        // IE11-Modus (11001), HKCU.
        private void SetBrowserEmulation()
        {
            try
            {
                // The value name has to match the running executable's file name, so it comes from
                // Autostart.ExePath, with a fixed name when that yields nothing.
                string exeName = Path.GetFileName(Autostart.ExePath());
                if (string.IsNullOrEmpty(exeName)) exeName = "DrameZo.exe";
                // CreateSubKey opens the key or creates it if missing; the value is written under
                // the current user on every window construction.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    if (key != null)
                        key.SetValue(exeName, 11001, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes started by the user become hides; closes for other reasons, or any close
            // while HideOnClose is false, take the normal path.
            if (HideOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        // Persistentes Chat-Fenster anzeigen/fokussieren (nicht erneut erstellen).
        public void ShowChat()
        {
            if (!Visible) Show();
            // A minimized window is restored before Activate so that the focus change is visible.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // TopMost is forced back on whenever the chat is shown, regardless of the toolbar
            // checkbox.
            TopMost = true;
            Activate();
            BringToFront();
        }
    }
}
