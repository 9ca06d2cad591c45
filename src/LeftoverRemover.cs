/*
 * Removes a list of leftovers one at a time and records each outcome as a HistoryEntry in a
 * RemovalReport, and also in the Activity log. Items are handled by type: services, scheduled
 * tasks, registry values, registry keys, files, then everything else, including folders. Files and
 * folders go through the Recycle Bin. Registry values, keys and services are first exported with
 * reg.exe into the backup folder, and a task's XML is saved before it is deleted. Backup file
 * names carry the item's position in the ordered list. Each item's exception is caught on its own,
 * so one failure never stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Janitor
{
    /// <summary>
    /// Removed counts successes and Failed holds "path — message" per failure. Entries has one
    /// entry per item, in the order the items were processed.
    /// </summary>
    public class RemovalReport
    {
        public int Removed;
        public List<string> Failed = new List<string>();
        public List<HistoryEntry> Entries = new List<HistoryEntry>();
    }

    public static class LeftoverRemover
    {
        /// <summary>Folders and files go to the Recycle Bin, so nothing is permanent. Registry keys and
        /// services have no recycle bin, so those are exported first and can be put back from the .reg file.</summary>
        public static RemovalReport Remove(IList<Leftover> items, string dir, Action<string> progress)
        {
            var report = new RemovalReport();
            int n = 0;

            // OrderBy is a stable sort, so items of the same type keep the order they were given
            // in.
            var ordered = items.OrderBy(i => Order(i.Type)).ToList();
            foreach (var item in ordered)
            {
                n++;
                // The progress callback is optional, but the Activity log always gets the same
                // message.
                if (progress != null) progress("Removing " + n + " of " + ordered.Count + ": " + item.DisplayPath);
                Activity.Progress("Removing " + n + " of " + ordered.Count + ": " + item.DisplayPath);

                var entry = new HistoryEntry { Type = item.TypeText, App = item.AppName, Item = item.DisplayPath };
                try
                {
                    // n names the backup files. For example, a registry key that is third in order
                    // is exported as "003_key.reg".
                    RemoveOne(item, dir, n);
                    report.Removed++;
                    entry.Status = "Removed";
                    // An item that RemoveOne skips because it is already gone also reaches this
                    // point and is counted as removed.
                    bool recycled = item.Type == LeftoverType.Folder || item.Type == LeftoverType.File;
                    entry.Detail = recycled ? "Moved to the Recycle Bin" : "Backed up, then deleted";
                    Activity.Ok((recycled ? "Recycled " : "Deleted ") + item.TypeText.ToLowerInvariant() + ": " + item.DisplayPath);
                }
                catch (Exception ex)
                {
                    report.Failed.Add(item.DisplayPath + " — " + ex.Message);
                    entry.Status = "Failed";
                    entry.Detail = ex.Message;
                    Activity.Error("Couldn't remove " + item.DisplayPath + ": " + ex.Message);
                }
                report.Entries.Add(entry);
            }

            return report;
        }

        private static int Order(LeftoverType t)
        {
            switch (t)
            {
                case LeftoverType.Service: return 0;
                case LeftoverType.ScheduledTask: return 1;
                case LeftoverType.RegistryValue: return 2;
                case LeftoverType.RegistryKey: return 3;
                case LeftoverType.File: return 4;
                default: return 5;
            }
        }

        private static void RemoveOne(Leftover item, string backupDir, int n)
        {
            switch (item.Type)
            {
                case LeftoverType.Folder:
                    // The protection check comes before the existence check, so a protected path
                    // is reported as failed even when it no longer exists.
                    if (!PathSafety.IsDeletableFolder(item.Path))
                        throw new Exception("Protected folder, skipped");
                    if (!Directory.Exists(item.Path)) return;
                    // Any process whose executable sits in the folder is ended first. If the
                    // folder still exists after recycling, the removal counts as a failure.
                    KillProcessesUnder(item.Path);
                    Recycle(item.Path);
                    if (Directory.Exists(item.Path))
                        throw new Exception("Some files are in use or access was denied");
                    break;

                case LeftoverType.File:
                    if (!File.Exists(item.Path)) return;
                    Recycle(item.Path);
                    if (File.Exists(item.Path)) throw new Exception("Could not delete the file");
                    break;

                case LeftoverType.RegistryKey:
                    // ExportRegistry throws if an existing key can't be backed up, which leaves
                    // the key in place.
                    ExportRegistry(item.Path, Path.Combine(backupDir, n.ToString("000") + "_key.reg"));
                    DeleteKey(item.Path);
                    break;

                case LeftoverType.RegistryValue:
                    ExportRegistry(item.Path, Path.Combine(backupDir, n.ToString("000") + "_value.reg"));
                    // The value is deleted from the key named by Path. A missing key or a missing
                    // value is not treated as an error.
                    using (var k = OpenKey(item.Path, true)) { if (k != null) k.DeleteValue(item.ValueName, false); }
                    break;

                case LeftoverType.Service:
                    // For services, Path holds the service name, and the backup is that service's
                    // key under Services. The result of the stop command is not checked, and the
                    // code waits 1.5 seconds before deleting.
                    ExportRegistry(@"HKLM\SYSTEM\CurrentControlSet\Services\" + item.Path, Path.Combine(backupDir, n.ToString("000") + "_service.reg"));
                    Activity.Detail("Stopping service " + item.Path);
                    Shell.Run("sc.exe", "stop " + Shell.Quote(item.Path), 30000, null);
                    System.Threading.Thread.Sleep(1500);
                    var del = Shell.Run("sc.exe", "delete " + Shell.Quote(item.Path), 30000, null);
                    if (del.ExitCode != 0 && del.ExitCode != 1072) // 1072 = already marked for deletion
                        throw new Exception(del.Output.Trim());
                    break;

                case LeftoverType.ScheduledTask:
                    // The task's XML is saved only if the query succeeds. The delete still runs
                    // even when no XML was saved.
                    var xml = Shell.Run("schtasks.exe", "/Query /TN " + Shell.Quote(item.Path) + " /XML ONE", 30000, null);
                    if (xml.ExitCode == 0)
                        File.WriteAllText(Path.Combine(backupDir, n.ToString("000") + "_task.xml"), xml.Output, Encoding.Unicode);
                    var del2 = Shell.Run("schtasks.exe", "/Delete /TN " + Shell.Quote(item.Path) + " /F", 30000, null);
                    if (del2.ExitCode != 0) throw new Exception((del2.Error + del2.Output).Trim());
                    break;
            }
        }

        private static void Recycle(string path)
        {
            // A nonzero result counts as an error only if the path still exists afterwards.
            int code = Shell.RecycleBin(path);
            if (code != 0 && (File.Exists(path) || Directory.Exists(path)))
                throw new Exception("Recycle Bin error 0x" + code.ToString("X"));
        }

        /// <summary>Something under a leftover folder is often still running (often not the app itself,
        /// which the user has normally closed). Kill those, and say what was closed.</summary>
        private static void KillProcessesUnder(string folder)
        {
            // The trailing backslash keeps a folder such as "C:\App" from matching programs under
            // "C:\AppData".
            var root = folder.TrimEnd('\\') + "\\";
            int self = Process.GetCurrentProcess().Id;

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // The program never closes its own process.
                    if (p.Id == self) continue;
                    string file;
                    // Reading another process's main module can throw, for example for system
                    // processes. Those processes are skipped.
                    try { file = p.MainModule.FileName; } catch { continue; }
                    if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        Activity.Warn("Closing " + p.ProcessName + ".exe (process " + p.Id + "), which is running from that folder");
                        // The code waits up to 5 seconds for the process to exit. Any failure is
                        // swallowed and the scan moves on, and each Process object is disposed in
                        // finally.
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        private static void ExportRegistry(string keyPath, string file)
        {
            // If the key can't be opened, no backup is written and the method returns without
            // error.
            using (var k = OpenKey(keyPath, false))
                if (k == null) return;

            Activity.Detail("Backing up " + keyPath + " → " + Path.GetFileName(file));
            // /y lets reg.exe overwrite an existing file with the same name.
            var r = Shell.Run("reg.exe", "export " + Shell.Quote(keyPath) + " " + Shell.Quote(file) + " /y", 60000, null);
            if (r.ExitCode != 0)
                throw new Exception("Backup failed, nothing deleted: " + (r.Error + r.Output).Trim());

            // An antivirus can take the exported file straight back, so check it still exists
            // and reads back before deleting anything.
            System.Threading.Thread.Sleep(500);
            bool ok = false;
            // An export counts as good only if the file is non-empty and holds a "[HKEY_" section
            // header, which reg export files contain.
            try { ok = new FileInfo(file).Length > 0 && File.ReadAllText(file).Contains("[HKEY_"); } catch { }
            if (!ok)
                throw new Exception("The backup disappeared or can't be read (antivirus?), nothing deleted");
        }

        private static void SplitKey(string keyPath, out RegistryHive hive, out string sub)
        {
            // The path must contain a backslash, otherwise Substring throws. Only HKLM and HKCU
            // are accepted, in short or long form and in any case. For example, "hkcu\Software\X"
            // gives CurrentUser and "Software\X".
            int i = keyPath.IndexOf('\\');
            var root = keyPath.Substring(0, i).ToUpperInvariant();
            sub = keyPath.Substring(i + 1);
            if (root == "HKLM" || root == "HKEY_LOCAL_MACHINE") hive = RegistryHive.LocalMachine;
            else if (root == "HKCU" || root == "HKEY_CURRENT_USER") hive = RegistryHive.CurrentUser;
            else throw new Exception("Unsupported registry root " + root);
        }

        private static RegistryKey OpenKey(string keyPath, bool write)
        {
            RegistryHive hive;
            string sub;
            SplitKey(keyPath, out hive, out sub);
            // Uses the 64-bit registry view. The base key is disposed here, but the returned
            // subkey stays open and the caller must dispose it. The result is null if the key is
            // missing.
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                return baseKey.OpenSubKey(sub, write);
        }

        private static void DeleteKey(string keyPath)
        {
            RegistryHive hive;
            string sub;
            SplitKey(keyPath, out hive, out sub);
            // The subpath must hold at least one backslash, so "Software" is refused but
            // "Software\Vendor" is allowed. A missing key is not an error.
            if (sub.Count(ch => ch == '\\') < 1)
                throw new Exception("Refusing to delete a top-level key");
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                baseKey.DeleteSubKeyTree(sub, false);
        }
    }
}
