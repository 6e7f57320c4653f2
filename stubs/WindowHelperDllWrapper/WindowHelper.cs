// Stand-in for the Windows window system: there are no windows here, so no window is ever found
// and no call takes effect; each call is written to standard error.
using System;

namespace WindowHelperDllWrapper
{
    public static class WMCommandHelper
    {
        public static IntPtr FindWindowHandle(IntPtr parent, IntPtr childAfter, string className, string windowTitle)
        {
            Console.Error.WriteLine("FindWindowHandle({0}, {1}, \"{2}\", \"{3}\"): no window", parent, childAfter, className, windowTitle);
            return IntPtr.Zero;
        }

        public static bool SendWMCommand(IntPtr window, int commandId)
        {
            Console.Error.WriteLine("SendWMCommand({0}, {1})", window, commandId);
            return false;
        }
    }

    public static class WindowHelper
    {
        public static bool SetForegroundWindow(IntPtr window)
        {
            Console.Error.WriteLine("SetForegroundWindow({0})", window);
            return false;
        }

        public static bool ShowWindowAsync(IntPtr window, int showCommand)
        {
            Console.Error.WriteLine("ShowWindowAsync({0}, {1})", window, showCommand);
            return false;
        }
    }
}
