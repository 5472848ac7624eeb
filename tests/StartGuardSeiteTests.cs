/*
 * Runs a real StartGuard on a fresh port against the docker stub and talks to it with raw HTTP
 * requests. The tests cover the JSON state, the HTML page that embeds it, the action endpoints
 * with their origin check, and a preview switch read from the environment. One test runs the
 * page's script in Jint with a tiny fake DOM to check the connection-lost notice.
 */
using System;
using System.Diagnostics;
using System.IO;
using Jint;
using Xunit;

namespace DrameZo.Tests
{
    /// <summary>The start helper's own HTTP answers (job 13).</summary>
    public class StartGuardSeiteTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the ports are in the environment
        /// before the guard is created and started.
        /// </summary>
        private readonly int _port = TestUmgebung.NeuePorts();
        private readonly StartGuard _guard = new StartGuard();

        public StartGuardSeiteTests()
        {
            TestUmgebung.Docker("up");
            _guard.Start();
        }

        public void Dispose()
        {
            _guard.Dispose();
            Environment.SetEnvironmentVariable("TORDENIA_START_VORSCHAU", null);
        }

        [Fact]
        public void ZustandSeiteUndOptionsAntworten()
        {
            string zustand = TestUmgebung.Anfrage(_port, "GET", "/zustand");
            Assert.StartsWith("HTTP/1.1 200", zustand);
            Assert.Contains("\"fall\":", zustand);
            Assert.Contains("\"wacheBasis\":\"http://127.0.0.1:" + _port + "\"", zustand);

            string seite = TestUmgebung.Anfrage(_port, "GET", "/");
            Assert.Contains("text/html", seite);
            Assert.Contains("Tordenia jetzt starten", seite);
            Assert.Contains("var Z = {\"fall\":", seite);

            Assert.StartsWith("HTTP/1.1 204", TestUmgebung.Anfrage(_port, "OPTIONS", "/aktion/start"));
        }

        [Fact]
        public void AktionenPruefenHerkunftUndName()
        {
            string fremd = TestUmgebung.Anfrage(_port, "POST", "/aktion/start", "Origin: http://fremd.example\r\n");
            Assert.StartsWith("HTTP/1.1 403", fremd);
            Assert.Contains("\"grund\":\"herkunft\"", fremd);

            // With an Origin matching the helper's own address the origin check passes, and only
            // the unknown action name is rejected.
            string unbekannt = TestUmgebung.Anfrage(_port, "POST", "/aktion/gibtsnicht",
                "Origin: http://127.0.0.1:" + _port + "\r\n");
            Assert.Contains("{\"ok\":false,\"grund\":\"unbekannt\"}", unbekannt);
        }

        [Fact]
        public void DiagnoseStartetDasSkriptOderMeldetDessenFehlen()
        {
            string ordner = Path.Combine(TestUmgebung.Repo, "build", "windows", "scripts");
            string skript = Path.Combine(ordner, "diagnose-bundle.cmd");
            string marker = Path.Combine(TestUmgebung.Wurzel, "diagnose-lief");
            try
            {
                // This request sends no Origin header and still gets past the origin check, so the
                // answer is about the missing script.
                Assert.Contains("{\"ok\":false,\"grund\":\"fehlt\"}", TestUmgebung.Anfrage(_port, "POST", "/aktion/diagnose"));

                Directory.CreateDirectory(ordner);
                // A shell script under the .cmd name, so the helper can run it here; all it does
                // is leave a marker file.
                File.WriteAllText(skript, "#!/bin/sh\ntouch '" + marker + "'\n");
                Process.Start("chmod", "+x " + skript).WaitForExit();
                Assert.Contains("{\"ok\":true}", TestUmgebung.Anfrage(_port, "POST", "/aktion/diagnose"));
                // The marker is polled for, since the script may finish after the answer has come
                // back.
                Assert.True(TestUmgebung.Warte(() => File.Exists(marker)));
            }
            finally { Directory.Delete(Path.Combine(TestUmgebung.Repo, "build"), true); }
        }

        [Fact]
        public void SeiteVerbindetDenDiagnoseKnopf()
        {
            Assert.Contains("e('diagnose').onclick = function(){ ausloesen('diagnose'); };", GuardSeite.Bauen("{}"));
        }

        [Fact]
        public void KeineVerbindungVergehtMitDerNaechstenAntwort()
        {
            string seite = GuardSeite.Bauen("{\"fall\":\"dienste_aus\"}");
            // Only the first inline script, between <script> and </script>, is run in the engine.
            int anfang = seite.IndexOf("<script>") + "<script>".Length;
            var js = new Engine();
            // Nur das, was das Skript der Seite anfasst: Knoten, Intervall und ein fetch, das
            // ohne Antwort scheitert.
            js.Execute(@"var knoten = {}, intervall = null, antwort = null;
                function neuerKnoten(){ var k = { style:{}, versteckt:false, setAttribute:function(){},
                  appendChild:function(){}, addEventListener:function(){}, getElementsByTagName:function(){ return []; } };
                  k.classList = { add:function(){ k.versteckt = true; }, remove:function(){ k.versteckt = false; } };
                  return k; }
                var document = { documentElement:neuerKnoten(), createElement:neuerKnoten,
                  getElementById:function(id){ return knoten[id] || (knoten[id] = neuerKnoten()); } };
                function setInterval(f){ intervall = f; }
                function fetch(){ return antwort ? Promise.resolve({ json:function(){ return antwort; } })
                                                 : Promise.reject(new Error('weg')); }");
            js.Execute(seite.Substring(anfang, seite.IndexOf("</script>") - anfang));

            // Each call runs the captured interval callback once; with antwort null every fetch
            // rejects, and after three failures the notice must be visible.
            for (int i = 0; i < 3; i++) js.Execute("intervall();");
            Assert.False(js.Evaluate("knoten.meldung.versteckt").AsBoolean());
            Assert.StartsWith("Diese Seite erreicht den Tordenia Starthelfer", js.Evaluate("knoten.meldung.textContent").AsString());
            // One successful poll hides the notice again.
            js.Execute("antwort = { fall:'dienste_aus' }; intervall();");
            Assert.True(js.Evaluate("knoten.meldung.versteckt").AsBoolean());
        }

        [Fact]
        public void VorschauNurMitSchalter()
        {
            // Without TORDENIA_START_VORSCHAU the vorschau query is ignored.
            Assert.DoesNotContain("\"vorschau\":true", TestUmgebung.Anfrage(_port, "GET", "/?vorschau=stoerung"));

            Environment.SetEnvironmentVariable("TORDENIA_START_VORSCHAU", "1");
            string seite = TestUmgebung.Anfrage(_port, "GET", "/?vorschau=stoerung");
            // With the switch on, the query replaces the real case and the state is flagged as a
            // preview.
            Assert.Contains("\"fall\":\"stoerung\"", seite);
            Assert.Contains("\"vorschau\":true", seite);
        }
    }
}
