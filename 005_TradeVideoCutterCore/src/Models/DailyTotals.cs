/*
 * Immutable record grouping aggregate figures: four TimeSpan durations, three decimal sums and two
 * integer counts, compared by value as records are.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record DailyTotals(
    TimeSpan TotalTimeInTrade,
    TimeSpan AvgTimeInTrade,
    TimeSpan AvgWinTimeInTrade,
    TimeSpan AvgLossTimeInTrade,
    decimal TotalBuyingPower,
    decimal TotalPnlPerShareSum,
    decimal TotalPnlDay,
    int TotalTradesTaken,
    int TotalDifferentSymbols)
{
}
