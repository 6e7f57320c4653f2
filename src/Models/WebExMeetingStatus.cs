namespace WebexPlugin.Models
{
    /// <summary>
    /// Where the hub stands with the conferencing client.
    /// </summary>
    public enum WebExMeetingStatus
    {
        none,
        NotInMeeting,
        JoiningMeeting,
        InMeeting,
        LeavingMeeting
    }
}
