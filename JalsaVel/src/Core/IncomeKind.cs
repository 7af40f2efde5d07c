namespace JalsaVel.Core;

/// <summary>
/// Where an income came from; EconomyStatistics books each kind into its own total.
/// </summary>
internal enum IncomeKind
{
    CashierSale,
    VisitorChip,
    Gastronomy,
    RideBusiness
}
