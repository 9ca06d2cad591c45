using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Janitor
{
    /// <summary>What a finished program left behind. The texts are never null.</summary>
    public class ProcResult
    {
        public int ExitCode;
        public string Output = "";
        public string Error = "";
    }

    /// <summary>Running other programs, and the bits of the Windows shell the scans need.</summary>
    public static class Shell
    {
        public static ProcResult Run(string exe, string args, int timeoutMs, Encoding encoding)
        {
            return RunStreaming(exe, args, timeoutMs, encoding, null);
        }

        /// <summary>
        /// Starts the program hidden and hands each line of its output to onLine as it arrives.
        /// Past the timeout it is killed. A program that can't be started throws.
        /// </summary>
        public static ProcResult RunStreaming(string exe, string args, int timeoutMs, Encoding encoding, Action<string> onLine)
        {
            var psi = new ProcessStartInfo(exe, args ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (encoding != null) psi.StandardOutputEncoding = psi.StandardErrorEncoding = encoding;

            var output = new StringBuilder();
            var error = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (output) output.AppendLine(e.Data);
                    if (onLine != null) onLine(e.Data);
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null) lock (error) error.AppendLine(e.Data);
                };
                p.Start();
                // Nothing is ever typed into it; a closed input keeps a program that asks from
                // waiting forever.
                p.StandardInput.Close();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(true); } catch { }
                }
                // Waits for the output to be read to its end as well.
                p.WaitForExit();
                lock (output) lock (error)
                    return new ProcResult { ExitCode = p.ExitCode, Output = output.ToString(), Error = error.ToString() };
            }
        }

        /// <summary>Windows PowerShell with the script passed encoded, so no quoting can break it.</summary>
        public static ProcResult RunPowerShell(string script, int timeoutMs)
        {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                timeoutMs, Encoding.UTF8);
        }

        public static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        public static string PsQuote(string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        const uint FO_DELETE = 3;
        const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400,
            FOF_WANTNUKEWARNING = 0x4000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        /// <summary>Sends a file or folder to the Recycle Bin; returns 0 or the shell's error code.</summary>
        public static int RecycleBin(string path)
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                // The list of paths ends with a second null.
                pFrom = path + "\0",
                // Without the nuke warning, what can't go to the bin is deleted for good, silently.
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING
            };
            return SHFileOperation(ref op);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern uint ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, uint count);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// The app's icon, or null. Frozen, because it is made on a worker thread and shown on the
        /// UI thread.
        /// </summary>
        public static ImageSource GetIcon(InstalledApp app)
        {
            try
            {
                if (app.Kind == AppKind.Store)
                {
                    if (string.IsNullOrEmpty(app.LogoPath) || !File.Exists(app.LogoPath)) return null;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the file now, so it isn't held open.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 32;
                    bmp.UriSource = new Uri(app.LogoPath);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }

                string file = AppScanner.IconPathOnly(app.DisplayIcon);
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
                // DisplayIcon is "file,index"; no index means the first icon.
                string v = app.DisplayIcon.Trim();
                int comma = v.LastIndexOf(','), index;
                if (comma < 0 || !int.TryParse(v.Substring(comma + 1).Trim(), out index)) index = 0;
                var large = new IntPtr[1];
                if (ExtractIconEx(file, index, large, null, 1) == 0 || large[0] == IntPtr.Zero) return null;
                try
                {
                    BitmapSource src = Imaging.CreateBitmapSourceFromHIcon(large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                    return src;
                }
                finally { DestroyIcon(large[0]); }
            }
            catch { return null; }
        }

        /// <summary>The target of a .lnk file, through the WScript.Shell COM object; null when unreadable.</summary>
        public static string ShortcutTarget(string lnkPath)
        {
            object shell = null, link = null;
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                shell = Activator.CreateInstance(t);
                link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                string target = link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string;
                return string.IsNullOrEmpty(target) ? null : target;
            }
            catch { return null; }
            finally
            {
                if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Runs the work on a new background STA thread, which the shell's COM objects want.
        /// </summary>
        public static Task<T> RunSta<T>(Func<T> work)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try { tcs.SetResult(work()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }
    }
}
