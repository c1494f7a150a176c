using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built background server as users run it, in a temporary folder with the
    /// stand-ins from stubs/ beside it and a registry of its own.
    /// </summary>
    public class BackgroundServerTests : IDisposable
    {
        private const string Player = "BRIVERIAWirelessMediaPlayer";
        private const string InterServer = "BRIVERIAInterServer";
        private const string StreamPlayer = "BRIVERIAStreamPlayer";

        private readonly string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
        /// <summary>
        /// A unique folder per instance keeps the files and registry of concurrent tests apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder serverErrors = new StringBuilder();
        private Process server;

        public BackgroundServerTests()
        {
            // The Bonjour folder starts empty. StartServer points ProgramFiles here, so a test
            // controls whether mDNSResponder.exe exists.
            Directory.CreateDirectory(Path.Combine(dir, "ProgramFiles", "Bonjour"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MediaBackgroundServer.exe"), Path.Combine(dir, "MediaBackgroundServer.exe"));
            foreach (string name in new[] { Player, InterServer, StreamPlayer })
                File.Copy(Path.Combine(stubs, name + ".exe"), Path.Combine(dir, name + ".exe"));
        }

        [Fact]
        public void MiracastOnPostsCloseThenStartsThePlayerOnce()
        {
            SetSwitch("MiracastPower", "on");
            StartServer();

            Assert.True(WaitFor(() => Running(Player) == 1, 15), "the player was not started");
            // The extra 4 seconds give the server time to launch a second player if it were going
            // to.
            Thread.Sleep(4000);
            Assert.Equal(1, Running(Player));
            Assert.Equal(1, Posted("MiraPlayerClose"));
        }

        [Fact]
        public void SwitchesOffKillThePlayers()
        {
            SetSwitch("MiracastPower", "off");
            SetSwitch("AirplayPower", "off");
            // The companions are started before the server, so they are already running when it
            // first checks.
            var companions = new[] { Player, InterServer, StreamPlayer }.Select(StartCompanion).ToList();
            StartServer();

            Assert.True(WaitFor(() => companions.All(p => p.HasExited), 15), "a player was not killed");
        }

        [Fact]
        public void StartWritesMachineNameAndMissingAirplaySwitchAsOff()
        {
            SetSwitch("MiracastPower", "off");
            StartServer();

            // Checks the string value as the registry writes it into values.xml. AirplayPower was
            // never set, yet it is expected to be written as off.
            Assert.True(WaitFor(() => Regex.IsMatch(RegistryText(), "name=\"AirplayPower\"\\s+type=\"string\">off<"), 15), "AirplayPower was not written off");
            Assert.Matches("name=\"MiracastName\"\\s+type=\"string\">" + Environment.MachineName + "<", RegistryText());
        }

        [Fact]
        public void AirplayOnStartsTheServerOnlyWhenBonjourIsThere()
        {
            SetSwitch("AirplayPower", "on");
            StartServer();

            // Without mDNSResponder.exe, nothing should be started and no close should be posted
            // during these 4 seconds.
            Thread.Sleep(4000);
            Assert.Equal(0, Running(InterServer));
            Assert.Equal(0, Posted("AirPlayerClose"));

            // The file is created empty.
            File.WriteAllText(Path.Combine(dir, "ProgramFiles", "Bonjour", "mDNSResponder.exe"), "");
            Assert.True(WaitFor(() => Running(InterServer) == 1, 15), "the AirPlay server was not started");
            Assert.Equal(1, Posted("AirPlayerClose"));
        }

        [Fact]
        public void AirplayServerIsKeptWhenStreamPlayerStartsDuringTheWait()
        {
            SetSwitch("AirplayPower", "on");
            File.WriteAllText(Path.Combine(dir, "ProgramFiles", "Bonjour", "mDNSResponder.exe"), "");
            StartServer();
            Assert.True(WaitFor(() => Posted("AirPlayerClose") == 1, 15), "the AirPlay server was not started");

            // The next pass looks 3 s after the start and waits 5 s before it decides.
            Thread.Sleep(5000);
            // Starts the stream player partway through the server's wait, between the look and the
            // decision.
            StartCompanion(StreamPlayer);
            Thread.Sleep(5000);
            // The AirPlay server must still be the single one started, and no second close may
            // have been posted.
            Assert.Equal(1, Running(InterServer));
            Assert.Equal(1, Posted("AirPlayerClose"));
        }

        public void Dispose()
        {
            // Kills the server, then kills every process with a companion name, whether the test
            // or the server started it.
            if (server != null && !server.HasExited)
                server.Kill();
            foreach (string name in new[] { Player, InterServer, StreamPlayer })
                foreach (Process p in Process.GetProcessesByName(name))
                    p.Kill();
            Directory.Delete(dir, true);
        }

        private ProcessStartInfo Mono(string arguments)
        {
            var info = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, WorkingDirectory = dir };
            // Both SetSwitch and the server go through this method, so they share one registry
            // kept inside the test folder.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            return info;
        }

        private void SetSwitch(string name, string value)
        {
            using (Process p = Process.Start(Mono("\"" + Path.Combine(stubs, "SetSwitch.exe") + "\" " + name + " " + value)))
                Assert.True(p.WaitForExit(30000));
        }

        private void StartServer()
        {
            ProcessStartInfo info = Mono("MediaBackgroundServer.exe");
            // LD_LIBRARY_PATH makes the dynamic loader look in stubs for native libraries.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
            info.EnvironmentVariables["ProgramFiles"] = Path.Combine(dir, "ProgramFiles");
            // MONO_IOMAP=all lets Mono resolve Windows-style paths that differ in case or use
            // backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.RedirectStandardError = true;
            server = Process.Start(info);
            // stderr arrives on another thread, so appends and Posted share a lock. The final null
            // line is appended as an empty line.
            server.ErrorDataReceived += (s, e) => { lock (serverErrors) serverErrors.AppendLine(e.Data); };
            server.BeginErrorReadLine();
        }

        private Process StartCompanion(string name)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(dir, name + ".exe")) { UseShellExecute = false });
        }

        private int Posted(string message)
        {
            lock (serverErrors)
                return serverErrors.ToString().Split('\n').Count(line => line.StartsWith("PostMessage " + message + " "));
        }

        private static int Running(string name)
        {
            return Process.GetProcessesByName(name).Length;
        }

        private string RegistryText()
        {
            // Mono keeps each registry key's values in values.xml under the registry folder. A
            // missing file gives "", so a regex fails and WaitFor keeps polling.
            string file = Path.Combine(dir, "registry", "LocalMachine", "software", "briveria", "hystream", "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks the condition before each 250 ms sleep, seconds*4 times. For seconds = 15
            // that is 60 checks over about 15 s.
            for (int i = 0; i < seconds * 4; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(250);
            }
            return false;
        }
    }
}
