namespace QuickerOcrLite.Contracts;

internal sealed class OcrAgentResponse
{
    public bool IsSuccess { get; init; }
    /// <summary>The job's result as JSON text (or a plain word for ping/exit).</summary>
    public string Data { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    public string StackTrace { get; init; } = string.Empty;
    public int Version { get; init; }
}
