/*
 * Sets up, before each test, a new XML meeting service on a free loopback port, a settings file
 * pointing at it, a PATH whose first folder holds the browser script, and an empty browser log.
 * Dispose tears this down in order: it unloads the plug-in, stops the service, kills any client
 * and deletes the log. PATH, the log variable, the salt and the settings file are process-wide or
 * on disk, so each test's changes hold until the next constructor rewrites them. Tests call
 * LoadPlugin, act through Click and check through Elements, WaitFor and the recorded lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Intel.CFC.Plugin;
using WebexPlugin.Models;
using XmlApiService;

namespace WebexPlugin.Tests
{
    /// <summary>
    /// Runs each test against a fresh service stand-in, with the plug-in's settings file written for
    /// it, the browser and client stand-in on PATH, and no client left running afterwards.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected const string HubEmail = "room-hub@example.com";
        /// <summary>
        /// WriteSettings encrypts this into the settings file, and tests compare decrypted results
        /// against it.
        /// </summary>
        protected const string SitePassword = "hub-secret";
        protected static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// The settings file goes in the folder of the assembly that defines Settings;
        /// WriteSettings writes it there and the no-settings test deletes it from there.
        /// </summary>
        protected static readonly string PluginFolder = Path.GetDirectoryName(typeof(Settings).Assembly.Location);
        /// <summary>
        /// Captured once so SetBrowserFolder always prepends to the original PATH instead of
        /// stacking folders.
        /// </summary>
        private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");

        protected readonly XmlApiServer Service;
        /// <summary>
        /// Exported as IEXPLORE_LOG in the constructor; tests read the opened URL back from this
        /// file.
        /// </summary>
        protected readonly string BrowserLog = Path.GetTempFileName();
        /// <summary>
        /// Filled by the handlers LoadPlugin attaches, each add taking a lock on its list.
        /// </summary>
        protected readonly List<string> Toasts = new List<string>();
        protected readonly List<bool> Transparency = new List<bool>();
        protected readonly List<string> Log = new List<string>();
        protected WebexPlugin Plugin;

        protected TestBase()
        {
            // Leftover clients are killed first so ClientRunning sees only this test's client.
            KillClients();
            SetBrowserFolder(Path.Combine(RepoRoot, "stubs"));
            Environment.SetEnvironmentVariable("IEXPLORE_LOG", BrowserLog);
            Service = new XmlApiServer(Path.Combine(RepoRoot, "stubs", "XmlApiService", "meetings.xml"), FreePort());
            Service.Start();
            // The API URL is the service path, while some tests rewrite the file with other URLs.
            WriteSettings(Service.Url + "WBXService/XMLService", HubEmail);
        }

        public virtual void Dispose()
        {
            // Plugin is null when a test never loaded it.
            Plugin?.UnLoad();
            Service.Dispose();
            KillClients();
            File.Delete(BrowserLog);
        }

        protected static void SetBrowserFolder(string folder)
        {
            // Putting the folder first makes its executables win over same-named ones further
            // along PATH.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + OriginalPath);
        }

        protected static void WriteSettings(string apiUrl, string hubEmail)
        {
            // The password is encrypted with the salt current at this moment.
            var password = new EncryptionHelper(DpapiSalt.GetEntropy()).EncryptString(SitePassword);
            File.WriteAllText(Path.Combine(PluginFolder, Constants.SettingsFileName),
                "<Settings><api_url>" + apiUrl + "</api_url><username>roomhub</username><password>" + password +
                "</password><site_name>meetingsite</site_name><hub_email>" + hubEmail + "</hub_email></Settings>");
        }

        /// <summary>
        /// Creates and loads the plug-in as the hub does, recording what it fires, and waits for the
        /// first meeting poll to show.
        /// </summary>
        protected void LoadPlugin(bool waitForMeetings = true)
        {
            Plugin = new WebexPlugin();
            Plugin.HubToastShown += (message, image, seconds) => { lock (Toasts) Toasts.Add(message); };
            Plugin.HubBackgroundTransparencyChanged += transparent => { lock (Transparency) Transparency.Add(transparent); };
            Plugin.MessageLogged += (message, exception) => { lock (Log) Log.Add(message); };
            Plugin.Load();
            // Callers pass false when meeting 1001 will never appear, such as without settings or
            // with another hub email.
            if (waitForMeetings)
            {
                WaitFor(() => Elements().Any(e => e.Description == "1001"));
            }
        }

        protected List<PluginUIElement> Elements()
        {
            var ui = Plugin.GetUI(new UserEventArgs());
            // A null UI, as when no settings loaded, becomes an empty list; elements with empty
            // names are left out.
            return ui == null ? new List<PluginUIElement>() : ui.Groups[0].UIElements.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
        }

        protected void Click(string elementName)
        {
            // Single throws unless exactly one named element matches.
            Plugin.UIElementEvent(new UIEventArgs { ElementId = Elements().Single(e => e.Name == elementName).ElementId });
        }

        /// <summary>
        /// Joins "Design review" and waits until the client runs and the plug-in shows End Meeting.
        /// </summary>
        protected void JoinMeeting()
        {
            Click("Design review");
            WaitFor(() => Elements().Any(e => e.Name == "End Meeting"));
        }

        protected static bool ClientRunning()
        {
            // The client is found by process name across the whole machine.
            return Process.GetProcessesByName("atmgr").Length > 0;
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            // The condition is checked before any sleep, so one that already holds returns at
            // once; otherwise it is polled every 100 ms until the deadline passes and
            // TimeoutException is thrown.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Condition not met in " + seconds + " s");
                }
                Thread.Sleep(100);
            }
        }

        private static void KillClients()
        {
            // After the kills, waits up to the default 15 s for the processes to be gone.
            foreach (var client in Process.GetProcessesByName("atmgr"))
            {
                client.Kill();
            }
            WaitFor(() => !ClientRunning());
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, and stopping the listener frees it for the
            // service to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder until it reaches the folder holding the
            // solution file.
            while (!File.Exists(Path.Combine(folder.FullName, "WebexPlugin.sln")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }
    }
}
