namespace QuickerOcrLite.Contracts;

internal sealed class OcrRecognizeResult
{
    public bool IsSuccess { get; init; }
    public string? Error { get; init; }
    /// <summary>Blocks in reading order: a row's blocks joined by a space, rows by a newline.</summary>
    public string Text { get; init; } = string.Empty;
    public List<OcrTextBlock> Blocks { get; init; } = [];
}
