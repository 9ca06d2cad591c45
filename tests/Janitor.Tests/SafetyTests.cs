/*
 * Checks SafetyRules and PathSafety, which mark apps and folders as protected.
 * SafetyRules.Classify gives built-in levels, and the user's protect list is saved to disk. That
 * is why the tests run in TempData. PathSafety.IsDeletableFolder decides which folder paths may be
 * deleted.
 */
using System.IO;
using Xunit;

namespace Janitor.Tests
{
    [Collection("Env")]
    public class SafetyTests
    {
        [Fact]
        public void Classify_ProtectsRuntimes_CautionsExtensions_LeavesTheRest()
        {
            using (new TempData())
            {
                var vc = new InstalledApp { Name = "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.40.33810" };
                // The IsChecked setter reads this Safety value, so it must be assigned before
                // ticking.
                vc.Safety = SafetyRules.Classify(vc);
                Assert.Equal(SafetyLevel.Protected, vc.Safety.Level);
                Assert.False(vc.Safety.ByUser);
                vc.IsChecked = true;
                // A Protected app refuses to be ticked while AllowProtected is false.
                Assert.False(vc.IsChecked);
                // AllowProtected is static, so finally resets it even if an assertion fails, and
                // later tests still see it off.
                try
                {
                    SafetyRules.AllowProtected = true;
                    vc.IsChecked = true;
                    Assert.True(vc.IsChecked);
                }
                finally { SafetyRules.AllowProtected = false; }

                // A network driver gets its own text, not the sound driver's.
                var lan = SafetyRules.Classify(new InstalledApp { Name = "Realtek Ethernet Controller Driver" });
                Assert.Equal(SafetyLevel.Protected, lan.Level);
                Assert.Contains("Ethernet", lan.What);

                var hevc = new InstalledApp { Kind = AppKind.Store, Name = "HEVC Video Extensions from Device Manufacturer", PackageName = "Microsoft.HEVCVideoExtension" };
                // A Store extension package is only Caution, not Protected.
                Assert.Equal(SafetyLevel.Caution, SafetyRules.Classify(hevc).Level);

                var plain = new InstalledApp { Name = "Fabrikam Notes", Publisher = "Fabrikam" };
                // Ordinary apps get the shared SafetyInfo.Normal instance, so a reference check is
                // enough.
                Assert.Same(SafetyInfo.Normal, SafetyRules.Classify(plain));
            }
        }

        [Fact]
        public void ProtectList_ProtectsAnApp_AcrossVersions_UntilRemoved()
        {
            using (new TempData())
            {
                var app = new InstalledApp { Name = "Fabrikam Notes 2.0", Publisher = "Fabrikam" };
                app.IsChecked = true;
                // Protecting an app the user had ticked also unticks it.
                SafetyRules.SetUserProtected(app, true);
                Assert.Equal(SafetyLevel.Protected, app.Safety.Level);
                Assert.True(app.Safety.ByUser);
                Assert.False(app.IsChecked);

                // A later version of the same program, read back from the list's file.
                var updated = new InstalledApp { Name = "Fabrikam Notes 2.1", Publisher = "Fabrikam" };
                // The match ignores the version number, so "2.1" from the same publisher is still
                // protected.
                Assert.True(SafetyRules.IsUserProtected(updated));
                Assert.True(SafetyRules.Classify(updated).ByUser);

                SafetyRules.SetUserProtected(app, false);
                Assert.Equal(SafetyLevel.Normal, app.Safety.Level);
                Assert.False(SafetyRules.IsUserProtected(updated));
            }
        }

        [Fact]
        public void IsDeletableFolder_RefusesRootsProtectedNamesAndVendors()
        {
            using (var data = new TempData())
            {
                // The tests refuse the data root, bare vendor folders, a relative path and a
                // folder under a vendor. Deeper program folders and a vendor's own product folder
                // are allowed.
                Assert.False(PathSafety.IsDeletableFolder(data.Root));
                Assert.False(PathSafety.IsDeletableFolder(Path.Combine(data.Root, "Microsoft")));
                Assert.False(PathSafety.IsDeletableFolder(Path.Combine(data.Root, "Google")));
                Assert.False(PathSafety.IsDeletableFolder(Path.Combine("Fabrikam", "Notes")));
                Assert.False(PathSafety.IsDeletableFolder(Path.Combine(data.Root, "Microsoft", "Windows")));
                Assert.True(PathSafety.IsDeletableFolder(Path.Combine(data.Root, "Fabrikam", "Notes", "bin")));
                Assert.True(PathSafety.IsDeletableFolder(Path.Combine(data.Root, "Google", "Chrome")));
                Assert.True(PathSafety.IsDeletableFolder(Path.Combine(data.Root, "Fabrikam Notes")));
            }
        }
    }
}
