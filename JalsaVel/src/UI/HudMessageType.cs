namespace JalsaVel.UI;

/// <summary>
/// Ordered by weight: the "important only" filter drops Success and everything before it.
/// </summary>
internal enum HudMessageType
{
    Info,
    Success,
    Warning,
    Critical,
    Event
}
