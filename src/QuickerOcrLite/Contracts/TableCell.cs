/*
 * One grid cell with a zero-based position, spans defaulting to 1, its corners, and text filled in
 * afterwards.
 */
namespace QuickerOcrLite.Contracts;

internal sealed class TableCell
{
    public int Row { get; init; }
    public int Column { get; init; }
    public int RowSpan { get; init; } = 1;
    public int ColSpan { get; init; } = 1;
    public string Text { get; set; } = string.Empty;
    public OcrPoint[] Points { get; init; } = [];
}
