using QuickerOcrLite.Agent;
using QuickerOcrLite.Contracts;

namespace QuickerOcrLite.Pipeline;

/// <summary>OCR engines kept per models folder (one active), plus the table and cutout engines.</summary>
internal sealed class AgentEngineCache : IAsyncDisposable
{
    private readonly Dictionary<string, OcrEngine> _engines = new();
    private AgentCliOptions _options = new();

    public string? ActiveModelsDir { get; private set; }
    public int CachedCount => _engines.Count;

    public OcrEngine Active => ActiveModelsDir is not null
        ? _engines[ActiveModelsDir]
        : throw new InvalidOperationException("No OCR models loaded. Start with --models <dir> or send use_models first.");

    public void Configure(AgentCliOptions options) => _options = options;

    /// <summary>Makes the folder active; true when it had to be loaded, false when it was cached.</summary>
    public Task<bool> UseModelsAsync(string modelsDir)
    {
        var full = Path.GetFullPath(modelsDir);
        var cold = !_engines.ContainsKey(full);
        if (cold)
        {
            _engines[full] = new OcrEngine(full, _options);
        }

        ActiveModelsDir = full;
        return Task.FromResult(cold);
    }

    public Task TrimIdleCutoutEngineAsync(DateTime utcNow) => Task.CompletedTask;

    public Task<CutoutResult> CutoutBytesAsync(byte[] bytes, string modelsDir) =>
        throw new NotSupportedException("cutout is not supported yet.");

    public Task<TableRecognizeResult> RecognizeTableFileAsync(string path, string tableModelsDir, bool doAngle) =>
        throw new NotSupportedException("table is not supported yet.");

    public Task<TableRecognizeResult> RecognizeTableBytesAsync(byte[] bytes, string tableModelsDir, bool doAngle) =>
        throw new NotSupportedException("table is not supported yet.");

    public ValueTask DisposeAsync()
    {
        foreach (var engine in _engines.Values)
        {
            engine.Dispose();
        }

        _engines.Clear();
        return ValueTask.CompletedTask;
    }
}
