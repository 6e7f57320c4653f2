// Stand-in for the hub's logging service: it hands each message to its subscribers, debug
// messages only to those that asked for them.
using System;

namespace Intel.BCP.Utils.Services
{
    public class LoggingServiceEventArgs : EventArgs
    {
        public string Message { get; set; }
        public object OtherInfo { get; set; }
    }

    public interface ILoggingService
    {
        void SubscribeToLogEvent(EventHandler<LoggingServiceEventArgs> handler, bool includeDebug);
        void Log(string message, object otherInfo = null);
        void DebugLog(string message, object otherInfo = null);
    }

    public class LoggingService : ILoggingService
    {
        private event EventHandler<LoggingServiceEventArgs> LogEvent;
        private event EventHandler<LoggingServiceEventArgs> DebugLogEvent;

        public void SubscribeToLogEvent(EventHandler<LoggingServiceEventArgs> handler, bool includeDebug)
        {
            LogEvent += handler;
            if (includeDebug)
            {
                DebugLogEvent += handler;
            }
        }

        public void Log(string message, object otherInfo = null)
        {
            LogEvent?.Invoke(this, new LoggingServiceEventArgs { Message = message, OtherInfo = otherInfo });
        }

        public void DebugLog(string message, object otherInfo = null)
        {
            DebugLogEvent?.Invoke(this, new LoggingServiceEventArgs { Message = message, OtherInfo = otherInfo });
        }
    }
}
