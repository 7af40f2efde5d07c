/*
 * Checks that MoneyManager.Load rejects a money file whose balance was edited outside the mod,
 * whether the signature is left stale or blanked, flags the manipulation, and restores the last
 * balance saved with a valid signature.
 */
using System.Text.Json.Nodes;
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rule the save files rest on: the signed money file.</summary>
[Collection("InProcess")]
public sealed class SaveFileRuleTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnEditedMoneyFileFallsBackToTheSignedCopy(bool signatureCleared)
    {
        using var dir = new InGameDir();
        ModSettings.Load();
        MoneyManager.Load();
        MoneyManager.AddMoney(1234m);
        // This is the balance saved with a valid signature, before the file is edited.
        var signed = MoneyManager.Balance;
        var edited = JsonNode.Parse(File.ReadAllText(ModPaths.MoneyFile))!;
        edited["Balance"] = 99_999_999m;
        if (signatureCleared) edited["Signature"] = "";
        File.WriteAllText(ModPaths.MoneyFile, edited.ToJsonString());

        MoneyManager.Load();

        Assert.True(MoneyManager.LocalManipulationDetected);
        Assert.Equal(signed, MoneyManager.Balance);
    }
}
