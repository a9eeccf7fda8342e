/*
 * Severity levels ordered from Trace to Fatal, so comparing their values gives a threshold check.
 */
namespace Core.Utils;

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Fatal
}
