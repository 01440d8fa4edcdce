/*
 * Runs a long-lived OCR agent that answers one request per named-pipe connection and exits with 0
 * when its host process disappears, its idle time runs out, or it receives an exit command.
 * Startup goes in order: parse options, configure logging, load native libraries, find the startup
 * models and warm the engine cache. A failure at any of these steps logs a fatal entry, reports
 * the failing stage on the pipe name and returns 1. The main loop reads a JSON request, dispatches
 * on its command and writes exactly one response before the connection is disposed. The
 * AgentEngineCache instance is the state shared across requests: use_models, or a ModelsDir on a
 * recognition request, changes which engine later text and detect requests get from
 * registry.Active.
 */
using System.Diagnostics;
using System.IO.Pipes;
using QuickerOcrLite.Agent;
using QuickerOcrLite.Contracts;
using QuickerOcrLite.Logging;
using QuickerOcrLite.Native;
using QuickerOcrLite.Pipeline;

internal class Program
{
    /// <summary>Agent 入口；关键里程碑写 <c>agent-*.log</c>。</summary>
    private static async Task<int> Main(string[] args)
    {
        // Options are parsed before logging is configured, because the log settings come from the
        // options.
        var options = AgentCliOptions.Parse(args);
        OcrLog.Configure(options.Log);
        OcrLog.Info("Agent", $"QuickerOcrLite.Agent starting (idle={options.MaxIdleSeconds}s watch-host={options.WatchHostProcessName ?? "off"})");
        if (OcrLog.FileEnabled)
        {
            OcrLog.Info("Agent", $"log file={OcrLog.ActiveFilePath ?? Path.Combine(OcrLog.Directory, "agent-*.log")}");
        }

        try
        {
            // A null directory is allowed; in that case Use is not called at all.
            var nativeDir = NativeRuntimeLibraries.ResolveDirectory(options.NativeDir);
            if (nativeDir != null)
            {
                NativeRuntimeLibraries.Use(nativeDir);
            }
        }
        catch (Exception ex)
        {
            OcrLog.Fatal("Agent", "native libraries unavailable", ex);
            // Startup failures are reported on the same pipe name that clients connect to, with a
            // stage label describing what failed.
            await AgentStartupFailure.ReportAsync(options.PipeName, "加载原生库", ex);
            return 1;
        }

        // await using disposes the cache when Main returns. That covers every startup failure
        // after this line and every exit from the loop.
        await using var registry = new AgentEngineCache();

        // Configure runs before any UseModelsAsync call, so the cache holds the options before its
        // first engine is created.
        registry.Configure(options);
        string? startupModelsDir;
        try
        {
            // Throws when an explicit directory is missing or incomplete. It returns null only
            // when no directory was given and none of the automatic candidates has both model
            // files; the agent still starts in that case.
            startupModelsDir = ResolveModelsDir(options.ModelsDir);
            if (startupModelsDir != null)
            {
                OcrLog.Info("Agent", $"models={startupModelsDir}");
            }
            else
            {
                OcrLog.Info("Agent", "no startup OCR models; waiting for use_models or cutout requests");
            }
        }
        catch (Exception ex)
        {
            OcrLog.Fatal("Agent", "models resolve failed", ex);
            await AgentStartupFailure.ReportAsync(options.PipeName, "查找模型", ex);
            return 1;
        }

        try
        {
            if (startupModelsDir != null)
            {
                var initSw = Stopwatch.StartNew();
                // The timer covers loading the models plus the optional extra warm-up recognition.
                // The warm-up result is discarded, and it runs uncancellable because no request is
                // waiting on it yet.
                await registry.UseModelsAsync(startupModelsDir);
                var warmImage = ResolveWarmImage();
                if (warmImage != null)
                {
                    await registry.Active.RecognizeFileAsync(warmImage, CancellationToken.None);
                    OcrLog.Info("Agent", $"extra warm image={Path.GetFileName(warmImage)}");
                }

                initSw.Stop();
                OcrLog.Info("Agent", $"engine ready session={registry.Active.SessionInfo} init+warmup={initSw.ElapsedMilliseconds}ms");
            }
        }
        catch (Exception ex)
        {
            OcrLog.Fatal("Agent", "engine init failed", ex);
            await AgentStartupFailure.ReportAsync(options.PipeName, "初始化识别引擎", ex);
            return 1;
        }

        OcrLog.Info("Agent", $"READY pipe=\\\\.\\pipe\\{options.PipeName}");

        // The idle clock starts at READY, so an agent that is never contacted still exits after
        // MaxIdleSeconds.
        var lastRequestUtc = DateTime.UtcNow;
        var hostName = options.WatchHostProcessName;
        // The poll interval is floored at one second. For example, HostPollSeconds 0 gives 1000 ms
        // and 5 gives 5000 ms.
        var hostPollMs = Math.Max(1000, options.HostPollSeconds * 1000);
        while (true)
        {
            if (!string.IsNullOrWhiteSpace(hostName) && !IsProcessAlive(hostName))
            {
                OcrLog.Info("Agent", $"Host '{hostName}' gone, exiting.");
                break;
            }

            // Runs once per loop pass, so idle cutout engines are trimmed after each handled
            // connection and after each wait timeout.
            await registry.TrimIdleCutoutEngineAsync(DateTime.UtcNow);

            // Milliseconds left until the idle deadline, clamped to at least 1; -1 means wait
            // forever. Example: MaxIdleSeconds 300 with the last request 280 s ago gives 20000.
            var idleTimeout = options.MaxIdleSeconds > 0
                ? (int)Math.Max(1, (lastRequestUtc.AddSeconds(options.MaxIdleSeconds) - DateTime.UtcNow).TotalMilliseconds)
                : -1;
            var serverTimeout = idleTimeout;
            if (!string.IsNullOrWhiteSpace(hostName))
            {
                // When a host is being watched, the wait is capped by the poll interval so host
                // liveness is rechecked. Example: idle 20000 and poll 5000 give 5000; idle -1 and
                // poll 5000 give 5000.
                serverTimeout = serverTimeout == -1 ? hostPollMs : Math.Min(serverTimeout, hostPollMs);
            }

            // This deadline check runs before a new pipe instance is created, so an expired agent
            // never opens another server.
            if (options.MaxIdleSeconds > 0 && DateTime.UtcNow >= lastRequestUtc.AddSeconds(options.MaxIdleSeconds))
            {
                OcrLog.Info("Agent", "Idle timeout, exiting.");
                break;
            }

            // A fresh server instance is made on every pass and disposed at the end of that pass,
            // including after continue and break.
            await using var server = new NamedPipeServerStream(
                options.PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            using var serverCts = new CancellationTokenSource();
            if (serverTimeout != -1)
            {
                // Not called when serverTimeout is -1, so the wait then ends only when a client
                // connects.
                serverCts.CancelAfter(serverTimeout);
            }

            try
            {
                await server.WaitForConnectionAsync(serverCts.Token);
            }
            catch (OperationCanceledException)
            {
                // A timed-out wait rechecks both exit conditions. If neither holds, the loop
                // recomputes the timeouts and listens again.
                if (!string.IsNullOrWhiteSpace(hostName) && !IsProcessAlive(hostName))
                {
                    OcrLog.Info("Agent", $"Host '{hostName}' gone, exiting.");
                    break;
                }

                if (options.MaxIdleSeconds > 0 && DateTime.UtcNow >= lastRequestUtc.AddSeconds(options.MaxIdleSeconds))
                {
                    OcrLog.Info("Agent", "Idle timeout, exiting.");
                    break;
                }

                continue;
            }

            // The idle clock resets as soon as a client connects, before the request is read, so
            // malformed requests also count as activity.
            lastRequestUtc = DateTime.UtcNow;

            var readTimeoutSeconds = 5;
            try
            {
                // Reading is limited to five seconds. A client that connects but never sends a
                // full request lands in the OperationCanceledException handler below and gets no
                // reply.
                using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(readTimeoutSeconds));
                var requestJson = await BinaryFormatterPipeCodec.ReadAsync(server, readCts.Token);
                var request = OcrAgentJson.DeserializeRequest(requestJson);

                // A null from the deserializer produces an error response. The continue then
                // disposes this connection.
                if (request is null)
                {
                    OcrLog.Warning("Agent", "Invalid request JSON.");
                    await WriteResponse(server, "Invalid request JSON.");
                    continue;
                }

                // The supported range is decided by IsSupportedVersion; the "2..4" wording in the
                // message is fixed text.
                if (!OcrAgentProtocol.IsSupportedVersion(request.Version))
                {
                    var error = $"Protocol version mismatch. Supported 2..4, got {request.Version}.";
                    OcrLog.Warning("Agent", error);
                    await WriteResponse(server, error);
                    continue;
                }

                // A null command becomes the empty string, and IsKnownCommand treats empty as
                // known, so such requests fall through to plain text recognition.
                var command = request.Command ?? string.Empty;
                if (string.Equals(command, "exit", StringComparison.OrdinalIgnoreCase))
                {
                    OcrLog.Info("Agent", "exit requested");
                    // The reply is written before break, so the client receives "bye" before the
                    // loop ends and the cache is disposed.
                    await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse { IsSuccess = true, Data = "bye", Version = OcrAgentProtocol.MaxVersion }));
                    break;
                }

                if (string.Equals(command, "ping", StringComparison.OrdinalIgnoreCase))
                {
                    OcrLog.Debug("Agent", "ping");
                    await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse { IsSuccess = true, Data = "pong", Version = OcrAgentProtocol.MaxVersion }));
                    continue;
                }

                if (string.Equals(command, "use_models", StringComparison.OrdinalIgnoreCase))
                {
                    // ModelsDir takes priority; FilePath is accepted as a fallback carrier for the
                    // directory.
                    var modelsDirArg = !string.IsNullOrWhiteSpace(request.ModelsDir) ? request.ModelsDir : request.FilePath;
                    if (string.IsNullOrWhiteSpace(modelsDirArg))
                    {
                        OcrLog.Warning("Agent", "use_models missing ModelsDir");
                        await WriteResponse(server, "ModelsDir (or FilePath) is required for use_models.");
                        continue;
                    }

                    try
                    {
                        var sw = Stopwatch.StartNew();
                        // The returned flag says whether this was a cold load. It is logged and
                        // echoed to the client together with the active directory and cache count.
                        var coldLoad = await registry.UseModelsAsync(modelsDirArg.Trim());
                        sw.Stop();
                        OcrLog.Info("Agent", $"use_models dir={registry.ActiveModelsDir} cold={coldLoad} cached={registry.CachedCount} {sw.ElapsedMilliseconds}ms");
                        var useResult = new OcrAgentUseModelsResult
                        {
                            ActiveModelsDir = registry.ActiveModelsDir ?? string.Empty,
                            ColdLoad = coldLoad,
                            CachedCount = registry.CachedCount
                        };
                        await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse
                        {
                            IsSuccess = true,
                            Data = OcrAgentJson.SerializeUseModelsResult(useResult),
                            Version = OcrAgentProtocol.MaxVersion
                        }));
                    }
                    catch (Exception ex)
                    {
                        OcrLog.Error("Agent", "use_models failed", ex);
                        // The error response carries the exception message and, in the stack
                        // field, the full exception text.
                        await WriteResponse(server, ex.Message, ex.ToString());
                    }

                    continue;
                }

                if (string.Equals(command, "cutout", StringComparison.OrdinalIgnoreCase))
                {
                    // Cutout needs both ModelsDir and Base64. Invalid base64 throws a
                    // FormatException, which the general handler below turns into an error
                    // response.
                    if (string.IsNullOrWhiteSpace(request.ModelsDir))
                    {
                        OcrLog.Warning("Agent", "cutout missing ModelsDir");
                        await WriteResponse(server, "ModelsDir is required for cutout.");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(request.Base64))
                    {
                        OcrLog.Warning("Agent", "cutout missing Base64");
                        await WriteResponse(server, "Base64 is required for cutout.");
                        continue;
                    }
                    var cutoutSw = Stopwatch.StartNew();
                    var cutoutResult = await registry.CutoutBytesAsync(
                        Convert.FromBase64String(request.Base64),
                        request.ModelsDir.Trim());
                    cutoutSw.Stop();
                    OcrLog.Info("Agent", $"cutout base64 {cutoutSw.ElapsedMilliseconds}ms size={cutoutResult.Width}x{cutoutResult.Height}");
                    await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse
                    {
                        IsSuccess = true,
                        Data = OcrAgentJson.SerializeCutoutResult(cutoutResult),
                        Version = OcrAgentProtocol.MaxVersion
                    }));
                    continue;
                }

                // Only empty, text, detect and table reach this point as known commands, because
                // exit, ping, use_models and cutout have already returned or continued.
                if (!IsKnownCommand(command))
                {
                    OcrLog.Warning("Agent", $"Unsupported command: {command}");
                    await WriteResponse(server, $"Unsupported command: {command}");
                    continue;
                }

                // The directory goes to UseModelsAsync before the engine is read from
                // registry.Active, so this request and later ones run on those models. The table
                // branch does not read Active.
                if (!string.IsNullOrWhiteSpace(request.ModelsDir))
                {
                    await registry.UseModelsAsync(request.ModelsDir.Trim());
                }

                var filePath = request.FilePath;
                byte[]? imageBytes = null;
                // FilePath wins when both are given; Base64 is decoded only when FilePath is
                // blank.
                if (string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(request.Base64))
                {
                    imageBytes = Convert.FromBase64String(request.Base64);
                }

                if (string.IsNullOrWhiteSpace(filePath) && imageBytes is null)
                {
                    OcrLog.Warning("Agent", "request missing FilePath/Base64");
                    await WriteResponse(server, "FilePath or Base64 is required.");
                    continue;
                }

                if (string.Equals(command, "table", StringComparison.OrdinalIgnoreCase))
                {
                    // A per-request orientation flag overrides the command-line default; null
                    // falls back to it.
                    var doAngle = request.EnableOrientationDetection ?? options.DoAngle;
                    // A table directory on the request overrides the option. ResolveTableModelsDir
                    // throws when nothing is found, and the general handler reports that.
                    var tableModelsDir = ResolveTableModelsDir(
                        string.IsNullOrWhiteSpace(request.TableModelsDir)
                            ? options.TableModelsDir
                            : request.TableModelsDir);
                    var tableSw = Stopwatch.StartNew();
                    var tableResult = imageBytes is null
                        ? await registry.RecognizeTableFileAsync(filePath!, tableModelsDir, doAngle)
                        : await registry.RecognizeTableBytesAsync(imageBytes, tableModelsDir, doAngle);
                    tableSw.Stop();
                    var tableSource = imageBytes is null ? Path.GetFileName(filePath!) : "base64";
                    var tableLog = $"table {tableSource} {tableSw.ElapsedMilliseconds}ms success={tableResult.IsSuccess} " +
                                   $"rows={tableResult.RowCount} columns={tableResult.ColumnCount} cells={tableResult.Cells.Count}";
                    if (tableResult.IsSuccess)
                    {
                        OcrLog.Info("Agent", tableLog);
                    }
                    else
                    {
                        OcrLog.Warning("Agent", $"{tableLog} error={tableResult.Error}");
                    }

                    // On failure Data is left empty and only Error is filled.
                    await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse
                    {
                        IsSuccess = tableResult.IsSuccess,
                        Data = tableResult.IsSuccess ? OcrAgentJson.SerializeTableRecognizeResult(tableResult) : string.Empty,
                        Error = tableResult.Error ?? string.Empty,
                        Version = OcrAgentProtocol.MaxVersion
                    }));
                    continue;
                }

                // Read after any ModelsDir switch above, so it reflects this request's models.
                var requestEngine = registry.Active;

                var doAngleResolved = request.EnableOrientationDetection ?? options.DoAngle;
                var recognizeSw = Stopwatch.StartNew();
                var detectOnly = string.Equals(command, "detect", StringComparison.OrdinalIgnoreCase);
                OcrRecognizeResult result;
                string? detectTempImagePath = null;
                try
                {
                    if (detectOnly && imageBytes is not null)
                    {
                        // detect 走 DetectRegionsFileAsync：base64 先写到临时 PNG，结束后清理。
                        detectTempImagePath = Path.Combine(Path.GetTempPath(), $"qk-ocr-detect-{Guid.NewGuid():N}.png");
                        await File.WriteAllBytesAsync(detectTempImagePath, imageBytes);
                        result = await requestEngine.DetectRegionsFileAsync(detectTempImagePath);
                    }
                    else if (detectOnly)
                    {
                        result = await requestEngine.DetectRegionsFileAsync(filePath!);
                    }
                    else if (imageBytes is null)
                    {
                        // Only the recognition paths pass ReturnTextElements; detection takes just
                        // the image path.
                        result = await requestEngine.RecognizeFileAsync(
                            filePath!,
                            doAngleResolved,
                            request.ReturnTextElements);
                    }
                    else
                    {
                        result = await requestEngine.RecognizeBytesAsync(
                            imageBytes,
                            doAngleResolved,
                            request.ReturnTextElements);
                    }
                }
                finally
                {
                    // Runs even if detection throws, so the temporary PNG is always attempted for
                    // deletion. A failed delete is ignored so that it cannot replace the real
                    // result or error.
                    if (detectTempImagePath is not null)
                    {
                        try { File.Delete(detectTempImagePath); } catch { /* ignore cleanup */ }
                    }
                }
                recognizeSw.Stop();

                var source = imageBytes is null ? Path.GetFileName(filePath!) : "base64";
                var log = $"{(detectOnly ? "detect" : "ocr")} {source} {recognizeSw.ElapsedMilliseconds}ms success={result.IsSuccess} blocks={result.Blocks.Count}";
                // Tighten and layout timings are appended only for OCR requests, read from the
                // engine that served this request.
                if (!detectOnly && requestEngine is not null)
                {
                    log += $" tighten={requestEngine.LastTightenMilliseconds}ms layout={requestEngine.LastLayoutMilliseconds}ms";
                }

                if (result.IsSuccess)
                {
                    OcrLog.Info("Agent", log);
                }
                else
                {
                    OcrLog.Warning("Agent", $"{log} error={result.Error}");
                }

                await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse
                {
                    IsSuccess = result.IsSuccess,
                    Data = result.IsSuccess ? OcrAgentJson.SerializeRecognizeResult(result) : string.Empty,
                    Error = result.Error ?? string.Empty,
                    Version = OcrAgentProtocol.MaxVersion
                }));
            }
            catch (OperationCanceledException)
            {
                // Reached when the five-second read limit expires. No response is written, and the
                // loop goes on to the next connection.
                OcrLog.Debug("Agent", "request cancelled (abandoned client)");
            }
            catch (Exception ex)
            {
                // Any other failure gets an error response if the client is still connected. A
                // failure while writing it is swallowed so that the loop keeps serving.
                OcrLog.Error("Agent", "request error", ex);
                try
                {
                    if (server.IsConnected)
                    {
                        await WriteResponse(server, ex.Message, ex.ToString());
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        OcrLog.Info("Agent", "shutdown");
        return 0;
    }

    /// <summary>当前会话内是否还有名为 <paramref name="processName"/> 的存活进程；查询失败时按存活处理。</summary>
    internal static bool IsProcessAlive(string processName)
    {
        // Any failure while listing processes counts as alive. A watched host is therefore never
        // declared gone just because the process query itself failed.
        try
        {
            using var self = Process.GetCurrentProcess();
            var mySession = self.SessionId;
            var processes = Process.GetProcessesByName(processName);
            try
            {
                // A process whose properties throw is skipped, not treated as alive. A match needs
                // one that has not exited and is in this process's session.
                foreach (var process in processes)
                {
                    try
                    {
                        // 只在同一个 session 里找 host，避免其他 session 的同名进程被误判存活。
                        if (process.HasExited)
                        {
                            continue;
                        }
                        if (process.SessionId != mySession)
                        {
                            continue;
                        }
                        return true;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            finally
            {
                // Every returned Process object is disposed, including when the loop above returns
                // true early.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch
        {
            return true;
        }

        // Reached only when no process with the name passed both checks, including when none exist
        // at all.
        return false;
    }

    /// <summary>
    /// Blank or whitespace commands count as known and take the default text recognition path.
    /// </summary>
    internal static bool IsKnownCommand(string? command) =>
        string.IsNullOrWhiteSpace(command) ||
        string.Equals(command, "text", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(command, "detect", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(command, "table", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a failed response at the highest protocol version. A null stack becomes an empty
    /// string so the field is always set.
    /// </summary>
    internal static async Task WriteResponse(PipeStream stream, string error, string? stack = null)
    {
        var json = OcrAgentJson.SerializeResponse(new OcrAgentResponse
        {
            IsSuccess = false,
            Error = error,
            StackTrace = stack ?? string.Empty,
            Version = OcrAgentProtocol.MaxVersion
        });
        await BinaryFormatterPipeCodec.WriteAsync(stream, json);
    }

    internal static string? ResolveWarmImage()
    {
        // Walks up from the application directory through at most eight levels, the base directory
        // included, and returns the first fixture image found or null.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "fixtures", "images", "ui-06-small-settings.png");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    internal static string? ResolveModelsDir(string? explicitDir)
    {
        // An explicit directory must exist and contain both model files, otherwise this throws.
        // Callers treat that as a startup or request failure and never fall back to automatic
        // search.
        if (!string.IsNullOrWhiteSpace(explicitDir))
        {
            if (!Directory.Exists(explicitDir))
            {
                throw new DirectoryNotFoundException(
                    $"Models directory not found: {explicitDir}. Install dependency package quicker.ocr.v6tiny or quicker.ocr.v6small, then pass --models <package-dir>.");
            }

            var full = Path.GetFullPath(explicitDir);
            RequireModelsFiles(full);
            return full;
        }

        // The automatic search looks at each of up to eight directory levels, starting with the
        // base directory. At each level the order is tiny, small, then ch, so a closer level wins
        // over a farther one.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        var candidates = new List<string>();
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "models", "ppocrv6", "tiny"));
            candidates.Add(Path.Combine(dir.FullName, "models", "ppocrv6", "small"));
            candidates.Add(Path.Combine(dir.FullName, "models", "ch"));
        }

        // Distinct removes case-insensitive duplicates and keeps the first occurrence, so the
        // search order above is preserved. Candidates are already absolute because they are built
        // from FullName.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (HasModelsFiles(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    internal static string ResolveTableModelsDir(string? explicitDir)
    {
        // An explicit directory is made absolute and must contain one of the table model names.
        // Unlike the OCR models, no directory-existence check comes first, so a missing directory
        // shows up as a missing file.
        if (!string.IsNullOrWhiteSpace(explicitDir))
        {
            var full = Path.GetFullPath(explicitDir);
            RequireTableModels(full);
            return full;
        }

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        var candidates = new List<string>();
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "models", "table", "slanet_plus"));
        }

        // The same eight-level upward search as for OCR models, but finding nothing throws here
        // instead of returning null. A table request therefore fails outright without a model.
        var found = candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(HasTableModels);
        if (found is not null)
        {
            return found;
        }

        throw new DirectoryNotFoundException(
            "SLANet_plus table model not found. Pass --table-models <dir> or set TableModelsDir on the table request.");
    }

    /// <summary>
    /// Any one of the three file names is enough.
    /// </summary>
    internal static bool HasTableModels(string modelsDir) =>
        File.Exists(Path.Combine(modelsDir, "table.onnx")) ||
        File.Exists(Path.Combine(modelsDir, "slanet-plus.onnx")) ||
        File.Exists(Path.Combine(modelsDir, "slanet_plus.onnx"));

    internal static void RequireTableModels(string modelsDir)
    {
        if (!HasTableModels(modelsDir))
        {
            // The reported file name is always table.onnx, even though the other two names are
            // also accepted.
            throw new FileNotFoundException(
                $"Table model missing in {modelsDir}. Expected table.onnx (SLANet_plus).",
                Path.Combine(modelsDir, "table.onnx"));
        }
    }

    /// <summary>
    /// Both files are required. A directory with only one counts as having no models, so the
    /// automatic search skips it.
    /// </summary>
    internal static bool HasModelsFiles(string modelsDir) =>
        File.Exists(Path.Combine(modelsDir, "det.onnx")) &&
        File.Exists(Path.Combine(modelsDir, "rec.onnx"));

    internal static void RequireModelsFiles(string modelsDir)
    {
        if (!HasModelsFiles(modelsDir))
        {
            // Used only for explicit directories; the automatic search uses HasModelsFiles and
            // skips incomplete candidates instead of throwing.
            throw new FileNotFoundException(
                $"Models incomplete in {modelsDir}. Expected det.onnx and rec.onnx (from quicker.ocr.v6tiny or quicker.ocr.v6small).");
        }
    }
}
