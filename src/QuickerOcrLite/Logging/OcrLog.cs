/*
 * Process-wide logger that writes each line to the console, an append-only file named by date, or
 * both. Configure swaps the options and reopens the file under a lock, and Write emits each
 * timestamped line under the same lock. Until Configure runs, only console output at Info and
 * above is produced.
 */
namespace QuickerOcrLite.Logging;

/// <summary>Process-wide log: console and <c>&lt;dir&gt;/&lt;prefix&gt;-&lt;date&gt;.log</c>.</summary>
internal static class OcrLog
{
    private static readonly object Gate = new();
    private static readonly string DefaultDirectory = Path.Combine(AppContext.BaseDirectory, "logs");
    private static OcrLogOptions _options = new() { FileEnabled = false };
    private static StreamWriter? _file;

    /// <summary>
    /// Reports whether a file is actually open, which can be false even when the options asked for
    /// one.
    /// </summary>
    public static bool FileEnabled => _file != null;
    public static string? ActiveFilePath { get; private set; }
    public static string Directory { get; private set; } = DefaultDirectory;

    public static void Configure(OcrLogOptions options)
    {
        lock (Gate)
        {
            _options = options;
            _file?.Dispose();
            _file = null;
            ActiveFilePath = null;
            // Set even when file logging is off, so Directory always names the configured folder.
            Directory = Path.GetFullPath(options.LogDirectory ?? DefaultDirectory);
            if (!options.FileEnabled)
            {
                return;
            }

            // The date is taken here, so lines keep going to this file until Configure is called
            // again.
            var path = Path.Combine(Directory, $"{options.FilePrefix}-{DateTime.Now:yyyyMMdd}.log");
            try
            {
                // Written in full because the Directory property shadows the class name inside
                // this type.
                System.IO.Directory.CreateDirectory(Directory);
                // ReadWrite sharing lets other processes read the log while it is open, and
                // AutoFlush pushes each line out at once.
                _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                ActiveFilePath = path;
            }
            catch (Exception ex)
            {
                // 日志文件打不开时只关掉文件日志，不影响启动。
                if (options.ConsoleEnabled)
                {
                    Console.WriteLine($"log file disabled ({path}): {ex.Message}");
                }
            }
        }
    }

    public static void Debug(string category, string message) => Write(OcrLogLevel.Debug, category, message, null);
    public static void Info(string category, string message) => Write(OcrLogLevel.Info, category, message, null);
    public static void Warning(string category, string message) => Write(OcrLogLevel.Warning, category, message, null);
    public static void Error(string category, string message, Exception? exception) => Write(OcrLogLevel.Error, category, message, exception);
    public static void Fatal(string category, string message, Exception? exception) => Write(OcrLogLevel.Fatal, category, message, exception);

    private static void Write(OcrLogLevel level, string category, string message, Exception? exception)
    {
        // Levels compare by enum order, so with a minimum of Info a Warning passes but Debug does
        // not.
        if (level < _options.MinimumLevel)
        {
            return;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}{(exception is null ? "" : Environment.NewLine + exception)}";
        lock (Gate)
        {
            if (_options.ConsoleEnabled)
            {
                Console.WriteLine(line);
            }

            _file?.WriteLine(line);
        }
    }
}
