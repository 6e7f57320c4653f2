using System;
using System.Threading.Tasks;
using System.Windows.Automation;
using Intel.BCP.Utils.Services;

namespace WebexPlugin
{
	// https://msdn.microsoft.com/en-us/library/windows/desktop/ff486375(v=vs.85).aspx
	public class WebExUiAutomation : IWebExUiAutomation
	{
		#region members
		ILoggingService loggingService;
		IWebExWatcher webexWatcher;

		const string LeaveMeetingDialogName = "Leave Meeting";
		const string EndMeetingDialogName = "End Meeting";
		const string LeaveMeetingButtonName = "Leave Meeting";
		const string EndMeetingButtonName = "End Meeting";

		const string ShareScreenDialogName = "Share Screen";
		const string ShareScreenButtonName = "Share";

		#endregion

		/// <summary>
		/// Constructor for dependency injection.
		/// </summary>
		/// <param name="loggingService"></param>
		/// <param name="webexWatcher"></param>
		public WebExUiAutomation(ILoggingService loggingService, IWebExWatcher webexWatcher)
		{
			this.loggingService = loggingService;
			this.webexWatcher = webexWatcher;
		}

		#region async running flags
		/// <summary>
		/// These flags are static, so only one answering loop of each kind runs per process across
		/// all instances. A second call while one runs returns at once.
		/// </summary>
		static bool _answerLeaveDialogBusy = false;
		static readonly object _answerLeaveDialogSync = new object();

		static bool _answerShareDialogBusy = false;
		static readonly object _answerShareDialogSync = new object();
		#endregion

		/// <summary>
		/// After the hub sends a command to the webex client to leave a meeting, 
		/// this is listening for a confirm dialog to appear and will press Leave 
		/// or End. Will try for 10 seconds, then give up.
		/// </summary>
		public async Task AnswerLeaveDialog()
		{
			lock (_answerLeaveDialogSync)
			{
				if (_answerLeaveDialogBusy)
				{
					return;
				}
				_answerLeaveDialogBusy = true;
			}
			// If the worker throws, the flag is never cleared and later calls return without doing
			// anything. The share worker catches everything itself, which keeps its flag safe.
			await AnswerLeaveDialogWorker();
			lock (_answerLeaveDialogSync)
			{
				_answerLeaveDialogBusy = false;
			}
		}

		private async Task AnswerLeaveDialogWorker()
		{
			// Polls about once a second and makes 10 attempts in total, nine seconds of delay. It
			// keeps going after a successful click, so a dialog that appears again within that
			// time is answered too.
			if (webexWatcher.WebExProcess != null)
			{
				bool keepTrying = true;
				int timeout = 10;
				while (keepTrying)
				{
					timeout--;
					try
					{
						// Searches each top-level window of the client process. The dialog may be
						// that window itself or one of its direct children.
						foreach (AutomationElement rootElement in AutomationElement.RootElement.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, webexWatcher.WebExProcess.Id)))
						{
							string elementName = rootElement.GetCurrentPropertyValue(AutomationElement.NameProperty).ToString();
							AutomationElement dialog = null;
							if (elementName == LeaveMeetingDialogName || elementName == EndMeetingDialogName)
							{
								dialog = rootElement;
							}
							else
							{
								dialog = rootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, LeaveMeetingDialogName));
							}
							if (dialog == null)
							{
								// The host of a meeting sees End Meeting instead of Leave Meeting,
								// so both dialog names are tried.
								dialog = rootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, EndMeetingDialogName));
							}
							if (dialog != null)
							{
								// Expects the buttons in the dialog's last raw child. If the
								// dialog has no children, buttonGroup is null and the exception is
								// swallowed for this attempt.
								AutomationElement buttonGroup = TreeWalker.RawViewWalker.GetLastChild(dialog); //button subcontainer is last child of dialog
																											   //https://msdn.microsoft.com/en-us/library/system.windows.automation.treewalker(v=vs.71).aspx
								AutomationElement Button = buttonGroup.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, LeaveMeetingButtonName));
								// A host may get only the End button, which would end the meeting
								// for everyone.
								if (Button == null)
								{
									//Lets try to end the meeting...
									Button = buttonGroup.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, EndMeetingButtonName));
								}
								if (Button != null)
								{
									InvokePattern invokePattern = Button.GetCurrentPattern(InvokePattern.Pattern) as InvokePattern;
									invokePattern.Invoke();
								}
							}
						}
					}
					catch
					{

					}

					if (timeout <= 0)
					{
						keepTrying = false;
					}
					else
					{
						await Task.Delay(1000);
					}
				}
			}
		}

		/// <summary>
		/// After the hub sends a command to the webex client to share the screen, 
		/// this is listening for a confirm dialog to appear and will press Share.
		/// Will try for 10 seconds, then give up.
		/// </summary>
		public async Task AnswerShareDialog()
		{
			lock (_answerShareDialogSync)
			{
				if (_answerShareDialogBusy)
				{
					return;
				}
				_answerShareDialogBusy = true;
			}
			await AnswerShareDialogWorker();
			lock (_answerShareDialogSync)
			{
				_answerShareDialogBusy = false;
			}
		}

		/// <summary>
		/// Same timing as the leave worker: 10 attempts about one second apart, and it keeps
		/// clicking Share whenever the dialog is present.
		/// </summary>
		private async Task AnswerShareDialogWorker()
		{
			try
			{
				if (webexWatcher.WebExProcess != null)
				{
					bool keepTrying = true;
					int timeout = 10;
					while (keepTrying)
					{
						timeout--;
						try
						{
							foreach (AutomationElement rootElement in AutomationElement.RootElement.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, webexWatcher.WebExProcess.Id)))
							{
								string elementName = rootElement.GetCurrentPropertyValue(AutomationElement.NameProperty).ToString();
								AutomationElement dialog = null;
								if (elementName == ShareScreenDialogName)
								{
									dialog = rootElement;
								}
								else
								{
									dialog = rootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, ShareScreenDialogName));
								}
								if (dialog != null)
								{
									AutomationElement buttonElement = null; 
									//https://msdn.microsoft.com/en-us/library/system.windows.automation.treewalker(v=vs.71).aspx
									AutomationElement buttonWalker = TreeWalker.RawViewWalker.GetLastChild(dialog); //first walker is on the outer button subcontainer, which is last child of dialog
									// Starts from the last raw child and walks back through the
									// earlier siblings, because the Share button's container is
									// not always the last one. It looks only at the direct
									// children of each sibling.
									while(buttonElement == null && buttonWalker != null)
									{
										buttonElement = buttonWalker.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, ShareScreenButtonName));
										buttonWalker = TreeWalker.RawViewWalker.GetPreviousSibling(buttonWalker);
									}									
									if (buttonElement != null)
									{
										// If the element does not support InvokePattern, the cast
										// gives null and Invoke throws; the loop logs this and
										// tries again on the next attempt.
										InvokePattern invokePattern = buttonElement.GetCurrentPattern(InvokePattern.Pattern) as InvokePattern;
										invokePattern.Invoke();
									}
								}
							}
						}
						catch (Exception ex)
						{
							loggingService.Log("Error clicking Share button in loop: ", ex);
						}
							if (timeout <= 0)
						{
							keepTrying = false;
						}
						else
						{
							await Task.Delay(1000);
						}
					}
				}
			}
			catch (Exception ex)
			{
				loggingService.Log("Error clicking Share button outside of loop: ", ex);
			}
		}
	}

}
