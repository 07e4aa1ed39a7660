using System;
using System.Diagnostics;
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

		/// <summary>
		/// The first call, with a zero-length buffer, only reports the needed length; the second
		/// fills a buffer of that size.
		/// </summary>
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
			// Any result but the no-package code, including other errors, counts as packaged.
			return GetCurrentPackageFullName(ref packageFullNameLength, stringBuilder) != APPMODEL_ERROR_NO_PACKAGE;
		}

		private static bool IsWindows7OrLower
		{
			get
			{
				int major = Environment.OSVersion.Version.Major;
				int minor = Environment.OSVersion.Version.Minor;
				// Version 6.1 gives 6 + 1/10.0 = 6.1 and counts as Windows 7 or lower; 6.2 gives
				// 6.2 and does not.
				return major + minor / 10.0 <= 6.1;
			}
		}

		public static bool IsGalaxyBudsUWPActive()
		{
			// True only when the foreground window belongs to applicationframehost and its title
			// matches, both compared in lower case.
			GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
			using (Process process = Process.GetProcessById((int)processId))
			{
				if (process.ProcessName.ToLower().Equals("applicationframehost") && process.MainWindowTitle.ToLower().Equals("galaxy buds"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tries each radio in turn, passing the 8-byte address as input, until one accepts the
		/// request; returns false if none does or anything throws.
		/// </summary>
		public static bool DisconnectBTNative(long addr)
		{
			LogManager.Instance.Write("DisconnectBTNative", "DisconnectBTNative");
			bool bResult = false;
			try
			{
				IntPtr phRadio = IntPtr.Zero;
				int ioControlCode = 4259852;
				BLUETOOTH_FIND_RADIO_PARAMS pbtfrp = default(BLUETOOTH_FIND_RADIO_PARAMS);
				pbtfrp.dwSize = Marshal.SizeOf(typeof(BLUETOOTH_FIND_RADIO_PARAMS));
				IntPtr hFind = BluetoothFindFirstRadio(ref pbtfrp, ref phRadio);
				int bytesReturned = 0;
				while (!bResult && phRadio != IntPtr.Zero)
				{
					bResult = DeviceIoControl(phRadio, ioControlCode, ref addr, 8, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);
					// Each radio handle is closed right after its attempt, whether or not it
					// succeeded.
					CloseHandle(phRadio);
					if (!bResult && !BluetoothFindNextRadio(hFind, ref phRadio))
					{
						// Zeroed so the loop ends instead of reusing the handle just closed.
						phRadio = IntPtr.Zero;
					}
				}
				BluetoothFindRadioClose(hFind);
				LogManager.Instance.Write("DisconnectBTNative - result = " + bResult, "DisconnectBTNative");
			}
			catch (Exception ex)
			{
				LogManager.Instance.Write("DisconnectBTNative - ex = " + ex.Message, "DisconnectBTNative");
			}
			return bResult;
		}
	}
}
