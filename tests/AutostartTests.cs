/*
 * Runs the built program under mono with HOME pointed at a fresh temp folder, so Mono's registry
 * emulation keeps the Run key as an XML file there. It then checks that install adds a DrameZo
 * value holding the quoted exe path and that uninstall removes it.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrameZo.Tests
{
    public class AutostartTests
    {
        [Fact]
        public void InstallWritesQuotedExePathAndUninstallRemovesIt()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(home);
            string exe = typeof(Autostart).Assembly.Location;
            string werte = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");

            Assert.Equal(0, Starte(exe, "--install-autostart", home));
            Assert.Contains("name=\"DrameZo\"", File.ReadAllText(werte));
            // &quot; is the XML-escaped double quote, so this checks that the stored command is
            // wrapped in quotes.
            Assert.Contains("&quot;" + exe + "&quot;", File.ReadAllText(werte));

            Assert.Equal(0, Starte(exe, "--uninstall-autostart", home));
            Assert.DoesNotContain("DrameZo", File.ReadAllText(werte));
        }

        private static int Starte(string exe, string arg, string home)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arg) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(psi))
            {
                p.WaitForExit(60000);
                return p.ExitCode;
            }
        }
    }
}
