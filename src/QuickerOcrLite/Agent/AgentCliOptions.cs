/*
 * Turns the agent's command-line arguments into an immutable options object. The property
 * initializers hold the same defaults that Parse starts from. Parse walks the arguments once, left
 * to right, so a later flag overrides an earlier one for the same setting. Colon-joined forms like
 * "--host-poll:5" are tried before the exact-match switch, and space-separated forms take the
 * following argument as their value. Logging settings are read separately from the whole array by
 * OcrLogOptions.FromArgs, so the loop only skips their values. Watch-host names are cleaned by
 * NormalizeWatchHost.
 */
using QuickerOcrLite.Logging;

namespace QuickerOcrLite.Agent;

internal sealed class AgentCliOptions
{
    /// <summary>
    /// Shared by the property initializer and the parser's starting value, so both default to 120
    /// seconds.
    /// </summary>
    public const int DefaultCutoutIdleUnloadSeconds = 120;

    /// <summary>
    /// Set to 0 by "--resident" or "--keepalive:0".
    /// </summary>
    public int MaxIdleSeconds { get; init; } = 300;
    public string? WatchHostProcessName { get; init; }
    public int HostPollSeconds { get; init; } = 5;
    public string? ModelsDir { get; init; }
    public string? TableModelsDir { get; init; }
    public string? NativeDir { get; init; }
    public string PipeName { get; init; } = "QUICKER_OCR_CHANNEL";
    public bool UseDirectMl { get; init; }
    public int CutoutIdleUnloadSeconds { get; init; } = DefaultCutoutIdleUnloadSeconds;
    /// <summary>
    /// 抠图走 CPU 而非 GPU（显存紧张时可避免与 OCR 抢显存）。
    /// </summary>
    public bool CutoutForceCpu { get; init; }
    public bool DoAngle { get; init; } = true;
    public int MaxSide { get; init; } = 736;
    public int LargeImageThreshold { get; init; } = 1280;
    public int LargeImageMaxSide { get; init; } = 3072;
    public int TableDetectMinSide { get; init; } = 736;
    public int TableDetectMaxSide { get; init; } = 3072;
    /// <summary>
    /// -1 is what the value "auto" maps to in Parse.
    /// </summary>
    public int DirectMlDeviceId { get; init; } = -1;
    public OcrLogOptions Log { get; init; } = new()
    {
        MinimumLevel = OcrLogLevel.Info,
        ConsoleEnabled = true,
        FileEnabled = true,
        FilePrefix = "agent",
    };

    public static AgentCliOptions Parse(string[] args)
    {
        // These locals start at the property defaults, so any flag not given yields the same value
        // as a default-constructed instance.
        var idle = 300;
        string? watchHost = null;
        var hostPoll = 5;
        string? models = null;
        string? tableModels = null;
        string? native = null;
        var pipe = "QUICKER_OCR_CHANNEL";
        var directMl = false;
        var cutoutCpu = false;
        var cutoutIdle = DefaultCutoutIdleUnloadSeconds;
        var angle = true;
        var maxSide = 736;
        var largeThreshold = 1280;
        var largeMaxSide = 3072;
        var tableDetectMinSide = 736;
        var tableDetectMaxSide = 3072;
        var dmlDevice = -1;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // A bare integer anywhere, negative included, sets the idle seconds, e.g. "600".
            // Values taken by space-separated flags are skipped with ++i and never reach this
            // check.
            if (int.TryParse(arg, out var sec))
            {
                idle = sec;
                continue;
            }

            if (arg.StartsWith("--keepalive:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(arg["--keepalive:".Length..], out var keep))
            {
                idle = keep;
                continue;
            }

            if (arg.StartsWith("--watch-host:", StringComparison.OrdinalIgnoreCase))
            {
                watchHost = NormalizeWatchHost(arg["--watch-host:".Length..]);
                continue;
            }

            // A zero, negative or non-numeric colon value matches no later case and is ignored,
            // keeping the previous value. The space-separated form clamps instead: "--host-poll:0"
            // is ignored, while "--host-poll 0" gives 1.
            if (arg.StartsWith("--host-poll:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(arg["--host-poll:".Length..], out var poll) && poll > 0)
            {
                hostPoll = poll;
                continue;
            }

            // Only values of 0 or more are accepted here; the space-separated form clamps
            // negatives to 0.
            if (arg.StartsWith("--cutout-idle:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(arg["--cutout-idle:".Length..], out var cutIdleSeconds) && cutIdleSeconds >= 0)
            {
                cutoutIdle = cutIdleSeconds;
                continue;
            }

            // "auto" (any case) maps to -1, and other text goes through int.Parse, which throws on
            // non-numeric input. Either value also turns DirectML on, though a later "--cpu" turns
            // it back off.
            if (arg.StartsWith("--dml-device:", StringComparison.OrdinalIgnoreCase))
            {
                var raw = arg["--dml-device:".Length..];
                dmlDevice = raw.Equals("auto", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(raw);
                directMl = true;
                continue;
            }

            switch (arg)
            {
                case "--resident" or "--keepalive:0":
                    idle = 0;
                    break;
                // The when guards make a value-taking flag given as the last argument match no
                // case, so it is ignored rather than reading past the array.
                case "--watch-host" when i + 1 < args.Length:
                    watchHost = NormalizeWatchHost(args[++i]);
                    break;
                case "--host-poll" when i + 1 < args.Length:
                    // Clamped to at least 1. int.Parse throws FormatException on text that is not
                    // an integer.
                    hostPoll = Math.Max(1, int.Parse(args[++i]));
                    break;
                case "--models" when i + 1 < args.Length:
                    models = args[++i];
                    break;
                case "--table-models" when i + 1 < args.Length:
                    tableModels = args[++i];
                    break;
                case "--native" when i + 1 < args.Length:
                    native = args[++i];
                    break;
                case "--pipe" when i + 1 < args.Length:
                    pipe = args[++i];
                    break;
                case "--cpu":
                    directMl = false;
                    break;
                case "--dml":
                    directMl = true;
                    break;
                case "--cutout-cpu":
                    cutoutCpu = true;
                    break;
                case "--cutout-idle" when i + 1 < args.Length:
                    // Clamped to 0 or more, matching the colon form's rule.
                    cutoutIdle = Math.Max(0, int.Parse(args[++i]));
                    break;
                case "--angle":
                    angle = true;
                    break;
                case "--no-angle":
                    angle = false;
                    break;
                case "--max-side" when i + 1 < args.Length:
                    // These size values are taken as given, with no range check.
                    maxSide = int.Parse(args[++i]);
                    break;
                case "--large-threshold" when i + 1 < args.Length:
                    largeThreshold = int.Parse(args[++i]);
                    break;
                case "--large-max-side" when i + 1 < args.Length:
                    largeMaxSide = int.Parse(args[++i]);
                    break;
                case "--table-detect-min-side" when i + 1 < args.Length:
                    tableDetectMinSide = int.Parse(args[++i]);
                    break;
                case "--table-detect-max-side" when i + 1 < args.Length:
                    tableDetectMaxSide = int.Parse(args[++i]);
                    break;
                case "--idle" when i + 1 < args.Length:
                    idle = int.Parse(args[++i]);
                    break;
                case "--dml-device" when i + 1 < args.Length:
                {
                    var raw = args[++i];
                    dmlDevice = raw.Equals("auto", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(raw);
                    directMl = true;
                    break;
                }
                // The value after these flags is skipped here because FromArgs reads it. Without
                // the skip, "--log-level 2" would let the bare-integer check set the idle time to
                // 2.
                case "--log-level" when i + 1 < args.Length:
                case "--log-dir" when i + 1 < args.Length:
                    i++;
                    break;
            }
        }

        // Reads the full original array on its own, independent of the loop's index handling.
        var log = OcrLogOptions.FromArgs(args, OcrLogLevel.Info, true, "agent");

        return new AgentCliOptions
        {
            MaxIdleSeconds = idle,
            WatchHostProcessName = watchHost,
            HostPollSeconds = hostPoll,
            ModelsDir = models,
            TableModelsDir = tableModels,
            NativeDir = native,
            PipeName = pipe,
            UseDirectMl = directMl,
            CutoutForceCpu = cutoutCpu,
            CutoutIdleUnloadSeconds = cutoutIdle,
            DoAngle = angle,
            MaxSide = maxSide,
            LargeImageThreshold = largeThreshold,
            LargeImageMaxSide = largeMaxSide,
            TableDetectMinSide = tableDetectMinSide,
            TableDetectMaxSide = tableDetectMaxSide,
            DirectMlDeviceId = dmlDevice,
            Log = log,
        };
    }

    /// <summary>
    /// Returns null for blank input or the words "none", "off" or "-". Otherwise it trims the name
    /// and drops a trailing ".exe", so " Quicker.exe " becomes "Quicker". An input of just ".exe"
    /// becomes empty and returns null.
    /// </summary>
    private static string? NormalizeWatchHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var t = raw.Trim();
        if (t.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("off", StringComparison.OrdinalIgnoreCase) || t == "-")
        {
            return null;
        }

        if (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the last four characters, the ".exe" suffix matched in any case above.
            t = t[..^4];
        }

        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}
