/*
 * A table job's outcome: grid size and cells, or an error message.
 */
namespace QuickerOcrLite.Contracts;

internal sealed class TableRecognizeResult
{
    public bool IsSuccess { get; init; }
    public string? Error { get; init; }
    public int RowCount { get; init; }
    public int ColumnCount { get; init; }
    public List<TableCell> Cells { get; init; } = [];
}
