using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;

namespace WebexPlugin
{
    /**
     * This is only used to save/retrieve Salted Machine Level Entropy for the DPAPI ENCRYPTED passwords that this plugin
     * uses.  The salt is stored in HKLM (64 bit view).
     *
     * Since you can't write to HKLM in a user context, you can't clear it or set it there.
     *
     * If the user does not have admin rights, these functions won't work (on purpose).  
     */
    public class DpapiSalt
    {
        /// <summary>
        /// Cached decoded salt; null means not loaded yet or cleared. ClearSalt resets it to null,
        /// and SetSalt and ClearEntropy use that null as their sign of success.
        /// </summary>
        private static byte[] _salt;

        private const string _saltRegKey = @"SOFTWARE\Intel\UnitePluginForWebEx\";
        private const string _keyName = "Brackish";

        /// <summary>
        /// Returns the cached salt, loading it on first call and creating and storing a new one if
        /// the registry holds none. Throws EntropyNotAvailableException carrying the inner failure
        /// when no salt can be had.
        /// </summary>
        public static byte[] GetEntropy()
        {
            Exception e = null;
            if (_salt == null)
            {
                try
                {
                    GetSalt();
                }
                catch (Exception ex)
                {
                    e = ex;
                }
            }

            // _salt stays null when the key cannot be opened, the value will not decode or the
            // write fails, so every such case ends in this throw.
            return _salt ?? throw new EntropyNotAvailableException("Can't write salt to the registry", e);
        }

        /// <summary>
        /// Replaces the stored salt with the given bytes. A null salt makes SetEncodedSalt generate
        /// a new random one.
        /// </summary>
        public static void SetEntropy(byte[] salt)
        {
            Exception e = null;
            bool result = false;
            // no matter what, we're clearing the device specific salt
            try
            {
                result = SetSalt(salt);
            }
            catch (Exception ex)
            {
                result = false;
                e = ex;
            }

            // A false result and a caught exception end the same way, with the exception as the
            // inner cause when there is one.
            if (result == false)
            {
                throw new EntropyNotSetException("Can't write salt to the registry", e);
            }
        }
        
        /// <summary>
        /// Deletes the salt subkey tree and forgets the cached value. Needs rights to write HKLM.
        /// </summary>
        public static void ClearEntropy()
        {
            Exception e = null;
            using (var hklm = GetHklm())
            {
                try
                {
                    ClearSalt(hklm);
                }
                catch (Exception ex)
                {
                    e = ex;
                }
            }

            // ClearSalt sets _salt to null only after the delete returns; a caught exception means
            // the delete threw, even when no salt was loaded.
            if (_salt != null || e != null)
            {
                throw new EntropyNotClearedException("Can't clear salt from the registry", e);
            }
        }

        /// <summary>
        /// Clear the current value and then set it to the new salt number.
        /// </summary>
        private static bool SetSalt(byte[] salt)
        {
            using (var hklm = GetHklm())
            {
                // GetHklm either returns a key or throws, so this early return is reached only if
                // OpenBaseKey ever gives back null.
                if (hklm == null)
                {
                    return false;
                }

                // Clearing first drops the cached salt, so the next GetEntropy rereads the
                // registry and returns the new bytes instead of the old ones.
                ClearSalt(hklm);
                if (_salt != null)
                {
                    return false;
                }

                SetEncodedSalt(hklm, salt);
            }

            return true;
        }

        /// <summary>
        /// Get salt if it doesn't already exist.  If it doesn't create it and save it too.
        /// </summary>
        private static void GetSalt()
        {
            using (var hklm = GetHklm())
            {
                if (hklm == null)
                {
                    return;
                }

                var encoded = GetEncodedSalt(hklm);

                // A missing key, a missing value and an unreadable value all arrive here as an
                // empty or null string, and each leads to creating a fresh salt.
                if (string.IsNullOrEmpty(encoded))
                {
                    SetEncodedSalt(hklm);
                    // Reads back what was just written so the cache holds the value as stored.
                    encoded = GetEncodedSalt(hklm);
                }

                if (string.IsNullOrEmpty(encoded) == false)
                {
                    try
                    {
                        // A value that is not valid Base64 leaves _salt null, so GetEntropy throws
                        // rather than returning garbage.
                        _salt = Convert.FromBase64String(encoded);
                    }
                    catch (Exception)
                    {
                        _salt = null;
                    }
                }
                else
                {
                    _salt = null;
                }
            }
        }

        private static void SetEncodedSalt(RegistryKey rootKey, byte[] salt = null)
        {
            if (salt == null)
            {
                salt = GenerateSalt();
            }

            RegistryKey saltKey = null;
            try
            {
                // CreateSubKey opens the key when it exists, so writing over a salt that is
                // already there needs no delete first.
                saltKey = rootKey.CreateSubKey(_saltRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            catch (UnauthorizedAccessException e)
            {
                throw e;
            }
            catch (System.Security.SecurityException e)
            {
                throw e;
            }

            try
            {
                // Stored as a Base64 string, so 256 random bytes become a 344-character value.
                saltKey.SetValue(_keyName, Convert.ToBase64String(salt));
            }
            catch (UnauthorizedAccessException e)
            {
                throw e;
            }
            catch (System.Security.SecurityException e)
            {
                throw e;
            }
            finally
            {
                saltKey.Dispose();
            }
        }

        /// <summary>
        /// Get a registry key object
        /// </summary>
        private static RegistryKey GetHklm()
        {
            RegistryKey rootKey = null;

            try
            {
                rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            catch (Exception e)
            {
                rootKey = null;
                throw e;
            }

            return rootKey;
        }
        private static string GetEncodedSalt(RegistryKey rootKey)
        {
            var encoded = string.Empty;
            RegistryKey saltKey = null;
            try
            {
                saltKey = rootKey.OpenSubKey(_saltRegKey);
            }
            catch (System.Security.SecurityException)
            {
                saltKey = null;
            }

            // OpenSubKey returns null when the subkey is absent, and the empty string is then
            // returned.
            if (saltKey != null && saltKey != null)
            {
                try
                {
                    encoded = (string)saltKey.GetValue(_keyName);
                }
                catch (Exception)
                {
                    encoded = string.Empty;
                }
                finally
                {
                    saltKey.Dispose();
                }
            }

            return encoded;
        }

        public static byte[] GenerateSalt()
        {
            // 256 bytes from the cryptographic random generator, freshly made on each call.
            using (var randomNum = new RNGCryptoServiceProvider())
            {
                // Create a byte array to hold the random value.
                byte[] salt = new byte[256];
                // Populate the array with a random value.
                randomNum.GetBytes(salt);

                return salt;
            }
        }
        
        /// <summary>
        /// Private for now so that the plugin does not accidentally remove the salt and render passwords meaningless.
        /// </summary>
        /// <param name="rootKey"></param>
        private static void ClearSalt(RegistryKey rootKey)
        {
            try
            {
                // Passing false means a missing subkey is not an error, so clearing an absent salt
                // succeeds.
                rootKey.DeleteSubKeyTree(_saltRegKey, false);
            }
            catch (UnauthorizedAccessException e)
            {
                throw e;
            }
            catch (System.Security.SecurityException e)
            {
                throw e;
            }
            _salt = null;
        }
    }
}
