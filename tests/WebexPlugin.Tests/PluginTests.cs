/*
 * Checks the plug-in's load and unload and the meeting poll in WebExHelper against the XML
 * service. The tests cover which meetings become UI elements, the hub text, a load without a
 * settings file and meetings the service drops between polls. The helper tests create WebExHelper
 * directly and call Stop themselves.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.BCP.Utils.Services;
using Xunit;

namespace WebexPlugin.Tests
{
    public class PluginTests : TestBase
    {
        [Fact]
        public void LoadShowsAttendedMeetingsAndHubText()
        {
            LoadPlugin();

            var group = Plugin.GetUI(null).Groups[0];
            // The group holds 16 elements, and Elements() keeps only the named ones, so the rest
            // have empty names.
            Assert.Equal(16, group.UIElements.Count);
            Assert.Equal(new[] { "1001", "1003" }, Elements().Select(e => e.Description));
            Assert.Equal(new[] { "Design review", "Room planning" }, Elements().Select(e => e.Name));
            // The indicator count matches the two attended meetings shown.
            Assert.Equal(2, group.IndicatorCount);
            var start = Service.Meetings.Single(m => m.Key == "1001").Start;
            // The hub text is the first meeting's name with its start and end in the current
            // culture's short time format, the end being start plus 60 minutes.
            Assert.Equal("Design review " + start.ToShortTimeString() + " - " + start.AddMinutes(60).ToShortTimeString(), Plugin.GetHubText());
        }

        [Fact]
        public void WithNoAttendedMeetingTheUIShowsNoMeeting()
        {
            WriteSettings(Service.Url, "nobody@example.com");
            // No wait for meeting 1001 here, because the hub attends nothing; the test waits for
            // "No Meeting" instead.
            LoadPlugin(waitForMeetings: false);

            WaitFor(() => Elements().Any(e => e.Name == "No Meeting"));
            Assert.Equal(0, Plugin.GetUI(null).Groups[0].IndicatorCount);
            Assert.Equal(string.Empty, Plugin.GetHubText());
        }

        [Fact]
        public void LoadWithoutSettingsFileLogsAndServesNoUI()
        {
            File.Delete(Path.Combine(PluginFolder, Constants.SettingsFileName));

            LoadPlugin(waitForMeetings: false);

            Assert.Null(Plugin.GetUI(null));
            Assert.Contains(Log, message => message.Contains("Error loading settings"));
        }

        [Fact]
        public void UnloadStopsWatchingTheClient()
        {
            LoadPlugin();
            Plugin.UnLoad();

            // A browser process started after unload brings up the client, and the 2.5 s pause
            // gives any remaining watcher time to react; no End Meeting element then shows that
            // unload stopped the watching.
            Process.Start("IExplore.exe", "http://127.0.0.1/after-unload");
            WaitFor(ClientRunning);
            Thread.Sleep(2500);

            Assert.DoesNotContain(Elements(), e => e.Name == "End Meeting");
        }

        [Fact]
        public void AnInProgressMeetingTheServiceDropsIsKeptOncePastTheNextPoll()
        {
            var helper = new WebExHelper(new LoggingService());
            helper.ApplySettings(Models.Settings.Load());
            WaitFor(() => helper.Meetings.Count == 3);
            // With 1001 and 1003 removed from the service, the next poll keeps 1001 with status
            // SAVED and drops 1003; the poll after that drops 1001 as well.
            Service.Meetings.RemoveAll(m => m.Key == "1001" || m.Key == "1003");

            helper.GetMeetings();
            Assert.Equal(new[] { "1001", "1002" }, helper.Meetings.Select(m => m.MeetingKey));
            Assert.Equal("SAVED", helper.Meetings[0].Status);

            helper.GetMeetings();
            helper.Stop();
            Assert.Equal("1002", helper.Meetings.Single().MeetingKey);
        }
    }
}
