using System;
using System.IO;
using Xunit;

namespace Janitor.Tests
{
    // Tests that move LocalApplicationData, or read what lives there, run one at a time.
    [CollectionDefinition("Env", DisableParallelization = true)]
    public class EnvCollection { }

    /// <summary>Points LocalApplicationData (XDG_DATA_HOME on Linux) at a new temp folder.</summary>
    sealed class TempData : IDisposable
    {
        readonly string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "janitor-" + Guid.NewGuid().ToString("N"), "share");

        public TempData()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch { }
        }
    }
}
