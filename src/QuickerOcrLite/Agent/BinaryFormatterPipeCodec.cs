/*
 * Frames each pipe message as a minimal MS-NRBF stream holding one string. WriteAsync builds the
 * header, string and end records in memory and sends them in a single write. ReadAsync walks
 * records until the end marker and returns the string it found.
 */
using System.Text;

namespace QuickerOcrLite.Agent;

/// <summary>One string per message, framed as the .NET BinaryFormatter (MS-NRBF) writes it.</summary>
internal static class BinaryFormatterPipeCodec
{
    private const byte HeaderRecord = 0x00;
    private const byte StringRecord = 0x06;
    private const byte MessageEnd = 0x0B;

    public static async Task WriteAsync(Stream stream, string text)
    {
        var payload = Encoding.UTF8.GetBytes(text);
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        writer.Write(HeaderRecord);
        // The header's four Int32 fields, 16 bytes in all, which ReadAsync skips unread.
        foreach (var value in new[] { 1, -1, 1, 0 })
        {
            writer.Write(value);
        }

        writer.Write(StringRecord);
        // Object id of the string record; the reader skips these 4 bytes.
        writer.Write(1);
        // Byte length, not character count, 7 bits per byte with the high bit meaning more
        // follows: 300 is written as 0xAC 0x02.
        writer.Write7BitEncodedInt(payload.Length);
        writer.Write(payload);
        writer.Write(MessageEnd);
        writer.Flush();
        await stream.WriteAsync(ms.ToArray());
        await stream.FlushAsync();
    }

    public static async Task<string> ReadAsync(Stream stream, CancellationToken token)
    {
        string? text = null;
        while (true)
        {
            var kind = (await ReadBytesAsync(stream, 1, token))[0];
            switch (kind)
            {
                case HeaderRecord:
                    await ReadBytesAsync(stream, 16, token);
                    break;
                case StringRecord:
                    await ReadBytesAsync(stream, 4, token);
                    int length = 0, shift = 0;
                    byte b;
                    do
                    {
                        b = (await ReadBytesAsync(stream, 1, token))[0];
                        // Reassembles that length: 0xAC gives 44, then 0x02 adds 2 << 7 = 256, so
                        // 300.
                        length |= (b & 0x7F) << shift;
                        shift += 7;
                    } while ((b & 0x80) != 0);

                    text = Encoding.UTF8.GetString(await ReadBytesAsync(stream, length, token));
                    break;
                case MessageEnd:
                    // Only the last string record before the end marker is returned.
                    return text ?? throw new InvalidDataException("Message ended without a string record.");
                default:
                    throw new InvalidDataException($"Unexpected record type 0x{kind:X2}.");
            }
        }
    }

    private static async Task<byte[]> ReadBytesAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, token);
        return buffer;
    }
}
