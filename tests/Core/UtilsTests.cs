/*
 * Tests the update apply guard's path confinement and its size and checksum checks, the app
 * version comparison, and the shared static logger's level filter and line format.
 */
using Core.Utils;
using Updater;

namespace Tests.Core;

public class UtilsTests
{
    [Fact]
    public void ApplyGuardConfinesPathsAndChecksSizeAndChecksum()
    {
        using var dir = new TempDir();
        string file = dir.Write("bin/app.dll", "app build 42");

        Assert.True(UpdateApplyGuard.TryResolveWithinRoot(dir.Path, "bin/app.dll", out var inside));
        Assert.Equal(file, inside);
        Assert.False(UpdateApplyGuard.TryResolveWithinRoot(dir.Path, "../../etc/passwd", out _));

        string hash = FileHashUtil.GetSha256(file);
        // The content is 12 bytes, so size 12 with the lower-case hash passes, which shows the
        // checksum comparison ignores case; size 13 or a different hash fails.
        Assert.True(UpdateApplyGuard.FileMatchesInstruction(file, 12, hash.ToLowerInvariant()));
        Assert.False(UpdateApplyGuard.FileMatchesInstruction(file, 13, hash));
        Assert.False(UpdateApplyGuard.FileMatchesInstruction(file, 12, new string('0', 64)));
    }

    /// <summary>
    /// Components compare as numbers, so 1.2.0 beats 1.1.999. A leading v or V and anything after +
    /// or - are ignored, and equal versions or unparsable input give false.
    /// </summary>
    [Theory]
    [InlineData("1.1.115", "1.1.116", true)]
    [InlineData("1.1.115", "1.1.115", false)]
    [InlineData("1.2.0", "1.1.999", false)]
    [InlineData("v1.1.115+ee820d8827", "V1.2.0-beta", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.1.115", "latest", false)]
    [InlineData("", "1.0.0", false)]
    public void AppUpdateIsAvailableOnlyForANewerVersion(string current, string remote, bool expected)
    {
        Assert.Equal(expected, UpdaterService.IsAppUpdateAvailable(current, remote));
    }

    [Fact]
    public void LoggerWritesEnabledCallsAtOrAboveTheMinimumLevel()
    {
        using var dir = new TempDir();
        AppLogger.Initialize("BenchLog", "1.2.3", "Test", dir.Path);
        AppLogger.MinimumLevel = LogLevel.Warning;
        AppLogger.IsEnabled = true;
        // The logger is static, so it is disabled and shut down in finally, before the log file is
        // read.
        try
        {
            AppLogger.Error("marker-error", new InvalidOperationException("boom"), "Bench");
            AppLogger.Info("marker-info");
        }
        finally
        {
            AppLogger.IsEnabled = false;
            AppLogger.Shutdown();
        }

        string log = File.ReadAllText(Path.Combine(dir.Path, "BenchLog.log"));
        Assert.Contains("BenchLog 1.2.3 (Test)", log);
        Assert.Matches(@"\[Error\] \[Bench\] marker-error \| System.InvalidOperationException: boom", log);
        Assert.DoesNotContain("marker-info", log);
    }
}
