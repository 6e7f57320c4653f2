/*
 * Polls for a process named atmgr on a thread-pool timer, keeps the first match in WebExProcess,
 * and turns differences between polls into events. Events run on the timer thread while the poll
 * lock is held. IsSharing and KillWebExProcess act on whatever the last poll found.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Intel.BCP.Utils.Services;
using WindowHelperDllWrapper;

namespace WebexPlugin
{
    /// <summary>
    /// Watches for the conferencing client's process, polling about once a second. Raises
    /// OnWebExRunning(true) when the client appears, OnWebExRunning(false) when it is gone, and
    /// WindowChanged when its main window changes.
    /// </summary>
    public class WebExWatcher : IWebExWatcher
    {
        private const string WebExProcessName = "atmgr";
        private const int PollEveryMilliseconds = 1000;

        public event Action<bool> OnWebExRunning;
        public event EventHandler WindowChanged;

        private readonly ILoggingService loggingService;
        private readonly object _pollLocker = new object();
        private Timer _pollTimer;
        /// <summary>
        /// Last main window handle seen; zero until one is seen and again after the process goes,
        /// so a reappearing client with a window raises WindowChanged once more.
        /// </summary>
        private IntPtr _mainWindowHandle = IntPtr.Zero;

        public Process WebExProcess { get; private set; }
        public WidList WidList { get; }

        /// <summary>
        /// True while the client's sharing window is open under its root window.
        /// </summary>
        public bool IsSharing
        {
            get
            {
                if (WebExProcess == null)
                {
                    return false;
                }
                IntPtr root = WMCommandHelper.FindWindowHandle(IntPtr.Zero, IntPtr.Zero, WidList.RootWindowClass, WidList.RootWindowTitle);
                return root != IntPtr.Zero && WMCommandHelper.FindWindowHandle(root, IntPtr.Zero, WidList.UnShareWindowClass, string.Empty) != IntPtr.Zero;
            }
        }

        public WebExWatcher(ILoggingService loggingService)
        {
            this.loggingService = loggingService;
            WidList = new WidList(new WebExUiAutomation(loggingService, this));
        }

        public void MonitorWebEx()
        {
            if (_pollTimer == null)
            {
                // Due time 0 runs the first poll at once; a second call while monitoring keeps the
                // existing timer.
                _pollTimer = new Timer(Poll, null, 0, PollEveryMilliseconds);
            }
        }

        public void StopMonitoringWebEx()
        {
            if (_pollTimer != null)
            {
                // Dispose does not wait for a poll already running, so one last poll, and its
                // events, may still follow.
                _pollTimer.Dispose();
                _pollTimer = null;
            }
        }

        public void KillWebExProcess()
        {
            try
            {
                // Kill throws if the process has already exited or cannot be ended; that is
                // logged, not rethrown.
                WebExProcess?.Kill();
            }
            catch (Exception e)
            {
                loggingService.Log("Could not kill the WebEx process: ", e);
            }
        }

        /// <summary>
        /// A poll that finds the previous one still running is skipped.
        /// </summary>
        private void Poll(object state)
        {
            if (!Monitor.TryEnter(_pollLocker))
            {
                return;
            }
            try
            {
                bool wasRunning = WebExProcess != null;
                // WebExProcess gets a new Process object on every poll, even while the client
                // keeps running.
                WebExProcess = Process.GetProcessesByName(WebExProcessName).FirstOrDefault();
                if (WebExProcess == null)
                {
                    _mainWindowHandle = IntPtr.Zero;
                    if (wasRunning)
                    {
                        loggingService.DebugLog("WebEx process is gone.");
                        OnWebExRunning?.Invoke(false);
                    }
                    return;
                }

                if (!wasRunning)
                {
                    loggingService.DebugLog("WebEx process found: " + WebExProcess.Id);
                    OnWebExRunning?.Invoke(true);
                }
                // The first poll that finds the process also raises WindowChanged when the handle
                // is nonzero, since the stored handle starts at zero; a client with no main window
                // yet reads as zero and raises nothing.
                if (WebExProcess.MainWindowHandle != _mainWindowHandle)
                {
                    _mainWindowHandle = WebExProcess.MainWindowHandle;
                    WindowChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                loggingService.Log("Error watching the WebEx process: ", e);
            }
            finally
            {
                Monitor.Exit(_pollLocker);
            }
        }
    }
}
