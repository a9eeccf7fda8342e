/*
 * Tests the update apply step: the planner that maps staged files to install paths, the handoff
 * config that is written for the updater and read back, and the wait for the host app to release.
 * The planner approves nothing when any staged file lies outside the staging root or differs from
 * its manifest entry.
 */
using Core.Data;
using Core.Utils;
using Updater;

namespace Tests.Updater;

public class ApplyTests
{
    /// <summary>
    /// Builds an entry whose checksum and size come from the staged file, so the entry matches
    /// unless the file changes.
    /// </summary>
    private static FileInstruction Instruction(string path, string file) =>
        new(path, "1.2.0", FileHashUtil.GetSha256(file), new FileInfo(file).Length, "Replace");

    [Fact]
    public void PlanApprovesManifestFilesAndSkipsHandoffFilesAndTheRunningUpdater()
    {
        using var install = new TempDir();
        using var staging = new TempDir();
        var files = new[]
        {
            staging.Write("app.dll", "app"),
            staging.Write("data/maps.bin", "maps"),
            staging.Write("UpdaterConfig.json", "{}"),
            staging.Write("UpdateManifest.json", "{}"),
            staging.Write("tools/Cyvivan Updater.exe", "updater"),
            staging.Write("stray.txt", "not in the manifest"),
        };
        // The stray text file and the two handoff files are left out of the manifest, while the
        // updater executable is listed.
        var manifest = new[] { Instruction("app.dll", files[0]), Instruction("data/maps.bin", files[1]), Instruction("tools/Cyvivan Updater.exe", files[4]) }
            .ToDictionary(i => i.Path);
        string self = Path.Combine(install.Path, "tools", "Cyvivan Updater.exe");

        var plan = UpdateApplyPlanner.Plan(install.Path, staging.Path, files, manifest, self);
        Assert.False(plan.Aborted);
        // Only app.dll and data/maps.bin are approved: the handoff files are skipped, stray.txt is
        // not in the manifest, and the updater is the running one at self.
        Assert.Equal(new[] { (files[0], Path.Combine(install.Path, "app.dll")), (files[1], Path.Combine(install.Path, "data", "maps.bin")) }, plan.Approved);

        var unverified = UpdateApplyPlanner.Plan(install.Path, staging.Path, files, null, self);
        // Without a manifest, every staged file is approved except the handoff files and the
        // running updater, so stray.txt now passes.
        Assert.Equal(new[] { files[0], files[1], files[5] }, unverified.Approved.Select(a => a.sourceFile));
    }

    [Fact]
    public void PlanAbortsOnTraversalOrMismatch()
    {
        using var install = new TempDir();
        using var staging = new TempDir();
        string app = staging.Write("app.dll", "app");
        // The staged content is 3 bytes, so a size of 4 makes the entry a mismatch.
        var manifest = new Dictionary<string, FileInstruction> { ["app.dll"] = Instruction("app.dll", app) with { Size = 4 } };

        var mismatch = UpdateApplyPlanner.Plan(install.Path, staging.Path, new[] { app }, manifest, "");
        Assert.True(mismatch.Aborted);
        Assert.Empty(mismatch.Approved);

        string outside = Path.Combine(staging.Path, "..", "..", "evil.dll");
        // A path that climbs out of staging aborts the whole plan, even though app.dll alone would
        // pass.
        var traversal = UpdateApplyPlanner.Plan(install.Path, staging.Path, new[] { app, outside }, null, "");
        Assert.True(traversal.Aborted);
        Assert.Empty(traversal.Approved);
    }

    [Fact]
    public void HandoffConfigReadsBack()
    {
        using var install = new TempDir();
        using var staging = new TempDir();
        var config = new UpdaterConfig
        {
            TargetAppPath = Path.Combine(install.Path, "Cyvivan Connect.exe"),
            SourceTempDir = staging.Path,
            UpdateManifestPath = Path.Combine(staging.Path, "UpdateManifest.json"),
            IsSelfUpdate = true,
            HostProcessId = 4242,
        };

        UpdateHandoffCoordinator.InitiateHandoff(config, "/bin/true");
        var read = UpdateHandoffCoordinator.ParseIncomingHandoff(Path.Combine(staging.Path, "UpdaterConfig.json"));

        Assert.Equal((2, config.TargetAppPath, config.SourceTempDir, config.UpdateManifestPath, true, 4242),
            (read.SchemaVersion, read.TargetAppPath, read.SourceTempDir, read.UpdateManifestPath, read.IsSelfUpdate, read.HostProcessId));
        // A config without SchemaVersion reads as schema 2, and one without TargetAppPath throws.
        Assert.Equal(2, UpdateHandoffCoordinator.ParseIncomingHandoff(staging.Write("old.json", "{\"TargetAppPath\":\"/opt/app/App.exe\"}")).SchemaVersion);
        Assert.ThrowsAny<Exception>(() => UpdateHandoffCoordinator.ParseIncomingHandoff(staging.Write("bad.json", "{\"SchemaVersion\":2}")));
    }

    [Fact]
    public void HostReleaseOutcomes()
    {
        int asked = 0;
        // The waiter passes its timeout to the delegate; true means released, false means timed
        // out, and an abandoned mutex counts as released.
        Assert.Equal(HostReleaseWaiter.Result.Released, HostReleaseWaiter.Wait(ms => { asked = ms; return true; }, 15000));
        Assert.Equal(15000, asked);
        Assert.Equal(HostReleaseWaiter.Result.TimedOut, HostReleaseWaiter.Wait(_ => false, 10));
        Assert.Equal(HostReleaseWaiter.Result.AbandonedTreatedAsReleased, HostReleaseWaiter.Wait(_ => throw new AbandonedMutexException(), 10));
    }
}
