namespace FirmwareUploader;

/// <summary>
/// A serial port as Scan reports it: "COM3", "Arduino Mega 2560", and the description the device
/// reported over USB, null where it gave none.
/// </summary>
public record PortInfo(string Name, string Description, string? BusDescription);
