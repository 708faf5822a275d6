/*
 * Tests drive SyncService against real PowerShell in a fresh temp folder for each test. A test
 * writes a small agent script and config, starts the loop or a single run, then checks files the
 * script or the service log produce. The static settings PowerShellExe and StartDelayMs are saved
 * when each test object is built and restored in Dispose, and any service made by Service is
 * halted there. WaitFor polls a file so the loop tests don't rest on fixed sleeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SmartPay360;
using Xunit;

namespace SmartPay360.Tests
{
    // One class, so the tests that set the statics never run in parallel.
    public sealed class SyncServiceTests : IDisposable
    {
        /// <summary>
        /// A new GUID gives each test object its own folder, so files left by one test can't
        /// satisfy another test's checks.
        /// </summary>
        private readonly string      dir = Path.Combine(Path.GetTempPath(), "sp360-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before a test changes the statics, so Dispose can put them back for the next
        /// test.
        /// </summary>
        private readonly string      savedExe   = SyncService.PowerShellExe;
        private readonly int         savedDelay = SyncService.StartDelayMs;
        private SyncService          svc;

        public SyncServiceTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            // Halting first stops the loop and any agent before the folder is deleted, so they
            // don't keep writing into it.
            if (svc != null) svc.Halt("Test ended");
            SyncService.PowerShellExe = savedExe;
            SyncService.StartDelayMs  = savedDelay;
            // A failed delete is ignored so cleanup never fails a test.
            try { Directory.Delete(dir, true); } catch {}
        }

        // Service folder with the given agent script and a config; the agent runs in real PowerShell.
        private SyncService Service(string agent)
        {
            // The ?? "" hands File.Exists a non-null path, so an unset PowerShellExe fails here
            // with the hint rather than later.
            Assert.True(File.Exists(SyncService.PowerShellExe ?? ""), "SMARTPAY360_POWERSHELL must name PowerShell (see README)");
            File.WriteAllText(Path.Combine(dir, "SmartPay360Agent.ps1"), agent);
            File.WriteAllText(Path.Combine(dir, "agent.config.json"), "{\"interval_minutes\": 1}");
            // Kept in svc so Dispose halts it.
            return svc = new SyncService(dir);
        }

        private string Read(string name)
        {
            string path = Path.Combine(dir, name);
            // A missing file reads as empty, so WaitFor keeps polling instead of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private void WaitFor(string name, string text)
        {
            // Up to 300 polls of 100 ms, about 30 seconds, ending early once the text appears; the
            // assert after it fails with the file's content on timeout.
            for (int i = 0; i < 300 && !Read(name).Contains(text); i++) Thread.Sleep(100);
            Assert.Contains(text, Read(name));
        }

        // ---------- one test a job ----------

        [Fact]
        public void VersionPrintsTheAssemblyVersion()
        {
            TextWriter saved = Console.Out;
            StringWriter output = new StringWriter();
            // Main writes the version to Console.Out, so output is captured in a StringWriter and
            // restored in finally even if Main throws.
            Console.SetOut(output);
            try     { Assert.Equal(0, SyncService.Main(new[] { "/VERSION" })); }
            finally { Console.SetOut(saved); }
            // ToString(3) keeps major.minor.build, e.g. "1.2.3" for version 1.2.3.0.
            Assert.Equal(typeof(SyncService).Assembly.GetName().Version.ToString(3), output.ToString().Trim());
        }

        [Fact]
        public void OnceReturnsTheAgentsExitCode()
        {
            // The script records whether -Once reached it and exits 3, so the return value and
            // out.txt show both the flag and the exit code passing through.
            Service("param([switch]$Once)\n\"Once=$Once\" | Set-Content out.txt\nexit 3\n");
            Assert.Equal(3, svc.RunAgentOnce(true));
            Assert.Equal("Once=True", Read("out.txt").Trim());
            Assert.Contains("exit code 3 (see SmartPay360Agent.log)", Read("SmartPay360Service.log"));
        }

        [Fact]
        public void LoopRunsTheAgentUntilHalted()
        {
            SyncService.StartDelayMs = 100;
            Service("Add-Content runs.txt run\n").Begin();
            WaitFor("SmartPay360Service.log", "Run finished");
            svc.Halt("Service stopping");
            // Halt must have ended the loop, so this request may not start a second run; after 4
            // seconds runs.txt must still hold one line.
            svc.RunNow();                   // a loop still alive would run again
            Thread.Sleep(4000);
            Assert.Single(File.ReadAllLines(Path.Combine(dir, "runs.txt")));
            Assert.Contains("Service started", Read("SmartPay360Service.log"));
            Assert.Contains("Service stopped", Read("SmartPay360Service.log"));
        }

        [Fact]
        public void RunNowEndsTheStartDelay()
        {
            // 300000 ms is five minutes, far past WaitFor's 30 seconds, so "Run finished" can only
            // show up if RunNow cut the delay short.
            SyncService.StartDelayMs = 300000;
            Service("exit 0\n").Begin();
            svc.RunNow();
            WaitFor("SmartPay360Service.log", "Run finished");
            Assert.Contains("Run now requested", Read("SmartPay360Service.log"));
        }

        [Fact]
        public void HaltKillsARunningAgent()
        {
            SyncService.StartDelayMs = 100;
            Service("Set-Content marker.txt $PID\nStart-Sleep 600\n").Begin();
            // Set-Content ends its line with a newline, so seeing "\n" means the whole PID has
            // been written.
            WaitFor("marker.txt", "\n");
            int pid = int.Parse(Read("marker.txt").Trim());
            Stopwatch watch = Stopwatch.StartNew();
            svc.Halt("Service stopping");
            // The agent sleeps 600 s, so returning within 40 s shows Halt killed it instead of
            // waiting.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(40), "Halt took " + watch.Elapsed);
            Assert.Contains("Stopping the running agent", Read("SmartPay360Service.log"));
            // GetProcessById throws ArgumentException when no process with that id is running.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }

        // ---------- rules and error paths ----------

        [Theory]
        [InlineData("SmartPay360Agent.ps1", "Missing ")]
        [InlineData("agent.config.json",    "Not connected yet")]
        [InlineData(null,                   "Could not start PowerShell: ")]
        public void RunAgentOnceFailsWithAReason(string missing, string reason)
        {
            Service("exit 0\n");
            // Each case removes one prerequisite; the null case points PowerShellExe at a file
            // that doesn't exist.
            if (missing != null) File.Delete(Path.Combine(dir, missing));
            else SyncService.PowerShellExe = Path.Combine(dir, "no-such-powershell");
            Assert.Equal(-1, svc.RunAgentOnce(false));
            Assert.Contains(reason, Read("SmartPay360Service.log"));
        }

        /// <summary>
        /// Only the whole number 10 is used; 0, 61, a string, a fraction, an overflowing number and
        /// a missing key all fall back to 5.
        /// </summary>
        [Theory]
        [InlineData("{\"interval_minutes\": 10}", 10)]
        [InlineData("{\"interval_minutes\": 0}", 5)]
        [InlineData("{\"interval_minutes\": 61}", 5)]
        [InlineData("{\"interval_minutes\": \"10\"}", 5)]
        [InlineData("{\"interval_minutes\": 7.5}", 5)]
        [InlineData("{\"interval_minutes\": 99999999999}", 5)]
        [InlineData("{\"server\": \"x\"}", 5)]
        public void IntervalComesFromTheConfig(string json, int minutes)
        {
            File.WriteAllText(Path.Combine(dir, "agent.config.json"), json);
            // Interval is a non-public instance method, reached by reflection on a service built
            // with only a config present.
            MethodInfo interval = typeof(SyncService).GetMethod("Interval", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(minutes, (int)interval.Invoke(new SyncService(dir), null));
        }

        [Fact]
        public void ServiceLogRollsPastOneMegabyte()
        {
            string log = Path.Combine(dir, "SmartPay360Service.log");
            // 1048577 is one byte past 1 MiB (1048576), just enough to trigger the roll.
            File.WriteAllText(log, new string('x', 1048577));
            File.WriteAllText(log + ".1", "older roll");
            new SyncService(dir).RunNow();
            // The full old log replaces "older roll" in .1, and the new log holds only the RunNow
            // line.
            Assert.Equal(1048577, new FileInfo(log + ".1").Length);
            Assert.EndsWith("  Run now requested", File.ReadAllText(log).TrimEnd());
            Assert.Single(File.ReadAllLines(log));
        }
    }
}
