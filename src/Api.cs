/*
 * Wraps a Webex-style XML API. Each public method builds a serv:message request as a string, with
 * a securityContext header from GetSecurityContextNode, and posts it through MakeAPIRequest. That
 * call returns a parsed XmlDocument, or an empty one plus an error message. Callers then register
 * namespace prefixes, ask CheckForSuccess whether serv:result is SUCCESS, and read fields with
 * XPath. GetUpcomingMeetings calls isHubAttending for each meeting in its time window, which
 * records HubAttendeeID. DeleteMeetingAttendee falls back to that ID, so it depends on an earlier
 * meeting lookup.
 */
using System;
using System.Collections.Generic;
using Intel.BCP.Utils.Services;
using WebexPlugin.Models;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;
using System.IO;

namespace WebexPlugin
{
    /// <summary>
    /// Responsible for making API calls and parsing responses
    /// </summary>
    public class Api
    {
        private readonly ILoggingService loggingService;
        private readonly Settings settings;
        /// <summary>
        /// Endpoint URL, filled from settings.api_url on the first MakeAPIRequest and reused
        /// afterwards. CertificateValidationHandler compares each request's URI against it, so it
        /// must be set before any TLS handshake.
        /// </summary>
        private string url;
        private readonly Version sslVersion = new Version("3.1");
        public Api(Settings plugin_settings, ILoggingService loggingService)
        {
            this.loggingService = loggingService;
            this.settings = plugin_settings;
        }
        /// <summary>
        /// Attendee ID of the hub in the most recent meeting where isHubAttending found it. It
        /// keeps its last value (null at first) when later meetings lack the hub, and
        /// DeleteMeetingAttendee uses it as a default.
        /// </summary>
        private string HubAttendeeID { get; set; }
        /// <summary>
        /// Returns meetings that are running or about to start. The server is asked for meetings
        /// starting between 12 hours ago and 5 minutes from now, and each is then filtered locally.
        /// On transport or API failure the list is empty; errMsg carries only the transport error,
        /// not the server's reason.
        /// </summary>
        public List<WebexMeeting> GetUpcomingMeetings(out string errMsg)
        {
            List<WebexMeeting> meetings = new List<WebexMeeting>();
            errMsg = string.Empty;
            string reason = string.Empty;

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xsi:schemaLocation=\"http://www.webex.com/schemas/2002/06/service http://www.webex.com/schemas/2002/06/service/service.xsd\">\r\n");
            sb.Append("<header>\r\n");
            sb.Append(GetSecurityContextNode(null));
            sb.Append("</header>\r\n");
            sb.Append("<body>\r\n");
            sb.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.meeting.LstsummaryMeeting\">\r\n");
            sb.Append("<dateScope>\r\n");
            // en-US culture makes the custom pattern use slash separators whatever the machine
            // culture is. Times are local clock time from DateTime.Now.
            sb.AppendFormat("<startDateStart>{0}</startDateStart>\r\n", DateTime.Now.Subtract(new TimeSpan(12, 0, 0)).ToString("MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US")));
            sb.AppendFormat("<startDateEnd>{0}</startDateEnd>\r\n", DateTime.Now.AddMinutes(5).ToString("MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US")));
            sb.Append("</dateScope>\r\n");
            sb.Append("<listControl>\r\n");
            // Only the first 100 matches, starting at record 1, are requested and no further pages
            // are fetched, so meetings beyond 100 in the window are not seen.
            sb.AppendFormat("<startFrom >{0}</startFrom>\r\n", 1);
            sb.AppendFormat("<maximumNum>{0}</maximumNum>\r\n", 100);
            sb.AppendFormat("<listMethod>{0}</listMethod>\r\n", "OR");
            sb.Append("</listControl>\r\n");
            sb.Append("<order>\r\n");
            // Sort keys apply in sequence: host ID, then start time, then conference name, all
            // ascending. The returned list keeps this order, minus the meetings that are filtered
            // out.
            sb.AppendFormat("<orderBy>{0}</orderBy>\r\n", "HOSTWEBEXID");
            sb.AppendFormat("<orderAD>{0}</orderAD>\r\n", "ASC");
            sb.AppendFormat("<orderBy>{0}</orderBy>\r\n", "STARTTIME");
            sb.AppendFormat("<orderAD>{0}</orderAD>\r\n", "ASC");
            sb.AppendFormat("<orderBy>{0}</orderBy>\r\n", "CONFNAME");
            sb.AppendFormat("<orderAD>{0}</orderAD>\r\n", "ASC");
            sb.Append("</order>\r\n");
            sb.Append("</bodyContent>\r\n");
            sb.Append("</body>\r\n");
            sb.Append("</serv:message>\r\n");
            XmlDocument response = MakeAPIRequest(sb.ToString(), out errMsg);

            // Prefixes are registered on the response's own NameTable before any prefixed XPath is
            // used. This also works on the empty document returned after a failed request.
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            nsmgr.AddNamespace("com", "http://www.webex.com/schemas/2002/06/common");
            nsmgr.AddNamespace("meet", "http://www.webex.com/schemas/2002/06/service/meeting");
            nsmgr.AddNamespace("att", "http://www.webex.com/schemas/2002/06/service/attendee");

            // All three checks must pass: CheckForSuccess fails on an empty document, errMsg
            // reports transport errors, and reason holds the server's failure text.
            if (CheckForSuccess(response, nsmgr, out reason) && String.IsNullOrEmpty(errMsg) && String.IsNullOrEmpty(reason))
            {
                XmlNodeList nodelist = response.SelectNodes("//meet:meeting", nsmgr);
                foreach (XmlNode currNode in nodelist)
                {
                    WebexMeeting meeting = new WebexMeeting();
                    // These reads are unguarded. A meeting element missing any of them, or with a
                    // non-numeric or out-of-Int16 meetingType, timeZoneID or duration, throws out
                    // of the method instead of skipping that meeting.
                    meeting.MeetingKey = currNode.SelectSingleNode("meet:meetingKey", nsmgr).InnerText;
                    meeting.ConfName = currNode.SelectSingleNode("meet:confName", nsmgr).InnerText;
                    meeting.MeetingType = Convert.ToInt16(currNode.SelectSingleNode("meet:meetingType", nsmgr).InnerText);
                    meeting.HostWebExID = currNode.SelectSingleNode("meet:hostWebExID", nsmgr).InnerText;
                    meeting.OtherHostWebExID = currNode.SelectSingleNode("meet:otherHostWebExID", nsmgr).InnerText;
                    meeting.TimeZoneID = Convert.ToInt16(currNode.SelectSingleNode("meet:timeZoneID", nsmgr).InnerText);
                    meeting.TimeZone = currNode.SelectSingleNode("meet:timeZone", nsmgr).InnerText;
                    meeting.Status = currNode.SelectSingleNode("meet:status", nsmgr).InnerText;
                    meeting.StartDate = currNode.SelectSingleNode("meet:startDate", nsmgr).InnerText;
                    meeting.Duration = Convert.ToInt16(currNode.SelectSingleNode("meet:duration", nsmgr).InnerText);
                    // Only the exact lowercase text "true" counts; anything else, including
                    // "True", gives false.
                    meeting.HostJoined = currNode.SelectSingleNode("meet:hostJoined", nsmgr).InnerText == "true" ? true : false;
                    meeting.ParticipantsJoined = currNode.SelectSingleNode("meet:participantsJoined", nsmgr).InnerText == "true" ? true : false;
                    // Keeps meetings whose StartTime minus 5 minutes is at or before now and whose
                    // EndTime is at or after now. At 14:00, a meeting starting at 14:04 is kept
                    // (13:59 <= 14:00). A meeting with an EndTime of 13:30 is dropped even though
                    // the server returned it.
                    if (meeting.StartTime.Subtract(new TimeSpan(0, 5, 0)) <= DateTime.Now && meeting.EndTime >= DateTime.Now)
                    {
                        // Costs one extra API call per meeting that passes the time filter, and
                        // may set HubAttendeeID as a side effect.
                        meeting.IsHubAttending = isHubAttending(meeting.MeetingKey);
                        meetings.Add(meeting);
                    }
                }
            }

            return meetings;
        }
        /// <summary>
        /// Fetches a meeting by key with a GetMeeting request and maps each meet:attendee element
        /// to an Attendee. Returns an empty list on transport or API failure; errMsg carries only
        /// the transport error.
        /// </summary>
        public List<Attendee> GetMeetingAttendees(string meetingID, out string errMsg)
        {
            List<Attendee> attendees = new List<Attendee>();
            errMsg = String.Empty;
            string err = string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xsi:schemaLocation=\"http://www.webex.com/schemas/2002/06/service http://www.webex.com/schemas/2002/06/service/service.xsd\">\r\n");
            sb.Append("<header>\r\n");
            sb.Append(GetSecurityContextNode(null));
            sb.Append("</header>\r\n");
            sb.Append("<body>\r\n");
            sb.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.meeting.GetMeeting\">\r\n");
            sb.AppendFormat("<meetingKey>{0}</meetingKey>\r\n", meetingID);
            sb.Append("</bodyContent>\r\n");
            sb.Append("</body>\r\n");
            sb.Append("</serv:message>\r\n");
            string request = sb.ToString();
            XmlDocument response = MakeAPIRequest(request, out errMsg);
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            nsmgr.AddNamespace("com", "http://www.webex.com/schemas/2002/06/common");
            nsmgr.AddNamespace("meet", "http://www.webex.com/schemas/2002/06/service/meeting");
            nsmgr.AddNamespace("att", "http://www.webex.com/schemas/2002/06/service/attendee");

            if (CheckForSuccess(response, nsmgr, out err) && String.IsNullOrEmpty(errMsg) && String.IsNullOrEmpty(err))
            {
                XmlNodeList nodelist = response.SelectNodes("//meet:attendee", nsmgr);
                foreach (XmlNode currNode in nodelist)
                {
                    Attendee attendee = new Attendee();
                    Person person = new Person();
                    AttendeeStatus attendeeStatus = new AttendeeStatus();
                    var phoneList = new List<string>();
                    // Each com:phones element under the person becomes one entry. Phones keeps its
                    // default when there are none, rather than being set to an empty list.
                    foreach (XmlNode phone in currNode.SelectNodes("att:person/com:phones", nsmgr))
                    {
                        string phoneNumber = phone.InnerText;
                        phoneList.Add(phoneNumber);
                    }
                    if (phoneList.Count > 0)
                        person.Phones = phoneList;
                    // Email is the only attendee field read without a guard, so an attendee
                    // lacking att:person/com:email throws out of the method. isHubAttending
                    // dereferences Email directly.
                    person.Email = currNode.SelectSingleNode("att:person/com:email", nsmgr).InnerText;
                    // Each optional field has its own try block. A missing element makes
                    // SelectSingleNode return null and InnerText throw, and a non-numeric ID makes
                    // Convert.ToInt16 throw. Either way only that field keeps its default, and
                    // parsing continues.
                    try
                    {
                        person.Type = currNode.SelectSingleNode("att:person/com:type", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        person.Name = currNode.SelectSingleNode("att:person/com:name", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    attendee.Person = person;
                    try
                    {
                        attendee.ContactID = currNode.SelectSingleNode("att:contactID", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.JoinStatus = currNode.SelectSingleNode("att:joinStatus", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.MeetingKey = currNode.SelectSingleNode("att:meetingKey", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.SessionKey = currNode.SelectSingleNode("att:sessionKey", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.Language = currNode.SelectSingleNode("att:language", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.Role = currNode.SelectSingleNode("att:role", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.Locale = currNode.SelectSingleNode("att:locale", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.TimeZoneID = Convert.ToInt16(currNode.SelectSingleNode("att:timeZoneID", nsmgr).InnerText);
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.LanguageID = Convert.ToInt16(currNode.SelectSingleNode("att:languageID", nsmgr).InnerText);
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        // This value becomes HubAttendeeID when the email matches the hub, and is
                        // later sent as attendeeID by DeleteMeetingAttendee.
                        attendee.AttendeeID = currNode.SelectSingleNode("att:attendeeId", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    try
                    {
                        attendee.ConfID = currNode.SelectSingleNode("att:confId", nsmgr).InnerText;
                    }
                    catch (Exception e)
                    { }
                    attendees.Add(attendee);
                }
            }

            return attendees;
        }
        /// <summary>
        /// Sends the same GetMeeting request as GetMeetingAttendees but returns the whole response
        /// as an XML string. Returns an empty string when the transport or the API reports failure.
        /// </summary>
        public string GetMeeting(string meetingID, out string errMsg)
        {
            string meeting = string.Empty;
            errMsg = String.Empty;
            string err = string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xsi:schemaLocation=\"http://www.webex.com/schemas/2002/06/service http://www.webex.com/schemas/2002/06/service/service.xsd\">\r\n");
            sb.Append("<header>\r\n");
            sb.Append(GetSecurityContextNode(null));
            sb.Append("</header>\r\n");
            sb.Append("<body>\r\n");
            sb.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.meeting.GetMeeting\">\r\n");
            sb.AppendFormat("<meetingKey>{0}</meetingKey>\r\n", meetingID);
            sb.Append("</bodyContent>\r\n");
            sb.Append("</body>\r\n");
            sb.Append("</serv:message>\r\n");
            string request = sb.ToString();
            XmlDocument response = MakeAPIRequest(request, out errMsg);
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            nsmgr.AddNamespace("com", "http://www.webex.com/schemas/2002/06/common");
            nsmgr.AddNamespace("meet", "http://www.webex.com/schemas/2002/06/service/meeting");
            nsmgr.AddNamespace("att", "http://www.webex.com/schemas/2002/06/service/attendee");

            if (CheckForSuccess(response, nsmgr, out err) && String.IsNullOrEmpty(errMsg) && String.IsNullOrEmpty(err))
            {
                foreach (XmlNode currNode in response.SelectNodes("//meet:attendees", nsmgr))
                {
                }
                // OuterXml of the document includes the XML declaration and the full serv:message
                // envelope, not just the meeting body.
                meeting = response.OuterXml;
            }

            return meeting;
        }

        /// <summary>
        /// Requests an attendee join URL, sending meetingID as sessionKey with a fixed attendee
        /// display name. Returns an empty string on failure. If the call succeeds but
        /// meet:joinMeetingURL is absent, the null node makes this method throw.
        /// </summary>
        public string GetMeetingJoinUrl(string meetingID, out string errMsg)
        {
            string joinUrl = string.Empty;
            errMsg = String.Empty;
            string err = string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xsi:schemaLocation=\"http://www.webex.com/schemas/2002/06/service http://www.webex.com/schemas/2002/06/service/service.xsd\">\r\n");
            sb.Append("<header>\r\n");
            sb.Append(GetSecurityContextNode(null));
            sb.Append("</header>\r\n");
            sb.Append("<body>\r\n");
            sb.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.meeting.GetjoinurlMeeting\">\r\n");
            sb.AppendFormat("<sessionKey>{0}</sessionKey>\r\n", meetingID);
            sb.AppendFormat("<attendeeName>{0}</attendeeName>\r\n", "Unite Hub");
            sb.Append("</bodyContent>\r\n");
            sb.Append("</body>\r\n");
            sb.Append("</serv:message>\r\n");
            string request = sb.ToString();
            XmlDocument response = MakeAPIRequest(request, out errMsg);
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            nsmgr.AddNamespace("com", "http://www.webex.com/schemas/2002/06/common");
            nsmgr.AddNamespace("meet", "http://www.webex.com/schemas/2002/06/service/meeting");
            nsmgr.AddNamespace("att", "http://www.webex.com/schemas/2002/06/service/attendee");

            if (CheckForSuccess(response, nsmgr, out err) && String.IsNullOrEmpty(errMsg) && String.IsNullOrEmpty(err))
            {
                joinUrl = response.SelectSingleNode("//meet:joinMeetingURL", nsmgr).InnerText;
            }

            return joinUrl;
        }

        /// <summary>
        /// Gets the host start URL and, when GetUniteAppHandle finds a window, appends two
        /// parameters joined by %26, the URL-encoded ampersand. For a returned URL U and handle
        /// 65552 the result is U + "%26AH=65552%26AS=AppView".
        /// </summary>
        public string GetMeetingHostUrl(string meetingID, out string errMsg)
        {
            string hostUrl = string.Empty;
            errMsg = String.Empty;
            string err = string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\" xsi:schemaLocation=\"http://www.webex.com/schemas/2002/06/service http://www.webex.com/schemas/2002/06/service/service.xsd\">\r\n");
            sb.Append("<header>\r\n");
            sb.Append(GetSecurityContextNode(null));
            sb.Append("</header>\r\n");
            sb.Append("<body>\r\n");
            sb.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.meeting.GethosturlMeeting\">\r\n");
            sb.AppendFormat("<sessionKey>{0}</sessionKey>\r\n", meetingID);
            sb.Append("</bodyContent>\r\n");
            sb.Append("</body>\r\n");
            sb.Append("</serv:message>\r\n");
            string request = sb.ToString();
            XmlDocument response = MakeAPIRequest(request, out errMsg);
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            nsmgr.AddNamespace("com", "http://www.webex.com/schemas/2002/06/common");
            nsmgr.AddNamespace("meet", "http://www.webex.com/schemas/2002/06/service/meeting");
            nsmgr.AddNamespace("att", "http://www.webex.com/schemas/2002/06/service/attendee");

            if (CheckForSuccess(response, nsmgr, out err))
            {
                if (String.IsNullOrEmpty(errMsg) && String.IsNullOrEmpty(err))
                {
                    hostUrl = response.SelectSingleNode("//meet:hostMeetingURL", nsmgr).InnerText;
                }
                // The handle is added only inside the success branch, so a failed call still
                // returns an empty string. The h > 0 test excludes the IntPtr.Zero returned when
                // no window matched.
                IntPtr handle = GetUniteAppHandle();
                int h = handle.ToInt32();
                if (h > 0)
                    hostUrl = hostUrl + "%26AH=" + h + "%26AS=AppView";
            }
            return hostUrl;
        }
        /// <summary>
        /// Removes an attendee by ID. A null or empty attendeeID falls back to HubAttendeeID, which
        /// exists only after GetUpcomingMeetings has found the hub. If both are empty, the request
        /// is sent with an empty attendeeID element and the server decides. Only CheckForSuccess is
        /// returned, so a transport error shows as false, with its text in errMsg.
        /// </summary>
        public bool DeleteMeetingAttendee(string attendeeID, out string errMsg)
        {
            if (String.IsNullOrEmpty(attendeeID) && !String.IsNullOrEmpty(HubAttendeeID))
            {
                attendeeID = HubAttendeeID;
            }
            errMsg = String.Empty;
            string err = string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            sb.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\">\r\n");
            sb.Append("<header>\r\n");
            sb.Append(GetSecurityContextNode(null));
            sb.Append("</header>\r\n");
            sb.Append("<body>\r\n");
            sb.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.attendee.DelMeetingAttendee\">\r\n");
            sb.AppendFormat("<attendeeID>{0}</attendeeID>\r\n", attendeeID);
            sb.Append("</bodyContent>\r\n");
            sb.Append("</body>\r\n");
            sb.Append("</serv:message>\r\n");
            XmlDocument response = MakeAPIRequest(sb.ToString(), out errMsg);
            // Only serv is registered because CheckForSuccess queries nothing but serv:result and
            // serv:reason.
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            return CheckForSuccess(response, nsmgr, out err);
        }
        /// <summary>
        /// Authenticates with the credentials passed in rather than those in settings. Returns true
        /// only when serv:result is SUCCESS. Transport errors and the server's reason are logged by
        /// the helpers but not returned.
        /// </summary>
        public bool TestConnection(string user, string password, string siteName, string email)
        {
            string errMsg = string.Empty;
            string err = string.Empty;
            StringBuilder request = new StringBuilder();
            request.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            request.Append("<serv:message xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:serv=\"http://www.webex.com/schemas/2002/06/service\">\r\n");
            request.Append("<header>\r\n");
            // This overload writes siteName before webExID and password, unlike the settings-based
            // overload.
            request.Append(GetSecurityContextNode(user, password, siteName, email));
            request.Append("</header>\r\n");
            request.Append("<body>\r\n");
            request.Append("<bodyContent xsi:type=\"java:com.webex.service.binding.user.AuthenticateUser\">\r\n");
            request.Append("</bodyContent>\r\n");
            request.Append("</body>\r\n");
            request.Append("</serv:message>");
            XmlDocument response = MakeAPIRequest(request.ToString(), out errMsg);
            var nsmgr = new XmlNamespaceManager(response.NameTable);
            nsmgr.AddNamespace("serv", "http://www.webex.com/schemas/2002/06/service");
            bool success = CheckForSuccess(response, nsmgr, out err);
            loggingService.DebugLog("Test Connection Success: " + success.ToString());
            return success;
        }
        /// <summary>
        /// Posts the XML as a UTF-8 body and parses the reply. Exceptions from URL setup,
        /// connecting, certificate rejection, reading or LoadXml are caught: errMsg gets the
        /// message and the returned document is empty. That empty document makes CheckForSuccess
        /// return false with a navigation error. The result is never null.
        /// </summary>
        private XmlDocument MakeAPIRequest(string xmlRequest, out string errMsg)
        {

            // The password element is masked before logging. The lazy .*? with Singleline matches
            // across line breaks and stops at the first closing tag, so each password element is
            // replaced separately.
            loggingService.DebugLog("Webex API request: " + Regex.Replace(xmlRequest ?? string.Empty, "<password>.*?</password>", "<password>***</password>", RegexOptions.Singleline));
            XmlDocument response = new XmlDocument();
            errMsg = string.Empty;
            try
            {
                // The URL is read only once, so a later change to settings.api_url is not picked
                // up by this instance.
                if (String.IsNullOrEmpty(url))
                {
                    url = settings.api_url;
                }
                // WebRequest.Create throws for a null or malformed URL; the catch below handles
                // that like any other failure.
                HttpWebRequest requestObject = (HttpWebRequest)WebRequest.Create(url);
                requestObject.Method = "POST";
                requestObject.ContentType = "application/x-www-form-urlencoded";
                // The callback is set on this request only, so it does not change certificate
                // checking for other requests in the process.
                requestObject.ServerCertificateValidationCallback = CertificateValidationHandler;

                byte[] requestbytes = System.Text.Encoding.UTF8.GetBytes(xmlRequest);
                // ContentLength is the UTF-8 byte count, not the character count. The two differ
                // whenever the request contains non-ASCII text.
                requestObject.ContentLength = requestbytes.Length;
                loggingService.DebugLog("*****  About to connect, I hope the cert validation logs are written.  *****");
                using (var requestStream = requestObject.GetRequestStream())
                {
                    requestStream.Write(requestbytes, 0, requestbytes.Length);
                    requestStream.Close();
                }

                loggingService.DebugLog("*****  Connected, I hope the cert validation logs are written.  *****");

                string responseString;

                // GetResponse throws WebException for error HTTP statuses, so the body of an error
                // response is never parsed.
                using (var responseObject = requestObject.GetResponse())
                {
                    using (var stream = responseObject.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            responseString = sr.ReadToEnd();
                            sr.Close();
                        }
                        stream.Close();
                    }
                    responseObject.Close();
                }
                loggingService.DebugLog("Server response: " + responseString);
                // LoadXml throws on a body that is not well-formed XML, leaving response empty and
                // errMsg set.
                response.LoadXml(responseString);
            }
            catch (Exception e)
            {
                loggingService.DebugLog("Make API request failed: " + e);
                loggingService.DebugLog("URL: " + url);
                errMsg = e.Message;
            }
            return response;
        }
        /// <summary>
        /// Scans running processes and returns the main window handle of the first one, in
        /// enumeration order, whose title contains the fixed substring; returns IntPtr.Zero when
        /// none does. Processes without a main window have an empty title and do not match.
        /// </summary>
        public IntPtr GetUniteAppHandle()
        {
            IntPtr handle = IntPtr.Zero;
            foreach (Process pList in Process.GetProcesses())
            {
                if (pList.MainWindowTitle.Contains("Unite"))
                {
                    handle = pList.MainWindowHandle;
                    break;
                }
            }
            return handle;
        }
        /// <summary>
        /// Reads the first serv:result anywhere in the document and returns true only for the
        /// exact, case-sensitive text SUCCESS; otherwise err gets the serv:reason text. A missing
        /// result or reason node, as in the empty document from a failed request, throws inside the
        /// try. err then becomes a "Failed to navigate xml" message and false is returned.
        /// </summary>
        private bool CheckForSuccess(XmlDocument xml, XmlNamespaceManager nsmgr, out string err)
        {
            err = String.Empty;
            bool success = false;
            try
            {
                XmlNode resultNode = xml.SelectSingleNode("//serv:result", nsmgr);
                loggingService.DebugLog("CheckForSuccess innnertext: " + resultNode.InnerText);
                if (resultNode.InnerText != "SUCCESS")
                {
                    XmlNode errorNode = xml.SelectSingleNode("//serv:reason", nsmgr);
                    err = errorNode.InnerText;
                    loggingService.DebugLog("No success message returned. ErrorNode: " + err);
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception e)
            {
                loggingService.DebugLog("CheckForSuccess exception: " + e);
                err = "Failed to navigate xml. " + e.Message;
            }
            return success;
        }
        /// <summary>
        /// Builds the securityContext header from settings.username, settings.ClearPassword and
        /// settings.site_name. The email element is added only when email is non-empty, and every
        /// caller here passes null. Values are inserted as raw text, so they must not contain XML
        /// markup characters.
        /// </summary>
        private string GetSecurityContextNode(string email)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<securityContext>\r\n<webExID>{0}</webExID>\r\n<password>{1}</password>\r\n<siteName>{2}</siteName>\r\n", settings.username, settings.ClearPassword, settings.site_name);
            if (!String.IsNullOrEmpty(email))
            {
                sb.AppendFormat("<email>{0}</email>\r\n", email);
            }
            sb.Append("</securityContext>\r\n");
            return sb.ToString();
        }
        /// <summary>
        /// Builds the same header from explicit arguments for TestConnection. The {2} placeholder
        /// comes first, so siteName is written before webExID.
        /// </summary>
        private string GetSecurityContextNode(string userName, string password, string siteName, string email)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<securityContext>\r\n<siteName>{2}</siteName>\r\n<webExID>{0}</webExID>\r\n<password>{1}</password>\r\n", userName, password, siteName);
            if (!String.IsNullOrEmpty(email))
            {
                sb.AppendFormat("<email>{0}</email>\r\n", email);
            }
            sb.Append("</securityContext>\r\n");
            return sb.ToString();
        }
        /// <summary>
        /// Fetches the meeting's attendees and returns true at the first whose email equals
        /// settings.hub_email, ignoring case by lowercasing both, and stores that attendee's ID in
        /// HubAttendeeID. Returns false on a transport error or when no email matches, leaving
        /// HubAttendeeID unchanged.
        /// </summary>
        private bool isHubAttending(string meetingID)
        {
            string err = string.Empty;
            string hubEmail = settings.hub_email;
            List<Attendee> attendees = GetMeetingAttendees(meetingID, out err);
            if (String.IsNullOrEmpty(err))
            {
                foreach (Attendee attendee in attendees)
                {
                    if (attendee.Person.Email.ToLower() == hubEmail.ToLower())
                    {
                        HubAttendeeID = attendee.AttendeeID;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Runs during the TLS handshake of each request made in MakeAPIRequest. It accepts only
        /// when the sender is an HttpWebRequest whose RequestUri equals the URI built from the
        /// cached url, and ValidationCertificateCallBack reports no errors. Every other case
        /// returns false, so the connection fails and MakeAPIRequest catches the exception.
        /// </summary>
        private bool CertificateValidationHandler(object sender, X509Certificate Certificate, X509Chain Chain, SslPolicyErrors sslPolicyErrors)
        {
            var request = sender as HttpWebRequest;
            if (request != null)
            {
                loggingService.DebugLog("The request URI is: " + request.RequestUri.ToString());
                loggingService.DebugLog("My URI is: " + url);
                if (request.RequestUri == new Uri(url))
                {
                    loggingService.DebugLog("This request is for my URI. Checking SSL.");
                    return ValidationCertificateCallBack(sender, Certificate, Chain, sslPolicyErrors);

                }
            }
            return false;
        }
        /// <summary>
        /// Accepts only when the platform's own chain and name checks report SslPolicyErrors.None;
        /// any flag rejects. Enum.GetName returns null for combined flags, so the log line then
        /// shows no name.
        /// </summary>
        private bool ValidationCertificateCallBack(object sender, X509Certificate Certificate, X509Chain Chain, SslPolicyErrors sslPolicyErrors)
        {
            loggingService.DebugLog("SSL Errors: " + Enum.GetName(typeof(SslPolicyErrors), sslPolicyErrors));

            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            return false;
        }
    }
}
