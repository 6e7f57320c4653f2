/*
 * Runs the Api client against the XML meeting service that TestBase starts for each test. The
 * tests cover listing meetings, lookups for one meeting, the credential check, deleting an
 * attendee and failures. Every test builds its Api from the settings file on disk, so the results
 * follow the meetings file the service loaded and whatever settings the test last wrote.
 */
using System.Linq;
using Intel.BCP.Utils.Services;
using WebexPlugin.Models;
using Xunit;

namespace WebexPlugin.Tests
{
    public class ApiTests : TestBase
    {
        /// <summary>
        /// Settings are read from disk on each call, so a test that rewrites the settings file
        /// first gets an Api built on the new values.
        /// </summary>
        private Api NewApi()
        {
            return new Api(Settings.Load(), new LoggingService());
        }

        [Fact]
        public void UpcomingMeetingsAreTheRunningOnesWithTheHubsAttendance()
        {
            string errMsg;
            var meetings = NewApi().GetUpcomingMeetings(out errMsg);

            Assert.Equal(string.Empty, errMsg);
            // Three meetings come back in key order, including one the hub is not attending; the
            // flags on the next line show the hub attends only the first and third.
            Assert.Equal(new[] { "1001", "1002", "1003" }, meetings.Select(m => m.MeetingKey));
            Assert.Equal(new[] { true, false, true }, meetings.Select(m => m.IsHubAttending));
        }

        [Fact]
        public void MeetingCallsAnswerForTheMeeting()
        {
            var api = NewApi();
            string errMsg;

            Assert.Equal(Service.Url + "join?meeting=1001", api.GetMeetingJoinUrl("1001", out errMsg));
            Assert.Equal(Service.Url + "host?meeting=1003", api.GetMeetingHostUrl("1003", out errMsg));
            Assert.Contains("alice@example.com", api.GetMeeting("1001", out errMsg));
            var attendees = api.GetMeetingAttendees("1001", out errMsg);
            Assert.Equal(new[] { "5001", "5002" }, attendees.Select(a => a.AttendeeID));
            Assert.Equal(HubEmail, attendees[1].Person.Email);
            // An unknown meeting key yields an empty string rather than throwing.
            Assert.Equal(string.Empty, api.GetMeeting("9999", out errMsg));
        }

        [Fact]
        public void TestConnectionChecksTheCredentials()
        {
            var api = NewApi();

            Assert.True(api.TestConnection("roomhub", SitePassword, "meetingsite", HubEmail));
            Assert.False(api.TestConnection("roomhub", "wrong", "meetingsite", HubEmail));
        }

        [Fact]
        public void DeletingTheHubsAttendeeEndsItsAttendance()
        {
            var api = NewApi();
            string errMsg;
            // The deletions follow a first listing, and the final assertion checks that a fresh
            // listing then reports no meeting where the hub attends.
            api.GetUpcomingMeetings(out errMsg);

            // An empty attendee ID is reported as success, while the unknown ID 9999 is reported
            // as failure.
            Assert.True(api.DeleteMeetingAttendee(string.Empty, out errMsg));
            Assert.True(api.DeleteMeetingAttendee("5002", out errMsg));
            Assert.False(api.DeleteMeetingAttendee("9999", out errMsg));

            Assert.All(api.GetUpcomingMeetings(out errMsg), m => Assert.False(m.IsHubAttending));
        }

        [Fact]
        public void AnUnreachableOrRefusingServiceGivesNoMeetings()
        {
            string errMsg;
            // Nothing normally listens on loopback port 1, so the call fails, returns an empty
            // list and fills errMsg.
            WriteSettings("http://127.0.0.1:1/", HubEmail);
            Assert.Empty(NewApi().GetUpcomingMeetings(out errMsg));
            Assert.NotEmpty(errMsg);

            var settings = Settings.Load();
            settings.api_url = Service.Url;
            // With the right URL but a site name the service refuses, the result is still an empty
            // list; errMsg is not checked here.
            settings.site_name = "othersite";
            Assert.Empty(new Api(settings, new LoggingService()).GetUpcomingMeetings(out errMsg));
        }
    }
}
