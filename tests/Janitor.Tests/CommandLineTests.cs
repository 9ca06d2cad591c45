/*
 * Feeds CommandLine.Split a quoted path, an unquoted path with spaces, an MSI command and an empty
 * string.
 */
using Xunit;

namespace Janitor.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// The unquoted case must be cut after ".exe", not at the first space inside "Program
        /// Files".
        /// </summary>
        [Theory]
        [InlineData("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", "C:\\Program Files\\App\\unins000.exe", "/SILENT")]
        [InlineData("C:\\Program Files\\App\\uninst.exe /S", "C:\\Program Files\\App\\uninst.exe", "/S")]
        [InlineData("MsiExec.exe /X{12345678-1234-1234-1234-123456789012}", "MsiExec.exe", "/X{12345678-1234-1234-1234-123456789012}")]
        [InlineData("", "", "")]
        public void Split_TakesTheExecutableAndItsArguments(string cmd, string exe, string args)
        {
            string e, a;
            CommandLine.Split(cmd, out e, out a);
            Assert.Equal(exe, e);
            Assert.Equal(args, a);
        }
    }
}
