/*
 * JSON data shapes for update lookup: a locator maps app keys to manifest URLs, and a manifest
 * lists per-file instructions. JsonPropertyName fixes the wire names, so the C# property names can
 * change without changing the JSON format.
 */
using System.Text.Json.Serialization;

namespace Core.Data
{
    public sealed class UpdateLocator
    {
        /// <summary>
        /// Schema defaults to 1 when the JSON omits it, and Apps starts as an empty dictionary, so
        /// a missing field never leaves it null.
        /// </summary>
        [JsonPropertyName("schema")]
        public int Schema { get; set; } = 1;

        [JsonPropertyName("revision")]
        public long Revision { get; set; }

        [JsonPropertyName("apps")]
        public Dictionary<string, LocatorEntry> Apps { get; set; } = new();
    }

    public sealed class LocatorEntry
    {
        [JsonPropertyName("manifestUrl")]
        public string? ManifestUrl { get; set; }
    }

    public record FileInstruction(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("checksum")] string Checksum,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("action")] string Action);

    public record UpdateManifest(
        [property: JsonPropertyName("appVersion")] string AppVersion,
        [property: JsonPropertyName("productName")] string ProductName,
        [property: JsonPropertyName("fileInstructions")] List<FileInstruction> FileInstructions);

    public record FirmwareUpdateManifest(
        [property: JsonPropertyName("firmwareVersion")] string FirmwareVersion,
        [property: JsonPropertyName("firmwareFiles")] List<FileInstruction> FirmwareFiles);
}
