namespace Core.Utils;

/// <summary>
/// Decides whether a published version is newer than the running one.
/// </summary>
public static class FirmwareVersionPolicy
{
    /// <summary>
    /// True only when both parse and remote is newer. A leading v/V and a suffix after '+' or '-'
    /// ("1.1.115+ee820d8827") are ignored, and missing parts count as 0.
    /// </summary>
    public static bool IsUpdateAvailable(string current, string remote)
        => TryParse(current, out var currentVersion)
           && TryParse(remote, out var remoteVersion)
           && remoteVersion > currentVersion;

    private static bool TryParse(string? text, out Version version)
    {
        version = null;
        string value = (text ?? "").Trim();
        if (value.StartsWith('v') || value.StartsWith('V')) value = value[1..];
        int suffix = value.IndexOfAny(new[] { '+', '-' });
        if (suffix >= 0) value = value[..suffix];

        if (!Version.TryParse(value, out var parsed)) return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
