/*
 * Checks that run history and settings come back from disk with the values that were saved. Both
 * tests wrap their work in TempData, so the data folder starts empty and is deleted afterwards.
 * Runs are written with HistoryStore.NewRunFolder and Save, then read back through Load, which is
 * expected to supply each run's kind and a summary built from its entries.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Janitor.Tests
{
    /// <summary>
    /// The "Env" collection runs these tests one at a time, because TempData changes a process-wide
    /// environment variable.
    /// </summary>
    [Collection("Env")]
    public class HistoryStoreTests
    {
        [Fact]
        public void SavedRunsLoadBack_WithTheirKindAndSummary()
        {
            using (new TempData())
            {
                string update = HistoryStore.NewRunFolder("Update");
                HistoryStore.Save(update, new[]
                {
                    new HistoryEntry { Status = "Updated", Type = "Update", App = "Fabrikam Notes", Item = "Fabrikam.Notes  1.0 → 2.0", Detail = "Updated\tto 2.0\r\nfine" },
                    new HistoryEntry { Status = "Failed", Type = "Update", App = "Contoso Paint", Item = "Contoso.Paint", Detail = null },
                });
                string uninstall = HistoryStore.NewRunFolder("Uninstall");
                HistoryStore.Save(uninstall, new[]
                {
                    new HistoryEntry { Status = "Uninstalled", Type = "Program", App = "Fabrikam Notes" },
                    new HistoryEntry { Status = "Removed", Type = "Folder", App = "Fabrikam Notes", Item = "C:\\Data\\Fabrikam" },
                    new HistoryEntry { Status = "Removed", Type = "Registry key", App = "Fabrikam Notes", Item = "HKCU\\SOFTWARE\\Fabrikam" },
                });

                var runs = HistoryStore.Load();
                // The fresh temp folder holds only the two runs saved above, so any other count
                // means Load picked up something else.
                Assert.Equal(2, runs.Count);
                var u = runs.Single(r => r.Folder == update);
                Assert.Equal("Update", u.Kind);
                // The tab comes back as one space and the CRLF as two, so the detail stays on one
                // line.
                Assert.Equal("Updated to 2.0  fine", u.Entries[0].Detail);
                // A null Detail is saved and loads back as an empty string, not null.
                Assert.Equal("", u.Entries[1].Detail);
                Assert.Equal("1 updated, 1 failed", u.Summary);
                var n = runs.Single(r => r.Folder == uninstall);
                Assert.Equal("Uninstall", n.Kind);
                // The Program entry counts as a removed program, while the Folder and Registry key
                // entries both count as deleted leftovers.
                Assert.Equal("1 program removed, 2 leftovers deleted", n.Summary);
            }
        }

        [Fact]
        public void Settings_KeepValuesAndTheTheme()
        {
            using (var data = new TempData())
            {
                Assert.Equal(ThemeMode.System, Settings.Theme);
                Settings.Set("hideProtected", "true");
                Settings.Theme = ThemeMode.Dark;
                // The value was set as "hideProtected" and is read as "HideProtected", so key
                // lookup must ignore case.
                Assert.Equal("true", Settings.Get("HideProtected"));
                Assert.Equal(ThemeMode.Dark, Settings.Theme);
                // Settings are written to Janitor/settings.ini under the redirected data folder.
                Assert.True(File.Exists(Path.Combine(data.Root, "Janitor", "settings.ini")));
            }
        }
    }
}
