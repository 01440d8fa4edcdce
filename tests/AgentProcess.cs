/*
 * Starts the built agent dll under dotnet with a unique pipe name, the linux native folder for
 * this machine's architecture, a private temporary log folder, and any extra arguments. SendAsync
 * serializes each request to JSON and sends it with BinaryFormatterPipeCodec over a new named-pipe
 * connection. The reply is parsed into a JsonElement. Log joins every file in the log folder,
 * ExitCodeAsync waits for the process to end, and Dispose kills an agent that is still running,
 * together with its child processes.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using QuickerOcrLite.Agent;

namespace QuickerOcrLite.Agent.Tests;

/// <summary>The built agent started as the host starts it, with its own pipe, native folder and log folder.</summary>
internal sealed class AgentProcess : IDisposable
{
    /// <summary>
    /// Climbs four folders from the test output folder; for example, from tests/bin/Debug/net10.0
    /// it reaches the folder that holds tests.
    /// </summary>
    public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The parent of the output folder is the build configuration (for example Debug), so the agent
    /// is taken from the same configuration as the tests.
    /// </summary>
    public static readonly string OutputDir = Path.Combine(RepoRoot, "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");
    public static string Fixture(string name) => Path.Combine(RepoRoot, "fixtures", "images", name);

    /// <summary>
    /// The first eight hex characters of a new GUID keep agents started side by side from sharing a
    /// pipe name.
    /// </summary>
    public readonly string Pipe = "qk-test-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Each instance writes to its own log folder, so Log shows only this agent's lines.
    /// </summary>
    public readonly string LogDir = Directory.CreateTempSubdirectory("qk-log-").FullName;
    public readonly Process Process;

    public AgentProcess(params string[] args)
    {
        // For example, X64 becomes "x64", which gives runtimes/linux-x64/native; the folder is
        // always a linux- one.
        var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(OutputDir, "QuickerOcrLite.Agent.dll"),
            "--pipe", Pipe, "--native", Path.Combine(OutputDir, "runtimes", $"linux-{arch}", "native"), "--log-dir", LogDir } };
        // Extra arguments go after the fixed ones, so tests can add options such as --idle or
        // --models.
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        Process = Process.Start(info)!;
    }

    public string Log => string.Concat(Directory.GetFiles(LogDir).Select(f =>
    {
        // FileShare.ReadWrite lets this read a log file that the running agent still has open for
        // writing.
        using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }));

    public async Task<JsonElement> SendAsync(object request) => await SendRawAsync(JsonSerializer.Serialize(request));

    public async Task<JsonElement> SendRawAsync(string json)
    {
        // Up to three attempts are made: an IOException on the first or second retries with a new
        // connection, and the third one is thrown. Other exceptions, such as timeouts, are thrown
        // at once.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await using var client = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                // The 60 s connect wait covers agent startup, before the pipe exists.
                await client.ConnectAsync(60_000);
                await BinaryFormatterPipeCodec.WriteAsync(client, json);
                // Reading the reply is capped at 60 s, so an agent that never answers fails the
                // test instead of blocking it.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                return JsonDocument.Parse(await BinaryFormatterPipeCodec.ReadAsync(client, cts.Token)).RootElement;
            }
            catch (IOException) when (attempt < 3)
            {
                // On Linux a connect that lands while the agent swaps pipe instances is reset unanswered.
            }
        }
    }

    /// <summary>The response's Data, parsed.</summary>
    public static JsonElement Data(JsonElement response) => JsonDocument.Parse(response.GetProperty("Data").GetString()!).RootElement;

    public async Task<int> ExitCodeAsync(int seconds = 30)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // If the process is still running after the given seconds, the cancelled wait throws and
        // the test fails.
        await Process.WaitForExitAsync(cts.Token);
        return Process.ExitCode;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            // Kill(true) ends the whole process tree, not just the dotnet host.
            Process.Kill(true);
        }

        Process.Dispose();
    }
}
