/*
 * Contract for log decoders: CanHandle picks a format from the raw lines and path, and Decode
 * returns lines with a status, where NeedsKey means a PEM private key is required in the context.
 */
namespace Core.Utils;

public interface ILogFormat
{
    string Name { get; }
    bool RequiresKey { get; }
    bool CanHandle(IReadOnlyList<string> rawLines, string filePath);
    LogDecodeResult Decode(IReadOnlyList<string> rawLines, LogDecodeContext context);
}

public enum LogDecodeStatus
{
    Decoded,
    NeedsKey,
    Failed,
}

public sealed record LogDecodeResult(LogDecodeStatus Status, IReadOnlyList<string> Lines);

public sealed record LogDecodeContext(string FilePath, string? PrivateKeyPem = null);
