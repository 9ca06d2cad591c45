/*
 * Removes an installed program and judges success by whether it still appears afterwards, not by
 * any exit code. Store apps go through PowerShell Get-AppxPackage and Remove-AppxPackage. Desktop
 * apps go through the uninstall command recorded for them: the launcher is started and awaited,
 * then the code polls for helper processes it may have left running, then it re-checks the
 * uninstall registry key. Each step is reported through Activity, and every outcome comes back as
 * an UninstallResult. A separate entry point creates a system restore point.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Janitor {
    /// <summary>
    /// Removed defaults to false, so results built with only a Message report failure.
    /// </summary>
    public class UninstallResult {
        public bool Removed;
        public string Message;
    }

    public static class Uninstaller {
        /// <summary>
        /// Any exception from either path, including a failed Process.Start, becomes a failed
        /// result with an "Error: " message instead of propagating.
        /// </summary>
        public static UninstallResult Uninstall(InstalledApp app, bool quiet) {
            try {
                return (app.Kind == AppKind.Store) ? UninstallStore(app) : UninstallDesktop(app, quiet);
            } catch (Exception ex) {
                return new UninstallResult { Removed = false, Message = "Error: " + ex.Message };
            }
        }

        static UninstallResult UninstallDesktop(InstalledApp app, bool quiet) {
            // An entry that is already gone counts as success, and nothing is launched.
            if (!EntryExists(app)) {
                Activity.Ok(app.Name + " (" + app.KindText + ") was already removed, probably together with its linked part");
                return new UninstallResult { Removed = true, Message = "Already removed" };
            }

            string cmd;
            // Precedence: an MSI with a product code uses msiexec /x, adding /qn when quiet.
            // Otherwise a quiet request uses the quiet command if present, and anything else uses
            // UninstallString. Example: quiet is false, UninstallString is blank and
            // QuietUninstallString is set, so the quiet command runs anyway.
            if (app.IsMsi && !string.IsNullOrEmpty(app.ProductCode)) {
                cmd = "msiexec.exe /x " + app.ProductCode + (quiet ? " /qn /norestart" : " /norestart");
            } else if (quiet && !string.IsNullOrWhiteSpace(app.QuietUninstallString)) {
                cmd = app.QuietUninstallString;
            } else {
                cmd = string.IsNullOrWhiteSpace(app.UninstallString) ? app.QuietUninstallString : app.UninstallString;
            }

            Activity.Step("Uninstalling " + app.Name + (string.IsNullOrEmpty(app.Version) ? "" : " " + app.Version));
            Activity.Detail("Uninstall entry: " + app.RegistryPath);
            if (app.IsMsi) Activity.Info("Windows Installer (MSI) package " + app.ProductCode);
            else Activity.Info((quiet && !string.IsNullOrWhiteSpace(app.QuietUninstallString))
                ? "Using the program's quiet uninstall command"
                : "Using the program's own uninstaller. Answer its questions if a window appears.");

            string exe, args;
            // Environment variables are expanded in the executable part only; args are passed as
            // Split returned them.
            CommandLine.Split(cmd, out exe, out args);
            exe = Environment.ExpandEnvironmentVariables(exe);
            // A bare name such as msiexec.exe skips the existence check and is left to
            // Process.Start to locate.
            bool hasPath = exe.IndexOf('\\') >= 0;
            if (hasPath && !File.Exists(exe)) {
                Activity.Error("Uninstaller not found: " + exe);
                return new UninstallResult { Message = "Its uninstaller is missing (" + exe + "). Use Force remove instead." };
            }

            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false };
            if (hasPath) psi.WorkingDirectory = Path.GetDirectoryName(exe);
            Activity.Detail("> " + Shell.Quote(exe) + (args.Length > 0 ? " " + args : ""));

            // A little while before now: the launcher we wait for may finish quickly and
            // the helper it leaves running (often in Temp) may start after it.
            DateTime start = DateTime.Now.AddSeconds(-1);
            // The clock keeps running through the helper wait, so the final time reported covers
            // the whole removal.
            Stopwatch clock = Stopwatch.StartNew();
            using (var proc = Process.Start(psi)) {
                Activity.Info("Started " + Path.GetFileName(exe) + " (process " + proc.Id + "). Waiting for it to finish…");
                Activity.Progress("Waiting for " + app.Name + "'s uninstaller…");
                // Blocks with no time limit until the launcher closes, including while its window
                // waits for the user.
                proc.WaitForExit();
                Activity.Detail(Path.GetFileName(exe) + " exited with code " + proc.ExitCode + " after " + Seconds(clock));
            }
            // Must run before the registry check, or a helper still deleting files could make the
            // entry look present.
            WaitForHelperProcesses(start, app);

            // The exit code is only logged; removal of the uninstall key is the sole test of
            // success.
            if (!EntryExists(app)) {
                Activity.Ok(app.Name + " is uninstalled (" + Seconds(clock) + ")");
                return new UninstallResult { Removed = true, Message = "Uninstalled" };
            }
            Activity.Warn(app.Name + " is still installed: the uninstaller was cancelled or failed.");
            return new UninstallResult { Message = "Not removed. The uninstaller was cancelled or failed." };
        }

        // Several uninstallers (InnoSetup's unins*.exe, NSIS's Un_*.exe and friends)
        // hand the real work to a helper copy of themselves that they run from Temp, then
        // exit their own launcher right away. Waiting for the launcher alone would finish
        // the operation while the files were still being removed, so keep waiting while
        // such a helper is still running.
        // A process running from the program's own install folder counts too.
        static void WaitForHelperProcesses(DateTime start, InstalledApp app) {
            // Both Temp folders and the install folder are matched by path prefix. The current
            // user's Temp and the Windows Temp folder are both checked.
            string tempDir = Path.GetTempPath().TrimEnd('\\');
            string winTemp = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Temp");
            // When neither location is known, the install-folder test is skipped and only name and
            // Temp matches count.
            string installDir = app.InstallLocation ?? app.DerivedLocation;
            int self = Process.GetCurrentProcess().Id;
            // After two hours the method returns even if a helper is still running, and the caller
            // goes on to the registry check.
            DateTime deadline = DateTime.Now.AddHours(2);
            var shown = new System.Collections.Generic.HashSet<int>();

            // The launcher has exited; give the helper a moment to start.
            System.Threading.Thread.Sleep(1500);

            while (DateTime.Now < deadline) {
                bool any = false;
                // Each pass scans every process; finding one match is enough to keep waiting, so
                // the scan breaks there.
                foreach (Process proc in Process.GetProcesses()) {
                    try {
                        if (proc.Id == self) continue;
                        string name = proc.ProcessName.ToLowerInvariant();
                        // These system processes are skipped even if they started after the
                        // launcher or run from a matching folder.
                        if (name == "msiexec" || name == "svchost" || name == "conhost") continue;
                        // Only this run's helpers; an unrelated leftover uninstaller isn't
                        // ours to wait for.
                        if (proc.StartTime < start) continue;

                        string path = "";
                        try { path = proc.MainModule.FileName; } catch { }
                        // Prefixes are compared against the lower-cased name. A process whose path
                        // can't be read can still match here by name.
                        bool namedLikeHelper = name.StartsWith("un_") || name.StartsWith("au_") ||
                            name.StartsWith("unins") || name.StartsWith("_iu");
                        if (!(namedLikeHelper || Under(path, tempDir) || Under(path, winTemp) ||
                              (!string.IsNullOrEmpty(installDir) && Under(path, installDir)))) continue;

                        any = true;
                        // The shown set spans passes, so each helper is announced once however
                        // many seconds it keeps running.
                        if (shown.Add(proc.Id)) {
                            Activity.Info("Waiting for helper " + proc.ProcessName + ".exe (process " + proc.Id + ")");
                            Activity.Progress("Waiting for " + proc.ProcessName + ".exe to finish…");
                        }
                        break;
                    } catch { } finally { proc.Dispose(); }
                }
                // One full pass with no match ends the wait.
                if (!any) return;
                System.Threading.Thread.Sleep(1000);
            }
        }

        static string Seconds(Stopwatch w) {
            TimeSpan e = w.Elapsed;
            // Example: 95 seconds gives "1 min 35 s" and 42 seconds gives "42 s"; e.Seconds is
            // only the seconds part within the minute.
            return e.TotalMinutes >= 1 ? ((int)e.TotalMinutes + " min " + e.Seconds + " s") : (e.Seconds + " s");
        }

        static bool Under(string path, string dir) {
            return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(dir) &&
                path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always opens the 64-bit registry view of the app's hive and checks only that the subkey
        /// opens.
        /// </summary>
        public static bool EntryExists(InstalledApp app) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(app.Hive, RegistryView.Registry64))
            using (RegistryKey k = root.OpenSubKey(app.RegistrySubKey)) {
                return k != null;
            }
        }

        static UninstallResult UninstallStore(InstalledApp app) {
            Stopwatch clock = Stopwatch.StartNew();
            ProcResult r = Shell.RunPowerShell("if (Get-AppxPackage | Where-Object { $_.PackageFullName -eq " + Shell.PsQuote(app.PackageFullName) + " }) { 'YES' } else { 'NO' }", 60000);
            // Only an exact "NO" skips removal; empty or unexpected output falls through to an
            // actual removal attempt.
            if (r.Output.Trim() == "NO") {
                Activity.Ok(app.Name + " (Store app) was already removed, probably together with its linked part");
                return new UninstallResult { Removed = true, Message = "Already removed" };
            }

            Activity.Step("Removing Store app " + app.Name);
            Activity.Detail("> Remove-AppxPackage -Package " + app.PackageFullName);
            // Stop turns non-terminating errors into exceptions, so the catch reports them as an
            // "ERR:" line.
            string script = "$ErrorActionPreference='Stop'; " +
                "try { Remove-AppxPackage -Package " + Shell.PsQuote(app.PackageFullName) + "; 'OK' } catch { 'ERR:' + $_.Exception.Message }";
            ProcResult res = Shell.RunPowerShell(script, 600000);
            ProcResult chk = Shell.RunPowerShell("if (Get-AppxPackage | Where-Object { $_.PackageFullName -eq " + Shell.PsQuote(app.PackageFullName) + " }) { 'YES' } else { 'NO' }", 60000);
            // Only an exact "YES" counts as still installed; any other output is taken as removed.
            bool stillThere = chk.Output.Trim() == "YES";
            if (!stillThere) {
                Activity.Ok(app.Name + " is removed (" + Seconds(clock) + ")");
                return new UninstallResult { Removed = true, Message = "Uninstalled" };
            }
            string detail = res.Output.Trim();
            // Strips the marker so the user sees just the PowerShell exception message.
            if (detail.StartsWith("ERR:")) detail = detail.Substring(4);
            Activity.Error(app.Name + " was not removed: " + detail);
            return new UninstallResult { Removed = false, Message = "Not removed. " + detail };
        }

        /// <summary>
        /// Returns "OK", "WARN:…" or "ERR:…". Warnings are collected through -WarningVariable, and
        /// an empty stdout is replaced with the stderr text as an error.
        /// </summary>
        public static string CreateRestorePoint() {
            const string script =
                "try {\r\n" +
                "  Checkpoint-Computer -Description 'SysRefiner: before uninstall' -RestorePointType APPLICATION_UNINSTALL -ErrorAction Stop -WarningAction SilentlyContinue -WarningVariable w\r\n" +
                "  if ($w) { 'WARN:' + ($w -join ' ') } else { 'OK' }\r\n" +
                "} catch { 'ERR:' + $_.Exception.Message }";
            Activity.Step("Creating a system restore point");
            Activity.Detail("> Checkpoint-Computer -RestorePointType APPLICATION_UNINSTALL");
            ProcResult r = Shell.RunPowerShell(script, 300000);
            string o = r.Output.Trim();
            if (o.Length == 0) o = "ERR:" + r.Error.Trim();
            if (o == "OK") Activity.Ok("Restore point created");
            else Activity.Warn("No restore point: " + (o.Substring(o.IndexOf(':') + 1).Trim()));
            return o;
        }
    }
}
