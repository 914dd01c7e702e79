/*
 * Copies three embedded PowerShell scripts into a fixed folder under Program Files, runs one of
 * them in a hidden PowerShell process, and turns its exit code and printed markers into a status.
 * The parameterless-runner Apply only picks the folder and the real runner; the overload taking a
 * Runner does the work, so another runner can be passed in. Every component of the target path is
 * checked for reparse points before files are written. Script output is forwarded to the log and
 * also kept, up to a cap, so Classify can search it for marker strings; a last-run log is written
 * beside the scripts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MelnoZo
{
    internal static class WpsControl
    {
        /// <summary>
        /// Twenty minutes; once this elapses RunPowerShell ends the whole process tree and returns
        /// -1.
        /// </summary>
        internal const int TimeoutMilliseconds = 20 * 60 * 1000;
        /// <summary>
        /// Returns the script's exit code, with -1 meaning the process did not start or timed out,
        /// which Classify treats specially.
        /// </summary>
        internal delegate int Runner(string script, bool forceClose, Action<string> log);
        internal static WpsControlResult Apply(Action<string> log, bool forceClose)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "PrileVo\\WpsControl\\Readiness-v21");
            return Apply(root, RunPowerShell, log, forceClose);
        }

        internal static WpsControlResult Apply(string root, Runner runner, Action<string> log, bool forceClose)
        {
            try {
                // Checked before and after creation, so a reparse point that appears at the folder
                // in between is still caught.
                CheckPath(root); Directory.CreateDirectory(root); CheckPath(root);
                foreach (string name in new[] { "WpsPolicy.ps1", "wps_remediation.ps1", "Restore-WpsPolicy.ps1" }) {
                    string path = Path.Combine(root, name); CheckPath(path);
                    using (Stream source = typeof(WpsControl).Assembly.GetManifestResourceStream(name)) {
                        if (source == null) throw new IOException("Missing embedded WPS module: " + name);
                        // FileMode.Create truncates any existing copy, so each run writes the
                        // embedded version.
                        using (FileStream target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                            source.CopyTo(target);
                    }
                }
                StringBuilder output = new StringBuilder();
                // Stops buffering once the text reaches 128 KiB but still logs every line; markers
                // printed after that point are invisible to Classify.
                Action<string> capture = delegate(string line) {
                    if (output.Length < 128 * 1024) output.AppendLine(line);
                    log("WPS: " + line);
                };
                log("WPS: dang go va cau hinh chan; toi da 20 phut. Khong tat tool.");
                int code = runner(Path.Combine(root, "WpsPolicy.ps1"), forceClose, capture);
                string text = output.ToString();
                // Overwritten on each run with a sortable local timestamp, the exit code, and the
                // captured text.
                File.WriteAllText(Path.Combine(root, "wps-policy-last.log"),
                    DateTime.Now.ToString("s") + " ExitCode=" + code + Environment.NewLine + text, Encoding.UTF8);
                return Classify(code, text);
            }
            catch (Exception ex) {
                log("WPS: loi - " + ex.Message);
                return new WpsControlResult { Status = "WPS_ERROR", Complete = false };
            }
        }

        /// <summary>
        /// Checks run in order: code 0 with both markers is complete, -1 wins over any marker, then
        /// configured, existing policy, deferred. For example, code 1 with only the configured
        /// marker gives "APPLOCKER_CONFIGURED | REMOVAL_PENDING". The removal marker includes a
        /// trailing space, so "=00" or a line ending right after "=0" does not count.
        /// </summary>
        internal static WpsControlResult Classify(int code, string output)
        {
            bool configured = output != null && output.Contains("WPS_POLICY_CONFIGURED:");
            bool removed = output != null && output.Contains("WPS_REMOVAL_EXIT=0 ");
            bool complete = code == 0 && configured && removed;
            string status = complete ? "REMOVED_OR_ABSENT | APPLOCKER_CONFIGURED | PILOT_TEST_REQUIRED"
                : code == -1 ? "WPS_TIMEOUT_OR_START_FAILED"
                : configured ? "APPLOCKER_CONFIGURED | REMOVAL_PENDING"
                : output != null && output.Contains("EXISTING_POLICY:") ? "EXISTING_POLICY_MANUAL_MERGE"
                : output != null && output.Contains("WPS_DEFERRED:") ? "WPS_DEFERRED_SAVE_DOCUMENTS" : "WPS_ERROR";
            return new WpsControlResult { Status = status, Complete = complete };
        }

        private static void CheckPath(string path)
        {
            // Climbs from the full path to the root; GetDirectoryName returns null at the root,
            // ending the loop.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current)) {
                // Components that do not exist yet are skipped, so a folder still to be created
                // passes.
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("WPS path contains a reparse point: " + current);
                }
            }
        }

        private static int RunPowerShell(string script, bool forceClose, Action<string> log)
        {
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
            // Output handlers run on other threads, so lines are queued here and logged by Drain
            // on this thread.
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            TaskCompletionSource<bool> stdoutDone = new TaskCompletionSource<bool>();
            TaskCompletionSource<bool> stderrDone = new TaskCompletionSource<bool>();
            using (Process process = new Process()) {
                process.StartInfo = new ProcessStartInfo(powershell,
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\""
                    + (forceClose ? " -ForceCloseApplications" : ""))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(script)
                };
                // Null Data marks end of stream; the completion sources let the final wait know
                // each stream is flushed.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) { stdoutDone.TrySetResult(true); return; } lines.Enqueue(e.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) { stderrDone.TrySetResult(true); return; } lines.Enqueue(e.Data);
                };
                if (!process.Start()) return -1;
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 250 ms and drains queued lines so the log shows progress during a
                // long run.
                while (!process.WaitForExit(250)) {
                    Drain(lines, log);
                    if (watch.ElapsedMilliseconds >= TimeoutMilliseconds) {
                        // taskkill /T /F ends child processes the script started too; Process.Kill
                        // is the fallback if the main process survives two more seconds.
                        using (Process taskKill = Process.Start(new ProcessStartInfo(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"),
                            "/PID " + process.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true }))
                        { if (taskKill != null) taskKill.WaitForExit(5000); }
                        if (!process.WaitForExit(2000)) process.Kill();
                        Drain(lines, log); log("WPS_TIMEOUT: chua xac nhan hoan tat; kiem tra log va task go theo user.");
                        return -1;
                    }
                }
                // Async output can still be arriving after exit, so this waits up to two seconds
                // for both end-of-stream signals before the last drain.
                Task.WaitAll(new[] { stdoutDone.Task, stderrDone.Task }, 2000);
                Drain(lines, log);
                return process.ExitCode;
            }
        }

        private static void Drain(ConcurrentQueue<string> lines, Action<string> log)
        {
            string line; while (lines.TryDequeue(out line)) log(line);
        }
    }
}
