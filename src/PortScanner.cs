/*
 * Lists the serial COM ports on Windows by asking SetupAPI for every present device of the Ports
 * setup class, then reading each device's friendly name and bus-reported description. Devices
 * whose friendly name carries no "(COMn)" suffix are skipped. Names from SerialPort.GetPortNames
 * that SetupAPI did not yield are then appended with a generic description. The device info set is
 * released in a finally block before that fallback runs, and the combined list is sorted by port
 * number.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FirmwareUploader;

public static class PortScanner
{
	[SuppressMessage("Performance", "SYSLIB1054:Use LibraryImportAttribute instead of DllImportAttribute", Justification = "SetupAPI is not supported")]
	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern nint SetupDiGetClassDevs(ref Guid classGuid, nint enumerator, nint hwndParent, uint flags);

	[SuppressMessage("Performance", "SYSLIB1054:Use LibraryImportAttribute instead of DllImportAttribute", Justification = "SetupAPI is not supported")]
	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiEnumDeviceInfo(nint devInfo, uint index, ref SP_DEVINFO_DATA data);

	[SuppressMessage("Performance", "SYSLIB1054:Use LibraryImportAttribute instead of DllImportAttribute", Justification = "SetupAPI is not supported")]
	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiGetDeviceRegistryProperty(nint devInfo, ref SP_DEVINFO_DATA data, uint property, out uint regType, byte[]? buffer, uint size, out uint required);

	[SuppressMessage("Performance", "SYSLIB1054:Use LibraryImportAttribute instead of DllImportAttribute", Justification = "SetupAPI is not supported")]
	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiGetDeviceProperty(nint devInfo, ref SP_DEVINFO_DATA data, ref DEVPROPKEY key, out uint propType, byte[]? buffer, uint size, out uint required, uint flags);

	[SuppressMessage("Performance", "SYSLIB1054:Use LibraryImportAttribute instead of DllImportAttribute", Justification = "SetupAPI is not supported")]
	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiDestroyDeviceInfoList(nint devInfo);

	/// <summary>
	/// cbSize must hold the struct's own marshalled size before it is passed to the enumeration
	/// calls, which Scan sets once.
	/// </summary>
	private struct SP_DEVINFO_DATA { public uint cbSize; public Guid ClassGuid; public uint DevInst; public nint Reserved; }
	private struct DEVPROPKEY { public Guid fmtid; public uint pid; }

	private static Guid PortsClassGuid = new("4D36E978-E325-11CE-BFC1-08002BE10318");
	private const uint DIGCF_PRESENT = 0x2;
	private const uint SPDRP_FRIENDLYNAME = 0xC;
	/// <summary>
	/// A new key is built on each read because the native call takes it by ref.
	/// </summary>
	private static DEVPROPKEY BusReportedDeviceDesc => new()
	{
		fmtid = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"),
		pid = 4
	};

	public static List<PortInfo> Scan()
	{
		var list = new List<PortInfo>();

		nint set = SetupDiGetClassDevs(ref PortsClassGuid, nint.Zero, nint.Zero, DIGCF_PRESENT);
		// Zero and -1 both mean no device set was returned, and in that case only the fallback
		// names are listed.
		if (set != nint.Zero && set != new nint(-1))
		{
			try
			{
				var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
				// Enumeration stops at the first index where the call returns false, and the same
				// data struct is refilled for each device.
				for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
				{
					string? friendly = ReadFriendlyName(set, ref data);
					if (friendly == null) continue;

					// e.g. "Arduino Mega 2560 (COM3)" -> name "COM3", description "Arduino Mega 2560"
					Match m = Regex.Match(friendly, @"\((COM\d+)\)");
					if (!m.Success) continue;

					string name = m.Groups[1].Value;
					// Replace removes every occurrence of the matched text, so "Arduino Mega 2560
					// (COM3)" becomes "Arduino Mega 2560".
					string desc = friendly.Replace(m.Value, "").Trim(); // strip " (COM3)"
					string? busDesc = ReadBusReportedDescription(set, ref data);

					// A blank or whitespace-only bus description is stored as null rather than as
					// an empty string.
					list.Add(new PortInfo(name, desc, string.IsNullOrWhiteSpace(busDesc) ? null : busDesc.Trim()));
				}
			}
			finally
			{
				SetupDiDestroyDeviceInfoList(set);
			}
		}

		// Fallback / additions: ports registry might know about but SetupAPI missed.
		foreach (string n in SerialPort.GetPortNames())
		{
			// Duplicates are detected case-insensitively, so "com3" from the registry is not added
			// again next to "COM3".
			if (!list.Any(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
				list.Add(new PortInfo(n, "Serial port", null));
		}

		// Ports are ordered numerically, so COM10 sorts after COM9 rather than after COM1.
		return list.OrderBy(p => PortNumber(p.Name)).ToList();
	}

	private static int PortNumber(string name)
	{
		// The three-character prefix is skipped, so "COM12" yields 12. A tail that does not parse
		// yields int.MaxValue, which sorts that port last.
		return int.TryParse(name.AsSpan(3), out int n) ? n : int.MaxValue;
	}

	private static string? ReadFriendlyName(nint devInfo, ref SP_DEVINFO_DATA data)
	{
		// First call to size the buffer
		SetupDiGetDeviceRegistryProperty(devInfo, ref data, SPDRP_FRIENDLYNAME, out _, buffer: null, 0, out uint required);
		// The first call passes no buffer and is used only to learn the byte size. A size of zero
		// means the device has no friendly name.
		if (required == 0) return null;

		byte[] buf = new byte[required];
		if (!SetupDiGetDeviceRegistryProperty(devInfo, ref data, SPDRP_FRIENDLYNAME, out _, buf, required, out _))
			return null;

		// UTF-16 string, null-terminated
		return System.Text.Encoding.Unicode.GetString(buf).TrimEnd('\0');
	}

	private static string? ReadBusReportedDescription(nint devInfo, ref SP_DEVINFO_DATA data)
	{
		var key = BusReportedDeviceDesc;
		SetupDiGetDeviceProperty(devInfo, ref data, ref key, out _, null, 0, out uint required, 0);
		// The same two-call pattern applies here: a reported size of zero means the property is
		// absent, and the value is decoded as UTF-16 with trailing nulls trimmed.
		if (required == 0) return null;

		byte[] buf = new byte[required];
		if (!SetupDiGetDeviceProperty(devInfo, ref data, ref key, out _, buf, required, out _, 0))
			return null;

		return System.Text.Encoding.Unicode.GetString(buf).TrimEnd('\0');
	}
}
