using System;
using System.Collections.Generic;
using System.IO;
using Core.Data;
using Core.Utils;

namespace Updater
{
    /// <summary>
    /// Pre-flight planning for the apply loop. Walks the staged source directory,
    /// validates each candidate file against the install root (confinement) and the
    /// manifest (provenance), and returns the approved (source, destination) pair list.
    /// UpdaterConfig.json and UpdateManifest.json are excluded from the approved
    /// list — they are handoff machinery and must not overwrite the installed copies.
    /// </summary>
    public static class UpdateApplyPlanner
    {
        /// <summary>
        /// Plans the apply operation. If any source file fails confinement or
        /// provenance verification, the whole plan is aborted (Aborted = true).
        /// </summary>
        public static ApplyPlan Plan(
            string installDir,
            string sourceTempDir,
            IReadOnlyList<string> sourceFiles,
            IReadOnlyDictionary<string, FileInstruction>? manifestMap,
            string selfExePath)
        {
            var approved = new List<(string sourceFile, string destPath)>();

            foreach (var sourceFile in sourceFiles)
            {
                string relPath = Path.GetRelativePath(sourceTempDir, sourceFile);

                // Matches by suffix, so a staged path ending in either name is skipped in any
                // subfolder.
                if (relPath.EndsWith("UpdaterConfig.json") || relPath.EndsWith("UpdateManifest.json"))
                    continue;

                // One path escaping the install root aborts the whole plan and discards every pair
                // approved so far.
                if (!UpdateApplyGuard.TryResolveWithinRoot(installDir, relPath, out var destPath))
                {
                    return new ApplyPlan(
                        Array.Empty<(string, string)>(),
                        Aborted: true,
                        AbortReason: $"'{relPath}' resolves OUTSIDE the install directory.");
                }

                // Full paths are compared case-insensitively; the running updater executable is
                // never part of the plan.
                if (destPath.Equals(selfExePath, StringComparison.OrdinalIgnoreCase))
                    continue; // Skip the running updater's own executable

                // With no manifest, every confined file is approved without size or checksum
                // verification.
                if (manifestMap != null)
                {
                    // Manifest keys are forward-slash relative paths without a leading '/'.
                    string manifestKey = relPath.Replace('\\', '/').TrimStart('/');

                    // Staged files absent from the manifest are left out without aborting the
                    // plan.
                    if (!manifestMap.TryGetValue(manifestKey, out var instruction))
                        continue; // Not in the update manifest — not part of this update

                    // Any mismatch aborts with an empty list, so nothing is applied from a partly
                    // verified set.
                    if (!UpdateApplyGuard.FileMatchesInstruction(sourceFile, instruction.Size, instruction.Checksum))
                    {
                        return new ApplyPlan(
                            Array.Empty<(string, string)>(),
                            Aborted: true,
                            AbortReason: $"'{relPath}' failed apply-time size/checksum verification.");
                    }
                }

                approved.Add((sourceFile, destPath));
            }

            return new ApplyPlan(approved, Aborted: false, AbortReason: null);
        }

        public sealed record ApplyPlan(
            IReadOnlyList<(string sourceFile, string destPath)> Approved,
            bool Aborted,
            string? AbortReason);
    }
}
