namespace JalsaVel.Core;

/// <summary>
/// The player's settings, kept in UserData/settings.json. The menu's settings and developer pages
/// change Current and call Save; everything else only reads it.
/// </summary>
internal sealed class ModSettings
{
    internal static ModSettings Current { get; private set; } = new ModSettings();

    public bool EconomyModeEnabled { get; set; } = true;
    public decimal StartBalance { get; set; } = 500000m;

    public bool ShowHud { get; set; } = true;
    public bool EnableImportantHudMessages { get; set; } = true;
    public bool ImportantHudOnly { get; set; }
    /// <summary>
    /// "Kurz", "Normal" or "Lang"; the HUD scales a notice's lifetime by it.
    /// </summary>
    public string HudMessageDuration { get; set; } = "Normal";

    public bool EnableChipRewards { get; set; } = true;
    public decimal MoneyPerCollectedChip { get; set; } = 1m;
    public bool EnableRidePayments { get; set; } = true;
    public bool EnableCashierRewards { get; set; } = true;
    public decimal CashierRewardPercent { get; set; } = 10m;
    public bool EnableGameBooths { get; set; } = true;

    public bool EnableDeliveries { get; set; } = true;
    public int DeliveryTimeMinutes { get; set; } = 5;
    public bool EnableConstructionTimes { get; set; } = true;
    public int BaseConstructionTimeMinutes { get; set; } = 10;
    public bool EnableParkAnnouncements { get; set; } = true;

    public bool EnableDynamicWeather { get; set; } = true;
    public bool UseRealisticWeatherTransitions { get; set; } = true;
    public int DynamicWeatherIntervalMinutes { get; set; } = 10;

    internal static void Load() => Current = JsonFile.LoadOrCreate(ModPaths.SettingsFile, () => new ModSettings());

    internal static void Save() => JsonFile.TrySave(ModPaths.SettingsFile, Current);
}
