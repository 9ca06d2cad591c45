/*
 * Checks how LeftoverScanner.Scan finds leftover folders for an app in the temp data folder. It
 * also checks how much confidence each folder gets and whether it starts ticked. The
 * ScanEnvironment's Entries list stands for the other installed apps. A folder named after one of
 * those apps must be skipped, and a close name match must lower confidence.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Janitor.Tests
{
    [Collection("Env")]
    public class LeftoverScannerTests
    {
        [Fact]
        public void Scan_FindsAStoreAppsDataAndFolder_NotAnotherApps()
        {
            using (var data = new TempData())
            {
                // This folder is named exactly after the app's PackageFamilyName, inside Packages.
                string packages = Path.Combine(data.Root, "Packages", "FabrikamInc.FabrikamNotes_8wekyb3d8bbwe");
                string named = Path.Combine(data.Root, "Fabrikam Notes");
                string other = Path.Combine(data.Root, "Contoso Paint");
                foreach (var d in new[] { packages, named, other }) Directory.CreateDirectory(d);

                var app = new InstalledApp
                {
                    Kind = AppKind.Store, Name = "Fabrikam Notes", Publisher = "Fabrikam Inc.",
                    PackageName = "FabrikamInc.FabrikamNotes", PackageFamilyName = "FabrikamInc.FabrikamNotes_8wekyb3d8bbwe"
                };
                var env = new ScanEnvironment
                {
                    Entries = new List<InstalledApp> { new InstalledApp { Kind = AppKind.Desktop, Name = "Contoso Paint", Publisher = "Contoso" } }
                };

                var found = LeftoverScanner.Scan(app, env);
                // Only the Packages folder and the folder named like the app count. The folder
                // named after Contoso Paint belongs to another installed app.
                Assert.Equal(2, found.Count);
                var pkg = found.Single(l => l.Path == packages);
                // A match on the package family name gets the top confidence and is ticked for
                // deletion.
                Assert.Equal(Confidence.VeryHigh, pkg.Confidence);
                Assert.True(pkg.IsChecked);
                var folder = found.Single(l => l.Path == named);
                // A folder that matches only by display name gets a lower confidence than the
                // package match.
                Assert.Equal(Confidence.Good, folder.Confidence);
                Assert.Equal(LeftoverType.Folder, folder.Type);
                Assert.DoesNotContain(found, l => l.Path == other);
            }
        }

        [Fact]
        public void Scan_LeavesAFolderUnsureAndUnticked_WhenAnotherAppHasTheSameName()
        {
            using (var data = new TempData())
            {
                string named = Path.Combine(data.Root, "Fabrikam Notes");
                Directory.CreateDirectory(named);
                // With no PackageFamilyName set, only the display-name folder can match.
                var app = new InstalledApp { Kind = AppKind.Store, Name = "Fabrikam Notes", Publisher = "Fabrikam Inc.", PackageName = "FabrikamInc.FabrikamNotes" };
                // The desktop half of the same product still uses the folder's name.
                var env = new ScanEnvironment
                {
                    Entries = new List<InstalledApp> { new InstalledApp { Kind = AppKind.Desktop, Name = "Fabrikam Notes 3.1", Publisher = "Fabrikam Inc." } }
                };

                var folder = Assert.Single(LeftoverScanner.Scan(app, env));
                Assert.Equal(named, folder.Path);
                // The other entry's name starts with the same words, so the folder is only
                // Questionable. It is left unticked, so it is not deleted by default.
                Assert.Equal(Confidence.Questionable, folder.Confidence);
                Assert.False(folder.IsChecked);
            }
        }
    }
}
