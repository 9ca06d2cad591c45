using System;
using System.Text.RegularExpressions;

namespace Janitor
{
    /// <summary>Takes apart the command lines that uninstall entries and Run values hold.</summary>
    public static class CommandLine
    {
        /// <summary>
        /// A quoted executable runs to its closing quote. An unquoted one runs to the first ".exe"
        /// that ends a word, so "C:\Program Files\App\uninst.exe /S" keeps its spaces, else to the
        /// first space. Nothing is expanded here.
        /// </summary>
        public static void Split(string cmd, out string exe, out string args)
        {
            string s = (cmd ?? "").Trim();
            exe = ""; args = "";
            if (s.Length == 0) return;
            if (s[0] == '"')
            {
                int close = s.IndexOf('"', 1);
                if (close < 0) { exe = s.Substring(1).Trim(); return; }
                exe = s.Substring(1, close - 1).Trim();
                args = s.Substring(close + 1).Trim();
                return;
            }
            Match m = Regex.Match(s, @"\.exe(?=\s|$)", RegexOptions.IgnoreCase);
            int end = m.Success ? m.Index + m.Length : s.IndexOf(' ');
            if (end < 0) end = s.Length;
            exe = s.Substring(0, end).Trim();
            args = s.Substring(end).Trim();
        }

        /// <summary>The executable of a command with environment variables expanded, or null.</summary>
        public static string ExecutablePath(string cmd)
        {
            string exe, args;
            Split(cmd, out exe, out args);
            return exe.Length == 0 ? null : Environment.ExpandEnvironmentVariables(exe);
        }
    }
}
