/*
 * Checks that engine-type provisioning sends one set command per known model through an injected
 * sender, refuses Unknown before sending anything, and verifies the result by reading a fixed page
 * offset through an injected reader.
 */
using Core.Firmware;
using Core.Hardware;

namespace Tests.Core;

public class EngineTypeProvisionerTests
{
    [Fact]
    public void SetsTheModelsValueAndRefusesAnUnknownModelWithoutSending()
    {
        var sent = new List<(string, int)>();
        // The sender records every parameter and value it is given and always acknowledges.
        var provisioner = new EngineTypeProvisioner((parameter, value) => { sent.Add((parameter, value)); return true; });

        Assert.Equal("set engine_type 54", EngineTypeProvisioner.PreviewSet(EcuModelId.X3MG1).ConsoleLine);
        var set = provisioner.SetEngineType(EcuModelId.ProR);
        Assert.True(set.AckOk);
        Assert.Equal(("POLARIS_RZR", 2), (set.EnumName, set.Warnings.Length));
        Assert.Equal(new[] { ("engine_type", 9) }, sent);

        // Unknown is refused before the sender runs, so the log still holds only the earlier ProR
        // call.
        var refused = provisioner.SetEngineType(EcuModelId.Unknown);
        Assert.False(refused.Attempted);
        Assert.NotNull(refused.RejectedReason);
        Assert.Single(sent);
    }

    /// <summary>
    /// Read-back cases for X3MG1, whose expected value is 54: a match, another model's value, both
    /// bytes 0xFF, and a region too short to hold the value.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 54, 0 }, true, "OK")]
    [InlineData(new byte[] { 9, 0 }, false, "WRONG engine type")]
    [InlineData(new byte[] { 0xFF, 0xFF }, false, "uninitialized")]
    [InlineData(new byte[] { 54 }, false, "inconclusive")]
    public void VerifiesTheReadBackValue(byte[] region, bool verified, string messagePart)
    {
        // Starts at uint.MaxValue so the final assertion shows that the reader was actually
        // called.
        uint readOffset = uint.MaxValue;
        var provisioner = new EngineTypeProvisioner((_, _) => true, (offset, length) => { readOffset = offset; return region; });

        var result = provisioner.VerifyEngineType(EcuModelId.X3MG1);

        Assert.Equal(verified, result.Verified);
        Assert.Contains(messagePart, result.Message);
        Assert.Equal(EngineTypeCatalog.ReadPageOffset, readOffset);
    }

    [Fact]
    public void VerifyingWithoutAReaderThrowsForAKnownModelOnly()
    {
        var provisioner = new EngineTypeProvisioner((_, _) => true);

        Assert.Throws<InvalidOperationException>(() => provisioner.VerifyEngineType(EcuModelId.X3MG1));
        Assert.False(provisioner.VerifyEngineType(EcuModelId.Unknown).Mismatch);
    }
}
