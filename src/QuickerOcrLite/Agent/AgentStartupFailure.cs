/*
 * Reports a failed agent start to a client over the named pipe. It opens a single-instance server
 * pipe and waits up to five seconds for one connection. It reads and discards that client's
 * request, then writes one unsuccessful response carrying the stage and the exception. Any failure
 * along the way, the timeout included, is only logged as a warning.
 */
using System.IO.Pipes;
using QuickerOcrLite.Contracts;
using QuickerOcrLite.Logging;

namespace QuickerOcrLite.Agent;

/// <summary>After a failed start the host already waits on the pipe: answer its one request with the failure.</summary>
internal static class AgentStartupFailure
{
    private static readonly TimeSpan WaitForClient = TimeSpan.FromSeconds(5);

    public static async Task ReportAsync(string pipeName, string stage, Exception exception)
    {
        try
        {
            using var cts = new CancellationTokenSource(WaitForClient);
            await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The token bounds the wait and the request read; the write that follows uses none.
            await server.WaitForConnectionAsync(cts.Token);
            await BinaryFormatterPipeCodec.ReadAsync(server, cts.Token);
            await BinaryFormatterPipeCodec.WriteAsync(server, OcrAgentJson.SerializeResponse(new OcrAgentResponse
            {
                IsSuccess = false,
                Error = $"Agent start failed at {stage}: {exception.Message}",
                StackTrace = exception.ToString(),
                Version = OcrAgentProtocol.MaxVersion,
            }));
        }
        catch (Exception ex)
        {
            OcrLog.Warning("Agent", $"startup failure not reported: {ex.Message}");
        }
    }
}
