/*
 * Drives the plug-in through joining, leaving and presenting. Results are observed through the
 * named UI elements, the toasts and transparency changes TestBase records, the URL the browser
 * script logs, and window calls captured from standard error. The constructor redirects
 * Console.Error into a buffer and Dispose restores it, so checks for ShowWindowAsync and
 * SendWMCommand read that buffer. Most tests first call LoadPlugin and then JoinMeeting to get a
 * running client.
 */
using System;
using System.IO;
using System.Linq;
using Intel.BCP.Utils.Services;
using Intel.CFC.Plugin;
using WebexPlugin.Models;
using Xunit;

namespace WebexPlugin.Tests
{
    public class MeetingTests : TestBase
    {
        /// <summary>
        /// Kept so Dispose can put the process-wide error stream back after the test.
        /// </summary>
        private readonly TextWriter originalError = Console.Error;
        private readonly StringWriter windowCalls = new StringWriter();

        public MeetingTests()
        {
            // The synchronized wrapper lets writes from several threads reach the buffer one at a
            // time.
            Console.SetError(TextWriter.Synchronized(windowCalls));
        }

        public override void Dispose()
        {
            base.Dispose();
            Console.SetError(originalError);
        }

        /// <summary>
        /// Builds event args with one hub user for each flag, the flag setting that user's
        /// isPresenting; passing no flags gives an empty user list.
        /// </summary>
        private static UserEventArgs Users(params bool[] presenting)
        {
            return new UserEventArgs { CurrentUsers = presenting.Select(p => new HubUser { isPresenting = p }).ToList() };
        }

        [Fact]
        public void JoiningAsAttendeeOpensTheJoinUrlAndFollowsTheClient()
        {
            LoadPlugin();

            Click("Design review");

            // The toast is checked right after the click, before the join finishes.
            Assert.Equal("Joining the meeting...", Toasts.Single());
            WaitFor(() => Elements().Any(e => e.Name == "End Meeting"));
            Assert.Equal(Service.Url + "join?meeting=1001", File.ReadAllText(BrowserLog).Trim());
            // Once joined, the background turns transparent, ShowWindowAsync with 3 appears in the
            // captured output and the hub text is empty.
            Assert.True(Transparency.Last());
            Assert.Contains("ShowWindowAsync(0, 3)", windowCalls.ToString());
            Assert.Equal(string.Empty, Plugin.GetHubText());
        }

        [Fact]
        public void JoiningAMeetingTheHubsUserHostsOpensTheHostUrl()
        {
            LoadPlugin();

            Click("Room planning");

            // Meeting 1003 is answered with a host URL, where 1001 gets a join URL.
            WaitFor(ClientRunning);
            Assert.Equal(Service.Url + "host?meeting=1003", File.ReadAllText(BrowserLog).Trim());
        }

        [Fact]
        public void WithoutAClientJoiningGoesBackAfterTenSeconds()
        {
            // A browser script that does nothing is placed first on PATH, so the client never
            // starts.
            var quietBrowser = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quiet-browser")).FullName;
            File.WriteAllText(Path.Combine(quietBrowser, "IExplore.exe"), "#!/bin/sh\n");
            // The script has to be executable for starting it to succeed.
            System.Diagnostics.Process.Start("chmod", "+x " + quietBrowser + "/IExplore.exe").WaitForExit();
            SetBrowserFolder(quietBrowser);
            LoadPlugin();

            Click("Design review");
            // While the join is pending, the list shows only a single "Joining..." element.
            Assert.Equal("Joining...", Elements().Single().Name);

            // The 13-second wait leaves a margin beyond the ten-second give-up before the meeting
            // list returns.
            WaitFor(() => Elements().Any(e => e.Name == "Design review"), 13);
            Assert.False(ClientRunning());
        }

        [Fact]
        public void JoiningStillWorksAfterAnUnknownMeetingAndReappliedSettings()
        {
            // Uses WebExHelper directly and applies settings twice, checking that a repeated
            // ApplySettings still leads to three meetings and a working join.
            var helper = new WebExHelper(new LoggingService());
            helper.ApplySettings(Settings.Load());
            helper.ApplySettings(Settings.Load());
            WaitFor(() => helper.Meetings.Count == 3);

            helper.Join("9999");
            // An unknown key leaves the status at NotInMeeting at once.
            Assert.Equal(WebExMeetingStatus.NotInMeeting, helper.isInMeeting);

            helper.Join("1001");
            WaitFor(() => helper.isInMeeting == WebExMeetingStatus.InMeeting);
            // Stop is called here because TestBase.Dispose unloads only the plug-in, not this
            // helper.
            helper.Stop();
        }

        [Fact]
        public void EndMeetingLeavesAndKillsTheClient()
        {
            LoadPlugin();
            JoinMeeting();

            Click("End Meeting");

            Assert.Equal("Leaving the meeting...", Toasts.Last());
            // Leaving shows in the captured output as SendWMCommand with 1001.
            Assert.Contains("SendWMCommand(0, 1001)", windowCalls.ToString());
            WaitFor(() => !ClientRunning());
            WaitFor(() => Elements().Any(e => e.Name == "Design review"));
            Assert.False(Transparency.Last());
        }

        [Fact]
        public void TheLastUserDisconnectingLeaves()
        {
            LoadPlugin();
            JoinMeeting();

            // One user remaining keeps the client running; only an empty user list leads to
            // leaving.
            Plugin.UserDisconnected(Users(false));
            Assert.True(ClientRunning());

            Plugin.UserDisconnected(Users());
            Assert.Equal("Leaving the meeting...", Toasts.Last());
            WaitFor(() => Elements().Any(e => e.Name == "Design review"));
            Assert.False(ClientRunning());
        }

        [Fact]
        public void PresentingSharesAndBringsTheHubBackAndTheLastPresenterStoppingUnshares()
        {
            LoadPlugin();
            // Presenting starts before the join, so the join itself must share (SendWMCommand
            // 1002) and must not make the background transparent.
            Plugin.UserPresentationStart(Users(true));
            JoinMeeting();
            Assert.Contains("SendWMCommand(0, 1002)", windowCalls.ToString());
            Assert.DoesNotContain(true, Transparency);

            // One of the remaining users still presents, so nothing changes; with no presenter
            // left, the next call turns transparency on and clears HubIsPresenting.
            Plugin.UserPresentationEnd(Users(true, false));
            Assert.DoesNotContain(true, Transparency);

            Plugin.UserPresentationEnd(Users(false));
            Assert.True(Transparency.Last());
            Assert.False(Plugin.HubIsPresenting);

            Plugin.UserPresentationStart(Users(true));
            Assert.False(Transparency.Last());
            // Presenting again sends a second 1002 command and turns transparency back off.
            Assert.Equal(2, windowCalls.ToString().Split('\n').Count(l => l.StartsWith("SendWMCommand(0, 1002)")));
        }
    }
}
