/*
 * Starts a fresh StartGuard for each scenario after writing the docker stub's engine and container
 * states and the data-root markers. It then reads the guard's /zustand JSON to see which case its
 * watch loop settles on. It also covers readiness against test servers, resuming a paused core
 * container and the Start action. Dispose stops the guard, resets the engine to up with no
 * containers, and removes the markers and the app folder so later tests begin clean.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DrameZo.Tests
{
    /// <summary>The start helper's watch loop (job 12) and its Start action (job 13).</summary>
    public class StartGuardZustandTests : IDisposable
    {
        private StartGuard _guard;
        private int _port;

        public void Dispose()
        {
            if (_guard != null) _guard.Dispose();
            TestUmgebung.Docker("up");
            foreach (string marker in new[] { ".first-run-failed", ".first-run-complete" })
                File.Delete(Path.Combine(TestUmgebung.Daten, marker));
            if (Directory.Exists(Path.Combine(TestUmgebung.Daten, "app")))
                Directory.Delete(Path.Combine(TestUmgebung.Daten, "app"));
        }

        private void Starte(string engine, params string[] container)
        {
            // Any earlier guard is disposed before the new one is created, and NeuePorts gives the
            // new one unused ports.
            if (_guard != null) _guard.Dispose();
            _port = TestUmgebung.NeuePorts();
            TestUmgebung.Docker(engine, container);
            _guard = new StartGuard();
            _guard.Start();
        }

        private string Zustand(string schluessel)
        {
            // Captures a key's value with or without quotes, up to the next comma, quote or brace.
            // For example, "fall":"bereit" gives bereit and "bereit":5 gives 5.
            return Regex.Match(TestUmgebung.Anfrage(_port, "GET", "/zustand"), "\"" + schluessel + "\":\"?([^,\"}]*)").Groups[1].Value;
        }

        /// <summary>The first state the watch loop finds.</summary>
        private string Fall(string engine, params string[] container)
        {
            Starte(engine, container);
            string fall = null;
            // If the loop stays at unbekannt for the whole default 10 s wait, the last value read
            // is returned and the assertion shows it.
            TestUmgebung.Warte(() => (fall = Zustand("fall")) != "unbekannt");
            return fall;
        }

        [Fact]
        public void ZustandFolgtDenContainern()
        {
            Assert.Equal("docker_aus", Fall("down"));
            Assert.Equal("dienste_aus", Fall("up"));
            Assert.Equal("dienste_aus", Fall("up", "tordenia-local-postgres:exited", "tordenia-local-backend:exited"));
            Assert.Equal("startet", Fall("up", "tordenia-local-postgres:running", "tordenia-local-backend:created"));
            Assert.Equal("stoerung", Fall("up", "tordenia-local-postgres:running", "tordenia-local-redis:restarting"));
        }

        [Fact]
        public void BereitWennBackendUndDashboardAntworten()
        {
            // Ports are set by hand here so the test servers bind to the new backend and dashboard
            // URLs before the guard starts; Starte would pick fresh ports after they were bound.
            TestUmgebung.NeuePorts();
            using (new TestServer(AppConfig.BackendUrl, a => "200 {}"))
            using (new TestServer(AppConfig.DashboardUrl, a => "200 <html></html>"))
            {
                _guard = new StartGuard();
                _port = GuardConfig.WachePort;
                TestUmgebung.Docker("up");
                _guard.Start();
                Assert.True(TestUmgebung.Warte(() => Zustand("fall") == "bereit"));
                Assert.Equal("5", Zustand("bereit"));
            }
        }

        [Fact]
        public void EinrichtungUndDockerInstallation()
        {
            Directory.CreateDirectory(TestUmgebung.Daten);
            // Expected reason: the first line is dropped and the remaining non-empty lines are
            // joined with single spaces.
            File.WriteAllText(Path.Combine(TestUmgebung.Daten, ".first-run-failed"), "Kopf\nSchritt 3 scheiterte\n\nPort belegt\n");
            Assert.Equal("einrichtung_fehlt", Fall("up"));
            Assert.Equal("Schritt 3 scheiterte Port belegt", Zustand("einrichtungGrund"));

            File.Delete(Path.Combine(TestUmgebung.Daten, ".first-run-failed"));
            // An app folder without the .first-run-complete marker still counts as unfinished
            // setup.
            Directory.CreateDirectory(Path.Combine(TestUmgebung.Daten, "app"));
            Assert.Equal("einrichtung_fehlt", Fall("up"));
            File.WriteAllText(Path.Combine(TestUmgebung.Daten, ".first-run-complete"), "");
            Assert.Equal("dienste_aus", Fall("up"));

            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // This PATH no longer holds the stub bin folder, so the docker stub cannot be
                // found.
                Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
                Assert.Equal("nicht_eingerichtet", Fall("up"));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void PausierterKernContainerWirdFortgesetzt()
        {
            Starte("up", "tordenia-local-postgres:running", "tordenia-local-redis:paused",
                "tordenia-local-backend:running", "tordenia-local-frontend:running");
            Assert.True(TestUmgebung.Warte(() => File.ReadAllText(Path.Combine(TestUmgebung.Daten, "logs", "starthelfer.log"))
                .Contains("Pause aufgehoben: tordenia-local-redis")));
            Assert.Contains("\"tordenia-local-redis\":\"running\"", TestUmgebung.DockerZustand());
            // A single pause does not count as frequent.
            Assert.False(_guard.PauseIstHaeufig);
        }

        [Fact]
        public void AktionStartBringtDenStapelHoch()
        {
            Assert.Equal("dienste_aus", Fall("up"));
            Assert.Contains("{\"ok\":true}", TestUmgebung.Anfrage(_port, "POST", "/aktion/start"));
            // Waits up to 30 s, three times the default wait.
            Assert.True(TestUmgebung.Warte(() => Zustand("fall") == "bereit", 30000));
            Assert.Contains("\"tordenia-local-frontend\":\"running\"", TestUmgebung.DockerZustand());
        }
    }
}
