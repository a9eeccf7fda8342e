namespace Core.Utils;

/// <summary>
/// Process-wide file log. Nothing is written before Initialize, nor while IsEnabled is false; a
/// call below MinimumLevel is dropped.
/// </summary>
public static class AppLogger
{
    private static readonly object _sync = new();
    private static StreamWriter? _writer;

    public static bool IsEnabled { get; set; }
    public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    /// <summary>
    /// Opens "&lt;appName&gt;.log" in logDir, or in the program's own folder when logDir is null or
    /// missing, and writes the first line.
    /// </summary>
    public static void Initialize(string appName, string version, string configuration, string? logDir)
    {
        string dir = !string.IsNullOrEmpty(logDir) && Directory.Exists(logDir) ? logDir : AppContext.BaseDirectory;
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = new StreamWriter(Path.Combine(dir, $"{appName}.log"), append: true) { AutoFlush = true };
            _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} === {appName} {version} ({configuration}) ===");
        }
    }

    public static void Info(string message, string? method = null) => Write(LogLevel.Info, message, null, method);

    public static void Warning(string message, string? method = null) => Write(LogLevel.Warning, message, null, method);

    public static void Error(string message, Exception? ex = null, string? method = null) => Write(LogLevel.Error, message, ex, method);

    public static void Fatal(string message, Exception? ex = null) => Write(LogLevel.Fatal, message, ex, null);

    public static void Shutdown()
    {
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private static void Write(LogLevel level, string message, Exception? ex, string? method)
    {
        if (!IsEnabled || level < MinimumLevel) return;

        string where = string.IsNullOrEmpty(method) ? "" : $" [{method}]";
        string error = ex is null ? "" : $" | {ex}";
        lock (_sync)
        {
            _writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}]{where} {message}{error}");
        }
    }
}
