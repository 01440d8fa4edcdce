/*
 * Recognises table structure with a SLANet_plus ONNX model and merges OCR text into it. The
 * constructor loads the model and builds the token list from its character metadata. Recognize
 * runs the model once and reads the best token at each step. It replays those HTML tokens,
 * tracking row, column, spans and occupied slots, and each cell takes its corners from the box
 * output at its step. FillText then assigns each OCR block to one cell.
 */
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using QuickerOcrLite.Contracts;
using SkiaSharp;

namespace QuickerOcrLite.Pipeline;

/// <summary>SLANet_plus table structure: one HTML token and one cell box per step, turned into a grid of cells.</summary>
internal sealed class TableStructureRecognizer : IDisposable
{
    private const int Side = 488;
    /// <summary>
    /// Applied by channel index to B, G, R, so 0.485 and 0.229 go with blue.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];
    private readonly InferenceSession _session;
    private readonly List<string> _tokens;

    public TableStructureRecognizer(string modelsDir, SessionOptions options)
    {
        // The first of the three accepted file names that exists is loaded.
        var model = new[] { "table.onnx", "slanet-plus.onnx", "slanet_plus.onnx" }.Select(f => Path.Combine(modelsDir, f)).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"Table model missing in {modelsDir}. Expected table.onnx (SLANet_plus).");
        _session = new InferenceSession(model, options);
        if (!_session.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var character))
        {
            // Released before throwing, since the instance is never returned to be disposed.
            _session.Dispose();
            throw new InvalidDataException($"Table model {model} has no 'character' metadata (its structure token list).");
        }

        // Decoder list: sos, the tokens (with <td></td>, without <td>), eos.
        var tokens = character.Split('\n').Select(t => t.TrimEnd('\r')).Where(t => t.Length > 0).ToList();
        // Indexed by model class: sos at 0, eos last, and a plain <td> replaced by <td></td>, so n
        // lines with one <td> and no <td></td> give n + 2 entries.
        if (!tokens.Contains("<td></td>"))
        {
            tokens.Add("<td></td>");
        }

        tokens.Remove("<td>");
        _tokens = ["sos", .. tokens, "eos"];
    }

    /// <summary>The table's cells, each holding the OCR blocks whose centre (or else most of whose box) falls in it.</summary>
    public TableRecognizeResult Recognize(SKBitmap bitmap, IReadOnlyList<OcrTextBlock> blocks)
    {
        using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_session.InputMetadata.Keys.First(), Preprocess(bitmap))]);
        var tensors = outputs.Select(o => o.AsTensor<float>()).ToList();
        // The output whose last dimension is 8 holds four x, y corner pairs per step; the other
        // holds token scores.
        var boxes = tensors.First(t => t.Dimensions[^1] == 8);
        var scores = tensors.First(t => t != boxes);

        var cells = new List<TableCell>();
        // Slots already taken, including those claimed by row spans from earlier rows.
        var occupied = new HashSet<(int Row, int Column)>();
        // row stays -1 until the first <tr>, so a cell before it lands in row 0. cellStep keeps
        // the step of the opening <td, whose box the cell uses.
        int row = -1, column = 0, cellStep = 0;
        // Null outside a <td ...> opening; otherwise it holds the attribute tokens gathered so
        // far.
        string? attributes = null;
        void AddCell(int step, string attrs)
        {
            var r = Math.Max(row, 0);
            // Skips slots covered by spans: after a rowspan="2" cell at column 0 in row 0, row 1's
            // first cell goes to column 1.
            while (occupied.Contains((r, column)))
            {
                column++;
            }

            int rowSpan = Span(attrs, "rowspan"), colSpan = Span(attrs, "colspan");
            for (var i = 0; i < rowSpan * colSpan; i++)
            {
                // i / colSpan is the row offset and i % colSpan the column offset: with rowSpan 2
                // and colSpan 3, i = 4 marks (r + 1, column + 1).
                occupied.Add((r + i / colSpan, column + i % colSpan));
            }

            // Box values are scaled by the image size to source pixels: 0.5 on an 800-pixel-wide
            // image gives x = 400.
            var points = Enumerable.Range(0, 4)
                .Select(i => new OcrPoint((int)Math.Round(boxes[0, step, 2 * i] * bitmap.Width), (int)Math.Round(boxes[0, step, 2 * i + 1] * bitmap.Height)))
                .ToArray();
            cells.Add(new TableCell { Row = r, Column = column, RowSpan = rowSpan, ColSpan = colSpan, Points = points });
            column += colSpan;
        }

        for (var step = 0; step < scores.Dimensions[1]; step++)
        {
            var best = 0;
            for (var k = 1; k < scores.Dimensions[2]; k++)
            {
                // Greedy argmax; ties keep the lower index.
                best = scores[0, step, k] > scores[0, step, best] ? k : best;
            }

            if (best == _tokens.Count - 1)
            {
                break;
            }

            // Index 0 (sos) matches no case, and neither do tokens such as </td> outside an
            // opening tag.
            switch (best == 0 ? null : _tokens[best])
            {
                case "<tr>":
                    row++;
                    column = 0;
                    break;
                case "<td></td>":
                    AddCell(step, "");
                    break;
                case "<td":
                    // Example: if <td is followed by colspan="2" and then >, one cell with ColSpan
                    // 2 is added using the box from the <td step.
                    attributes = "";
                    cellStep = step;
                    break;
                case ">" when attributes is not null:
                    AddCell(cellStep, attributes);
                    attributes = null;
                    break;
                case { } token when attributes is not null:
                    attributes += token;
                    break;
            }
        }

        FillText(cells, blocks);
        // RowCount is 0 when no <tr> was seen; ColumnCount is the furthest right edge of any cell.
        return new TableRecognizeResult
        {
            IsSuccess = true,
            RowCount = row + 1,
            ColumnCount = cells.Count == 0 ? 0 : cells.Max(c => c.Column + c.ColSpan),
            Cells = cells,
        };
    }

    public void Dispose() => _session.Dispose();

    private static int Span(string attributes, string name)
    {
        // rowspan="3" gives 3; a missing attribute gives 1.
        var match = Regex.Match(attributes, name + "=\"(\\d+)\"");
        return match.Success ? int.Parse(match.Groups[1].Value) : 1;
    }

    /// <summary>BGR, long side resized to 488, ImageNet mean/std on 0..1, padded right and bottom to 488x488.</summary>
    private static DenseTensor<float> Preprocess(SKBitmap bitmap)
    {
        // A 976x488 image becomes 488x244; smaller images are scaled up, and the unused tensor
        // area stays 0.
        var scale = (float)Side / Math.Max(bitmap.Width, bitmap.Height);
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
        using var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear));
        var input = new DenseTensor<float>([1, 3, Side, Side]);
        for (var y = 0; y < resized.Height; y++)
        {
            for (var x = 0; x < resized.Width; x++)
            {
                var c = resized.GetPixel(x, y);
                float[] bgr = [c.Blue, c.Green, c.Red];
                for (var ch = 0; ch < 3; ch++)
                {
                    input[0, ch, y, x] = (bgr[ch] / 255f - Mean[ch]) / Std[ch];
                }
            }
        }

        return input;
    }

    /// <summary>Each block goes to the cell holding its centre, or else the one it overlaps most; a cell's blocks join in reading order.</summary>
    private static void FillText(List<TableCell> cells, IEnumerable<OcrTextBlock> blocks)
    {
        var texts = cells.ToDictionary(c => c, _ => new List<string>());
        var bounds = cells.Select(c => (Cell: c, Rect: Bounds(c.Points))).ToList();
        foreach (var block in blocks)
        {
            var box = Bounds(block.Points);
            // Tries the centre first, in cell order, and otherwise takes the largest positive
            // overlap. With no overlap, MaxBy yields a default tuple, so the block is dropped.
            var cell = bounds.FirstOrDefault(o => o.Rect.Contains(box.MidX, box.MidY)).Cell
                ?? bounds.Select(o => (o.Cell, Area: Area(SKRect.Intersect(o.Rect, box)))).Where(o => o.Area > 0).MaxBy(o => o.Area).Cell;
            if (cell is not null)
            {
                texts[cell].Add(block.Text);
            }
        }

        foreach (var (cell, parts) in texts)
        {
            // Blocks join in the order they arrive; a cell with none gets an empty string.
            cell.Text = string.Join(" ", parts);
        }
    }

    private static SKRect Bounds(OcrPoint[] points) =>
        new(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

    /// <summary>
    /// A non-overlapping intersection is empty and counts as 0.
    /// </summary>
    private static float Area(SKRect rect) => rect.IsEmpty ? 0 : rect.Width * rect.Height;
}
