// Stand-in for the hub's plug-in SDK: the base class a plug-in derives from. The hub creates the
// plug-in, calls its overrides and listens to the events that the Fire... methods raise.
using System;
using System.IO;
using System.Linq;

namespace Intel.CFC.Plugin
{
    public abstract class CFCPlugin
    {
        public event Action UIUpdated;
        public event Action HubTextUpdated;
        public event Action<bool> HubBackgroundTransparencyChanged;
        public event Action<string, byte[], int> HubToastShown;
        public event Action<string, Exception> MessageLogged;

        public abstract void Load();
        public abstract void UnLoad();
        public abstract PluginInfo GetPluginInfo();
        public abstract PluginUI GetUI(UserEventArgs e);
        public abstract string GetHubText();
        public abstract void UIElementEvent(UIEventArgs e);
        public abstract void UserConnected(UserEventArgs e);
        public abstract void UserDisconnected(UserEventArgs e);
        public abstract void UserPresentationStart(UserEventArgs e);
        public abstract void UserPresentationEnd(UserEventArgs e);

        protected void FireUIUpdated() => UIUpdated?.Invoke();

        protected void FireHubTextUpdated() => HubTextUpdated?.Invoke();

        protected void FireIsHubBackgroundTransparent(bool transparent) => HubBackgroundTransparencyChanged?.Invoke(transparent);

        protected void ShowHubToast(string message, byte[] image, int seconds) => HubToastShown?.Invoke(message, image, seconds);

        protected void LogMessage(string message, Exception exception = null) => MessageLogged?.Invoke(message, exception);

        /// <summary>
        /// Reads the embedded resource that a pack URI such as "/Assembly;component/Folder/file.png"
        /// names, ignoring case in the assembly name and the path; null when there is none.
        /// </summary>
        public static byte[] ResourceToBytes(Uri uri)
        {
            var parts = uri.OriginalString.TrimStart('/').Split(new[] { ";component/" }, 2, StringSplitOptions.None);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, parts[0], StringComparison.OrdinalIgnoreCase));
            var wanted = parts[0] + "." + parts[1].Replace('/', '.');
            var name = assembly?.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                return null;
            }
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
