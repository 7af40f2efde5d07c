using System.Text.Json.Nodes;
using JalsaVel.Core;
using Xunit;

namespace JalsaVel.Tests;

/// <summary>The rules the save files rest on: JsonFile as its callers use it, the settings, the signed money file.</summary>
[Collection("InProcess")]
public sealed class SaveFileRuleTests
{
    private sealed class NarrowConfig
    {
        public string SupabaseUrl { get; set; } = "";
    }

    [Fact]
    public void ReadingWithANarrowerClassLeavesTheFileAsItWas()
    {
        using var dir = new InGameDir();
        var text = """{"SupabaseUrl":"http://127.0.0.1:1","PlayerName":"Max","ProfileLocked":true}""";
        File.WriteAllText(ModPaths.OnlineConfigFile, text);

        var config = JsonFile.LoadOrCreate(ModPaths.OnlineConfigFile, () => new NarrowConfig());

        Assert.Equal("http://127.0.0.1:1", config.SupabaseUrl);
        Assert.Equal(text, File.ReadAllText(ModPaths.OnlineConfigFile));
    }

    [Fact]
    public void MissingSettingsAreCreatedWithDefaultsAndSavedChangesReadBack()
    {
        using var dir = new InGameDir();
        ModSettings.Load();
        Assert.True(ModSettings.Current.EconomyModeEnabled);
        Assert.True(File.Exists(ModPaths.SettingsFile));

        ModSettings.Current.EnableRidePayments = false;
        ModSettings.Save();
        ModSettings.Load();

        Assert.False(ModSettings.Current.EnableRidePayments);
        Assert.False(JsonNode.Parse(File.ReadAllText(ModPaths.SettingsFile))!["EnableRidePayments"]!.GetValue<bool>());
        ModSettings.Current.EnableRidePayments = true;
    }

    [Fact]
    public void TrySaveReportsAFailureInsteadOfThrowing()
    {
        using var dir = new InGameDir();
        File.WriteAllText(dir.UserData("blocker"), "a file, not a folder");

        Assert.False(JsonFile.TrySave(Path.Combine(dir.UserData("blocker"), "x.json"), new NarrowConfig()));
    }

    [Fact]
    public void AnEditedMoneyFileFallsBackToTheSignedCopy()
    {
        using var dir = new InGameDir();
        ModSettings.Load();
        MoneyManager.Load();
        MoneyManager.AddMoney(1234m);
        var signed = MoneyManager.Balance;
        var edited = JsonNode.Parse(File.ReadAllText(ModPaths.MoneyFile))!;
        edited["Balance"] = 99_999_999m;
        File.WriteAllText(ModPaths.MoneyFile, edited.ToJsonString());

        MoneyManager.Load();

        Assert.True(MoneyManager.LocalManipulationDetected);
        Assert.Equal(signed, MoneyManager.Balance);
    }
}
