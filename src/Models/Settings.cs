using System.IO;
using System.Xml.Serialization;

namespace WebexPlugin.Models
{
    /// <summary>
    /// The plug-in's settings, read from Constants.SettingsFileName in the plug-in assembly's
    /// folder. The password is stored encrypted on this machine and decrypted on each read.
    /// </summary>
    public class Settings
    {
        public string api_url { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string site_name { get; set; }
        public string hub_email { get; set; }

        public string ClearPassword
        {
            get { return new EncryptionHelper(DpapiSalt.GetEntropy()).DecryptString(password); }
        }

        public static Settings Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), Constants.SettingsFileName);
            using (var stream = File.OpenRead(path))
            {
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
        }
    }
}
