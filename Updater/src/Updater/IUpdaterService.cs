using Core.Data;

namespace Updater;

/// <summary>
/// Contract for locating, downloading and applying product updates (app binaries and firmware) from the signed manifest server.
/// </summary>
public interface IUpdaterService
{
    Task<UpdateManifest> CheckForAppUpdateAsync(string currentAppVersion);
    Task<FirmwareUpdateManifest> CheckForFirmwareUpdateAsync();
    /// <summary>
    /// Returns false on any failure, with the staged files already removed.
    /// </summary>
    Task<bool> DownloadAppUpdateAsync(UpdateManifest manifest, IProgress<int> progress);
    // Returns the absolute path to the primary firmware file (.acfw) after download is complete
    Task<string> DownloadFirmwareAsync(FirmwareUpdateManifest manifest, IProgress<int> progress);

    // Enumerates absolute paths to any firmware files (.acfw) already downloaded
    // into the local firmware directory.
    IEnumerable<string> GetLocalFirmwareFiles();

    /// <summary>
    /// Returns without throwing when no updater is found or the swap fails; only an empty path
    /// throws.
    /// </summary>
    void ApplyUpdateAndExit(string targetAppExecutablePath);
}
