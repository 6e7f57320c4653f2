namespace WebexPlugin
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	internal class WebExStrings {
		private static global::System.Resources.ResourceManager resourceMan;
		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal WebExStrings() {
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WebexPlugin.WebExStrings", typeof(WebExStrings).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}

		internal static string WebexPlugin__endButton_End_Meeting {
			get {
				return ResourceManager.GetString("WebexPlugin__endButton_End_Meeting", resourceCulture);
			}
		}

		internal static string WebexPlugin__endingButton_Ending {
			get {
				return ResourceManager.GetString("WebexPlugin__endingButton_Ending", resourceCulture);
			}
		}

		internal static string WebexPlugin__errorLoadingButton_Error {
			get {
				return ResourceManager.GetString("WebexPlugin__errorLoadingButton_Error", resourceCulture);
			}
		}

		internal static string WebexPlugin__joinButton_Webex {
			get {
				return ResourceManager.GetString("WebexPlugin__joinButton_Webex", resourceCulture);
			}
		}

		internal static string WebexPlugin__joiningButton_Joining {
			get {
				return ResourceManager.GetString("WebexPlugin__joiningButton_Joining", resourceCulture);
			}
		}

		internal static string WebexPlugin__mutedButton_Mute {
			get {
				return ResourceManager.GetString("WebexPlugin__mutedButton_Mute", resourceCulture);
			}
		}

		internal static string WebexPlugin__noMeetingButton_No_Meeting {
			get {
				return ResourceManager.GetString("WebexPlugin__noMeetingButton_No_Meeting", resourceCulture);
			}
		}

		internal static string WebexPlugin__unmutedButton_UnMute {
			get {
				return ResourceManager.GetString("WebexPlugin__unmutedButton_UnMute", resourceCulture);
			}
		}

		internal static string WebexPlugin__volumeDownButton_Volume_Down {
			get {
				return ResourceManager.GetString("WebexPlugin__volumeDownButton_Volume_Down", resourceCulture);
			}
		}

		internal static string WebexPlugin__volumeUpButton_Volume_Up {
			get {
				return ResourceManager.GetString("WebexPlugin__volumeUpButton_Volume_Up", resourceCulture);
			}
		}

		internal static string WebexPlugin_Load_Webex_Plugin {
			get {
				return ResourceManager.GetString("WebexPlugin_Load_Webex_Plugin", resourceCulture);
			}
		}

		internal static string WebexPlugin_Plugin_Company {
			get {
				return ResourceManager.GetString("WebexPlugin_Plugin_Company", resourceCulture);
			}
		}

		internal static string WebexPlugin_Plugin_Copyright {
			get {
				return ResourceManager.GetString("WebexPlugin_Plugin_Copyright", resourceCulture);
			}
		}

		internal static string WebexPlugin_Plugin_Description {
			get {
				return ResourceManager.GetString("WebexPlugin_Plugin_Description", resourceCulture);
			}
		}

		internal static string WebexPlugin_Toast_Joining {
			get {
				return ResourceManager.GetString("WebexPlugin_Toast_Joining", resourceCulture);
			}
		}

		internal static string WebexPlugin_Toast_Leaving {
			get {
				return ResourceManager.GetString("WebexPlugin_Toast_Leaving", resourceCulture);
			}
		}
	}
}
