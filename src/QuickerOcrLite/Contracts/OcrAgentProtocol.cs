/*
 * Accepts protocol versions 2 through 4 inclusive; any other version is unsupported.
 */
namespace QuickerOcrLite.Contracts;

internal static class OcrAgentProtocol
{
    public const int MinVersion = 2;
    public const int MaxVersion = 4;

    public static bool IsSupportedVersion(int version) => version is >= MinVersion and <= MaxVersion;
}
