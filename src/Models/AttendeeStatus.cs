namespace WebexPlugin.Models
{
    /// <summary>
    /// An attendee's status; nothing reads or sets any of it yet.
    /// </summary>
    public class AttendeeStatus
    {
    }
}
