using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
#pragma warning disable CS1591

namespace GalaxyBookManager
{
	internal static class NativeAPI
	{
		[StructLayout(LayoutKind.Sequential)]
		internal struct BLUETOOTH_FIND_RADIO_PARAMS
		{
			[MarshalAs(UnmanagedType.U4)]
			public int dwSize;
		}

		private const long APPMODEL_ERROR_NO_PACKAGE = 15700L;

		[StructLayout(LayoutKind.Explicit)]
		internal class BluetoothAddress
		{
			[FieldOffset(0)]
			[MarshalAs(UnmanagedType.U8)]
			internal ulong ullLong;

			[FieldOffset(0)]
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
			internal byte[] rgBytes;

			internal BluetoothAddress()
			{
				ullLong = 0uL;
				rgBytes = new byte[6];
			}
		}

		public delegate bool WindowEnumProc(IntPtr hwnd, IntPtr lparam);

		public static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);

		[DllImport("irprops.cpl", SetLastError = true)]
		private static extern uint BluetoothRemoveDevice(ref ulong pAddress);

		[DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
		internal static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, ref IntPtr phRadio);

		[DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
		internal static extern bool BluetoothFindNextRadio(IntPtr hFind, ref IntPtr phRadio);

		[DllImport("bthprops.cpl", CharSet = CharSet.Auto)]
		internal static extern bool BluetoothFindRadioClose(IntPtr hFind);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool DeviceIoControl(IntPtr DeviceHandle, int IoControlCode, ref long InBuffer, int InBufferSize, IntPtr OutBuffer, int OutBufferSize, ref int BytesReturned, IntPtr Overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool watchSubtree, int dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

		[DllImport("user32.dll", SetLastError = false)]
		public static extern nint GetForegroundWindow();

		[DllImport("user32.dll")]
		public static extern nint GetWindowThreadProcessId(nint hWnd, out uint ProcessId);

		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

		public static bool IsRunningAsUwp()
		{
			if (IsWindows7OrLower)
			{
				return false;
			}
			int packageFullNameLength = 0;
			StringBuilder stringBuilder = new StringBuilder(0);
			GetCurrentPackageFullName(ref packageFullNameLength, stringBuilder);
			stringBuilder = new StringBuilder(packageFullNameLength);
			int currentPackageFullName = GetCurrentPackageFullName(ref packageFullNameLength, stringBuilder);
			return currentPackageFullName != APPMODEL_ERROR_NO_PACKAGE;
		}

		private static bool IsWindows7OrLower
		{
			get
			{
				int major = Environment.OSVersion.Version.Major;
				int minor = Environment.OSVersion.Version.Minor;
				double num = major + minor / 10.0;
				return num <= 6.1;
			}
		}

		public static bool IsGalaxyBudsUWPActive()
		{
			GetWindowThreadProcessId(GetForegroundWindow(), out var ProcessId);
			using (Process processById = Process.GetProcessById((int)ProcessId))
			{
				if (processById.ProcessName.ToLower().Equals("applicationframehost") && processById.MainWindowTitle.ToLower().Equals("galaxy buds"))
				{
					return true;
				}
			}
			return false;
		}

		public static bool DisconnectBTNative(long addr)
		{
			LogManager.Instance.Write("DisconnectBTNative", "DisconnectBTNative");
			bool flag = false;
			try
			{
				IntPtr phRadio = IntPtr.Zero;
				int ioControlCode = 4259852;
				BLUETOOTH_FIND_RADIO_PARAMS pbtfrp = default(BLUETOOTH_FIND_RADIO_PARAMS);
				pbtfrp.dwSize = Marshal.SizeOf(typeof(BLUETOOTH_FIND_RADIO_PARAMS));
				IntPtr intPtr = BluetoothFindFirstRadio(ref pbtfrp, ref phRadio);
				int BytesReturned = 0;
				while (!flag && phRadio != IntPtr.Zero)
				{
					flag = DeviceIoControl(phRadio, ioControlCode, ref addr, 8, IntPtr.Zero, 0, ref BytesReturned, IntPtr.Zero);
					CloseHandle(phRadio);
					if (!flag && !BluetoothFindNextRadio(intPtr, ref phRadio))
					{
						phRadio = IntPtr.Zero;
					}
				}
				BluetoothFindRadioClose(intPtr);
				LogManager.Instance.Write("DisconnectBTNative - result = " + flag, "DisconnectBTNative");
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("DisconnectBTNative - ex = " + ex.Message, "DisconnectBTNative");
			}
			return flag;
		}
	}
}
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
namespace GalaxyBookManager
{
	public enum ActivationTypeOption
	{
		Foreground,
		Background,
		Protocol,
		System
	}

	public enum DurationOption
	{
		Short,
		Long
	}

	public enum ScenarioOption
	{
		Default,
		Alarm,
		Reminder,
		IncomingCall
	}
}
