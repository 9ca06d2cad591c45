using System;
using System.Collections.Generic;

namespace Janitor;

public static class Names
{
    /// <summary>True for folder and program names that must never be deleted.</summary>
    public static bool IsProtected(string normalized) =>
        Protected.Contains(normalized) && !SharedVendors.Contains(normalized);

    /// <summary>True for vendor folders that are shared between many programs.</summary>
    public static bool IsSharedVendor(string normalized) =>
        SharedVendors.Contains(normalized);

    /// <summary>
    /// Entries must already be in Normalize form, since lookups use normalized names. Example:
    /// "Program Files (x86)" becomes "programfilesx86".
    /// </summary>
    static readonly HashSet<string> Protected = new()
    {
        "microsoft", "windows", "windowsnt", "commonfiles", "microsoftshared", "packages", "temp", "tmp",
        "programs", "windowsapps", "microsoftnet", "internetexplorer", "windowsdefender", "windowsmail",
        "windowsmediaplayer", "windowsphotoviewer", "windowsportabledevices", "windowssecurity",
        "windowssidebar", "windowspowershell", "referenceassemblies", "msbuild", "dotnet",
        "modifiablewindowsapps", "installer", "packagecache", "system", "system32", "drivers",
        "classes", "policies", "wow6432node", "clients", "registeredapplications", "odbc", "partner",
        "setup", "oem", "intel", "khronos", "description", "crashdumps", "d3dscache",
        "connecteddevicesplatform", "comms", "publishers", "desktop", "documents", "downloads",
        "startmenu", "startup", "administrativetools", "accessibility", "accessories", "systemtools",
        "maintenance", "users", "default", "public", "appdata", "local", "roaming", "locallow",
        "cache", "caches", "logs", "log", "data", "config", "settings", "updates", "update", "bin",
        "lib", "plugins", "common", "shared", "tools", "app", "apps", "software", "programfiles",
        "programfilesx86", "programdata", "uninstall", "run", "runonce", "apppaths", "explorer",
        "currentversion", "fonts", "help", "driver", "client", "service", "services", "runtime",
        "framework", "sdk", "games", "user", "uwp", "the", "and", "for", "pro", "free", "app",
        "tool", "utility", "player", "viewer", "editor", "manager", "launcher", "x64", "x86", "amd64",
        // Vendors shared by many programs: deleting one of them folder would
        // take other programs down with it.
        "nvidia", "amd", "realtek", "vulkan", "directx", "steam", "steamapps", "google", "chrome",
        "mozilla", "adobe", "oracle", "java", "python", "node", "nodejs", "git", "npm", "pip",
    };

    // Vendors shared by many programs. They are left out of IsProtected so
    // they can still be matched as names; IsSharedVendor reports them.
    static readonly HashSet<string> SharedVendors = new()
    {
        "nvidia", "amd", "realtek", "steam", "google", "chrome", "mozilla", "adobe",
        "oracle", "java", "python", "node", "nodejs", "git",
    };

    /// <summary>Lower case, letters and digits only.</summary>
    public static string Normalize(string? s)
    {
        // char.IsLetterOrDigit also keeps non-Latin letters and digits. Example: "C++ Tool"
        // becomes "ctool".
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// Strips things like version numbers and architecture tags off an
    /// uninstall entry's display name: "Contoso Tool 2.4.1 (x64)" → "Contoso Tool".
    /// </summary>
    public static string CleanAppName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var s = System.Text.RegularExpressions.Regex.Replace(name, @"\([^)]*\)|\[[^\]]*\]", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s,
            @"\b(x64|x86|amd64|arm64|64-bit|32-bit|64bit|32bit|win64|win32)\b", " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Runs three times to peel stacked trailing numbers, such as "Tool 5 1.2" becoming "Tool".
        // A bare number with nothing before it is kept.
        for (int i = 0; i < 3; i++)
            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"[\s\-_]+(v|version\s*)?\d+([.\-_]\d+)*[a-z]?\s*$", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Drops a dangling dash left once brackets are gone. Example: "Tool - (x64)" becomes
        // "Tool".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+-\s*$", "");
        return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
    }

    public static string CleanPublisher(string? pub)
    {
        if (string.IsNullOrWhiteSpace(pub)) return "";
        var s = pub.Trim();
        // Runs three times for stacked suffixes. Example: "Contoso Co., Ltd." first loses ", Ltd."
        // and then " Co.". A suffix counts only after whitespace.
        for (int i = 0; i < 3; i++)
            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"[,.]?\s+(inc|llc|ltd|limited|corporation|corp|co|gmbh|ag|s\.?a|srl|b\.?v|pty|plc|oy|ab|as|kg|s\.?r\.?o|sp\.?\s?z\.?\s?o\.?\s?o)\.?$",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        return s.Trim(',', '.', ' ');
    }
}
