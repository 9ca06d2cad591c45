using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Janitor
{
    /// <summary>
    /// Where programs leave things, and the last guard before a folder is listed or deleted.
    /// Special folders are read on every call.
    /// </summary>
    public static class PathSafety
    {
        public static string Documents { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); } }
        public static string StartMenuUser { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
        public static string StartMenuCommon { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); } }

        static string Special(Environment.SpecialFolder f) { return Environment.GetFolderPath(f); }

        // Several special folders don't exist off Windows and come back "".
        static List<string> Distinct(IEnumerable<string> paths)
        {
            return paths.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<string> ShortcutRoots()
        {
            return Distinct(new[]
            {
                Special(Environment.SpecialFolder.DesktopDirectory), Special(Environment.SpecialFolder.CommonDesktopDirectory),
                Special(Environment.SpecialFolder.StartMenu), Special(Environment.SpecialFolder.CommonStartMenu)
            });
        }

        public static List<string> DataRoots()
        {
            string local = Special(Environment.SpecialFolder.LocalApplicationData);
            return Distinct(new[]
            {
                Special(Environment.SpecialFolder.ApplicationData), local,
                // LocalLow has no special folder of its own; it stands beside Local.
                local.Length > 0 ? Path.Combine(Path.GetDirectoryName(local) ?? "", "LocalLow") : "",
                Special(Environment.SpecialFolder.CommonApplicationData),
                Special(Environment.SpecialFolder.ProgramFiles), Special(Environment.SpecialFolder.ProgramFilesX86),
                local.Length > 0 ? Path.Combine(local, "Programs") : "",
                Documents
            });
        }

        static string Trim(string p) { return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }

        static bool Inside(string path, string folder)
        {
            return path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDeletableFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                || !Path.IsPathFullyQualified(path)) return false;
            string full;
            try { full = Trim(Path.GetFullPath(path)); }
            catch { return false; }
            // A drive root, or "/" which trims to nothing.
            string root = Path.GetPathRoot(full);
            if (full.Length == 0 || root == null || Trim(root).Equals(full, StringComparison.OrdinalIgnoreCase)) return false;

            string windows = Special(Environment.SpecialFolder.Windows);
            if (windows.Length > 0 && (full.Equals(Trim(windows), StringComparison.OrdinalIgnoreCase) || Inside(full, Trim(windows))))
                return false;

            var dataRoots = DataRoots().Select(Trim).ToList();
            var special = Distinct(dataRoots.Concat(ShortcutRoots()).Concat(new[]
            {
                StartMenuUser, StartMenuCommon, Special(Environment.SpecialFolder.UserProfile)
            })).Select(Trim).ToList();
            // The folder itself, or one that holds it, such as C:\Users.
            if (special.Any(s => s.Equals(full, StringComparison.OrdinalIgnoreCase) || Inside(s, full))) return false;

            string leaf = Names.Normalize(Path.GetFileName(full));
            string parent = Trim(Path.GetDirectoryName(full) ?? "");
            // A generic name is a system or shared folder only in a drive root, a special folder or a
            // protected parent: Program Files\Common Files stays, Contoso\Tool\bin may go.
            if (Names.IsProtected(leaf) && (parent.Equals(Trim(root), StringComparison.OrdinalIgnoreCase)
                || special.Any(s => s.Equals(parent, StringComparison.OrdinalIgnoreCase))
                || Names.IsProtected(Names.Normalize(Path.GetFileName(parent))))) return false;
            // Program Files\Google goes with every Google program; Google\Chrome may go.
            if (Names.IsSharedVendor(leaf)
                && dataRoots.Any(r => r.Equals(parent, StringComparison.OrdinalIgnoreCase))) return false;
            return true;
        }
    }
}
