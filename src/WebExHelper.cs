/*
 * Drives a running WebEx client on behalf of a host app: a System.Threading.Timer polls the WebEx
 * Api for upcoming meetings, and a WebExWatcher reports when WebEx starts, stops or changes
 * windows. Meeting state lives in isInMeeting, which moves through NotInMeeting, JoiningMeeting,
 * InMeeting and LeavingMeeting and raises InMeetingStatusChanged on each real change; the meeting
 * list raises MeetingListChanged only when its contents differ. ApplySettings must run before
 * polling, Join or the API getters have an Api and settings to use. Join launches a browser on a
 * meeting URL, and either the watcher's running signal or a 10 second fail-safe then ends that
 * start process. Leave, Share and Unshare send menu commands to the WebEx root window and answer
 * its dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using WebexPlugin.Models;
using Intel.BCP.Utils.Services;
using WindowHelperDllWrapper;

namespace WebexPlugin
{
    public class WebExHelper
    {
        /// <summary>
        /// Raised from the isInMeeting setter, so it fires on whatever thread changed the status,
        /// including timer threads.
        /// </summary>
        public EventHandler InMeetingStatusChanged;
        /// <summary>
        /// Raised inside the meeting-list lock, so handlers that read Meetings re-enter the same
        /// Monitor without blocking.
        /// </summary>
        public EventHandler MeetingListChanged;

        /// <summary>
        /// Win32 ShowWindow commands passed to ShowWindowAsync: 0 hides the window, 3 maximizes it.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_MAXIMIZE = 3;

        private Api _webExApi;
        private ILoggingService loggingService;
        private WebExWatcher _webExWatcher;
        private Models.Settings _mySettings;
        private Timer _checkForMeetingsTimer;
        /// <summary>
        /// Static, so every WebExHelper instance shares one lock over its meeting list.
        /// </summary>
        private static readonly object _meetingListLocker = new object();
        /// <summary>
        /// One minute between polls; the first poll runs as soon as ApplySettings starts the timer.
        /// </summary>
        private TimeSpan _checkForMeetingsEvery = new TimeSpan(0, 1, 0);

        private WebExMeetingStatus _isInMeeting = WebExMeetingStatus.NotInMeeting;

        /// <summary>
        /// Browser process started by Join; while it or its stopper timer is non-null, Join refuses
        /// to start another.
        /// </summary>
        private Process _meetingStartProcess;
        private Timer _meetingStartProcessStopper;
        /// <summary>
        /// Last state asked for through MakeWebExFullScreen or HideWebEx, reapplied whenever the
        /// WebEx root window changes.
        /// </summary>
        private bool _desiredFullScreenState = false;

        public WebExMeetingStatus isInMeeting
        {
            get { return _isInMeeting; }
            // Assigning the current value again is ignored, so listeners see one event per
            // transition rather than one per assignment.
            private set
            {
                if (value != _isInMeeting)
                {
                    _isInMeeting = value;
                    InMeetingStatusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private List<WebexMeeting> _meetings;

        public List<WebexMeeting> Meetings
        {
            // Lazily creates the list so callers never get null, which also leaves the setter a
            // non-null list to compare against.
            get
            {
                lock (_meetingListLocker)
                {
                    if (_meetings == null)
                    {
                        _meetings = new List<WebexMeeting>();
                    }
                    return _meetings;
                }
            }
            // Compares element by element with Equals in order, so the same meetings in a
            // different order count as a change; GetMeetingsThread sorts before assigning for this
            // reason.
            private set
            {
                lock (_meetingListLocker)
                {
                    bool same = true;

                    if (value.Count == _meetings.Count)
                    {
                        for (int i = 0; i < value.Count; i++)
                        {
                            if (!value[i].Equals(_meetings[i]))
                            {
                                same = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        same = false;
                    }

                    if (!same)
                    {
                        _meetings = value;
                    }

                    if (!same)
                    {
                        MeetingListChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are attached before MonitorWebEx starts, so no running or window event from the
        /// watcher arrives unhandled.
        /// </summary>
        public WebExHelper(ILoggingService loggingService)
        {
            this.loggingService = loggingService;

            _webExWatcher = new WebExWatcher(loggingService);
            _webExWatcher.OnWebExRunning += WebExRunningHandler;
            _webExWatcher.WindowChanged += _webExWatcher_WindowChanged;
            _webExWatcher.MonitorWebEx();
        }

        /// <summary>
        /// We are catching if EITHER the WebEx Process being watched OR the meeting list have changed in the Context from the Published event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _webExWatcher_WindowChanged(object sender, EventArgs e)
        {
            // Ignores window changes unless WebEx's main window title equals the expected root
            // title, then reapplies the last requested full-screen or hidden state; any exception
            // is dropped so the watcher's event never fails.
            if (sender is WebExWatcher)
            {
                WebExWatcher watcher = (WebExWatcher)sender;

                if (watcher.WebExProcess != null)
                {
                    try
                    {
                        if (watcher.WebExProcess.MainWindowTitle == _webExWatcher.WidList.RootWindowTitle)
                        {
                            if (_desiredFullScreenState)
                            {
                                fullWebEx();
                            }
                            else
                            {
                                hideWebEx();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A running WebEx means the join succeeded, so the browser launcher is ended before
        /// switching to InMeeting; WebEx going away always returns to NotInMeeting, which also lets
        /// Leave skip its kill step.
        /// </summary>
        public void WebExRunningHandler(bool isRunning)
        {
            if (isRunning)
            {
                StopMeetingStartProcess();
                isInMeeting = WebExMeetingStatus.InMeeting;
            }
            else
            {
                isInMeeting = WebExMeetingStatus.NotInMeeting;
            }
        }

        /// <summary>
        /// Builds a new Api from the settings and restarts polling with a due time of zero, so one
        /// poll happens right away and then every minute.
        /// </summary>
        public void ApplySettings(Models.Settings Settings)
        {
            _mySettings = Settings;
            _webExApi = new Api(_mySettings, loggingService);

            // Reapplying settings restarts polling with them; the watcher keeps running.
            if (_checkForMeetingsTimer != null)
            {
                _checkForMeetingsTimer.Dispose();
                _checkForMeetingsTimer = null;
            }

            if (_checkForMeetingsTimer == null)
            {
                _checkForMeetingsTimer = new Timer(GetMeetingsThread, null, TimeSpan.Zero, _checkForMeetingsEvery);
            }
        }

        /// <summary>
        /// Clears the settings, so Join must not be called again until ApplySettings runs.
        /// </summary>
        public void Stop()
        {
            if (_checkForMeetingsTimer != null)
            {
                _checkForMeetingsTimer.Dispose();
                _checkForMeetingsTimer = null;
            }

            _webExWatcher.StopMonitoringWebEx();
            _mySettings = null;
        }

        /// <summary>
        /// Runs on a timer thread or, through GetMeetings, on the caller's; the API call happens
        /// outside the lock and only the merge into Meetings is serialized.
        /// </summary>
        private void GetMeetingsThread(Object state = null)
        {
            try
            {
                loggingService.DebugLog("Checking for Meetings.", null);
                List<WebexMeeting> tempMeetingList = null;

                if (_webExApi != null)
                {
                    var message = string.Empty;
                    tempMeetingList = _webExApi.GetUpcomingMeetings(out message);

                    if (string.IsNullOrEmpty(message) == false)
                    {
                        loggingService.Log("Error calling WebEx API to get meetings: " + message, null);
                    }
                }

                // Reading Meetings here creates the list if needed before the setter compares
                // against it, and ToArray gives a snapshot to loop over.
                lock (_meetingListLocker)
                {
                    // Keep meetings until we get a valid response.
                    foreach (WebexMeeting oldMeeting in Meetings.ToArray())
                    {
                        // A meeting the API no longer lists is kept only while it is marked
                        // INPROGRESS and now falls within its window widened by five minutes
                        // before start; for a 10:00 to 11:00 meeting polled at 9:57, 9:55 <= 9:57
                        // and 11:00 >= 9:57, so it is re-added with status SAVED.
                        if (!tempMeetingList.Exists(x => x.MeetingKey == oldMeeting.MeetingKey))
                        {
                            // Old Meetings that are still in progress are kept.
                            if (oldMeeting.Status == "INPROGRESS")
                            {
                                if (oldMeeting.StartTime.Subtract(new TimeSpan(0, 5, 0)) <= DateTime.Now &&
                                    oldMeeting.EndTime >= DateTime.Now)
                                {
                                    WebexMeeting updatedMeeting = oldMeeting;
                                    updatedMeeting.Status = "SAVED";
                                    tempMeetingList.Add(updatedMeeting);
                                }
                            }
                        }
                    }

                    // Sort new meeting list.
                    tempMeetingList.Sort();
                    // If different update, this also updates the UI.
                    Meetings = tempMeetingList;
                }

                loggingService.DebugLog("Finished checking for Meetings.", null);
            }
            catch (Exception e)
            {
                loggingService.Log("Error updating meeting list: ", e);
            }
        }

        /// <summary>
        /// Only one join can be pending: it needs NotInMeeting and no start process or stopper
        /// timer left from an earlier attempt.
        /// </summary>
        public void Join(string MeetingId)
        {
            if (isInMeeting == WebExMeetingStatus.NotInMeeting && _meetingStartProcessStopper == null && _meetingStartProcess == null)
            {
                isInMeeting = WebExMeetingStatus.JoiningMeeting;

                string MeetingUrl;
                string message = string.Empty;

                // An unknown meeting key sets the status back to NotInMeeting, so listeners see
                // JoiningMeeting and then NotInMeeting.
                WebexMeeting MeetingToJoin = Meetings.Find(x => x.MeetingKey == MeetingId);

                if (MeetingToJoin != null)
                {
                    isInMeeting = WebExMeetingStatus.JoiningMeeting;

                    // The host URL is used when the meeting's host ID equals the configured
                    // username, otherwise the attendee join URL.
                    if (MeetingToJoin.HostWebExID == _mySettings.username)
                    {
                        MeetingUrl = _webExApi.GetMeetingHostUrl(MeetingId, out message);
                    }
                    else
                    {
                        MeetingUrl = _webExApi.GetMeetingJoinUrl(MeetingId, out message);
                    }

                    _meetingStartProcess = Process.Start("IExplore.exe", MeetingUrl);
                    // A one-shot timer: 10000 ms due time and an infinite period, so
                    // MeetingStartProcessFailSafe runs once unless the timer is disposed first.
                    _meetingStartProcessStopper = new Timer(MeetingStartProcessFailSafe, null, 10000, Timeout.Infinite);
                }
                else
                {
                    isInMeeting = WebExMeetingStatus.NotInMeeting;
                }
            }
        }

        /// <summary>
        /// Ends the launcher whether or not the join worked; status falls back to NotInMeeting only
        /// if WebExRunningHandler has not already moved it to InMeeting during the 10 seconds.
        /// </summary>
        public void MeetingStartProcessFailSafe(Object o)
        {
            // Afer 10 seconds, try to kill the process that spawned from our _meetingStartProcess if it's still running.
            StopMeetingStartProcess();

            // Get rid of the starter timer.
            if (_meetingStartProcessStopper != null)
            {
                _meetingStartProcessStopper.Dispose();
                _meetingStartProcessStopper = null;
            }

            if (isInMeeting == WebExMeetingStatus.JoiningMeeting)
            {
                isInMeeting = WebExMeetingStatus.NotInMeeting;
            }
        }

        /// <summary>
        /// Uses a WMI query for iexplore.exe processes whose parent is the launcher, kills each,
        /// then the launcher itself; any failure is treated as already exited, and the reference is
        /// cleared in every case so Join can run again.
        /// </summary>
        public void StopMeetingStartProcess()
        {
            if (_meetingStartProcess != null)
            {
                try
                {
                    using (ManagementObjectSearcher MyProcesses = new ManagementObjectSearcher("Select * from Win32_Process Where parentProcessID = " + _meetingStartProcess.Id + " AND Caption = 'iexplore.exe'"))
                    using (ManagementObjectCollection children = MyProcesses.Get())
                    {
                        foreach (ManagementObject proc in children)
                        {
                            try
                            {
                                Process.GetProcessById(System.Convert.ToInt32(proc["ProcessId"])).Kill();
                            }
                            catch (Exception)
                            {
                                // Assume already killed.
                            }
                        }
                    }
                    _meetingStartProcess.Kill();
                }
                catch (Exception)
                {
                    // Assume already killed.
                }
                _meetingStartProcess = null;
            }
        }

        /// <summary>
        /// Only acts from InMeeting. The leave menu command and the dialog answer each swallow
        /// their own exception, so the third step always runs.
        /// </summary>
        public async Task Leave()
        {
            // Close the HGpc from within WebEx seems to close our connection to the Unite App and we cannot reconnect easily.
            // This unfortunately means that we must close WebEx each time we leave the meeting.
            if (isInMeeting == WebExMeetingStatus.InMeeting)
            {
                isInMeeting = WebExMeetingStatus.LeavingMeeting;

                // Leave Meeting from webex menu system via API.
                try
                {
                    loggingService.DebugLog("WebEx Helper trying to Leave the Meeting.", null);
                    WMCommandHelper.SendWMCommand(GetWebExRootWindowHandle(), _webExWatcher.WidList.LeaveMenuID);
                }
                catch (Exception e)
                {
                    loggingService.DebugLog("Failed SendWMCommand for Leave: " + e.ToString(), null);
                }

                // If we have left the meeting, the API stops functioning so rely on the MeetingStatus Observer for Unite to trigger us leaving the meeting.
                // Because this is async (and may block) it may take a while for the Leave event to be triggered by Unite or the click will happen too late.
                try
                {
                    await _webExWatcher.WidList.WebExUiAutomation.AnswerLeaveDialog();
                    loggingService.DebugLog("WebEx Helper should have left the meeting by now. ", null);
                }
                catch (Exception e)
                {
                    loggingService.DebugLog("Failed clicking dialog for Leave: " + e.ToString(), null);
                }

                // The Leave event does not seem to be sent if you are repeatedly connecting disconnecting so we may have to kill the process here.
                if (isInMeeting == WebExMeetingStatus.LeavingMeeting)
                {
                    KillWebexProcess();
                }
            }
        }

        /// <summary>
        /// Looks up the top-level window by the root class and title the watcher's list holds; the
        /// handle is looked up again on each call instead of kept.
        /// </summary>
        private IntPtr GetWebExRootWindowHandle()
        {
            return WMCommandHelper.FindWindowHandle(IntPtr.Zero, IntPtr.Zero, _webExWatcher.WidList.RootWindowClass, _webExWatcher.WidList.RootWindowTitle);
        }

        /// <summary>
        /// Sends the share menu command, then answers the share dialog; either step can fail and be
        /// logged without stopping the other.
        /// </summary>
        public void Share()
        {
            // This should happen automatically from the listener in Unite.
            if (isInMeeting == WebExMeetingStatus.InMeeting)
            {
                try
                {
                    loggingService.DebugLog("WebEx Helper trying to share desktop.", null);
                    WMCommandHelper.SendWMCommand(GetWebExRootWindowHandle(), _webExWatcher.WidList.ShareMenuID);
                }
                catch (Exception e)
                {
                    loggingService.DebugLog("Failed WMCommand for Share: " + e.ToString(), null);
                }

                try
                {
                    _webExWatcher.WidList.WebExUiAutomation.AnswerShareDialog();
                    loggingService.DebugLog("WebEx Helper should have shared desktop by now.", null);
                }
                catch (Exception e)
                {
                    loggingService.DebugLog("Failed clicking 2nd stare dialog: " + e.ToString(), null);
                }
            }
        }

        /// <summary>
        /// The unshare command goes to a child of the root window found by the unshare window
        /// class, and is sent only while the watcher reports sharing.
        /// </summary>
        public void Unshare()
        {
            // This should happen automatically from the listener in Unite.
            if (isInMeeting == WebExMeetingStatus.InMeeting)
            {
                try
                {
                    loggingService.DebugLog("WebEx Helper trying to Unshare.", null);

                    if (_webExWatcher.IsSharing)
                    {
                        WMCommandHelper.SendWMCommand(WMCommandHelper.FindWindowHandle(GetWebExRootWindowHandle(), IntPtr.Zero, _webExWatcher.WidList.UnShareWindowClass, string.Empty), _webExWatcher.WidList.UshareMenuID);
                        loggingService.DebugLog("WebEx Helper should have unshared.", null);
                    }
                    else
                    {
                        loggingService.DebugLog("WebEx Helper is not sharing so nothing to do.", null);
                    }
                }
                catch (Exception e)
                {
                    loggingService.DebugLog("Failed WMCommand for Unshare: " + e.ToString(), null);
                }
            }
        }

        /// <summary>
        /// Runs one poll on the calling thread, in addition to the timer's schedule.
        /// </summary>
        public void GetMeetings()
        {
            GetMeetingsThread();
        }

        /// <summary>
        /// Records the wish first so later window changes keep WebEx maximized, then applies it now
        /// if the process is known.
        /// </summary>
        public void MakeWebExFullScreen()
        {
            _desiredFullScreenState = true;
            fullWebEx();
        }
        
        /// <summary>
        /// Brings the root window to the foreground before maximizing it; does nothing while the
        /// watcher has no WebEx process.
        /// </summary>
        private void fullWebEx()
        {
            if (_webExWatcher.WebExProcess != null)
            {
                IntPtr ptr = GetWebExRootWindowHandle();
                WindowHelper.SetForegroundWindow(ptr); // Put it into the foreground layer.
                WindowHelper.ShowWindowAsync(ptr, SW_MAXIMIZE);
            }
        }

        /// <summary>
        /// Records the hidden state so later window changes hide WebEx again, then hides it now if
        /// the process is known.
        /// </summary>
        public void HideWebEx()
        {
            _desiredFullScreenState = false;
            hideWebEx();
        }
        private void hideWebEx()
        {
            if (_webExWatcher.WebExProcess != null)
            {
                WindowHelper.ShowWindowAsync(GetWebExRootWindowHandle(), SW_HIDE);
            }
        }

        public void KillWebexProcess()
        {
            _webExWatcher.KillWebExProcess();
        }

        /// <summary>
        /// Goes through the isInMeeting setter, so an actual change raises InMeetingStatusChanged.
        /// </summary>
        public void SetIsInMeeting(WebExMeetingStatus status)
        {
            isInMeeting = status;
        }

        public WebExMeetingStatus GetIsInMeeting()
        {
            return isInMeeting;
        }

        public Models.Settings GetMySettings()
        {
            return _mySettings;
        }

        public Api GetWebExApi()
        {
            return _webExApi;
        }

        public Process GetMeetingStartProcess()
        {
            return _meetingStartProcess;
        }

        /// <summary>
        /// Replacing or clearing this changes what Join's guard and StopMeetingStartProcess act on.
        /// </summary>
        public void SetMeetingStartProcess(Process process)
        {
            _meetingStartProcess = process;
        }

        public Timer GetCheckForMeetingsTimer()
        {
            return _checkForMeetingsTimer;
        }

        /// <summary>
        /// Join refuses to start while this holds a timer, so tests or callers setting it control
        /// that guard.
        /// </summary>
        public void SetMeetingStartProcessStopper(Timer timer)
        {
            _meetingStartProcessStopper = timer;
        }

        public Timer GetMeetingStartProcessStopper()
        {
            return _meetingStartProcessStopper;
        }

        public bool GetDesiredFullScreenState()
        {
            return _desiredFullScreenState;
        }
    }
}
