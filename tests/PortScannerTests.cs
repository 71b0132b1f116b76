using Xunit;

namespace FirmwareUploader.Tests;

// The stand-in reads the device table named by SETUPAPI_DEVICES, which the test command sets.
public class PortScannerTests
{
	private readonly string devices = Environment.GetEnvironmentVariable("SETUPAPI_DEVICES")!;

	[Fact]
	public void Scan_ListsComPortsInPortNumberOrder()
	{
		File.WriteAllText(devices,
			"Arduino Mega 2560 (COM12)\t  Mega 2560 R3  \n" +
			"USB Serial Device (COM3)\t   \n" +
			"Printer Port (LPT1)\tParallel\n" +
			"\tNo friendly name\n");

		// GetPortNames adds the machine's own ports as "Serial port"; they are left aside.
		Assert.Equal(
			[new PortInfo("COM3", "USB Serial Device", null), new PortInfo("COM12", "Arduino Mega 2560", "Mega 2560 R3")],
			PortScanner.Scan().Where(p => p.Description != "Serial port"));
	}

	[Fact]
	public void Scan_WithoutSetupApiList_ReturnsOnlyAddedPorts()
	{
		File.Delete(devices);

		Assert.All(PortScanner.Scan(), p => Assert.Equal(new PortInfo(p.Name, "Serial port", null), p));
	}
}
