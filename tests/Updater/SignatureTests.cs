/*
 * Checks that each updater document type, the app manifest, the firmware manifest and the locator,
 * verifies when signed with the matching key and fails after a single value changes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Core.Data;
using Core.Utils;
using Updater;

namespace Tests.Updater;

public class SignatureTests
{
    [Fact]
    public void SignedDocumentsVerifyAndChangedOnesDoNot()
    {
        using var key = RSA.Create(2048);
        string publicPem = key.ExportSubjectPublicKeyInfoPem();
        // The JSON is deserialized into its type and canonicalized before signing, so the
        // signature covers the typed canonical form.
        byte[] Sign<T>(string json) => ManifestSigner.SignCanonical(ManifestSigner.Canonicalize(JsonSerializer.Deserialize<T>(json)), key.ExportPkcs8PrivateKeyPem());

        string app = """{"appVersion":"1.2.0","productName":"Cyvivan Connect","fileInstructions":[{"path":"app.dll","version":"1.2.0","checksum":"AB","size":3,"action":"Replace"}]}""";
        string firmware = """{"firmwareVersion":"1.2.9","firmwareFiles":[{"path":"fw.acfw","version":"1.2.9","checksum":"CD","size":9,"action":"Add"}]}""";
        string locator = """{"schema":1,"revision":7,"apps":{"Connect":{"manifestUrl":"http://127.0.0.1/m.json"}}}""";

        Assert.True(UpdaterService.VerifySignature(app, Sign<UpdateManifest>(app), publicPem));
        // Changing the app version, a file size or the manifest URL each breaks verification.
        Assert.False(UpdaterService.VerifySignature(app.Replace("1.2.0", "1.3.0"), Sign<UpdateManifest>(app), publicPem));
        Assert.True(UpdaterService.VerifyFirmwareSignature(firmware, Sign<FirmwareUpdateManifest>(firmware), publicPem));
        Assert.False(UpdaterService.VerifyFirmwareSignature(firmware.Replace("\"size\":9", "\"size\":10"), Sign<FirmwareUpdateManifest>(firmware), publicPem));
        Assert.True(UpdaterService.VerifyLocatorSignatureStatic(locator, Sign<UpdateLocator>(locator), publicPem));
        Assert.False(UpdaterService.VerifyLocatorSignatureStatic(locator.Replace("m.json", "x.json"), Sign<UpdateLocator>(locator), publicPem));
        // A signature made with the test key fails against the built-in manifest public key.
        Assert.False(UpdaterService.VerifySignature(app, Sign<UpdateManifest>(app), UpdaterService.ManifestPublicKeyPem));
    }
}
