/*
 * Checks that Shell runs a real program and reports its exit code and output. Run returns the
 * output all at once, and RunStreaming hands each line to a callback. A missing program must
 * throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xunit;

namespace Janitor.Tests
{
    public class ShellTests
    {
        [Fact]
        public void Run_ReadsExitCodeAndOutput_AndStreamsTheLines()
        {
            ProcResult r = Shell.Run("dotnet", "--version", 60000, null);
            Assert.Equal(0, r.ExitCode);
            Assert.Matches(@"^\d+\.\d+", r.Output.Trim());
            // Error is expected to be non-null even when the program writes nothing to it.
            Assert.NotNull(r.Error);

            var lines = new List<string>();
            ProcResult s = Shell.RunStreaming("dotnet", "--version", 60000, System.Text.Encoding.UTF8, lines.Add);
            Assert.Equal(0, s.ExitCode);
            // Streaming gives one callback per line, and together they equal Run's trimmed output.
            Assert.Equal(new[] { r.Output.Trim() }, lines);
        }

        [Fact]
        public void Run_ThrowsWhenTheProgramIsMissing()
        {
            // UpdateManager.Check tells the user winget is missing from this.
            Assert.Throws<Win32Exception>(() => Shell.Run("no-such-program-janitor", "", 5000, null));
        }
    }
}
