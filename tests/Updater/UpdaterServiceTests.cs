/*
 * Exercises UpdaterService against the shared server fixture as the host app would: update checks,
 * staging of an app update, cleanup after a failed download, firmware download with old srec
 * removal, and the handoff that launches the updater. Each test instance gets its own product
 * name, so its server paths and its staging folder are its own, and Dispose removes that folder.
 * Publish writes a file into the server root and builds the manifest entry that matches it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Core.Data;
using Core.Utils;
using Updater;

namespace Tests.Updater;

/// <summary>The Updater's jobs against the server stand-in, as the host app runs them.</summary>
[Collection(ServerCollection.Name)]
public sealed class UpdaterServiceTests : IDisposable
{
    private readonly ServerFixture _server;
    /// <summary>
    /// Eight hex characters from a new GUID keep this instance's server folders and staging folder
    /// apart from those of other tests in the same collection.
    /// </summary>
    private readonly string _product = "Bench" + Guid.NewGuid().ToString("N")[..8];
    private readonly UpdaterService _updater;
    private readonly string _staging;

    public UpdaterServiceTests(ServerFixture server)
    {
        _server = server;
        _updater = new UpdaterService(_product);
        // The tests read, assert on and delete staged files here, so this must match the folder
        // the service stages into for this product.
        _staging = Path.Combine(Path.GetTempPath(), "CyvivanUpdate_" + _product);
    }

    public void Dispose()
    {
        if (Directory.Exists(_staging)) Directory.Delete(_staging, true);
    }

    /// <summary>Publishes a file under the app's (or firmware's) files/ folder and returns its manifest entry.</summary>
    private FileInstruction Publish(string path, string content, string action = "Replace", string folder = null)
    {
        // Without a folder, the file goes under the app's release folder. Root.Write returns the
        // path it wrote, which is then hashed for the entry.
        string file = _server.Root.Write($"{folder ?? $"update/release/Uplink/{_product}"}/files/{path}", content);
        // The size is the string length, which equals the byte count only because every content
        // string here is ASCII.
        return new FileInstruction(path, "1.2.0", FileHashUtil.GetSha256(file), content.Length, action);
    }

    [Fact]
    public async Task ChecksReturnNoUpdateUnlessSignedWithTheProductsKey()
    {
        // Both checks start before either is awaited. With no locator published yet, each must
        // yield null.
        var app = _updater.CheckForAppUpdateAsync("1.0.0");
        var firmware = _updater.CheckForFirmwareUpdateAsync();
        Assert.Null(await app);
        Assert.Null(await firmware);

        // A fresh key that is not the product's key, so correctly formed signatures made with it
        // must still be rejected.
        using var key = RSA.Create(2048);
        void PublishSigned<T>(string path, T document)
        {
            string json = JsonSerializer.Serialize(document);
            _server.Root.Write(path, json);
            // Writing an empty file first gives the path of the ".sig" file, which is then
            // overwritten with the signature over the canonical form of the document.
            File.WriteAllBytes(_server.Root.Write(path + ".sig", ""),
                ManifestSigner.SignCanonical(ManifestSigner.Canonicalize(document), key.ExportPkcs8PrivateKeyPem()));
        }
        PublishSigned("uplink-locator.json", new UpdateLocator());
        PublishSigned($"update/release/Uplink/{_product}/UpdateManifest.json", new UpdateManifest("9.9.9", _product, new List<FileInstruction>()));
        PublishSigned("update/release/firmware/FirmwareUpdateManifest.json", new FirmwareUpdateManifest("9.9.9", new List<FileInstruction>()));

        // 9.9.9 is newer than 1.0.0, so only the wrong signing key can account for a null result.
        Assert.Null(await _updater.CheckForAppUpdateAsync("1.0.0"));
        Assert.Null(await _updater.CheckForFirmwareUpdateAsync());
    }

    [Fact]
    public async Task AppUpdateIsStagedWithItsManifestAndTheNewUpdaterApart()
    {
        // The entries cover Replace, Add, a Remove with no hash and size 0, and the updater
        // executable under tools/.
        var manifest = new UpdateManifest("1.2.0", _product, new List<FileInstruction>
        {
            Publish("app.dll", "app 1.2.0"),
            Publish("data/maps.bin", "maps", "Add"),
            new("old.dll", "1.1.0", "", 0, "Remove"),
            Publish("tools/Cyvivan Updater.exe", "updater 1.2.0"),
        });
        var progress = new Reports();

        Assert.True(await _updater.DownloadAppUpdateAsync(manifest, progress));

        Assert.Equal("app 1.2.0", File.ReadAllText(Path.Combine(_staging, "app.dll")));
        Assert.Equal("maps", File.ReadAllText(Path.Combine(_staging, "data", "maps.bin")));
        Assert.False(File.Exists(Path.Combine(_staging, "old.dll")));
        Assert.False(File.Exists(Path.Combine(_staging, "tools", "Cyvivan Updater.exe")));
        // The staged manifest keeps all four entries, including the Remove entry and the updater
        // entry that were not staged as files.
        Assert.Equal(4, JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(Path.Combine(_staging, "UpdateManifest.json")))!.FileInstructions.Count);
        // The last progress report must be 100.
        Assert.Equal(100, progress.Values[^1]);
    }

    [Fact]
    public async Task AMismatchOrAMissingFileDropsTheWholeStaging()
    {
        var app = Publish("app.dll", "app 1.2.0");
        var updater = Publish("tools/Cyvivan Updater.exe", "updater 1.2.0");
        // The cases are a size of 3 against 9 real bytes, an all-zero checksum on the second file,
        // and an entry whose file the server does not have.
        var failing = new[]
        {
            new List<FileInstruction> { app with { Size = 3 } },
            new List<FileInstruction> { app, updater with { Checksum = new string('0', 64) } },
            new List<FileInstruction> { app, new("missing.dll", "1.2.0", "", 1, "Add") },
        };

        foreach (var files in failing)
        {
            Assert.False(await _updater.DownloadAppUpdateAsync(new UpdateManifest("1.2.0", _product, files), null));
            // Even when an earlier file in the list downloaded fine, no staging folder may be left
            // behind.
            Assert.False(Directory.Exists(_staging));
        }
    }

    [Fact]
    public async Task FirmwareIsDownloadedBesideTheAppAndOldSrecVersionsRemoved()
    {
        // This is the real Firmware folder beside the test binaries. It is wiped first so files
        // from an earlier run cannot affect the result.
        string local = Path.Combine(AppContext.BaseDirectory, "Firmware");
        if (Directory.Exists(local)) Directory.Delete(local, true);
        Directory.CreateDirectory(local);
        string Local(string name, string content) { string path = Path.Combine(local, name); File.WriteAllText(path, content); return path; }
        const string firmwareFolder = "update/release/firmware";

        // Already there with the right hash, and not on the server: it must be skipped.
        string present = Local("x3mg1-1.2.9.acfw", "x3mg1 container");
        // 15 is the length of "x3mg1 container".
        var presentEntry = new FileInstruction("x3mg1-1.2.9.acfw", "1.2.9", FileHashUtil.GetSha256(present), 15, "Add");
        // Its content differs from the server copy, so the test expects it to be overwritten.
        Local("pror-1.3.0.acfw", "stale download");
        // The same x3mg1 tag at an older version is expected to be removed. The pror srec, with a
        // different tag, must stay.
        Local("cyvivan-x3mg1-v1.2.8.srec", "old srec");
        Local("cyvivan-pror-v1.0.0.srec", "other tag");
        var manifest = new FirmwareUpdateManifest("1.2.9", new List<FileInstruction>
        {
            presentEntry,
            Publish("pror-1.3.0.acfw", "pror container", folder: firmwareFolder),
            Publish("cyvivan-x3mg1-v1.2.9.srec", "new srec", folder: firmwareFolder),
        });

        try
        {
            // The returned path must be the one of the container that was already present.
            Assert.Equal(present, await _updater.DownloadFirmwareAsync(manifest, new Reports()));
            Assert.Equal("pror container", File.ReadAllText(Path.Combine(local, "pror-1.3.0.acfw")));
            Assert.Equal(new[] { "cyvivan-pror-v1.0.0.srec", "cyvivan-x3mg1-v1.2.9.srec" },
                Directory.GetFiles(local, "*.srec").Select(Path.GetFileName).Order());
            // Only the .acfw containers are listed, not the srec files.
            Assert.Equal(new[] { "pror-1.3.0.acfw", "x3mg1-1.2.9.acfw" }, _updater.GetLocalFirmwareFiles().Select(Path.GetFileName).Order());
        }
        finally
        {
            Directory.Delete(local, true);
        }
    }

    [Fact]
    public async Task HandoffStartsTheUpdaterBesideTheAppWithTheStagedConfig()
    {
        using var install = new TempDir();
        string app = install.Write("Cyvivan Connect.exe", "host app");

        // An empty app path must throw ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => _updater.ApplyUpdateAndExit(""));
        Assert.True(await _updater.DownloadAppUpdateAsync(new UpdateManifest("1.2.0", _product, new List<FileInstruction>()), null));
        // No updater exists beside the app yet. The call must not throw, and it must not leave
        // UpdaterConfig.json in staging.
        _updater.ApplyUpdateAndExit(app);
        Assert.False(File.Exists(Path.Combine(_staging, "UpdaterConfig.json")));

        string arguments = Path.Combine(install.Path, "arguments.txt");
        // The script writes each argument on its own line to a .part file and then renames it, so
        // the poll below never reads a half-written file.
        string updaterExe = install.Write("tools/Cyvivan Updater.exe", $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{arguments}.part' && mv '{arguments}.part' '{arguments}'\n");
        // Sets the executable bit. This API and the /bin/sh script tie the test to Unix.
        File.SetUnixFileMode(updaterExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _updater.ApplyUpdateAndExit(app);

        // The updater runs separately, so this polls every 50 ms for up to 5 seconds for its
        // output.
        for (int waited = 0; !File.Exists(arguments) && waited < 5000; waited += 50) await Task.Delay(50);
        string configPath = Path.Combine(_staging, "UpdaterConfig.json");
        Assert.Equal(new[] { configPath, install.Path }, File.ReadAllLines(arguments));
        var config = UpdateHandoffCoordinator.ParseIncomingHandoff(configPath);
        // The config must name the host app, this staging folder and its manifest. It must also
        // mark the update as not a self-update and carry this test process's id.
        Assert.Equal((app, _staging, Path.Combine(_staging, "UpdateManifest.json"), false, Environment.ProcessId),
            (config.TargetAppPath, config.SourceTempDir, config.UpdateManifestPath, config.IsSelfUpdate, config.HostProcessId));
    }
}
