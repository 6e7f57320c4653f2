/*
 * Holds a meeting as the service sends it and derives its start and end times from the text date
 * and the duration in minutes. StartTime is parsed anew on each read, so a bad StartDate fails
 * only when StartTime, EndTime or CompareTo runs, and sorting fails if any meeting has one.
 */
using System;
using System.Globalization;

namespace WebexPlugin.Models
{
    /// <summary>
    /// A meeting as the service lists it. Two meetings are equal when all their values are, and
    /// meetings sort by start time.
    /// </summary>
    public class WebexMeeting : IComparable<WebexMeeting>
    {
        public string MeetingKey { get; set; }
        public string ConfName { get; set; }
        public int MeetingType { get; set; }
        public string HostWebExID { get; set; }
        public string OtherHostWebExID { get; set; }
        public int TimeZoneID { get; set; }
        public string TimeZone { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// As the service sends it: "MM/dd/yyyy HH:mm:ss", en-US.
        /// </summary>
        public string StartDate { get; set; }
        /// <summary>
        /// In minutes.
        /// </summary>
        public int Duration { get; set; }
        public bool HostJoined { get; set; }
        public bool ParticipantsJoined { get; set; }
        public bool IsHubAttending { get; set; }

        public DateTime StartTime
        {
            // Exact en-US parse with a 24-hour HH; a StartDate in any other form throws
            // FormatException, and a null one throws ArgumentNullException.
            get { return DateTime.ParseExact(StartDate, "MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US")); }
        }

        public DateTime EndTime
        {
            // A Duration of 90 gives StartTime plus one hour thirty minutes.
            get { return StartTime.AddMinutes(Duration); }
        }

        public int CompareTo(WebexMeeting other)
        {
            return StartTime.CompareTo(other.StartTime);
        }

        public override bool Equals(object obj)
        {
            var other = obj as WebexMeeting;
            return other != null && MeetingKey == other.MeetingKey && ConfName == other.ConfName && MeetingType == other.MeetingType &&
                HostWebExID == other.HostWebExID && OtherHostWebExID == other.OtherHostWebExID && TimeZoneID == other.TimeZoneID &&
                TimeZone == other.TimeZone && Status == other.Status && StartDate == other.StartDate && Duration == other.Duration &&
                HostJoined == other.HostJoined && ParticipantsJoined == other.ParticipantsJoined && IsHubAttending == other.IsHubAttending;
        }

        public override int GetHashCode()
        {
            // Only MeetingKey feeds the hash, which stays consistent with Equals because equal
            // meetings share a key; a null key hashes like an empty one.
            return (MeetingKey ?? string.Empty).GetHashCode();
        }
    }
}
