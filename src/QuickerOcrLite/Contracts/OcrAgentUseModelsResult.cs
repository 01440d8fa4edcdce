namespace QuickerOcrLite.Contracts;

internal sealed class OcrAgentUseModelsResult
{
    public string ActiveModelsDir { get; init; } = string.Empty;
    /// <summary>True when the folder had to be loaded, false when it was cached.</summary>
    public bool ColdLoad { get; init; }
    public int CachedCount { get; init; }
}
