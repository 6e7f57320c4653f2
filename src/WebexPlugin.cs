/*
 * Connects a Webex helper to the hub host as a plugin. Load reads the settings, creates the
 * helper, subscribes to its meeting-list and meeting-status events, and builds the first UI. Each
 * helper event rebuilds the hub text and the 16-slot button UI, then notifies the host. Clicks
 * from the host either leave the meeting or join the meeting whose key is stored in the clicked
 * element's Description. Presentation and user events share or unshare the screen and switch the
 * hub background between transparent and opaque.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows.Automation;

using Intel.CFC.Plugin;
using Intel.BCP.Utils.Services;
using WebexPlugin.Models;

namespace WebexPlugin
{
	public class WebexPlugin : CFCPlugin
	{
		/// <summary>
		/// Returned by GetPluginInfo, used as the pluginInfo of every UI built, and supplies the
		/// name prefix that MyLogMessage adds to forwarded log lines.
		/// </summary>
		private readonly PluginInfo info = new PluginInfo { Name = WebExStrings.WebexPlugin_Load_Webex_Plugin, Id = new Guid("67292450-0001-9999-5555-623456712345"), Description = WebExStrings.WebexPlugin_Plugin_Description, Company = WebExStrings.WebexPlugin_Plugin_Company, Copyright = WebExStrings.WebexPlugin_Plugin_Copyright };
		/// <summary>
		/// Starts as a default instance, so GetUI has a non-null value even before Load runs; Load
		/// replaces it only when Settings.Load succeeds.
		/// </summary>
		private Settings _settings = new Settings();
		/// <summary>
		/// Holds the UI built by the latest InitUI call. It is null when the status is none or
		/// unrecognised, or when the build threw. GetUI hands it out and UIElementEvent searches it
		/// to resolve clicks.
		/// </summary>
		private PluginUI _ui;


		private static byte[] _mainIcon = ResourceToBytes(new Uri("/WebexPlugin;component/Images/main_icon.png", UriKind.Relative));

		/// <summary>
		/// These shared static elements are reused in every UI built. Their ElementIds come from
		/// the constants below, which UIElementEvent matches by string. Status-only labels use
		/// Empty_id, so clicking them neither joins a meeting nor triggers a rebuild.
		/// </summary>
		private static PluginUIElement _joinButton = new PluginUIElement(new Guid(JoinButton_id), UIElementType.Label, WebExStrings.WebexPlugin__joinButton_Webex, "", ResourceToBytes(new Uri("/WebexPlugin;component/Images/join_icon.png", UriKind.Relative)));
		private static PluginUIElement _joiningButton = new PluginUIElement(new Guid(Empty_id), UIElementType.Label, WebExStrings.WebexPlugin__joiningButton_Joining, "", ResourceToBytes(new Uri("/WebexPlugin;component/Images/join_icon.png", UriKind.Relative)));
		private static PluginUIElement _noMeetingButton = new PluginUIElement(new Guid(Empty_id), UIElementType.Label, WebExStrings.WebexPlugin__noMeetingButton_No_Meeting, "", ResourceToBytes(new Uri("/WebexPlugin;component/images/nm_icon.png", UriKind.Relative)));
		private static PluginUIElement _errorLoadingButton = new PluginUIElement(new Guid(Empty_id), UIElementType.Label, WebExStrings.WebexPlugin__errorLoadingButton_Error, "", ResourceToBytes(new Uri("/WebexPlugin;component/images/nm_icon.png", UriKind.Relative)));
		private static PluginUIElement _endButton = new PluginUIElement(new Guid(LeaveButton_id), UIElementType.Label, WebExStrings.WebexPlugin__endButton_End_Meeting, "", ResourceToBytes(new Uri("/WebexPlugin;component/images/leave_icon.png", UriKind.Relative)));
		private static PluginUIElement _endingButton = new PluginUIElement(new Guid(Empty_id), UIElementType.Label, WebExStrings.WebexPlugin__endingButton_Ending, "", ResourceToBytes(new Uri("/WebexPlugin;component/images/leave_icon.png", UriKind.Relative)));
		private static PluginUIElement _mutedButton = new PluginUIElement(new Guid(UnMuteButton_id), UIElementType.Label, WebExStrings.WebexPlugin__mutedButton_Mute, "", ResourceToBytes(new Uri("/WebExPlugin;component/images/mic_icon.png", UriKind.Relative)));
		private static PluginUIElement _unmutedButton = new PluginUIElement(new Guid(MuteButton_id), UIElementType.Label, WebExStrings.WebexPlugin__unmutedButton_UnMute, "", ResourceToBytes(new Uri("/WebExPlugin;component/images/mute_icon.png", UriKind.Relative)));
		private static PluginUIElement _volumeUpButton = new PluginUIElement(new Guid(VolumeUp_id), UIElementType.Label, WebExStrings.WebexPlugin__volumeUpButton_Volume_Up, "", ResourceToBytes(new Uri("/WebExPlugin;component/images/volUp_icon.png", UriKind.Relative)));
		private static PluginUIElement _volumeDownButton = new PluginUIElement(new Guid(VolumeDown_id), UIElementType.Label, WebExStrings.WebexPlugin__volumeDownButton_Volume_Down, "", ResourceToBytes(new Uri("/WebExPlugin;component/images/volDown_icon.png", UriKind.Relative)));
		/// <summary>
		/// Filler with no text and no image; BlankUI puts this same instance into all 16 slots.
		/// </summary>
		private static PluginUIElement _blankButton = new PluginUIElement(new Guid(Empty_id), UIElementType.Label, string.Empty, string.Empty, null);

		private ILoggingService loggingService;
		/// <summary>
		/// Key of the meeting most recently joined by a click. InitUI keeps listing that meeting
		/// even when it is not marked IsHubAttending.
		/// </summary>
		private string _lastMeetingId = string.Empty;


		System.Threading.Timer _hubTextTimer;
		private string _hubText = string.Empty;
		public string HubText
		{
			get { return _hubText; }
			private set
			{
				loggingService.DebugLog("Request to set _hubText to: " + value + ". Current _hubText: " + _hubText);
				// Changes the text and notifies the host only when the value differs, so repeated
				// rebuilds that produce the same text raise no event.
				if (value != _hubText)
				{
					loggingService.DebugLog("Set _hubText to: " + value);
					_hubText = value;
					loggingService.DebugLog("_hubText: " + _hubText);
					FireHubTextUpdated();
				}
			}
        }
		/// <summary>
		/// Set true when a presentation starts and false in HandleLastPresenterStopped. When a
		/// meeting is entered, this flag decides between starting a share and making the hub
		/// transparent.
		/// </summary>
		public bool HubIsPresenting { get; private set; }

		#region Optional Member Objects of Plugin
		private const string STGID = "67202450-"; /* 8 Characters */
		private const string PLUGINID = "0001-"; /* 5 Characters = 13 */
		/// <summary>
		/// The 14-character prefix plus each 22-character suffix forms a 36-character hyphenated
		/// GUID string, e.g. JoinButton_id is "67202450-0001-0000-0000-000000000031". The strings
		/// are compared with Guid.ToString() output, which is lowercase, so they must stay
		/// lowercase to match.
		/// </summary>
		private const string GUID_PREFIX = STGID + PLUGINID;

		private const string JoinButton_id = GUID_PREFIX + "0000-0000-000000000031";
		private const string LeaveButton_id = GUID_PREFIX + "0000-0000-000000000032";
		private const string NoMeeting_id = GUID_PREFIX + "0000-0000-000000000035";
		private const string UnMuteButton_id = GUID_PREFIX + "0000-0000-000000000038";
		private const string MuteButton_id = GUID_PREFIX + "0000-0000-000000000041";
		private const string VolumeUp_id = GUID_PREFIX + "0000-0000-000000000044";
		private const string VolumeDown_id = GUID_PREFIX + "0000-0000-000000000047";
		/// <summary>
		/// UIElementEvent compares against this string to skip the UI rebuild.
		/// </summary>
		public const string Empty_id = "00000000-0000-0000-0001-000000000021";

		WebExHelper _webExHelper;
		#endregion


		public WebexPlugin()
		{
			// Only this constructor subscribes MyLogMessage. With the injected-service
			// constructor, log messages are not forwarded to the host's LogMessage.
			loggingService = new LoggingService();
			SetupLoggingService();
		}

		public WebexPlugin(ILoggingService loggingService)
		{
			this.loggingService = loggingService;
		}

		private void SetupLoggingService()
		{
			if (loggingService == null)
			{
				throw new Exception("logginService is null, this should never happen.");
			}
			loggingService.SubscribeToLogEvent(MyLogMessage, false);
		}

		/// <summary>
		/// Settings must load before the helper is created, because the helper is configured with
		/// them. Either failure returns early, leaving _ui null and, in the second case, the helper
		/// possibly unset.
		/// </summary>
		public override void Load()
		{
			try
			{
				_settings = Settings.Load();
				loggingService.Log("Webex settings loaded");
			}
			catch (Exception ex)
			{
				loggingService.Log("Error loading settings, cannot load Webex plugin: ", ex);
				return;
			}

			try
			{
				_webExHelper = new WebExHelper(loggingService);
				_webExHelper.MeetingListChanged += MeetingListChangedHandler;
				_webExHelper.InMeetingStatusChanged += InMeetingStatusChangedHandler; 
				_webExHelper.ApplySettings(_settings);
			}
			catch (Exception exc)
			{
				loggingService.Log("Error initializing the WebEx Helper, cannot load Webex plugin: : ", exc);
				return;
			}

			#region init

			// Builds _ui from the helper's current status without raising FireUIUpdated; later
			// rebuilds go through UpdateUI.
			InitUI();
			#endregion

			loggingService.Log("Loaded");
		}

		public override void UnLoad()
		{
			try
			{
				if (_webExHelper != null)
				{
					// The helper is stopped before the timer is disposed. If either step throws,
					// the error is logged and the "Unloaded." message is skipped.
					_webExHelper.Stop();
				}

				if (_hubTextTimer != null)
				{
					_hubTextTimer.Dispose();
				}
			}
			catch (Exception ex)
			{
				loggingService.Log("Failed while unloading: ", ex);
				return;
			}

			loggingService.Log("Unloaded.");
		}

		private void InMeetingStatusChangedHandler(object sender, EventArgs e)
		{
			loggingService.DebugLog("InMeeting Status Changed.");
			if (sender is WebExHelper)
			{
				WebExHelper helper = (WebExHelper)sender;


				// The status checks are separate ifs rather than a switch. LeavingMeeting
				// therefore both shows the leaving toast and refreshes the meeting list while
				// restoring an opaque background.
				if (helper.isInMeeting == WebExMeetingStatus.InMeeting)
				{
					loggingService.DebugLog("InMeeting Status: In Meeting.");
					// On entering a meeting while the hub is already presenting, sharing starts at
					// once. Otherwise the hub goes transparent, and because the status is
					// InMeeting, FireHubTransparentFeature also makes Webex full screen.
					if (HubIsPresenting)
					{
						loggingService.DebugLog("HubIsPresenting. Trying to share in WebEx.");
						helper.Share();
					}
					else
					{
						loggingService.DebugLog("HubIsPresenting = false. Hiding Unite.");
						FireHubTransparentFeature(true);
					}
					
				}
				if (helper.isInMeeting == WebExMeetingStatus.JoiningMeeting)
				{
					ShowHubToast(WebExStrings.WebexPlugin_Toast_Joining, null, 15);
				}
				if (helper.isInMeeting == WebExMeetingStatus.LeavingMeeting)
				{
					ShowHubToast(WebExStrings.WebexPlugin_Toast_Leaving, null, 15);
				}
				if (helper.isInMeeting == WebExMeetingStatus.NotInMeeting || helper.isInMeeting == WebExMeetingStatus.LeavingMeeting)
                {
					_webExHelper.GetMeetings();
					FireHubTransparentFeature(false);
				}
			}
			// Runs for every status change, including from other senders, so the text and buttons
			// always reflect the helper's current state.
			InitHubText();
			UpdateUI();
		}

		private void MeetingListChangedHandler(object sender, EventArgs e)
		{
			loggingService.DebugLog("Meeting List Changed.");
			InitHubText();
			UpdateUI();
		}

		private void InitHubText()
		{
			string newHubText = string.Empty;
			loggingService.DebugLog("Building HubText.");
			try
			{
				// Only NotInMeeting can produce text; every other status leaves newHubText empty.
				// If an exception occurs, whatever was built so far is still assigned below.
				switch (_webExHelper.isInMeeting)
				{
					case WebExMeetingStatus.NotInMeeting:
						loggingService.DebugLog("Not in a meeting, let's see if we have meetings to show in HubText.");
						var metingList = _webExHelper.Meetings.ToArray();
						if (metingList.Length == 0)
						{
							loggingService.DebugLog("Nope");
						}
						else
						{
							loggingService.DebugLog("Got " + metingList.Length);
							foreach (WebexMeeting meeting in metingList)
							{
								loggingService.DebugLog("Title: " + meeting.ConfName + " - isHubAttending:" + meeting.IsHubAttending);
								if (meeting.IsHubAttending && string.IsNullOrEmpty(newHubText))
								{
									// Uses the first hub-attended meeting, e.g. ConfName "Standup"
									// from 9:00 to 9:15 gives "Standup 9:00 AM - 9:15 AM"; the
									// time format follows the current culture.
									newHubText = meeting.ConfName + " " + meeting.StartTime.ToShortTimeString() + " - " + meeting.EndTime.ToShortTimeString();
									break;
								}
							}
						}
						break;
					case WebExMeetingStatus.none:
						break;
					case WebExMeetingStatus.InMeeting:
					case WebExMeetingStatus.JoiningMeeting:
						newHubText = string.Empty;
						break;
					case WebExMeetingStatus.LeavingMeeting:
						break;
				}
			}
			catch (Exception ex)
			{
				loggingService.Log("Error creating Hub Text: ", ex);
			}
			loggingService.DebugLog("Setting HubText to: " + newHubText);
			HubText = newHubText;
		}

		private void UpdateUI()
		{
			// InitUI must run first so that _ui already holds the new layout when FireUIUpdated is
			// raised.
			InitUI();
			FireUIUpdated();
		}

		public PluginUI BlankUI()
		{
			PluginUI ui = null;
			try
			{
				// Builds one group of 16 blank slots that InitUI overwrites by index. If
				// construction throws, null is returned and InitUI leaves _ui null.
				ui = new PluginUI { pluginInfo = info, Groups = new List<PluginUIElementGroup>() };

				var elementGroup = new PluginUIElementGroup { GroupName = WebExStrings.WebexPlugin_Load_Webex_Plugin, Description = "", ImageBytes = _mainIcon, UIElements = new List<PluginUIElement>() };

				for (var i = 0; i < 16; i++)
				{
					elementGroup.UIElements.Add(_blankButton);
				}
				ui.Groups.Add(elementGroup);
			}
			catch (Exception ex)
			{
				loggingService.Log("Exception Making blank UI: ", ex);
			}

			return ui;
		}

		public void InitUI()
		{
			var ui = BlankUI();

			if (ui != null)
			{
				try
				{
					// Only slot 0 changes for in-meeting, joining and leaving states. The none
					// status and unrecognised values yield a null UI, so the host receives no
					// buttons.
					switch (_webExHelper.isInMeeting)
					{
						case WebExMeetingStatus.none:
							ui = null;
							break;
						case WebExMeetingStatus.InMeeting:
							ui.Groups[0].UIElements[0] = _endButton;
							break;
						case WebExMeetingStatus.JoiningMeeting:
							ui.Groups[0].UIElements[0] = _joiningButton;
							break;
						case WebExMeetingStatus.LeavingMeeting:
							ui.Groups[0].UIElements[0] = _endingButton;
							break;
						case WebExMeetingStatus.NotInMeeting:
							var metingList = _webExHelper.Meetings.ToArray();

							int count = 0;
							foreach(WebexMeeting meeting in metingList)
                            {
								// A meeting gets a slot when the hub attends it or it was the last
								// one joined. Each slot gets a fresh random ElementId, so a click
								// is resolved only against the _ui current at click time. The
								// meeting key travels in Description.
								if(meeting.IsHubAttending || _lastMeetingId == meeting.MeetingKey)
                                {
									var pluginEl = new PluginUIElement();
									pluginEl.ElementId = Guid.NewGuid();
									pluginEl.ElementType = UIElementType.Label;
									pluginEl.Description = meeting.MeetingKey;
									pluginEl.Name = meeting.ConfName;
									pluginEl.ImageBytes = _joinButton.ImageBytes;
									ui.Groups[0].UIElements[count] = pluginEl;
									count++;

								}

								// Checked after each meeting so no more than 16 slots are written;
								// a 17th qualifying meeting would otherwise index past slot 15.
								if(count >= 16)
                                {
									break;
                                }
							};
							// Example: five meetings with two qualifying fill slots 0 and 1 and
							// set IndicatorCount to 2. With none qualifying, slot 0 shows the
							// no-meeting label and the count is 0.
							if (count == 0)
							{
								ui.Groups[0].UIElements[0] = _noMeetingButton;

							}
							ui.Groups[0].IndicatorCount = count;
							break;
						default:
							ui = null;
							break;
					}
				}
				catch (Exception ex)
				{
					loggingService.Log("Error building UI: ", ex);
					ui = null;
				}
			}

			_ui = ui;
		}

		/*
		 * UI EVENT
		 * Handle click events from CFC and pass them to the Plugin
		 */

		public override void UIElementEvent(UIEventArgs e)
		{
			loggingService.DebugLog("Plugin Received UI Event: " + e.ElementId);
			// Only the leave id is handled directly. Any other id is looked up in the current _ui,
			// and a non-empty Description on the match is treated as a meeting key to join.
			switch (e.ElementId.ToString())
			{
				case LeaveButton_id:
					_webExHelper.Leave();
					break;
				default:
					PluginUIElement meeting = null;
					try
					{
						if (_ui != null)
						{
							
							foreach (PluginUIElementGroup uielem in _ui.Groups)
							{
								 meeting = uielem.UIElements.Find(y => y.ElementId == e.ElementId);
								if (meeting != null)
								{
									loggingService.DebugLog("Found the Click");
									break;
								}
							}
						}
					}
					catch (Exception ex)
					{
						loggingService.Log("Error getting the User's specific PluginUI: ", ex);
					}
					try
					{
						if (!string.IsNullOrEmpty(meeting.Description))
						{
							loggingService.DebugLog("Meeting ID: " + meeting.Description);
							_webExHelper.Join(meeting.Description);
							// Stored only after Join returns without throwing, so the rebuilt UI
							// keeps showing the meeting that was just joined.
							_lastMeetingId = meeting.Description;
						}
					}
					catch (Exception ex)
					{
						loggingService.Log("Error joining meeting from user specific calendar: ", ex);
					}
					break;
			}

			// Clicks on Empty_id elements cause no rebuild; every other click, including leave and
			// join, rebuilds and republishes the UI.
			if (e.ElementId.ToString() != Empty_id)
			{
				loggingService.DebugLog("Calling UpdateUI");
				UpdateUI();
			}
		}

		/*
		 * GET UI
		 * Respond to the request for the Plugin's UI
		 */

		public override PluginUI GetUI(UserEventArgs e)
		{
			// Returns null when no settings are set; otherwise returns the last built UI, which
			// may itself be null.
			if (_settings == null)
			{
				return null;
			}

			return _ui;
		}

		public void FireHubTransparentFeature(bool transparent)
		{
			// The host is told about transparency first. Webex is then resized only while in a
			// meeting, made full screen when transparent and hidden when opaque, with failures
			// logged rather than thrown.
			FireIsHubBackgroundTransparent(transparent);

			if (transparent)
			{
				//the hub is being unminimized, we need to maximize webex if it's in a meeting
				if (_webExHelper.isInMeeting == WebExMeetingStatus.InMeeting)
				{
					try
					{
						_webExHelper.MakeWebExFullScreen();
					}
					catch (Exception ex)
					{
						LogMessage("Unable to maximize WebEx: ", ex);
					}
				}
			}
			else
			{
				//the hub is being minimized, we need to minimize webex if it's in a meeting
				if (_webExHelper.isInMeeting == WebExMeetingStatus.InMeeting)
				{
					try
					{
						_webExHelper.HideWebEx();
					}
					catch (Exception ex)
					{
						LogMessage("Unable to minimize WebEx: ", ex);
					}
				}
			}
		}

		/*
		 * USER EVENTS...
		 * Respond to the various user events
		 */

		public override void UserConnected(UserEventArgs e)
		{
		}

		public override void UserDisconnected(UserEventArgs e)
		{
			// Acts only when the last user leaves during a meeting. Sharing stops before Leave
			// because HandleLastPresenterStopped acts only while the status is still InMeeting.
			if (e != null && e.CurrentUsers != null && e.CurrentUsers.Count == 0 && _webExHelper.isInMeeting == WebExMeetingStatus.InMeeting)
			{
				HandleLastPresenterStopped();
				_webExHelper.Leave();
			}
		}

		public override void UserPresentationStart(UserEventArgs e)
		{
			// The flag is set even outside a meeting, so a later transition to InMeeting starts
			// sharing from the status handler.
			HubIsPresenting = true;
			loggingService.DebugLog("User began Presenting");
			if (_webExHelper.isInMeeting == WebExMeetingStatus.InMeeting)
			{
				try
				{
					loggingService.DebugLog("Asking WebEx to Share");
					_webExHelper.Share();
				}
				catch (Exception ex)
				{
					loggingService.Log("Unable to start shaing.", ex);
				}

				//bring hub back in case the user set it to transparent during
				//blank screen...
				FireHubTransparentFeature(false);
			}
			loggingService.DebugLog("Finished UserPresentationStart method.");
		}

		public override void UserPresentationEnd(UserEventArgs e)
		{
			//if user is presenting, the current list will have at least 1 user with isPresenting = true
			bool IsHubPresenting = e.CurrentUsers.Exists(x => x.isPresenting == true);
			if (!IsHubPresenting)
			{
				HandleLastPresenterStopped();
			}

		}

		public void HandleLastPresenterStopped()
		{
			// Clears the flag in every case; unsharing and making the hub transparent happen only
			// while in a meeting.
			HubIsPresenting = false;
			if (_webExHelper.isInMeeting == WebExMeetingStatus.InMeeting)
			{
				try
				{
					_webExHelper.Unshare();
				}
				catch (Exception ex)
				{
					loggingService.Log("Unable to stop shaing.", ex);
				}
				FireHubTransparentFeature(true);
			}
		}

		public override PluginInfo GetPluginInfo()
		{
			return info;
		}

		public override string GetHubText()
		{
			loggingService.DebugLog("Returning HubText to Unite: " + HubText);
			return HubText;
		}

		private void MyLogMessage(object sender, LoggingServiceEventArgs e)
		{
			// OtherInfo is passed on as an exception only when it is one; otherwise null is
			// passed.
			LogMessage(info.Name+": "+e.Message, e.OtherInfo as Exception);
		}

		#region test hooks
		public void SetSettings(Settings settings)
		{
			_settings = settings;
		}


		/// <summary>
		/// Replaces the helper without attaching the MeetingListChanged or InMeetingStatusChanged
		/// handlers that Load attaches.
		/// </summary>
		public void SetWebexHelper(WebExHelper helper)
        {
			_webExHelper = helper;
        }

		public bool GetHubIsPresenting()
		{
			return HubIsPresenting;
		}

		public PluginUIElement GetJoiningButton()
		{
			return _joiningButton;
		}

		public PluginUIElement GetEndingButton()
        {
			return _endingButton;
        }

		public PluginUIElement GetEndButton()
		{
			return _endButton;
		}

		#endregion

	}
}
