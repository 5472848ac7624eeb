/*
 * Puts a fresh folder with fake docker and docker-compose scripts first on PATH. It checks the
 * exact command lines Docker runs against the repo's compose file, including the retry with
 * docker-compose after docker compose fails. Dispose restores the PATH captured when the fields
 * were set.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrameZo.Tests
{
    /// <summary>Start and stop containers (jobs 6 and 7) with the test's own docker and docker-compose.</summary>
    public class DockerComposeTests : IDisposable
    {
        private readonly string _bin = Path.Combine(TestUmgebung.Wurzel, Path.GetRandomFileName());
        private readonly string _log;
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _compose = Path.Combine(TestUmgebung.Repo, "docker-compose.yml");

        public DockerComposeTests()
        {
            Directory.CreateDirectory(_bin);
            _log = Path.Combine(_bin, "aufrufe.log");
            Environment.SetEnvironmentVariable("PATH", _bin + ":" + _path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
        }

        private void Fake(string name, int exitCode)
        {
            string datei = Path.Combine(_bin, name);
            // Each fake appends its name and arguments to the shared log, prints fehler-<name> on
            // stderr and exits with the given code.
            File.WriteAllText(datei, "#!/bin/sh\necho \"" + name + " $*\" >> '" + _log + "'\necho fehler-" + name + " >&2\nexit " + exitCode + "\n");
            Process.Start("chmod", "+x " + datei).WaitForExit();
        }

        [Fact]
        public void UpCoreNimmtDieComposeDatei()
        {
            Fake("docker", 0);
            Assert.True(Docker.ComposeUpCore().Ok);
            Assert.Equal(new[] { "docker compose -f " + _compose + " --profile core up -d" }, File.ReadAllLines(_log));
        }

        [Fact]
        public void StopVersuchtV1WennV2Scheitert()
        {
            Fake("docker", 1);
            Fake("docker-compose", 0);
            Assert.True(Docker.ComposeStopAll().Ok);
            Assert.Equal(new[] { "docker compose -f " + _compose + " stop", "docker-compose -f " + _compose + " stop" },
                File.ReadAllLines(_log));

            // Now both variants fail, and the short error reported is docker's stderr, not
            // docker-compose's.
            Fake("docker-compose", 1);
            ProcResult r = Docker.ComposeStopAll();
            Assert.False(r.Ok);
            Assert.Equal("fehler-docker", r.ErrorShort());
        }
    }
}
