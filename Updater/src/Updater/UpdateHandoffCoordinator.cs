using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Updater
{
    public static class UpdateHandoffCoordinator
    {
        /// <summary>
        /// Hands the current update process over to the installed launcher executable,
        /// passing it the written config path and the install directory.
        /// </summary>
        public static void InitiateHandoff(UpdaterConfig config, string installedLauncherPath)
        {
            string configDest = Path.Combine(config.SourceTempDir, "UpdaterConfig.json");
            // TargetAppPath must include a directory; the launcher's working directory and second
            // argument both come from it.
            string installDir = Path.GetDirectoryName(config.TargetAppPath)!;

            // 1. Write final UpdaterConfig into the download folder
            var dict = new System.Collections.Generic.Dictionary<string, object>
            {
                { "SchemaVersion", config.SchemaVersion },
                { "TargetAppPath", config.TargetAppPath },
                { "SourceTempDir", config.SourceTempDir },
                { "UpdateManifestPath", config.UpdateManifestPath },
                { "IsSelfUpdate", config.IsSelfUpdate },
                { "HostProcessId", config.HostProcessId }
            };
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Keys match the JsonPropertyName names on UpdaterConfig, so ParseIncomingHandoff can
            // read this file back.
            string configJson = JsonSerializer.Serialize(dict, options);
            // The launcher gets this file's path as its first argument, so it must be written
            // before the launch.
            File.WriteAllText(configDest, configJson);

            // 2. Launch the installed launcher executable as admin
            string arguments = $"\"{configDest}\" \"{installDir}\"";

            // Returns once the launcher starts, without waiting for it. The runas verb needs
            // UseShellExecute set to true; both paths are quoted so spaces survive.
            Process.Start(new ProcessStartInfo
            {
                FileName = installedLauncherPath,
                Arguments = arguments,
                // Elevation for saving files; other systems know no runas verb and refuse to start.
                Verb = OperatingSystem.IsWindows() ? "runas" : "",
                UseShellExecute = true,
                WorkingDirectory = installDir
            });
        }

        /// <summary>
        /// Parses the incoming update properties when the Updater assembly is initially started.
        /// </summary>
        public static UpdaterConfig ParseIncomingHandoff(string configPath)
        {
            string jsonString = File.ReadAllText(configPath);
            var parseOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            var config = JsonSerializer.Deserialize<UpdaterConfig>(jsonString, parseOptions);

            // Only TargetAppPath is required; other fields keep their defaults when absent.
            if (config == null || string.IsNullOrEmpty(config.TargetAppPath))
            {
                throw new Exception("Invalid configuration file or missing TargetAppPath.");
            }

            // Normalize older v1 schemas transparently
            if (config.SchemaVersion == 1)
            {
                // A missing SchemaVersion deserializes to the default 1, so it also ends up as 2;
                // no other field changes.
                config.SchemaVersion = 2;
            }

            return config;
        }
    }

    public class UpdaterConfig
    {
        [System.Text.Json.Serialization.JsonPropertyName("SchemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [System.Text.Json.Serialization.JsonPropertyName("TargetAppPath")]
        public string TargetAppPath { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("SourceTempDir")]
        public string SourceTempDir { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("UpdateManifestPath")]
        public string UpdateManifestPath { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("IsSelfUpdate")]
        public bool IsSelfUpdate { get; set; } = false;

        [System.Text.Json.Serialization.JsonPropertyName("HostProcessId")]
        public int HostProcessId { get; set; } = 0;
    }
}
