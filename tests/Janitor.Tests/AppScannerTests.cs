/*
 * Checks how AppScanner.LinkPairs pairs Store apps with desktop programs by setting LinkedApp on
 * both sides.
 */
using System.Collections.Generic;
using Xunit;

namespace Janitor.Tests
{
    public class AppScannerTests
    {
        static InstalledApp App(AppKind kind, string name, string publisher)
        {
            return new InstalledApp { Kind = kind, Name = name, Publisher = publisher };
        }

        [Fact]
        public void LinkPairs_LinksOneStoreAppToOneProgramOfTheSameName()
        {
            var store = App(AppKind.Store, "Fabrikam Notes", "Fabrikam Inc.");
            // Differs from the Store entry by a version, an architecture suffix and publisher
            // punctuation, yet the test expects the two to pair.
            var program = App(AppKind.Desktop, "Fabrikam Notes 3.2.1 (x64)", "Fabrikam, Inc.");
            var other = App(AppKind.Desktop, "Fabrikam Studio", "Fabrikam, Inc.");
            AppScanner.LinkPairs(new List<InstalledApp> { store, program, other });
            Assert.Same(program, store.LinkedApp);
            Assert.Same(store, program.LinkedApp);
            // A program from the same publisher with a different name stays unlinked.
            Assert.Null(other.LinkedApp);
        }

        [Fact]
        public void LinkPairs_LinksNothingWhenOneSideHasTwoCandidates()
        {
            var store = App(AppKind.Store, "Contoso Paint", "Contoso");
            var first = App(AppKind.Desktop, "Contoso Paint", "Contoso");
            // Two programs could match the one Store app, so the test expects no link at all
            // rather than a guess.
            var second = App(AppKind.Desktop, "Contoso Paint 2.0", "Contoso Ltd");
            AppScanner.LinkPairs(new List<InstalledApp> { store, first, second });
            Assert.Null(store.LinkedApp);
            Assert.Null(first.LinkedApp);
            Assert.Null(second.LinkedApp);
        }
    }
}
