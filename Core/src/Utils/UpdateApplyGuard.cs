/*
 * One helper confines a relative path to the install folder; the other matches a file's size and
 * checksum.
 */
using System.IO;

namespace Core.Utils;

/// <summary>
/// Pure helpers used by the updater before/while overwriting install files.
/// </summary>
public static class UpdateApplyGuard
{
    /// <summary>
    /// Resolves <paramref name="relativePath"/> under <paramref name="installRoot"/> and
    /// rejects path traversal (e.g. "..\..\Windows\System32\...").
    /// </summary>
    public static bool TryResolveWithinRoot(string installRoot, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        try
        {
            var root = Path.GetFullPath(installRoot);
            var target = Path.GetFullPath(Path.Combine(root, relativePath));
            // Appending the separator stops sibling folders from passing. Example: root C:\App and
            // relative ..\AppX\f.dll resolve to C:\AppX\f.dll, which starts with C:\App but not
            // C:\App\, so it is rejected.
            var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;
            if (target.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            {
                fullPath = target;
                return true;
            }

            return false;
        }
        catch
        {
            // Any exception while resolving the paths, such as from a null argument, counts as a
            // rejection.
            return false;
        }
    }

    public static bool FileMatchesInstruction(string filePath, long expectedSize, string expectedChecksum)
    {
        var info = new FileInfo(filePath);
        // The cheap size comparison runs first so a mismatched file is never hashed; a missing
        // file throws from Length here.
        if (info.Length != expectedSize)
            return false;

        var actual = FileHashUtil.GetSha256(filePath);
        return actual.Equals(expectedChecksum, StringComparison.OrdinalIgnoreCase);
    }
}
