/*
 * Checks UpdateManager.Parse on a text table of available upgrades, and CompareVersions on version
 * strings. Parse uses the header and dashed line to find the rows. It must stop at the footer
 * line.
 */
using Xunit;

namespace Janitor.Tests
{
    public class UpdateManagerTests
    {
        /// <summary>
        /// The first line imitates progress-spinner output with bare carriage returns, which must
        /// be skipped before the header. The rows include a shortened name ending in "…" and a
        /// version that contains a space. The line after the footer must not be read as a row.
        /// </summary>
        const string Table =
            "   - \r   \\ \r\n" +
            "Name                            Id                          Version   Available  Source\n" +
            "---------------------------------------------------------------------------------------\n" +
            "Visual Studio Code              Microsoft.VisualStudioCode  1.80.0    1.81.0     winget\n" +
            "Contoso Photo Studio Profess…   Contoso.PhotoStudio         < 1.2     1.3.0      winget\n" +
            "2 upgrades available.\n" +
            "Not A Row                       Not.ARow                    1.0       2.0        winget\n";

        [Fact]
        public void Parse_ReadsRowsFromTheRight_UntilTheFooter()
        {
            // Only the two rows above "2 upgrades available." are returned.
            var items = UpdateManager.Parse(Table);
            Assert.Equal(2, items.Count);
            Assert.Equal("Visual Studio Code", items[0].Name);
            Assert.Equal("Microsoft.VisualStudioCode", items[0].Id);
            Assert.Equal("1.80.0", items[0].Version);
            Assert.Equal("1.81.0", items[0].Available);
            Assert.Equal("winget", items[0].Source);
            Assert.Equal("Contoso Photo Studio Profess…", items[1].Name);
            Assert.Equal("Contoso.PhotoStudio", items[1].Id);
            // The version "< 1.2" comes back with its inner space kept.
            Assert.Equal("< 1.2", items[1].Version);
        }

        [Fact]
        public void Parse_WithoutASourceColumn_LeavesTheSourceEmpty()
        {
            // This header has no Source column.
            var items = UpdateManager.Parse(
                "Name        Id              Version  Available\n" +
                "-----------------------------------------------\n" +
                "Fabrikam    Fabrikam.Notes  1.0      2.0\n");
            var item = Assert.Single(items);
            Assert.Equal("Fabrikam", item.Name);
            Assert.Equal("Fabrikam.Notes", item.Id);
            Assert.Equal("2.0", item.Available);
            // A missing Source column gives an empty string, not null.
            Assert.Equal("", item.Source);
        }

        [Fact]
        public void CompareVersions_ComparesNumbersPartByPart()
        {
            // Parts compare as numbers, so 10 beats 9, although "1.10" sorts before "1.9" as text.
            Assert.True(UpdateManager.CompareVersions("1.10", "1.9") > 0);
            Assert.True(UpdateManager.CompareVersions("1.9", "1.10") < 0);
            // The missing second part of "2" compares equal to the 0 in "2.0".
            Assert.Equal(0, UpdateManager.CompareVersions("2.0", "2"));
        }
    }
}
