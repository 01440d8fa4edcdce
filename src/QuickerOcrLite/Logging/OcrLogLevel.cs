/*
 * Severities in ascending order; OcrLog filters by comparing them numerically.
 */
namespace QuickerOcrLite.Logging;

internal enum OcrLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Fatal,
}
