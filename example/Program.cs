/*
 * Prints one tab-separated line per scanned port: name, description, then bus description.
 */
using FirmwareUploader;

// A null bus description drops that column and its tab.
foreach (PortInfo port in PortScanner.Scan())
	Console.WriteLine($"{port.Name}\t{port.Description}" + (port.BusDescription is null ? "" : $"\t{port.BusDescription}"));
