namespace WebexPlugin
{
    /// <summary>
    /// The conferencing client's window classes and title, the menu command ids that the helper
    /// sends to its root window, and the UI Automation that answers its dialogs. The window
    /// classes, title and ids are placeholders that no client here can confirm.
    /// </summary>
    public class WidList
    {
        public string RootWindowClass { get; } = "MeetingRootWindow";
        public string RootWindowTitle { get; } = "Meeting";
        public string UnShareWindowClass { get; } = "SharingControlBar";
        public int LeaveMenuID { get; } = 1001;
        public int ShareMenuID { get; } = 1002;
        public int UshareMenuID { get; } = 1003;
        public IWebExUiAutomation WebExUiAutomation { get; }

        public WidList(IWebExUiAutomation webExUiAutomation)
        {
            WebExUiAutomation = webExUiAutomation;
        }
    }
}
