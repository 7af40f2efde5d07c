namespace JalsaVel.Core.Licensing;

/// <summary>
/// The licence state that LicenseBlockedGui shows. It only holds the state: it unlocks nothing,
/// and the mod starts without passing through it.
/// </summary>
internal static class LicenseManager
{
    internal static string StatusMessage { get; } = "Die Online-Lizenz wurde noch nicht bestätigt.";

    /// <summary>
    /// The short device code (XXXX-XXXX-XXXX) that the online claim sends as p_hardware_short, so
    /// the player can name the same code to the admin.
    /// </summary>
    internal static string HardwareShort => hardwareShort ??= OnlineManager.CreateLicenseHardwareShort();

    internal static bool WaitingForAdmin { get; }

    internal static bool IsChecking { get; }

    private static string? hardwareShort;
}
