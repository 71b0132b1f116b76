/*
 * Defines how flashing progress is reported, as kinded log lines and indexed step states, plus the
 * upload methods.
 */
namespace FirmwareUploader;

public interface IFlashReporter
{
	void Log(LogKind kind, string text);
	void SetStep(int index, StepState state);
}

public enum LogKind { Info, Success, Warning, Error, Detail }
public enum StepState { Pending, Running, Done, Failed }

public enum UploadMethod
{
	ArduinoMega2560,
	Caterina32U4
}
