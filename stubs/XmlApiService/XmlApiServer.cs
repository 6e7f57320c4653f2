// Stand-in for the conferencing service's XML API: a small server on 127.0.0.1 that answers the
// requests the plug-in's Api sends (list meetings in a date scope, get a meeting with its
// attendees, join URL, host URL, delete an attendee, authenticate) from the site user, meetings
// and attendees of its data file, whose start times are minutes from the server's start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace XmlApiService
{
    public class ServiceMeeting
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public DateTime Start { get; set; }
        public int Duration { get; set; }
        public List<ServiceAttendee> Attendees { get; set; }
    }

    public class ServiceAttendee
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class XmlApiServer : IDisposable
    {
        private static readonly XNamespace Serv = "http://www.webex.com/schemas/2002/06/service";
        private static readonly XNamespace Com = "http://www.webex.com/schemas/2002/06/common";
        private static readonly XNamespace Meet = "http://www.webex.com/schemas/2002/06/service/meeting";
        private static readonly XNamespace Att = "http://www.webex.com/schemas/2002/06/service/attendee";
        private const string DateFormat = "MM/dd/yyyy HH:mm:ss";
        private static readonly CultureInfo EnUs = new CultureInfo("en-US");

        private readonly HttpListener listener = new HttpListener();
        private readonly string siteName, siteUser, sitePassword;

        public string Url { get; }
        public List<ServiceMeeting> Meetings { get; }

        public XmlApiServer(string dataFile, int port)
        {
            var site = XElement.Load(dataFile);
            siteName = (string)site.Attribute("name");
            siteUser = (string)site.Attribute("user");
            sitePassword = (string)site.Attribute("password");
            var now = DateTime.Now;
            Meetings = site.Elements("meeting").Select(m => new ServiceMeeting
            {
                Key = (string)m.Attribute("key"),
                Name = (string)m.Attribute("name"),
                Host = (string)m.Attribute("host"),
                Start = now.AddMinutes((int)m.Attribute("start")),
                Duration = (int)m.Attribute("duration"),
                Attendees = m.Elements("attendee").Select(a => new ServiceAttendee { Id = (string)a.Attribute("id"), Name = (string)a.Attribute("name"), Email = (string)a.Attribute("email") }).ToList()
            }).ToList();
            // The real service is reached over HTTPS at the site's own host; this one listens on
            // plain HTTP on the loopback address only.
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string reply;
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        lock (Meetings)
                        {
                            reply = Answer(XDocument.Parse(reader.ReadToEnd()));
                        }
                    }
                }
                catch (Exception e)
                {
                    reply = Failure("Invalid request: " + e.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(XDocument request)
        {
            var security = request.Descendants("securityContext").Single();
            if ((string)security.Element("webExID") != siteUser || (string)security.Element("password") != sitePassword || (string)security.Element("siteName") != siteName)
            {
                return Failure("Authentication failed: unknown user, password or site");
            }
            var body = request.Descendants("bodyContent").Single();
            var type = (string)body.Attribute(XName.Get("type", "http://www.w3.org/2001/XMLSchema-instance"));
            var requestName = type.Substring(type.LastIndexOf('.') + 1);
            switch (requestName)
            {
                case "AuthenticateUser":
                    return Success();
                case "LstsummaryMeeting":
                    DateTime from, to;
                    if (!DateTime.TryParseExact((string)body.Descendants("startDateStart").Single(), DateFormat, EnUs, DateTimeStyles.None, out from) ||
                        !DateTime.TryParseExact((string)body.Descendants("startDateEnd").Single(), DateFormat, EnUs, DateTimeStyles.None, out to))
                    {
                        return Failure("Invalid date format in dateScope");
                    }
                    var maximum = (int?)body.Descendants("maximumNum").SingleOrDefault() ?? int.MaxValue;
                    return Success(Meetings.Where(m => m.Start >= from && m.Start <= to).Take(maximum).Select(m => MeetingElement(m)));
                case "GetMeeting":
                    var meeting = FindMeeting((string)body.Element("meetingKey"));
                    if (meeting == null)
                    {
                        return Failure("Meeting not found");
                    }
                    return Success(MeetingElement(meeting, new XElement(Meet + "participants", new XElement(Meet + "attendees", meeting.Attendees.Select(a =>
                        new XElement(Meet + "attendee",
                            new XElement(Att + "person", new XElement(Com + "name", a.Name), new XElement(Com + "email", a.Email)),
                            new XElement(Att + "meetingKey", meeting.Key),
                            new XElement(Att + "attendeeId", a.Id)))))));
                case "GetjoinurlMeeting":
                case "GethosturlMeeting":
                    var session = FindMeeting((string)body.Element("sessionKey"));
                    if (session == null)
                    {
                        return Failure("Meeting not found");
                    }
                    return requestName == "GetjoinurlMeeting"
                        ? Success(new XElement(Meet + "joinMeetingURL", Url + "join?meeting=" + session.Key))
                        : Success(new XElement(Meet + "hostMeetingURL", Url + "host?meeting=" + session.Key));
                case "DelMeetingAttendee":
                    var id = (string)body.Element("attendeeID");
                    if (Meetings.Sum(m => m.Attendees.RemoveAll(a => a.Id == id)) == 0)
                    {
                        return Failure("Attendee not found");
                    }
                    return Success();
                default:
                    return Failure("Unsupported request: " + type);
            }
        }

        private ServiceMeeting FindMeeting(string key)
        {
            return Meetings.FirstOrDefault(m => m.Key == key);
        }

        private static XElement MeetingElement(ServiceMeeting meeting, params object[] more)
        {
            var inProgress = meeting.Start <= DateTime.Now && DateTime.Now < meeting.Start.AddMinutes(meeting.Duration);
            // meetingType, timeZoneID, timeZone, hostJoined and participantsJoined are fixed here,
            // so hostJoined and participantsJoined read false even for a meeting in progress,
            // whereas the real service reports whether the host and attendees have joined.
            return new XElement(Meet + "meeting",
                new XElement(Meet + "meetingKey", meeting.Key),
                new XElement(Meet + "confName", meeting.Name),
                new XElement(Meet + "meetingType", 1),
                new XElement(Meet + "hostWebExID", meeting.Host),
                new XElement(Meet + "otherHostWebExID", meeting.Host),
                new XElement(Meet + "timeZoneID", 0),
                new XElement(Meet + "timeZone", "Local time"),
                new XElement(Meet + "status", inProgress ? "INPROGRESS" : "NOT_INPROGRESS"),
                new XElement(Meet + "startDate", meeting.Start.ToString(DateFormat, EnUs)),
                new XElement(Meet + "duration", meeting.Duration),
                new XElement(Meet + "hostJoined", false),
                new XElement(Meet + "participantsJoined", false),
                more);
        }

        private static string Success(params object[] content)
        {
            return Message("SUCCESS", null, content);
        }

        private static string Failure(string reason)
        {
            return Message("FAILURE", reason);
        }

        private static string Message(string result, string reason, params object[] content)
        {
            // A failure carries only a result and a reason; the real service also sends an
            // exceptionID with each failure.
            return new XElement(Serv + "message",
                new XAttribute(XNamespace.Xmlns + "serv", Serv), new XAttribute(XNamespace.Xmlns + "com", Com),
                new XAttribute(XNamespace.Xmlns + "meet", Meet), new XAttribute(XNamespace.Xmlns + "att", Att),
                new XElement(Serv + "header", new XElement(Serv + "response",
                    new XElement(Serv + "result", result),
                    reason == null ? null : new XElement(Serv + "reason", reason))),
                new XElement(Serv + "body", new XElement(Serv + "bodyContent", content))).ToString();
        }
    }
}
