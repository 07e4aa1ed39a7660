using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace GalaxyBookManager.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager("GalaxyBookManager.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string W10_SETTING_BLUETOOTHSYNC_TITLE => ResourceManager.GetString("W10_SETTING_BLUETOOTHSYNC_TITLE", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_CASE => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_CASE", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_CLOSE => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_CLOSE", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_CONNECT => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_CONNECT", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_CONNECTED => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_CONNECTED", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_DISCONNECTED2 => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_DISCONNECTED2", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_DISCONNECTION_FAILED => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_DISCONNECTION_FAILED", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_EARBUDS => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_EARBUDS", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_EXIT => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_EXIT", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_FAILED_TO_CONNECT => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_FAILED_TO_CONNECT", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_LEFT => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_LEFT", resourceCulture);

		internal static string W10_SETTING_BTINFOSYNC_RIGHT => ResourceManager.GetString("W10_SETTING_BTINFOSYNC_RIGHT", resourceCulture);

		internal static string W10_SETTINGS_BTINFOSYNC_GOTOSETTINGS => ResourceManager.GetString("W10_SETTINGS_BTINFOSYNC_GOTOSETTINGS", resourceCulture);

		internal static string W10_SETTINGS_GALAXYBOOK_EASYPAIR_ENABLE_TOAST => ResourceManager.GetString("W10_SETTINGS_GALAXYBOOK_EASYPAIR_ENABLE_TOAST", resourceCulture);

		internal static string SS_DISCONNECTED => ResourceManager.GetString("SS_DISCONNECTED", resourceCulture);
	}
}
