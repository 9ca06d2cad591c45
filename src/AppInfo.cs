using System;
using System.IO;
using System.Reflection;

namespace Janitor
{
    // version, build date, and the copy, from one place
    public static class AppInfo
    {
        public const string Name = "SysRefiner";
        public const string Tagline = "Uninstall programs, clean leftovers, keep apps up to date";
        public const string Copyright = "© 2026 Northwind Tools LLC";
        public const string Website = "https://www.product-site.example";

        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        // the exe's write time stands in for the build time
        public static DateTime BuildDate
        {
            get
            {
                // If the file time cannot be read, today is used.
                try { return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location); }
                catch { return DateTime.Today; }
            }
        }
    }
}
