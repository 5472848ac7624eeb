using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrameZo.Tests
{
    /// <summary>The tray's Quit (job 10), clicked through its menu and answered in its message box.</summary>
    public class TrayContextTests
    {
        [Fact]
        public void BeendenMitJaLaesstDieContainerLaufenMitNeinStopptSie()
        {
            TestUmgebung.Docker("up", "tordenia-local-backend:running");
            string nachJa = null, nachNein = null;
            // Both trays run on one UI thread, one after the other, as Mono's Windows Forms wants.
            var ui = new Thread(() =>
            {
                Beenden("Yes");
                nachJa = TestUmgebung.DockerZustand();
                Beenden("No");
                nachNein = TestUmgebung.DockerZustand();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ui.Join(60000), "the tray did not end");
            Assert.Contains("\"tordenia-local-backend\":\"running\"", nachJa);
            Assert.Contains("\"tordenia-local-backend\":\"exited\"", nachNein);
        }

        /// <summary>Runs a tray, clicks "Tordenia beenden" and answers; returns when the tray has ended.</summary>
        private static void Beenden(string antwort)
        {
            TestUmgebung.NeuePorts();
            using (var ctx = new TrayContext())
            {
                var klick = new System.Windows.Forms.Timer { Interval = 500 };
                klick.Tick += delegate
                {
                    klick.Stop();
                    var antworten = new System.Windows.Forms.Timer { Interval = 300 };
                    antworten.Tick += delegate { if (Antworte(antwort)) antworten.Stop(); };
                    antworten.Start();
                    ((ToolStripMenuItem)typeof(TrayContext).GetField("_quitItem", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(ctx)).PerformClick();
                };
                klick.Start();
                Application.Run(ctx);
            }
        }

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
}
