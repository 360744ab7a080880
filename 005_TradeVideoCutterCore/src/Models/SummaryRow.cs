/*
 * Immutable row with a symbol, closed trade and quantity counts, a decimal P&L total and an
 * average time in trade.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record SummaryRow(
    string Symbol,
    int ClosedTrades,
    int ClosedQty,
    decimal TotalPnl,
    TimeSpan AvgTimeInTrade)
{
}
