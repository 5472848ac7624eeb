/*
 * Runs the real TrayContext on the shared STA thread and opens its Quit prompt by clicking the
 * private _quitItem through reflection. A timer answers the message box, and the test then reads
 * the docker stub's state to see what quitting did. Further classes cover the chat window's close
 * behaviour and how AppConfig.LogsDir picks the logs folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DrameZo.Tests
{
    /// <summary>The tray's Docker watchdog (job 11) and Quit (job 10), clicked and answered in its message box.</summary>
    public class TrayContextTests
    {
        [Fact]
        public void WachhundStartetDockerDesktop()
        {
            string vorher = Environment.CurrentDirectory;
            try
            {
                // As stubs/start.sh does: Docker Desktop is found below the working directory under Mono.
                Environment.CurrentDirectory = Path.GetDirectoryName(TestUmgebung.StubBin);
                // No delay before the Docker Desktop stub brings the engine up.
                Environment.SetEnvironmentVariable("DOCKER_DESKTOP_STAND_IN_DELAY", "0");
                // With the engine down, the tray's watchdog is expected to start Docker Desktop
                // from the stubs folder; Yes only ends the tray.
                TestUmgebung.Docker("down");
                Assert.True(TestUmgebung.ImUi(() => Beenden("Yes")));
                Assert.True(TestUmgebung.Warte(() => TestUmgebung.DockerZustand().Contains("\"engine\":\"up\"")));
            }
            finally { Environment.CurrentDirectory = vorher; }
        }

        [Fact]
        public void BeendenMitJaLaesstDieContainerLaufenMitNeinStopptSie()
        {
            TestUmgebung.Docker("up", "tordenia-local-backend:running");
            // Yes ends the tray and leaves running containers as they are.
            Assert.True(TestUmgebung.ImUi(() => Beenden("Yes")), "the tray did not end");
            Assert.Contains("\"tordenia-local-backend\":\"running\"", TestUmgebung.DockerZustand());

            // No stops the containers before the tray ends.
            Assert.True(TestUmgebung.ImUi(() => Beenden("No")), "the tray did not end");
            Assert.Contains("\"tordenia-local-backend\":\"exited\"", TestUmgebung.DockerZustand());
        }

        /// <summary>Runs a tray, clicks "Tordenia beenden" and answers; returns when the tray has ended.</summary>
        private static void Beenden(string antwort)
        {
            TestUmgebung.NeuePorts();
            using (var ctx = new TrayContext())
            {
                // A Windows Forms timer ticks on this thread's message loop, so the click happens
                // only once Application.Run is running.
                var klick = new System.Windows.Forms.Timer { Interval = 500 };
                klick.Tick += delegate
                {
                    klick.Stop();
                    // The answer timer is started before the click, so it is already ticking if
                    // the click opens a modal prompt that keeps PerformClick from returning until
                    // it is answered.
                    var antworten = new System.Windows.Forms.Timer { Interval = 300 };
                    antworten.Tick += delegate { if (Antworte(antwort)) antworten.Stop(); };
                    antworten.Start();
                    ((ToolStripMenuItem)typeof(TrayContext).GetField("_quitItem", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(ctx)).PerformClick();
                };
                klick.Start();
                // Blocks until the tray ends its message loop; the using block then disposes the
                // context.
                Application.Run(ctx);
            }
        }

        /// <summary>
        /// Finds the open form titled with the localised quit prompt title and clicks the button
        /// whose text is the answer. Returning false keeps the timer retrying until the prompt has
        /// appeared.
        /// </summary>
        private static bool Antworte(string antwort)
        {
            foreach (Form f in Application.OpenForms)
            {
                if (f.Text != I18n.T("quit_prompt_title")) continue;
                foreach (Control c in f.Controls)
                {
                    if (c is Button && c.Text == antwort)
                    {
                        ((Button)c).PerformClick();
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>The chat window (job 4): closing hides it in the tray, and ends it when started alone.</summary>
    public class ChatWindowTests
    {
        [Fact]
        public void SchliessenVerstecktOderBeendet()
        {
            Assert.True(TestUmgebung.ImUi(() =>
            {
                // Port 1 on loopback has no server; the test only checks window state.
                var chat = new ChatWindow("http://127.0.0.1:1/?chat=open", IconFactory.LoadBaseIcon());
                chat.ShowChat();
                Assert.True(chat.Visible && chat.TopMost);
                chat.Close();
                // With HideOnClose at its default, Close only hides the window and keeps it
                // undisposed.
                Assert.False(chat.Visible || chat.IsDisposed);

                // With HideOnClose off, Close disposes the window.
                chat.HideOnClose = false;
                chat.ShowChat();
                chat.Close();
                Assert.True(chat.IsDisposed);
            }));
        }
    }

    /// <summary>The logs folder that "Logs oeffnen" shows (job 8).</summary>
    public class LogsOrdnerTests
    {
        [Fact]
        public void EinstellungSonstRepoLogsSonstExeOrdner()
        {
            string logs = Path.Combine(TestUmgebung.Repo, "logs");
            // The repo has no logs folder yet, so the exe's folder is used; LogsDir is worked out
            // anew on each access.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, AppConfig.LogsDir);
            Directory.CreateDirectory(logs);
            try
            {
                Assert.Equal(logs, AppConfig.LogsDir);
                // An explicit setting wins over the repo folder.
                Environment.SetEnvironmentVariable("TORDENIA_LOGS_DIR", "/anderswo");
                Assert.Equal("/anderswo", AppConfig.LogsDir);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TORDENIA_LOGS_DIR", null);
                Directory.Delete(logs);
            }
        }
    }
}
