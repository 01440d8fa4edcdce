/*
 * Tests the table command with an ONNX model whose two outputs are constants, so the decoded
 * structure is fixed in advance: a header row with one cell spanning two columns, then two rows of
 * two cells. TableModelsDir builds one-hot token probabilities for each step, plus matching cell
 * boxes, and writes them with the Character vocabulary as metadata. The agent must combine that
 * structure with OCR of the fruits image to give each cell its word. The error test takes away the
 * model, the metadata or the image.
 */
using Xunit;
using static QuickerOcrLite.Agent.Tests.OnnxModels;

namespace QuickerOcrLite.Agent.Tests;

public class TableJobTests
{
    /// <summary>
    /// The vocabulary is joined by "\n" and stored as the model's 'character' metadata.
    /// </summary>
    private const string Character = "<thead>\n</thead>\n<tbody>\n</tbody>\n<tr>\n</tr>\n<td>\n<td\n>\n</td>\n colspan=\"2\"\n rowspan=\"2\"";
    private static readonly string Image = AgentProcess.Fixture("table-fruits.png");

    /// <summary>A stand-in SLANet_plus whose outputs spell: a header row with one cell over two columns, then two plain rows.</summary>
    private static string TableModelsDir(bool withCharacter = true)
    {
        // The decoder's list: sos, the tokens without <td> and with <td></td> appended, eos.
        List<string> decoder = ["sos", .. Character.Split('\n').Where(t => t != "<td>"), "<td></td>", "eos"];
        // Corners on a grid of 2 columns and 3 rows in the range 0..1; for example, Box(0, 0, 2)
        // gives (0,0), (1,0), (1,1/3), (0,1/3), the full width of the header.
        float[] Box(int column, int row, int span = 1) =>
            [column / 2f, row / 3f, (column + span) / 2f, row / 3f, (column + span) / 2f, (row + 1) / 3f, column / 2f, (row + 1) / 3f];
        (string Token, float[] Box)[] steps =
        [
            ("sos", []), ("<thead>", []), ("<tr>", []), ("<td", Box(0, 0, 2)), (" colspan=\"2\"", []), (">", []), ("</td>", []), ("</tr>", []),
            ("</thead>", []), ("<tbody>", []), ("<tr>", []), ("<td></td>", Box(0, 1)), ("<td></td>", Box(1, 1)), ("</tr>", []),
            ("<tr>", []), ("<td></td>", Box(0, 2)), ("<td></td>", Box(1, 2)), ("</tr>", []), ("</tbody>", []), ("eos", []), ("<tr>", []),
        ];
        // Each step becomes a one-hot row over the decoder list, so its top token is the step's
        // token. The "<tr>" after eos must not add a fourth row.
        var probs = steps.SelectMany(s => decoder.Select(t => t == s.Token ? 1f : 0f)).ToArray();
        // Steps without a box get eight zeros, so every row stays eight values wide.
        var boxes = steps.SelectMany(s => s.Box.Length == 8 ? s.Box : new float[8]).ToArray();
        var path = Path.Combine(Directory.CreateTempSubdirectory("qk-table-").FullName, "table.onnx");
        // The input is declared as 1x3x488x488, but both outputs are constants, so the image's
        // content never changes them.
        return Write(path, Float("x", 1, 3, 488, 488), [Float("probs", 1, steps.Length, decoder.Count), Float("boxes", 1, steps.Length, 8)],
            [Constant("probs", probs, 1, steps.Length, decoder.Count), Constant("boxes", boxes, 1, steps.Length, 8)], withCharacter ? Character : null);
    }

    [Fact]
    public async Task Table_gives_rows_columns_spans_and_each_cells_word()
    {
        using var agent = new AgentProcess();
        var data = AgentProcess.Data(await agent.SendAsync(new { Version = 4, Command = "table", FilePath = Image, TableModelsDir = TableModelsDir() }));
        Assert.Equal(3, data.GetProperty("RowCount").GetInt32());
        Assert.Equal(2, data.GetProperty("ColumnCount").GetInt32());
        var cells = data.GetProperty("Cells").EnumerateArray()
            .Select(c => $"{c.GetProperty("Row")},{c.GetProperty("Column")},{c.GetProperty("ColSpan")}:{c.GetProperty("Text")}");
        // Each cell is written as "row,column,colspan:text"; the header cell spans both columns.
        Assert.Equal(["0,0,2:Fruits", "1,0,1:Apple", "1,1,1:Red", "2,0,1:Pear", "2,1,1:Green"], cells);
    }

    [Fact]
    public async Task Table_errors_are_answered()
    {
        using var agent = new AgentProcess();
        async Task<string> Error(object request) => (await agent.SendAsync(request)).GetProperty("Error").GetString()!;

        var empty = Directory.CreateTempSubdirectory("qk-table-").FullName;
        // An empty folder holds no table model.
        Assert.StartsWith("Table model missing", await Error(new { Version = 4, Command = "table", FilePath = Image, TableModelsDir = empty }));
        // A model without the 'character' metadata must be rejected with an error that names that
        // key.
        Assert.Contains("'character'", await Error(new { Version = 4, Command = "table", FilePath = Image, TableModelsDir = TableModelsDir(false) }));
        // Valid base64 whose bytes are not an image.
        Assert.StartsWith("Cannot decode base64 image", await Error(new { Version = 4, Command = "table", Base64 = "AAECAw==", TableModelsDir = TableModelsDir() }));
    }
}
