using System.Buffers;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Core.Constants;
using Core.Data;
using Core.Utils;

namespace Updater;

/// <summary>
/// The Updater's public entry point (see <see cref="IUpdaterService"/>). Checks for app and firmware
/// updates, downloads, verifies (signed manifest + SHA-256 per file) and stages them. The
/// actual file swap + app relaunch is delegated to <see cref="UpdateHandoffCoordinator"/>, which exec's
/// "Cyvivan Updater.exe" (the sibling updater). Manifests live under <c>base + Uplink/{product}/</c>
/// with downloads under <c>files/{relativePath}</c> (see <see cref="UrlConstants"/>).
/// </summary>
public class UpdaterService : IUpdaterService
{
    // Product name used to pick the locator entry for this app.
    private readonly string _productName;

    // Local folder scanned for previously-downloaded firmware (<exe>/Firmware).
    private readonly string _localFirmwareDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");

    // Public key the manifest and locator signatures are verified against.
    internal const string ManifestPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
                                        MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAs9ZKhMtaIeAcuVrmYreT
                                        mqjIRra31YUnwrb9qunad4kUfVHirwoZ/HCODyxJn+XdvN232klekFyIaAnH6Ln2
                                        tZ7u82QDWTfEqZVKuhb0mxu65GoU+mucUzM8irJLsnZOp9q8kTI824aHGucaf7sO
                                        Z23EeuArXACtHIN3Bxwyx7n2RToQ4DddbaRCGgLbIZSGCtyX1cBERJI1+MnENJU9
                                        GFqIAuGhnCf+Qs2dpUuUh5v1or4hdnshruRfkQvDn2NYOfE6aW9/BvCMxoMz+jeY
                                        mO7imjQeQk4IHgtvXtxCsp1/NZYmMxnpQvUbv3CEz43+zx6BombP1UIbQQKNEbrR
                                        xZluiJRCGvU012jBTfw/fDwopZIDDm2CuHQu9PTm3BfgYjNoUJrXyw1mhb+1p8xa
                                        SAuOO+kYI7Ob+AlBnDSF43ef3htbaT1/+PsFvJ4y+MSXDCyQrKcmoF2T9i54thxT
                                        /GlMZdEkXjs5bR4wJnbO7VJ5z9JiISXC03eN8KcX1a75+xIfQS2Vn1NF68UGD/S1
                                        neZIiplAd+csB3ovF15JyLR7XYvRFExQRa8f7AVMmwaxwH/mnJFLKnv55Zr0yCyH
                                        +2SobOeF1KLiapZXiYS1RlULmBvss3UicTK1u2Ti8KjWJ+R3IFnTdJuCvk7z9Pod
                                        KmAx1/bGN7HZVQC/gwHgpVkCAwEAAQ==
                                    -----END PUBLIC KEY-----
""";

    // The app-side swap is delegated to a sibling updater that lives under tools/ for new installs
    // but at the install root for legacy installs.
    private const string UPDATER_DIR_NAME = "tools";
    private const string UPDATER_EXE_NAME = "Cyvivan Updater.exe";
    private const string UPDATER_RELATIVE_PATH = $"{UPDATER_DIR_NAME}/{UPDATER_EXE_NAME}";

    // _appManifestUrl is instance state so ResolveManifestUrlAsync can override it post-construction;
    // the compiled-in value is used when no locator is published.
    private string _appManifestUrl;   // set in ctor from constants, overridden by ResolveManifestUrlAsync
    /// <summary>
    /// Firmware has its own manifest under the base update URL, separate from the per-product app
    /// manifest, and the locator never changes this URL.
    /// </summary>
    private readonly string _fwManifestUrl = $"{UrlConstants.GetBaseUpdateUrl()}firmware/FirmwareUpdateManifest.json";
    /// <summary>
    /// One fixed folder per product, so a second download for the same product wipes and reuses the
    /// same staging folder; spaces in the product name become underscores.
    /// </summary>
    private readonly string _tempUpdateDir;
    /// <summary>
    /// Set only when the bundle carries an updater entry with Add or Replace; ApplyUpdateAndExit
    /// treats its existence on disk as the self-update flag.
    /// </summary>
    private string _newUpdaterTempPath;   // sibling "Cyvivan Updater.exe" downloaded when bundle ships it

    public UpdaterService(string productName)
    {
        _productName = productName;
        _appManifestUrl = $"{UrlConstants.GetBaseUpdateUrl()}{UrlConstants.AppDirUrl}{productName}/UpdateManifest.json";
        // "Cyvivan Connect" gives the folder "CyvivanUpdate_Cyvivan_Connect" under the user's
        // temp path.
        string neutralName = $"CyvivanUpdate_{productName.Replace(" ", "_")}";
        _tempUpdateDir = Path.Combine(Path.GetTempPath(), neutralName);
    }

    public IEnumerable<string> GetLocalFirmwareFiles()
    {
        // A missing folder yields an empty sequence rather than throwing, so first-run callers
        // need no existence check.
        if (!Directory.Exists(_localFirmwareDir)) return Enumerable.Empty<string>();
        // Only .acfw bundles are listed; .srec files in the same folder are not returned.
        return Directory.EnumerateFiles(_localFirmwareDir, "*.acfw");
    }


    // Version comparison is delegated to Core's FirmwareVersionPolicy.
    internal static bool IsAppUpdateAvailable(string currentAppVersion, string remoteAppVersion) =>
        FirmwareVersionPolicy.IsUpdateAvailable(currentAppVersion, remoteAppVersion);

    // --- APP UPDATE LOGIC ---

    public async Task<UpdateManifest> CheckForAppUpdateAsync(string currentAppVersion)
    {
        AppLogger.Info($"Starting App update check. Current Version: {currentAppVersion}");

        // Resolve the actual manifest URL through the locator (if present) before fetching.
        // Missing / unsigned / unreachable locator → the compiled-in URL is kept.
        await ResolveManifestUrlAsync(_productName);

        // The locator step above may already have replaced _appManifestUrl, so this fetch and the
        // ".sig" fetch both use the resolved URL.
        string json = await HttpDownloader.DownloadManifestAsync(_appManifestUrl);

        if (!string.IsNullOrWhiteSpace(json))
        {
            byte[] signatureBytes = null;
            try
            {
                using var client = new System.Net.Http.HttpClient();
                // The detached signature is fetched from the manifest URL plus ".sig"; any network
                // error leaves signatureBytes null, which then fails the check below.
                signatureBytes = await client.GetByteArrayAsync(_appManifestUrl + ".sig");
            }
            catch (Exception ex)
            {
                AppLogger.Info($"Failed to download manifest signature: {ex.Message}");
            }

            // An unsigned or badly signed manifest never gets past this point, so nothing from it
            // is deserialized or downloaded.
            if (signatureBytes == null || !VerifyManifestSignature(json, signatureBytes))
            {
                AppLogger.Info("CRITICAL: Manifest signature verification failed or signature missing. Aborting update check.");
                return null;
            }

            var data = JsonSerializer.Deserialize<UpdateManifest>(json);

            // A manifest that deserializes to null or reports no newer version gives null, the
            // same result as a failed check.
            if (data != null && IsAppUpdateAvailable(currentAppVersion, data.AppVersion))
            {
                AppLogger.Info($"App Update Available: {data.AppVersion}");
                return data;
            }
        }

        return null;
    }

    public async Task<bool> DownloadAppUpdateAsync(UpdateManifest manifest, IProgress<int> progress)
    {
        // Clean slate
        CleanupTempDir();
        // The folder is wiped first so files left by an earlier, aborted attempt cannot be mixed
        // into this bundle.
        Directory.CreateDirectory(_tempUpdateDir);

        try
        {
            // Detect whether the bundle carries a new updater. When present, it is downloaded
            // alongside app files and staged separately.
            var selfUpdaterInstruction = manifest.FileInstructions.FirstOrDefault(i =>
                i.Path.Replace("\\", "/").Equals(UPDATER_RELATIVE_PATH, StringComparison.OrdinalIgnoreCase));
            // A "Remove" entry for the updater does not count as a self-update; only Add or
            // Replace downloads a new updater.
            bool needsSelfUpdate = selfUpdaterInstruction != null &&
                (selfUpdaterInstruction.Action.Equals("Add", StringComparison.OrdinalIgnoreCase) ||
                 selfUpdaterInstruction.Action.Equals("Replace", StringComparison.OrdinalIgnoreCase));

            // Enumerate downloads (exclude "Remove" actions; exclude self-updater here, it's handled separately).
            var filesToDownload = manifest.FileInstructions
                .Where(i => !i.Path.Replace("\\", "/").Equals(UPDATER_RELATIVE_PATH, StringComparison.OrdinalIgnoreCase))
                .Where(i => !i.Action.Equals("Remove", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The updater's size is counted in the total so progress reaches 100 only after it too
            // is downloaded.
            long totalBytesToDownload = filesToDownload.Sum(i => i.Size) + (needsSelfUpdate ? selfUpdaterInstruction.Size : 0L);
            // Bytes of files already finished; each progress callback adds the current file's
            // bytes to this value.
            long previousFilesBytes = 0;

            foreach (var instruction in filesToDownload)
            {
                // Construct the file-download URL by substituting the relative path into
                // the manifest URL. Files are served under files/{relativePath}.
                string fileUrl = _appManifestUrl.Replace("UpdateManifest.json", "files/" + instruction.Path);

                // The manifest's relative path is joined onto the staging folder, so the layout
                // mirrors the install tree the external updater copies from.
                string destination = Path.Combine(_tempUpdateDir, instruction.Path);
                string dir = Path.GetDirectoryName(destination);
                // Entries at the bundle root have no directory part, so no folder is created for
                // them.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                AppLogger.Info($"Downloading {instruction.Path}...");

                Action<long> fileProgress = (long currentFileBytes) =>
                {
                    if (progress != null && totalBytesToDownload > 0)
                    {
                        double totalDownloaded = previousFilesBytes + currentFileBytes;
                        // Example: 3,000 of 10,000 bytes done plus 500 of the current file reports
                        // (3,500 / 10,000) * 100 = 35.
                        progress.Report((int)((totalDownloaded / totalBytesToDownload) * 100.0));
                    }
                };

                if (!await HttpDownloader.DownloadFileAsync(fileUrl, destination, fileProgress))
                {
                    AppLogger.Info($"Download failed for {instruction.Path}.");
                    // Any single failure discards the whole staged bundle, so a partial update is
                    // never left for the handoff.
                    CleanupTempDir();
                    return false;
                }

                // Size and SHA-256 must both match the signed manifest before the next file is
                // fetched.
                if (!VerifyDownloadedFile(destination, instruction))
                {
                    CleanupTempDir();
                    return false;
                }

                // This adds the manifest size, not the bytes read; the two are equal here because
                // verification just checked them.
                previousFilesBytes += instruction.Size;
            }

            // Stage the sibling updater exe outside _tempUpdateDir so it is not part of the
            // manifest-driven file copy.
            if (needsSelfUpdate)
            {
                // A random prefix gives each attempt a fresh path outside the staging folder, so
                // CleanupTempDir removes it separately through _newUpdaterTempPath.
                _newUpdaterTempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "_" + UPDATER_EXE_NAME);
                string selfUpdaterUrl = _appManifestUrl.Replace("UpdateManifest.json", "files/" + selfUpdaterInstruction.Path);

                Action<long> selfProgress = (long currentFileBytes) =>
                {
                    if (progress != null && totalBytesToDownload > 0)
                    {
                        double totalDownloaded = previousFilesBytes + currentFileBytes;
                        progress.Report((int)((totalDownloaded / totalBytesToDownload) * 100.0));
                    }
                };

                if (!await HttpDownloader.DownloadFileAsync(selfUpdaterUrl, _newUpdaterTempPath, selfProgress))
                {
                    AppLogger.Info("Self-updater download failed.");
                    CleanupTempDir();
                    return false;
                }

                if (!VerifyDownloadedFile(_newUpdaterTempPath, selfUpdaterInstruction))
                {
                    CleanupTempDir();
                    return false;
                }
            }

            // The updater program re-checks every staged file against this manifest before applying
            // it; ApplyUpdateAndExit hands it on as UpdaterConfig's UpdateManifestPath.
            File.WriteAllText(Path.Combine(_tempUpdateDir, "UpdateManifest.json"), JsonSerializer.Serialize(manifest));

            // Reports 100 even when every file was empty and the total was zero, in which case no
            // earlier report was made.
            progress?.Report(100);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Critical exception during app-update download", ex);
            CleanupTempDir();
            return false;
        }
    }

    private void CleanupTempDir()
    {
        // Failures here are only logged; a locked file in the temp folder must not hide the result
        // of the caller.
        try 
        { 
            if (Directory.Exists(_tempUpdateDir)) Directory.Delete(_tempUpdateDir, true); 
            if (!string.IsNullOrEmpty(_newUpdaterTempPath) && File.Exists(_newUpdaterTempPath))
                File.Delete(_newUpdaterTempPath);
        } catch (Exception ex) { AppLogger.Info($"Cleanup Warning: {ex.Message}"); }
    }

    internal static bool VerifyDownloadedFile(string filePath, FileInstruction instruction)
    {
        var fileInfo = new FileInfo(filePath);
        // Size is checked first because it is cheap and rejects truncated downloads before hashing
        // the whole file.
        if (fileInfo.Length != instruction.Size)
        {
            AppLogger.Error($"[VerifyDownloadedFile] Size mismatch for {instruction.Path}. Expected {instruction.Size} bytes, got {fileInfo.Length}.");
            return false;
        }

        string actualHash = FileHashUtil.GetSha256(filePath);
        // Hex case may differ between the manifest and FileHashUtil's output, so the comparison
        // ignores case.
        if (!actualHash.Equals(instruction.Checksum, StringComparison.OrdinalIgnoreCase))
        {
            AppLogger.Info($"[VerifyDownloadedFile] Checksum mismatch for {instruction.Path}. Expected {instruction.Checksum}, got {actualHash}.");
            return false;
        }

        return true;
    }


    // --- FIRMWARE UPDATE LOGIC ---

    public async Task<FirmwareUpdateManifest> CheckForFirmwareUpdateAsync()
    {
        string json = await HttpDownloader.DownloadManifestAsync(_fwManifestUrl);

        if (!string.IsNullOrWhiteSpace(json))
        {
            byte[] signatureBytes = null;
            try
            {
                using var client = new System.Net.Http.HttpClient();
                signatureBytes = await client.GetByteArrayAsync(_fwManifestUrl + ".sig");
            }
            catch (Exception ex)
            {
                AppLogger.Info($"Failed to download firmware manifest signature: {ex.Message}");
            }

            // Firmware manifests use the same public key as app manifests but are deserialized as
            // FirmwareUpdateManifest before canonicalizing.
            if (signatureBytes == null || !VerifyFirmwareManifestSignature(json, signatureBytes))
            {
                AppLogger.Info("CRITICAL: Firmware manifest signature verification failed or signature missing. Aborting firmware check.");
                return null;
            }

            return JsonSerializer.Deserialize<FirmwareUpdateManifest>(json);
        }

        return null;
    }

    /// <summary>
    /// Downloads a firmware bundle from its manifest. Files are written into the local
    /// Firmware directory and skipped if a verified copy already exists on disk; the returned
    /// value is the first *.acfw path that validated successfully, which callers treat as the
    /// flash input.
    /// </summary>
    /// <remarks>
    /// Temp-rename: each file is streamed to "{finalDestination}.tmp" and moved to finalDestination only
    /// after size/hash verification.
    /// </remarks>
    public async Task<string> DownloadFirmwareAsync(FirmwareUpdateManifest manifest, IProgress<int> progress)
    {
        try
        {
            // Firmware is written straight into the local Firmware folder, not the app staging
            // folder, so verified files stay for later flashing.
            Directory.CreateDirectory(_localFirmwareDir);
            string primaryFilePath = null;
            var filesToDownload = manifest.FirmwareFiles;

            // Files that are skipped below still count toward the total, so progress jumps by
            // their size rather than leaving a gap.
            long totalBytesToDownload = filesToDownload.Sum(i => i.Size);
            long previousFilesBytes = 0;

            foreach (var instruction in filesToDownload)
            {
                // Construct the file-download URL by substituting the relative path into
                // the manifest URL. Files are served under files/{relativePath}.
                string fileUrl = _fwManifestUrl.Replace("FirmwareUpdateManifest.json", "files/" + instruction.Path);

                // Construct the absolute local destination path
                string finalDestination = Path.Combine(_localFirmwareDir, instruction.Path);

                // Ensure any nested directories exist
                string dir = Path.GetDirectoryName(finalDestination);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Check if we already have this EXACT file (name + hash)
                if (File.Exists(finalDestination))
                {
                    // The hash of the existing file is compared with the signed manifest; a stale
                    // or corrupt copy with the same name is downloaded again.
                    if (File.Exists(finalDestination) &&
                        string.Equals(FileHashUtil.GetSha256(finalDestination), instruction.Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        AppLogger.Info($"Skipping {instruction.Path} (Already up to date).");
                        // A skipped .acfw can still become the primary file, so a fully cached
                        // bundle still returns a path.
                        if (primaryFilePath == null && instruction.Path.EndsWith(".acfw", StringComparison.OrdinalIgnoreCase))
                            primaryFilePath = finalDestination; // Mark as the primary in case it's the first
                        
                        // Update progress to show we have this part of the bundle
                        previousFilesBytes += instruction.Size;
                        if (progress != null && totalBytesToDownload > 0)
                        {
                            progress.Report((int)(((double)previousFilesBytes / totalBytesToDownload) * 100.0));
                        }
                        continue; // Skip download — final file on disk already verified complete.
                    }
                }
                
                AppLogger.Info($"Downloading Firmware: {instruction.Path}...");
                
                // Writing to ".tmp" keeps a verified copy at finalDestination valid until the new
                // file passes both checks.
                string tempDestination = finalDestination + ".tmp";

                Action<long> fileProgress = (long currentFileBytes) =>
                {
                    if (progress != null && totalBytesToDownload > 0)
                    {
                        double totalDownloaded = previousFilesBytes + currentFileBytes;
                        progress.Report((int)((totalDownloaded / totalBytesToDownload) * 100.0));
                    }
                };

                if (!await HttpDownloader.DownloadFileAsync(fileUrl, tempDestination, fileProgress))
                {
                    AppLogger.Info($"Download failed for {instruction.Path}.");
                    // Files already moved into place before this failure stay on disk, and later
                    // runs skip them if their hashes match.
                    return null; // Download fail aborts entire bundle
                }

                // 1. Verify Size First
                var fileInfo = new FileInfo(tempDestination);
                if (fileInfo.Length != instruction.Size)
                {
                    AppLogger.Error($"[DownloadFirmware] Size Mismatch for {instruction.Path}. Expected {instruction.Size} bytes, got {fileInfo.Length}. Aborting.");
                    // The rejected ".tmp" file is removed so the next attempt starts from an empty
                    // download.
                    if (File.Exists(tempDestination)) File.Delete(tempDestination);
                    return null;
                }

                // 2. Then Verify Hash
                string actualHash = FileHashUtil.GetSha256(tempDestination);
                if (!actualHash.Equals(instruction.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info($"Hash Mismatch for {instruction.Path}. Deleting temp file.");
                    File.Delete(tempDestination);
                    return null;
                }

                // 3. Swap: temp → final
                if (File.Exists(finalDestination))
                {
                    // File.Move without overwrite throws when the target exists, so the old copy
                    // is deleted first.
                    File.Delete(finalDestination);
                }
                File.Move(tempDestination, finalDestination);

                // Cleanup old versions of this specific binary
                CleanupOldFirmwareVersions(instruction.Path);

                // Mark the first .acfw file as the primary file
                if (primaryFilePath == null && instruction.Path.EndsWith(".acfw", StringComparison.OrdinalIgnoreCase))
                    primaryFilePath = finalDestination;
                
                previousFilesBytes += instruction.Size;
            }

            progress?.Report(100);
            // Null when the bundle holds no .acfw entry, even though every file was downloaded and
            // verified.
            return primaryFilePath;
        }
        catch (Exception ex)
        {
            AppLogger.Info($"Error downloading firmware: {ex.Message}");
            return null;
        }
    }

    private void CleanupOldFirmwareVersions(string newFileName)
    {
        // Only names like "cyvivan-<tag>-vX.Y.Z.srec" take part; any other name, including every
        // .acfw, leaves the folder untouched.
        var parseMatch = Regex.Match(newFileName, @"cyvivan-(.+)-v(\d+\.\d+\.\d+)\.srec", RegexOptions.IgnoreCase);
        if (!parseMatch.Success) return; // Not a matching srec

        // Files with the same tag but any other version are deleted, whether their version is
        // newer or older.
        string platformTag = parseMatch.Groups[1].Value;
        // Find any other srecs of the same platform Tag (except the big flashing bundles .acfw)
        string[] sameTypeFiles = Directory.GetFiles(_localFirmwareDir, "*.srec");
        foreach (var file in sameTypeFiles)
        {
            string currentName = Path.GetFileName(file);
            // The newly placed file matches its own pattern, so it is excluded by name before the
            // tag test.
            if (!currentName.Equals(newFileName, StringComparison.OrdinalIgnoreCase))
            {
                var otherMatch = Regex.Match(currentName, @"cyvivan-(.+)-v(\d+\.\d+\.\d+)\.srec", RegexOptions.IgnoreCase);
                if (otherMatch.Success && otherMatch.Groups[1].Value.Equals(platformTag, StringComparison.OrdinalIgnoreCase))
                {
                    // A locked or in-use old file is left in place; the download still counts as
                    // successful.
                    try { File.Delete(file); } catch { /* Best effort cleanup */ }
                }
            }
        }
    }

    public void ApplyUpdateAndExit(string targetAppExecutablePath)
    {
        AppLogger.Info("--- Starting ApplyUpdateAndExit ---");
        if (string.IsNullOrEmpty(targetAppExecutablePath))
        {
            // An empty path throws as well, even though ArgumentNullException names only the null
            // case.
            throw new ArgumentNullException(nameof(targetAppExecutablePath));
        }

        string appDir = Path.GetDirectoryName(targetAppExecutablePath);

        // Prefer the new location (tools/). Fall back to the legacy install-root location.
        string updaterExe = Path.Combine(appDir, UPDATER_DIR_NAME, UPDATER_EXE_NAME);
        // New installs keep the updater under tools/; the install root is tried only if tools/ has
        // none.
        if (!File.Exists(updaterExe))
        {
            string legacyUpdaterExe = Path.Combine(appDir, UPDATER_EXE_NAME);
            if (File.Exists(legacyUpdaterExe))
            {
                updaterExe = legacyUpdaterExe;
            }
            else
            {
                AppLogger.Error($"Self-update abort: updater executable not found at '{updaterExe}' or '{legacyUpdaterExe}'. The app will close without updating.");
                // Nothing is staged-cleaned here; the downloaded bundle stays in the temp folder.
                return;
            }
        }

        // This manifest path is passed to the external updater inside the staging folder.
        string manifestPath = Path.Combine(_tempUpdateDir, "UpdateManifest.json");

        bool isSelfUpdate = !string.IsNullOrEmpty(_newUpdaterTempPath) && File.Exists(_newUpdaterTempPath);

        // The updater is not running yet, so a staged new updater replaces it here before the handoff.
        if (isSelfUpdate)
        {
            try
            {
                string updaterTargetDir = Path.GetDirectoryName(updaterExe);
                if (updaterTargetDir != null) Directory.CreateDirectory(updaterTargetDir);
                // The copy needs the old updater not to be running, which holds because the
                // handoff below has not started it yet.
                File.Copy(_newUpdaterTempPath, updaterExe, overwrite: true);
                File.Delete(_newUpdaterTempPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Self-updater swap failed", ex);
                // A failed swap discards the staged bundle, so the old updater is never started
                // with files meant for the new one.
                CleanupTempDir();
                return;
            }
        }

        var config = new UpdaterConfig
        {
            TargetAppPath = targetAppExecutablePath,
            SourceTempDir = _tempUpdateDir,
            UpdateManifestPath = manifestPath,
            IsSelfUpdate = isSelfUpdate,
            HostProcessId = Environment.ProcessId
        };

        try
        {
            UpdateHandoffCoordinator.InitiateHandoff(config, updaterExe);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to start updater", ex);
            // Only a failure to start removes the staged files; after a successful start the
            // external updater owns them.
            CleanupTempDir();
        }
    }

    private bool VerifyManifestSignature(string jsonContent, byte[] signature) =>
        VerifySignature(jsonContent, signature, ManifestPublicKeyPem);

    /// <summary>
    /// Best-effort resolution of the manifest URL via the signed update locator.
    /// On any failure (missing, bad sig, no entry for this app, network error) the compiled-in URL
    /// is kept so update checks keep working when the locator isn't published.
    /// </summary>
    private async Task ResolveManifestUrlAsync(string productName)
    {
        try
        {
            string locatorUrl = UrlConstants.GetLocatorUrl();
            string json = await HttpDownloader.DownloadManifestAsync(locatorUrl);
            if (string.IsNullOrWhiteSpace(json)) return;
            
            byte[] sig = null;
            try
            {
                using var client = new System.Net.Http.HttpClient();
                sig = await client.GetByteArrayAsync(locatorUrl + ".sig");
            }
            catch (Exception ex) { AppLogger.Info($"[Locator] signature fetch failed: {ex.Message}"); }

            if (sig == null || !VerifyLocatorSignature(json, sig))
            {
                AppLogger.Info("[Locator] present but signature missing/invalid — ignoring, using compiled-in update path.");
                return;
            }

            var locator = JsonSerializer.Deserialize<UpdateLocator>(json);
            if (locator?.Apps == null || locator.Apps.Count == 0) return;

            // "Cyvivan Connect" → "Connect", "Cyvivan Tuner" → "Tuner" (locator keys are short names).
            string appKey = productName.IndexOf("Connect", StringComparison.OrdinalIgnoreCase) >= 0 ? "Connect"
                          : productName.IndexOf("Tuner", StringComparison.OrdinalIgnoreCase) >= 0 ? "Tuner"
                          : productName;

            if (locator.Apps.TryGetValue(appKey, out var entry) && !string.IsNullOrWhiteSpace(entry?.ManifestUrl))
            {
                // The resolved URL stays in place for this instance, and later file URLs are built
                // from it by replacing "UpdateManifest.json".
                _appManifestUrl = entry.ManifestUrl;
                AppLogger.Info($"[Locator] resolved '{appKey}' manifest URL from locator (rev {locator.Revision}).");
                return;
            }
            AppLogger.Info($"[Locator] no entry for '{appKey}' — using compiled-in update path.");
        }
        catch (Exception ex)
        {
            AppLogger.Info($"[Locator] resolve failed ({ex.Message}); using compiled-in update path.");
        }
    }

    private bool VerifyLocatorSignature(string jsonContent, byte[] signature) =>
        VerifyLocatorSignatureStatic(jsonContent, signature, ManifestPublicKeyPem);

    internal static bool VerifyLocatorSignatureStatic(string jsonContent, byte[] signature, string publicKeyPem)
    {
        try
        {
            var locator = JsonSerializer.Deserialize<UpdateLocator>(jsonContent);
            // The signature covers the canonical form of the parsed object, not the raw JSON
            // bytes, so whitespace and key order in the file do not affect it.
            string canonical = ManifestSigner.Canonicalize(locator);
            return ManifestSigner.VerifyCanonical(canonical, signature, publicKeyPem);
        }
        catch (Exception ex)
        {
            AppLogger.Info($"Locator signature verification error: {ex.Message}");
            // A parse or key error counts as an invalid signature, never as an exception to the
            // caller.
            return false;
        }
    }

    internal static bool VerifySignature(string jsonContent, byte[] signature, string publicKeyPem)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(jsonContent);
            string canonical = ManifestSigner.Canonicalize(manifest);
            return ManifestSigner.VerifyCanonical(canonical, signature, publicKeyPem);
        }
        catch (Exception ex)
        {
            AppLogger.Info($"Signature verification error: {ex.Message}");
            return false;
        }
    }

    private bool VerifyFirmwareManifestSignature(string jsonContent, byte[] signature) =>
        VerifyFirmwareSignature(jsonContent, signature, ManifestPublicKeyPem);

    internal static bool VerifyFirmwareSignature(string jsonContent, byte[] signature, string publicKeyPem)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<FirmwareUpdateManifest>(jsonContent);
            string canonical = ManifestSigner.Canonicalize(manifest);
            return ManifestSigner.VerifyCanonical(canonical, signature, publicKeyPem);
        }
        catch (Exception ex)
        {
            AppLogger.Info($"Firmware signature verification error: {ex.Message}");
            return false;
        }
    }
}
