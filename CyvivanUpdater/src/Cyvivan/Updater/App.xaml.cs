/*
 * Runs as a separate process that applies an extracted update to an installed application and then
 * restarts it. Startup takes the handoff config path from the first argument and an optional log
 * directory from the second, sets up logging, and hands the work to a background task. That task
 * parses the config and waits on a named mutex for the host to let go, killing the host if the
 * wait times out. It then asks a planner which extracted files may be copied and copies them with
 * retries. Its finally block attempts the relaunch, deletes the config file and temp directory,
 * and shuts the app down through the dispatcher.
 */
using Core.Data;
using Core.Utils;
using Updater;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Cyvivan.Updater {
    public partial class App : Application {
      
        /// <summary>
        /// Set from the parsed config in PerformUpdateAsync and read in its finally block; it stays
        /// null if parsing fails, which skips the directory cleanup.
        /// </summary>
        private string _tempDirToDelete;

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);

            // --- VERSIONING & LOGGING INIT ---
            var assembly = Assembly.GetExecutingAssembly();
            var infVer = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            var fileVer = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";
            // An informational version containing "-" or "alpha" (a prerelease) is kept as is;
            // otherwise the file version is preferred, with the informational version as a
            // fallback when no file version exists.
            string versionStr = (infVer.Contains("-") || infVer.Contains("alpha")) ? infVer : (!string.IsNullOrEmpty(fileVer) ? fileVer : infVer);
            if (string.IsNullOrEmpty(versionStr)) versionStr = "Unknown";

            string configName = "Release"; // Defaulting to Release for deployed software
            string logDir = null;
            // The log directory is only accepted if it already exists; with a single argument, the
            // config file's own folder is used instead, provided that file exists.
            if (e.Args.Length > 1) {
                // Second argument is the Log Dir
                string potentialLogDir = e.Args[1].Replace("\"", "");
                if (Directory.Exists(potentialLogDir)) logDir = potentialLogDir;
            } else if (e.Args.Length > 0) {
                // If only the config path was provided, fall back to its directory
                string potentialConfigPath = e.Args[0].Replace("\"", "");
                if (File.Exists(potentialConfigPath)) logDir = Path.GetDirectoryName(potentialConfigPath);
            }

            // Initialize with the specific logDir if provided
            AppLogger.Initialize("Cyvivan Updater", versionStr, configName, logDir);
            AppLogger.IsEnabled = true;
            AppLogger.MinimumLevel = LogLevel.Debug;
            AppLogger.Info("=== Cyvivan.Updater Process Started ===");

            try {
                // EXPECTED ARGS: 
                // args[0] = Full path to the JSON Config File (created by the Host App)
                if (e.Args.Length < 1) {
                    // Both argument checks run after logging is set up, and each ends the app
                    // without starting the background task.
                    ShowError("Updater Error: No configuration file path provided in arguments.");
                    Shutdown();
                    return;
                }

                // Quotes are stripped in case the caller wrapped the path in them.
                string configPath = e.Args[0].Replace("\"", "");

                if (!File.Exists(configPath)) {
                    ShowError($"Updater Error: Configuration file not found at:\n{configPath}");
                    Shutdown();
                    return;
                }

                // Start the async update process
                _ = Task.Run(async () => await PerformUpdateAsync(configPath));

            } catch (Exception ex) {
                AppLogger.Fatal("Fatal Updater Error", ex);
                AppLogger.Shutdown();
                ShowError($"Fatal Updater Error:\n{ex.Message}\n\nTrace:\n{ex.StackTrace}");
                Shutdown();
            }
        }

        private async Task PerformUpdateAsync(string configPath) {
            string targetAppPath = null;

            try {
                // If parsing throws, targetAppPath is still null, so the relaunch in the finally
                // block reports that the target executable was not found.
                var config = UpdateHandoffCoordinator.ParseIncomingHandoff(configPath);
                _tempDirToDelete = config.SourceTempDir; // Store for cleanup at exit
                targetAppPath = config.TargetAppPath;

                // --- Wait for host process to actually release the mutex ---
                var targetProcName = Path.GetFileNameWithoutExtension(config.TargetAppPath) ?? "CyvivanApp";
                // Spaces are replaced so that a target of "My App.exe" gives the name
                // Global\Cyvivan_My_App; this name must match the one the host holds.
                var mutexName = @"Global\Cyvivan_" + targetProcName.Replace(" ", "_");
                // The mutex is created without ownership and is only used for waiting; the using
                // block ends before any file is touched.
                using (var appMutex = new Mutex(false, mutexName)) {
                    AppLogger.Info($"Waiting for host process ({targetProcName}) to release mutex...");
                    var release = HostReleaseWaiter.Wait(timeout => appMutex.WaitOne(timeout), timeoutMs: 15000);
                    if (release == HostReleaseWaiter.Result.AbandonedTreatedAsReleased) {
                        AppLogger.Info("Host process exited while owning the mutex (abandoned) — treating as released.");
                    }
                    // On timeout the host's PID from the config is looked up and killed, with at
                    // most 2 seconds to wait for it to exit.
                    if (release == HostReleaseWaiter.Result.TimedOut) {
                        try {
                            var hostProc = Process.GetProcessById(config.HostProcessId);
                            if (!hostProc.HasExited) {
                                AppLogger.Info("Host failed to release mutex. Attempting force kill.");
                                hostProc.Kill();
                                hostProc.WaitForExit(2000);
                            }
                        } catch (ArgumentException) {
                            // GetProcessById throws ArgumentException when no process has that ID,
                            // which here means the host already exited.
                            AppLogger.Info($"Host process (PID {config.HostProcessId}) already exited before the force-kill.");
                        } catch (Exception ex) {
                            // Any other failure only logs a warning, and the copy goes ahead
                            // anyway.
                            AppLogger.Warning($"Could not confirm host process (PID {config.HostProcessId}) was killed after the 15s mutex wait timed out: {ex.Message}. Proceeding with the file swap; target files may be locked if the host is still running.");
                        }
                    }
                    AppLogger.Info("Host process cleared. Proceeding with file swap.");
                }
                // Destination directory: the directory of the installed executable.
                var targetDir = Path.GetDirectoryName(config.TargetAppPath);

                if (!Directory.Exists(targetDir))
                    throw new DirectoryNotFoundException($"Install directory not found: {targetDir}");

                // Apply-time trust decision and replace map come from the shared planner
                // (Updater.UpdateApplyPlanner).
                var extractedFiles = Directory.GetFiles(config.SourceTempDir, "*.*", SearchOption.AllDirectories);
                // A null map is still passed to the planner; its absence is only logged here.
                var manifestMap = TryLoadManifestMap(config);
                if (manifestMap == null)
                    AppLogger.Info("[PerformUpdate] WARNING: UpdateManifest unavailable for apply-time verification; enforcing path containment only.");

                // The updater's own executable path is passed to the planner along with the target
                // and source directories.
                var plan = UpdateApplyPlanner.Plan(targetDir, config.SourceTempDir, extractedFiles, manifestMap,
                    Environment.ProcessPath);
                // When the plan is aborted, nothing is copied; the user sees the error, and the
                // finally block still relaunches the host and cleans up.
                if (plan.Aborted) {
                    AppLogger.Error($"[PerformUpdate] ABORT: {plan.AbortReason} Refusing to write; existing install left intact.");
                    ShowError("Update aborted: a file failed apply-time security verification. Your existing installation was left unchanged.");
                } else {
                    // Files are copied in plan order; if one copy fails after all retries, the
                    // exception leaves files copied so far in place and jumps to the catch below.
                    foreach (var (src, dst) in plan.Approved) {
                        var destParent = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(destParent) && !Directory.Exists(destParent))
                            Directory.CreateDirectory(destParent);
                        await CopyFileWithRetryAsync(src, dst);
                    }
                }
            } catch (Exception ex) {
                AppLogger.Error("Update Failed", ex);
                ShowError($"Update failed:\n{ex.Message}\n\nLocation:\n{ex.StackTrace}");
            } finally {
                // Relaunch the host even if the file swap above failed partially — a missing host would be a far
                // worse result than a half-applied update the host can still proceed past.
                await RelaunchTargetApp(targetAppPath);

                // --- Config File Cleanup ---
                try {
                    // The config file is removed whether or not the update succeeded; any failure
                    // to delete it is ignored.
                    if (File.Exists(configPath)) File.Delete(configPath);
                } catch { }

                // --- Cleanup Extraction Directory with Retry ---
                if (!string.IsNullOrEmpty(_tempDirToDelete) && Directory.Exists(_tempDirToDelete)) {
                    // Up to 5 tries with a 500 ms pause after each failure, so about 2.5 seconds
                    // in total; if every try fails, the directory is left behind without notice.
                    var delAttempts = 5;
                    while (delAttempts > 0) {
                        try {
                            Directory.Delete(_tempDirToDelete, true);
                            break;
                        } catch {
                            delAttempts--;
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                }

                // This code runs on a thread-pool thread from Task.Run, so Shutdown has to be
                // marshalled to the UI thread.
                Dispatcher.Invoke(Shutdown);
            }
        }


        /// <summary>
        /// Relaunches the host app after the update. If the executable is missing or cannot be started
        /// after several attempts, the failure is logged and the user is asked to start it manually;
        /// the update itself is already applied at this point, so the failure is non-fatal.
        /// </summary>
        private async Task RelaunchTargetApp(string targetAppPath) {
            // Reached with a null path when config parsing failed, and with a missing file when
            // the install lacks the executable.
            if (string.IsNullOrEmpty(targetAppPath) || !File.Exists(targetAppPath)) {
                AppLogger.Error($"Cannot relaunch the application after the update: target executable not found at '{targetAppPath ?? "(unknown)"}'. The host was NOT restarted.");
                ShowError("The update finished but the application could not be restarted automatically.\n\nPlease start it manually.");
                return;
            }

            // Only Win32Exception is retried: 5 attempts with a 1 second delay between them, about
            // 4 seconds of waiting at most.
            int startRetries = 5;
            while (startRetries > 0) {
                try {
                    // UseShellExecute starts the target through the shell as its own process, not
                    // as a child bound to this one.
                    Process.Start(new ProcessStartInfo { FileName = targetAppPath, UseShellExecute = true });
                    AppLogger.Info("[PerformUpdate] Host application relaunched successfully.");
                    break;
                } catch (Win32Exception ex) {
                    startRetries--;
                    AppLogger.Warning($"AV block or OS lock relaunching '{targetAppPath}'. Retries left: {startRetries}. Reason: {ex.Message}");
                    if (startRetries == 0) {
                        AppLogger.Error($"Failed to relaunch '{targetAppPath}' after the update — the host was NOT restarted.", ex);
                        ShowError("The update finished but the application could not be restarted automatically.\n\nPlease start it manually.");
                        return;
                    }
                    await Task.Delay(1000);
                }
            }
        }


        /// <summary>
        /// Loads a map from normalized relative path to FileInstruction out of UpdateManifest.json.
        /// Returns null if the manifest cannot be located or parsed.
        /// </summary>
        private static Dictionary<string, FileInstruction> TryLoadManifestMap(global::Updater.UpdaterConfig config) {
            try {
                // An explicit manifest path is only used if it points at an existing file;
                // otherwise UpdateManifest.json inside the extraction directory is tried.
                var manifestPath = !string.IsNullOrEmpty(config.UpdateManifestPath) && File.Exists(config.UpdateManifestPath)
                    ? config.UpdateManifestPath
                    : Path.Combine(config.SourceTempDir, "UpdateManifest.json");
                if (!File.Exists(manifestPath)) return null;
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(manifestPath));
                if (manifest?.FileInstructions == null) return null;
                var map = new Dictionary<string, FileInstruction>(StringComparer.OrdinalIgnoreCase);
                foreach (var instruction in manifest.FileInstructions) {
                    // Keys are normalized so that "\bin\app.dll" becomes "bin/app.dll"; lookups
                    // ignore case, and a later instruction with the same path replaces an earlier
                    // one.
                    map[instruction.Path.Replace('\\', '/').TrimStart('/')] = instruction;
                }
                return map;
            } catch {
                // Any read or JSON error is reported as a missing manifest, not as an exception.
                return null;
            }
        }

        private async Task CopyFileWithRetryAsync(string source, string dest) {
            var attempts = 5;
            while (attempts > 0) {
                try {
                    // Clearing attributes removes a read-only flag, which would otherwise make the
                    // overwrite fail with UnauthorizedAccessException.
                    if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                    File.Copy(source, dest, true);
                    break;
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    attempts--;
                    if (attempts == 0) throw new IOException($"Could not write to file: {dest}. System locked the file.");
                    await Task.Delay(500);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the box is dismissed, so the update flow waits
        /// on the user at each error.
        /// </summary>
        private void ShowError(string message) {
            // Must use Dispatcher because MessageBox needs to run on UI thread, and we might be on background thread
            Dispatcher.Invoke(() => {
                // With a main window, the box is shown with it as owner and the window's Topmost
                // is turned off during the box and back on afterwards.
                if (MainWindow != null) {
                    MainWindow.Topmost = false; // Allow message box to be top
                    MessageBox.Show(MainWindow, message, "Cyvivan Updater Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    MainWindow.Topmost = true;
                } else {
                    MessageBox.Show(message, "Cyvivan Updater Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
    }
}
