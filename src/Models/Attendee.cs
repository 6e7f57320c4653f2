/*
 * Carries one attendee's record as plain settable values, with the attendee's own name, email,
 * phones and type held in a separate Person; nothing here checks or converts them.
 */
namespace WebexPlugin.Models
{
    /// <summary>
    /// One attendee of a meeting, as the service lists it.
    /// </summary>
    public class Attendee
    {
        public Person Person { get; set; }
        public string ContactID { get; set; }
        public string JoinStatus { get; set; }
        public string MeetingKey { get; set; }
        public string SessionKey { get; set; }
        public string Language { get; set; }
        public string Role { get; set; }
        public string Locale { get; set; }
        public int TimeZoneID { get; set; }
        public int LanguageID { get; set; }
        public string AttendeeID { get; set; }
        public string ConfID { get; set; }
    }
}
