using WebexPlugin.Models;
using Xunit;

namespace WebexPlugin.Tests
{
    public class EncryptionTests : TestBase
    {
        [Fact]
        public void TheStoredPasswordRoundTripsThroughTheSettings()
        {
            var settings = Settings.Load();

            Assert.Equal(SitePassword, settings.ClearPassword);
            Assert.Equal(Service.Url + "WBXService/XMLService", settings.api_url);
            Assert.Equal(HubEmail, settings.hub_email);
        }

        [Fact]
        public void TextEncryptedBeforeANewSaltCannotBeDecryptedAfterIt()
        {
            var encrypted = new EncryptionHelper(DpapiSalt.GetEntropy()).EncryptString(SitePassword);
            var salt = DpapiSalt.GenerateSalt();

            DpapiSalt.SetEntropy(salt);

            Assert.Equal(salt, DpapiSalt.GetEntropy());
            Assert.Throws<DecryptionException>(() => new EncryptionHelper(DpapiSalt.GetEntropy()).DecryptString(encrypted));
        }

        [Fact]
        public void ClearingTheSaltMakesANewOne()
        {
            var old = DpapiSalt.GetEntropy();

            DpapiSalt.ClearEntropy();

            var fresh = DpapiSalt.GetEntropy();
            Assert.Equal(256, fresh.Length);
            Assert.NotEqual(old, fresh);
        }
    }
}
