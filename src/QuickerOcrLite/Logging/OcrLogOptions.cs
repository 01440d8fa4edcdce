/*
 * Settings for OcrLog, built either directly or from command-line flags by FromArgs.
 */
namespace QuickerOcrLite.Logging;

internal sealed class OcrLogOptions
{
    public OcrLogLevel MinimumLevel { get; init; } = OcrLogLevel.Info;
    public bool ConsoleEnabled { get; init; } = true;
    public bool FileEnabled { get; init; } = true;
    public string FilePrefix { get; init; } = "agent";
    /// <summary>Log folder; null means <c>logs</c> beside the binary.</summary>
    public string? LogDirectory { get; init; }

    /// <summary>Reads <c>--log-level &lt;name or number&gt;</c> and <c>--log-dir &lt;dir&gt;</c>.</summary>
    public static OcrLogOptions FromArgs(string[] args, OcrLogLevel defaultLevel, bool consoleEnabled, string filePrefix)
    {
        var level = defaultLevel;
        string? dir = null;
        // Stops one short of the end, so a flag with no following value is ignored; a repeated
        // flag keeps its last value.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            // Parsing ignores case and also accepts numbers; an unparsable value leaves the
            // default level.
            if (args[i] == "--log-level" && Enum.TryParse<OcrLogLevel>(args[i + 1], true, out var parsed))
            {
                level = parsed;
            }
            else if (args[i] == "--log-dir")
            {
                dir = args[i + 1];
            }
        }

        // FileEnabled is not set here, so it keeps its default of true.
        return new OcrLogOptions { MinimumLevel = level, ConsoleEnabled = consoleEnabled, FilePrefix = filePrefix, LogDirectory = dir };
    }
}
