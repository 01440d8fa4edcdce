/*
 * Holds the agent's loaded models across requests: OCR engines keyed by full folder path, one of
 * them active; table recognisers keyed by folder; and a single cutout engine that is replaced when
 * the folder changes and unloaded when idle. Configure only affects engines loaded after it is
 * called, because engines already built keep the options they were created with.
 */
using QuickerOcrLite.Agent;
using QuickerOcrLite.Contracts;
using QuickerOcrLite.Logging;

namespace QuickerOcrLite.Pipeline;

/// <summary>OCR engines kept per models folder (one active), plus the table and cutout engines.</summary>
internal sealed class AgentEngineCache : IAsyncDisposable
{
    private readonly Dictionary<string, OcrEngine> _engines = new();
    /// <summary>
    /// Keyed by the folder string exactly as given, unlike the full paths used for OCR engines.
    /// </summary>
    private readonly Dictionary<string, TableStructureRecognizer> _tables = new();
    private AgentCliOptions _options = new();
    private CutoutEngine? _cutout;

    public string? ActiveModelsDir { get; private set; }
    public int CachedCount => _engines.Count;

    public OcrEngine Active => ActiveModelsDir is not null
        ? _engines[ActiveModelsDir]
        : throw new InvalidOperationException("No OCR models loaded. Start with --models <dir> or send use_models first.");

    public void Configure(AgentCliOptions options) => _options = options;

    /// <summary>Makes the folder active; true when it had to be loaded, false when it was cached.</summary>
    public Task<bool> UseModelsAsync(string modelsDir)
    {
        // Normalising lets relative and absolute spellings of one folder share an entry; keys
        // still compare case-sensitively.
        var full = Path.GetFullPath(modelsDir);
        var cold = !_engines.ContainsKey(full);
        if (cold)
        {
            // If loading throws, nothing is stored and the previously active folder stays active.
            _engines[full] = new OcrEngine(full, _options);
        }

        ActiveModelsDir = full;
        return Task.FromResult(cold);
    }

    /// <summary>Disposes the cutout engine once unused for CutoutIdleUnloadSeconds (0 keeps it).</summary>
    public Task TrimIdleCutoutEngineAsync(DateTime utcNow)
    {
        var idle = _options.CutoutIdleUnloadSeconds;
        // Example: with 300 seconds configured, an engine last used at 10:00:00 is unloaded by a
        // call at 10:05:00 or later; a value of 0 or less never unloads.
        if (_cutout is not null && idle > 0 && utcNow - _cutout.LastUsedUtc >= TimeSpan.FromSeconds(idle))
        {
            OcrLog.Info("Cutout", $"cutout engine unloaded after {idle}s idle ({_cutout.ModelsDir})");
            _cutout.Dispose();
            _cutout = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>One cutout engine at a time, (re)loaded when a request names another folder.</summary>
    public Task<CutoutResult> CutoutBytesAsync(byte[] bytes, string modelsDir)
    {
        var full = Path.GetFullPath(modelsDir);
        if (_cutout?.ModelsDir != full)
        {
            _cutout?.Dispose();
            // Cleared before loading, so a failed load leaves no engine rather than a disposed
            // one.
            _cutout = null;
            // CutoutForceCpu is passed as forceCpu, so it can keep this engine on CPU even when
            // DirectML is enabled.
            using var session = OcrEngine.CreateSessionOptions(_options, _options.CutoutForceCpu, out var provider);
            _cutout = new CutoutEngine(full, session);
            OcrLog.Info("Cutout", $"cutout engine loaded {provider} models={full}");
        }

        return Task.FromResult(_cutout.Cutout(bytes));
    }

    public Task<TableRecognizeResult> RecognizeTableFileAsync(string path, string tableModelsDir, bool doAngle) =>
        RecognizeTableAsync(path, null, tableModelsDir, doAngle);

    public Task<TableRecognizeResult> RecognizeTableBytesAsync(byte[] bytes, string tableModelsDir, bool doAngle) =>
        RecognizeTableAsync(null, bytes, tableModelsDir, doAngle);

    public ValueTask DisposeAsync()
    {
        foreach (var engine in _engines.Values.Concat<IDisposable>(_tables.Values))
        {
            engine.Dispose();
        }

        _engines.Clear();
        _tables.Clear();
        _cutout?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Table structure (loaded once per folder) plus the active engine's OCR of the same image.</summary>
    private async Task<TableRecognizeResult> RecognizeTableAsync(string? path, byte[]? bytes, string tableModelsDir, bool doAngle)
    {
        // Read first, so a missing OCR engine fails before any table model is loaded.
        var engine = Active;
        if (!_tables.TryGetValue(tableModelsDir, out var table))
        {
            using var session = OcrEngine.CreateSessionOptions(_options, false, out _);
            _tables[tableModelsDir] = table = new TableStructureRecognizer(tableModelsDir, session);
        }

        // A decode failure becomes a result with only Error set. Otherwise OCR runs first, and its
        // blocks feed the structure pass on the same bitmap.
        return await OcrEngine.WithImageAsync(path, bytes, error => new TableRecognizeResult { Error = error },
            async bitmap => table.Recognize(bitmap, (await engine.RecognizeTableTextAsync(bitmap, doAngle)).Blocks));
    }
}
