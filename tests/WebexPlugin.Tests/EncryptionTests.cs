/*
 * Checks the password encryption behind the settings file and the salt that each EncryptionHelper
 * is built from. DpapiSalt holds that salt as shared state, so setting or clearing it decides what
 * any later helper can decrypt, including the password WriteSettings stored.
 */
using System.Diagnostics;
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
            var helper = new EncryptionHelper(DpapiSalt.GetEntropy());
            // The non-ASCII sample checks that characters outside ASCII come back unchanged after
            // encryption and decryption.
            Assert.Equal("Kennwort-äöü-€", helper.DecryptString(helper.EncryptString("Kennwort-äöü-€")));
        }

        [Fact]
        public void TextEncryptedBeforeANewSaltCannotBeDecryptedAfterIt()
        {
            var encrypted = new EncryptionHelper(DpapiSalt.GetEntropy()).EncryptString(SitePassword);
            var salt = DpapiSalt.GenerateSalt();

            // After the salt is replaced, text encrypted under the old salt fails with
            // DecryptionException instead of decrypting.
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
            // A regenerated salt has a length of 256 and differs from the one it replaced.
            Assert.Equal(256, fresh.Length);
            Assert.NotEqual(old, fresh);
        }

        [Fact]
        public void ClearingASaltThatCannotBeDeletedThrowsEvenWhenItWasNotLoaded()
        {
            DpapiSalt.SetEntropy(DpapiSalt.GenerateSalt());
            var saltKey = "/etc/mono/registry/LocalMachine/software/intel/unitepluginforwebex";
            // chattr +i makes the stored salt file immutable, so ClearEntropy cannot delete it;
            // exit code 0 confirms the flag was set, and the finally block removes it so later
            // tests can change the salt again.
            Assert.Equal(0, Run("chattr", "+i " + saltKey));
            try
            {
                Assert.Throws<EntropyNotClearedException>(() => DpapiSalt.ClearEntropy());
            }
            finally
            {
                Run("chattr", "-i " + saltKey);
            }
        }

        /// <summary>
        /// Starts the command, blocks until it exits and returns its exit code.
        /// </summary>
        private static int Run(string command, string arguments)
        {
            var process = Process.Start(command, arguments);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
