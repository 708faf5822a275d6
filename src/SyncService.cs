using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SmartPay360
{
    // SmartPay360 RMS Sync Windows service
    // ------------------------------------
    // The service thread only waits and launches the agent script once per
    // interval. The agent runs as its own PowerShell process. The child run is
    // bounded in time and is stopped whole (process tree) when the service
    // stops or the machine shuts down.
    //
    // Runtime config in agent.config.json, diagnostics in SmartPay360Agent.log,
    // service log in SmartPay360Service.log, all in the service's folder.
    public sealed class SyncService : ServiceBase
    {
        public const string  Name            = "SmartPay360Sync";
        public const int     RunNowCommand   = 128;                        // "Run now" custom command
        private const int    StartDelaySeconds = 20;                       // let networking settle after boot

        private string               dir;
        private Thread               worker;
        private Process              child;
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private readonly AutoResetEvent   runNow   = new AutoResetEvent(false);
        private readonly object      childLock     = new object();
        private readonly object      logLock       = new object();
        private static readonly TimeSpan MaxRun = TimeSpan.FromHours(23);

        public static string PowerShellExe = Environment.GetEnvironmentVariable("SMARTPAY360_POWERSHELL");   // set by tests; null: Windows PowerShell
        public static int    StartDelayMs  = StartDelaySeconds * 1000;

        public SyncService()
        {
            ServiceName       = Name;
            CanStop           = true;
            CanShutdown       = true;
            CanPauseAndContinue = false;
            AutoLog           = true;
            dir               = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        }

        // Alternate folder.
        public SyncService(string folder) : this()
        {
            // The folder is used only for paths; its existence is not checked here.
            dir = folder.TrimEnd('\\', '/');
        }

        protected override void OnStart(string[] args) { Begin(); }
        protected override void OnStop()               { Halt("Service stopping"); }
        protected override void OnShutdown()           { Halt("Windows is shutting down"); }

        protected override void OnCustomCommand(int command)
        {
            if (command == RunNowCommand) RunNow();
        }

        // ---------- lifecycle ----------

        public void Begin()
        {
            Log("Service started (version " + Version() + ", folder " + dir + ")");
            // Reset allows Begin to be called again after Halt on the same instance.
            stopping.Reset();
            worker = new Thread(Loop) { IsBackground = true, Name = "sync" };
            worker.Start();
        }

        // Nudge the running service into an immediate run.
        public void RunNow()
        {
            Log("Run now requested");
            runNow.Set();
        }

        // Stop everything: no new runs, the running agent is killed, the worker thread joined.
        public void Halt(string why)
        {
            Log(why);
            stopping.Set();
            // The wait adds up to 15 s for the agent, 10 s for taskkill and 20 s for the join,
            // about 45 s in all. The call throws when the service was not started by the service
            // controller, which is the case in tests and in /once.
            try { RequestAdditionalTime(45000); } catch (Exception) {}
            lock (childLock)
            {
                // Halt holds the lock for up to 15 seconds while the agent is given a chance to
                // exit. RunAgentOnce cannot clear or replace the child during that time.
                if (child != null && !child.HasExited && !child.WaitForExit(15000))
                {
                    Log("Stopping the running agent");
                    KillTree(child.Id);
                }
            }
            // The join is bounded because the worker may still be in the final unbounded
            // WaitForExit. The thread is a background thread, so it will not keep the process
            // alive.
            if (worker != null) worker.Join(20000);
            Log("Service stopped");
        }

        private void Loop()
        {
            // brief start-up delay, interruptible by Stop or Run now
            if (WaitHandle.WaitAny(new WaitHandle[] { stopping, runNow }, StartDelayMs) == 0) return;

            while (true)
            {
                DateTime started = DateTime.Now;
                RunAgentOnce(false);
                if (stopping.WaitOne(0)) return;
                // The wait counts from the start of the last run, so a 5-minute interval after a
                // 3-minute run waits 2 minutes. A run longer than the interval still leaves a
                // 30-second gap before the next one.
                TimeSpan wait = TimeSpan.FromMinutes(Interval()) - (DateTime.Now - started);
                if (wait < TimeSpan.FromSeconds(30)) wait = TimeSpan.FromSeconds(30);
                // Index 0 is the stop event, so Stop wins over Run now when both are set. A Run
                // now that arrives during a run stays set and ends this wait at once.
                if (WaitHandle.WaitAny(new WaitHandle[] { stopping, runNow }, wait) == 0) return;
            }
        }

        // ---------- agent run ----------

        // Run the PowerShell agent once, bounded, and stop it (process tree) when the service stops.
        // console = true attaches the agent's output to this console ("/once").
        public int RunAgentOnce(bool console)
        {
            string script = Path.Combine(dir, "SmartPay360Agent.ps1");
            if (!File.Exists(script))
            {
                Log("Missing " + script + ". Run the SmartPay360 Sync setup again.");
                return -1;
            }
            if (!File.Exists(Path.Combine(dir, "agent.config.json")))
            {
                Log("Not connected yet (no agent.config.json). Run the setup and give a pairing code.");
                return -1;
            }

            string exe = PowerShellExe ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            // -Once makes the agent do a single pass. Repeating runs are left to this service's
            // loop.
            ProcessStartInfo psi = new ProcessStartInfo(exe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -Once")
            {
                WorkingDirectory       = dir,
                UseShellExecute        = false,
                CreateNoWindow         = !console,
            };

            Stopwatch watch = Stopwatch.StartNew();
            Process proc;
            try { proc = Process.Start(psi); }
            catch (Exception ex) { Log("Could not start PowerShell: " + ex.Message); return -1; }

            // Halt reads the child under this lock. A Stop that arrives before this point is still
            // caught by the stopping check in the wait loop.
            lock (childLock) { child = proc; }
            try
            {
                while (!proc.WaitForExit(5000))
                {
                    if (watch.Elapsed > MaxRun)
                    {
                        Log("Run took longer than " + MaxRun.TotalHours + " hours; stopping it");
                        KillTree(proc.Id);
                        break;
                    }
                    if (stopping.WaitOne(0))
                    {
                        // This gives the agent the same 15 seconds Halt gives it, so the tree is
                        // killed only if it has not exited by then.
                        if (!proc.WaitForExit(15000)) KillTree(proc.Id);
                        break;
                    }
                }
                // This wait is unbounded, and it also covers the kill and break paths. It ensures
                // the process has exited before its exit code is read.
                proc.WaitForExit();
                int code = proc.ExitCode;
                Log(string.Format("Run finished in {0:0}s, exit code {1}{2}", watch.Elapsed.TotalSeconds, code, code != 0 ? " (see SmartPay360Agent.log)" : string.Empty));
                return code;
            }
            finally
            {
                // Clearing the child under the lock keeps Halt from killing a process id that has
                // already been disposed of or reused.
                lock (childLock) { child = null; }
                proc.Dispose();
            }
        }

        // Interval in minutes from agent.config.json (1-60); default 5.
        private int Interval()
        {
            try
            {
                string json = File.ReadAllText(Path.Combine(dir, "agent.config.json"));
                // This is a regex and not a JSON parser, so only a plain non-negative integer
                // matches. Quoted or fractional values fall back to the default.
                Match m = Regex.Match(json, "\"interval_minutes\"\\s*:\\s*(\\d+)\\s*[,}]");
                if (m.Success)
                {
                    // int.Parse throws on digit strings too large for an int, and the catch then
                    // returns the default.
                    int v = int.Parse(m.Groups[1].Value);
                    // Values outside 1-60, including 0, fall back to 5.
                    if (v >= 1 && v <= 60) return v;
                }
            }
            catch {}
            return 5;
        }

        // Kill a process and everything it started. Windows uses taskkill /T;
        // anywhere else only the single process is killed.
        private static void KillTree(int pid)
        {
            // A '/' separator means a non-Windows runtime, where taskkill is not available.
            if (Path.DirectorySeparatorChar == '/')
            {
                try { Process.GetProcessById(pid).Kill(); } catch {}
                return;
            }
            try
            {
                // /T kills the child processes too, and /F forces them to end.
                ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe", "/T /F /PID " + pid)
                {
                    UseShellExecute = false,
                    CreateNoWindow  = true,
                };
                Process tk = Process.Start(psi);
                // taskkill is given up to 10 seconds to finish.
                if (tk != null) tk.WaitForExit(10000);
            }
            catch {}
        }

        // ---------- logging (service's own, separate from the agent's log) ----------

        private void Log(string line)
        {
            lock (logLock)
            {
                try
                {
                    string path = Path.Combine(dir, "SmartPay360Service.log");
                    FileInfo fi = new FileInfo(path);
                    // The current file is rolled once it passes 1 MB, and the previous roll in
                    // ".1" is replaced. At most two files of about 1 MB each are kept.
                    if (fi.Exists && fi.Length > 1048576)   // simple roll: keep ~2 MB of service log
                    {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    // UTF8Encoding(false) writes no byte-order mark, so appending to an existing
                    // file never inserts a BOM in the middle.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch {}
                if (Environment.UserInteractive && Console.Out != null) Console.WriteLine(line);
            }
        }

        public static string Version() { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }

        // ---------- entry point: the service binary itself ----------

        // No command line: run as the Windows service. "once" runs one agent pass
        // in this console; "version" prints and exits.
        public static int Main(string[] args)
        {
            // Leading '-' and '/' are stripped and case is ignored, so "/once", "-once" and "ONCE"
            // are the same command.
            string arg = args.Length > 0 ? args[0].ToLowerInvariant().TrimStart('-', '/') : string.Empty;
            if (arg == "version") { Console.WriteLine(Version()); return 0; }
            if (arg == "once")
            {
                return new SyncService().RunAgentOnce(true);
            }
            // An interactive console with no known argument only prints help. ServiceBase.Run only
            // works when the service controller starts the program.
            if (Environment.UserInteractive)
            {
                Console.WriteLine("SmartPay360 RMS Sync service " + Version());
                Console.WriteLine("This program runs as the Windows service \"" + Name + "\" (installed by SmartPay360-Sync-Setup.exe).");
                Console.WriteLine("  /once      run the agent once in this window");
                Console.WriteLine("  /version   show the version");
                return 0;
            }
            ServiceBase.Run(new SyncService());     // blocks until the service stops
            return 0;
        }
    }
}
