// Checks for an app update and a firmware update with the Updater, as the host app does.
using Updater;

string currentVersion = args.Length > 0 ? args[0] : "1.0.0";
var updater = new UpdaterService("Cyvivan Connect");
var progress = new Progress<int>(percent => Console.WriteLine($"  {percent}%"));

var appUpdate = await updater.CheckForAppUpdateAsync(currentVersion);
Console.WriteLine(appUpdate is null
    ? $"No verified app update newer than {currentVersion}."
    : $"App update {appUpdate.AppVersion} for {appUpdate.ProductName}: {appUpdate.FileInstructions.Count} file(s).");
if (appUpdate != null && await updater.DownloadAppUpdateAsync(appUpdate, progress))
{
    // The updater program takes over from here and restarts this app, so the app exits now.
    updater.ApplyUpdateAndExit(Environment.ProcessPath!);
    return 0;
}

var firmware = await updater.CheckForFirmwareUpdateAsync();
Console.WriteLine(firmware is null ? "No verified firmware update." : $"Firmware update {firmware.FirmwareVersion}.");
Console.WriteLine("Local firmware files:");
foreach (string file in updater.GetLocalFirmwareFiles())
    Console.WriteLine($"  {file}");
return 0;
