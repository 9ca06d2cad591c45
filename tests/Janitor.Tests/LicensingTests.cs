/*
 * Checks that Licensing.ActivateAsync refuses an activation when it cannot succeed, without
 * turning Pro on or storing a key.
 */
using Xunit;

namespace Janitor.Tests
{
    [Collection("Env")]
    public class LicensingTests
    {
        [Fact]
        public async System.Threading.Tasks.Task Activate_WithNoKey_AsksForOne()
        {
            using (new TempData())
            {
                // A key that is only whitespace fails with a message to the user.
                var r = await Licensing.ActivateAsync("  ");
                Assert.False(r.Ok);
                Assert.False(string.IsNullOrEmpty(r.Message));
                Assert.False(Licensing.IsPro);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Activate_WithoutTheServer_IsRefused_AndStoresNothing()
        {
            using (new TempData())
            {
                var r = await Licensing.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
                Assert.False(r.Ok);
                Assert.Contains("reach", r.Message);
                Assert.False(Licensing.IsPro);
                // A refused activation must leave the licenseKey setting empty.
                Assert.True(string.IsNullOrEmpty(Settings.Get("licenseKey")));
            }
        }
    }
}
