namespace JalsaVel.Core;

/// <summary>
/// Running business costs that EconomyStatistics books apart from ride purchases.
/// </summary>
internal enum BusinessExpenseKind
{
    Repair,
    Insurance,
    Electricity
}
