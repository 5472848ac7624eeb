/*
 * Checks BackendClient against TestServer instances bound to the backend URL, and also with no
 * server at all. In that case, starting and stopping the AI go through compose, and the docker
 * stub's state file records the result. The constructor gives each test fresh ports and an engine
 * that is up.
 */
using Xunit;

namespace DrameZo.Tests
{
    /// <summary>Tray status and AI pause/resume against the backend (jobs 2 and 5).</summary>
    public class BackendClientTests
    {
        public BackendClientTests()
        {
            TestUmgebung.NeuePorts();
            TestUmgebung.Docker("up");
        }

        [Fact]
        public void PollLiestAiUndGpu()
        {
            // Health answers 200, and every other path gets the status JSON.
            using (new TestServer(AppConfig.BackendUrl, a => a.StartsWith("GET /health") ? "200 {}" :
                "200 {\"tordenia_ollama_running\":true,\"mode\":\"gpu\",\"gpu\":{\"available\":true,\"free_mb\":1234.7,\"total_mb\":8192}}"))
            {
                StatusSnapshot s = BackendClient.Poll();
                Assert.True(s.BackendReachable && s.StatusKnown && s.AiRunning && s.GpuAvailable);
                // free_mb 1234.7 must come back as 1234, truncated rather than rounded.
                Assert.Equal(1234, s.GpuFreeMb);
                Assert.Equal(8192, s.GpuTotalMb);
                Assert.Equal("gpu", s.Mode);
            }
        }

        [Fact]
        public void PollOhneBackendOderMitUnlesbaremStatus()
        {
            // Nothing listens on the fresh backend port yet, so the poll finds no backend.
            StatusSnapshot aus = BackendClient.Poll();
            Assert.False(aus.BackendReachable || aus.StatusKnown);

            using (new TestServer(AppConfig.BackendUrl, a => a.StartsWith("GET /health") ? "200 {}" : "200 kein json"))
            {
                StatusSnapshot s = BackendClient.Poll();
                Assert.True(s.BackendReachable);
                Assert.False(s.StatusKnown || s.AiRunning);
            }
            // A 503 for every request counts as unreachable.
            using (new TestServer(AppConfig.BackendUrl, a => "503 {}"))
                Assert.False(BackendClient.Poll().BackendReachable);
        }

        [Fact]
        public void StartAiFragtBeiKonfliktUndErzwingtDann()
        {
            // The request string includes the body, so only a call whose body contains true (the
            // forced one) gets 200, and the plain call gets 409.
            using (var backend = new TestServer(AppConfig.BackendUrl, a => a.Contains("true") ? "200 {}" : "409 {}"))
            {
                ActionResult r = BackendClient.StartAi(false);
                Assert.True(r.Conflict);
                Assert.False(r.Ok);
                Assert.True(BackendClient.StartAi(true).Ok);
                Assert.Equal(2, backend.Anfragen.Count);
                Assert.All(backend.Anfragen, a => Assert.StartsWith("POST /api/v1/system/start-ai", a));
            }
            // No ollama entry in the state means the 409 did not lead to a compose start.
            Assert.DoesNotContain("tordenia-ollama", TestUmgebung.DockerZustand());
        }

        [Fact]
        public void OhneBackendStartetUndStopptComposeDieAi()
        {
            // No server is on the backend port, so the start has to go through compose.
            Assert.True(BackendClient.StartAi(false).Ok);
            Assert.Contains("\"tordenia-ollama\":\"running\"", TestUmgebung.DockerZustand());

            using (new TestServer(AppConfig.BackendUrl, a => "500 {}"))
                Assert.True(BackendClient.StopAi().Ok);
            Assert.Contains("\"tordenia-ollama\":\"exited\"", TestUmgebung.DockerZustand());
        }
    }
}
