/*
 * Checks how a running agent rejects bad requests, how AgentCliOptions.Parse reads command lines
 * (in process), and the pipe codec on memory streams. The error texts are compared exactly, so a
 * changed agent message has to be changed here too.
 */
using System.Text;
using QuickerOcrLite.Agent;
using QuickerOcrLite.Logging;
using Xunit;

namespace QuickerOcrLite.Agent.Tests;

public class AgentRuleTests
{
    [Fact]
    public async Task Bad_requests_get_error_answers()
    {
        using var agent = new AgentProcess();
        // SendRawAsync is used so that malformed JSON, which the serializer would never produce,
        // can be sent.
        async Task<string> Error(string json) => (await agent.SendRawAsync(json)).GetProperty("Error").GetString()!;

        Assert.Equal("Invalid request JSON.", await Error("not json"));
        // Version 5 is outside the supported 2..4 range; the next two requests show that version 4
        // and version 3 pass this check.
        Assert.Equal("Protocol version mismatch. Supported 2..4, got 5.", await Error("""{"Version":5,"Command":"ping"}"""));
        Assert.Equal("Unsupported command: paint", await Error("""{"Version":4,"Command":"paint"}"""));
        Assert.Equal("FilePath or Base64 is required.", await Error("""{"Version":3,"Command":"text"}"""));
        // A request with no Command but with a missing file reaches image loading and fails there.
        Assert.StartsWith("Cannot read or decode image", await Error("""{"Version":4,"FilePath":"/nonexistent.png"}"""));
    }

    [Fact]
    public void Cli_options_follow_their_parsing_rules()
    {
        // In order: --log-level 2 maps to Warning, the colon form --keepalive:0 sets idle to 0, "
        // Quicker.EXE " is trimmed and loses its extension, --dml-device:3 sets the device and
        // turns DirectML on, -5 for cutout idle becomes 0, a poll of 0 becomes 5, and a trailing
        // --pipe with no value keeps the default name.
        var o = AgentCliOptions.Parse(["--log-level", "2", "--keepalive:0", "--watch-host", " Quicker.EXE ", "--dml-device:3",
            "--cutout-idle", "-5", "--host-poll:0", "--no-angle", "--pipe"]);
        Assert.Equal(0, o.MaxIdleSeconds);
        Assert.Equal(OcrLogLevel.Warning, o.Log.MinimumLevel);
        Assert.Equal("Quicker", o.WatchHostProcessName);
        Assert.True(o.UseDirectMl);
        Assert.Equal(3, o.DirectMlDeviceId);
        Assert.Equal(0, o.CutoutIdleUnloadSeconds);
        Assert.Equal(5, o.HostPollSeconds);
        Assert.False(o.DoAngle);
        Assert.Equal("QUICKER_OCR_CHANNEL", o.PipeName);

        // --cpu after --dml leaves DirectML off, the bare 42 is read as the idle seconds, and :off
        // clears the watched host.
        var p = AgentCliOptions.Parse(["--dml", "--cpu", "42", "--watch-host:off", "--log-dir", "/tmp/x"]);
        Assert.Equal(42, p.MaxIdleSeconds);
        Assert.False(p.UseDirectMl);
        Assert.Null(p.WatchHostProcessName);
        Assert.Equal("/tmp/x", p.Log.LogDirectory);
        // A device id that is not a number throws FormatException rather than being ignored.
        Assert.Throws<FormatException>(() => AgentCliOptions.Parse(["--dml-device:gpu"]));
    }

    [Fact]
    public async Task Codec_writes_and_reads_the_binary_formatter_string_record()
    {
        // These are the exact bytes the codec must write for the two-character string "hi".
        var hi = Convert.FromHexString("0001000000FFFFFFFF01000000000000000601000000026869" + "0B");
        using var written = new MemoryStream();
        await BinaryFormatterPipeCodec.WriteAsync(written, "hi");
        Assert.Equal(hi, written.ToArray());

        // The 100 CJK characters make 300 UTF-8 bytes, so a length above 127 must round-trip.
        var text = new string('字', 100);
        using var roundTrip = new MemoryStream();
        await BinaryFormatterPipeCodec.WriteAsync(roundTrip, text);
        // The stream is rewound so that ReadAsync starts at the record's first byte.
        roundTrip.Position = 0;
        Assert.Equal(text, await BinaryFormatterPipeCodec.ReadAsync(roundTrip, CancellationToken.None));

        // These two bytes are not a valid string record, so reading them must throw
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => BinaryFormatterPipeCodec.ReadAsync(new MemoryStream([0x07, 0x0B]), CancellationToken.None));
    }
}
