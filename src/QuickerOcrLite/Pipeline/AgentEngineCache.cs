using QuickerOcrLite.Agent;
using QuickerOcrLite.Contracts;
using SkiaSharp;

namespace QuickerOcrLite.Pipeline;

/// <summary>OCR engines kept per models folder (one active), plus the table and cutout engines.</summary>
internal sealed class AgentEngineCache : IAsyncDisposable
{
    private readonly Dictionary<string, OcrEngine> _engines = new();
    private readonly Dictionary<string, TableStructureRecognizer> _tables = new();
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
        return ValueTask.CompletedTask;
    }

    /// <summary>Table structure (loaded once per folder) plus the active engine's OCR of the same image.</summary>
    private async Task<TableRecognizeResult> RecognizeTableAsync(string? path, byte[]? bytes, string tableModelsDir, bool doAngle)
    {
        var engine = Active;
        if (!_tables.TryGetValue(tableModelsDir, out var table))
        {
            using var session = OcrEngine.CreateSessionOptions(_options, false, out _);
            _tables[tableModelsDir] = table = new TableStructureRecognizer(tableModelsDir, session);
        }

        SKBitmap bitmap;
        try
        {
            bitmap = OcrEngine.Decode(path, bytes);
        }
        catch (InvalidDataException ex)
        {
            return new TableRecognizeResult { Error = ex.Message };
        }

        using (bitmap)
        {
            var text = await engine.RecognizeTableTextAsync(bitmap, doAngle);
            return table.Recognize(bitmap, text.Blocks);
        }
    }
}
