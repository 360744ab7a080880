/*
 * Immutable result of computing one session's trades: rows, pairs, summaries, daily totals and
 * warnings.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record ComputedTradesResult(
    DateTime SessionDate,
    IReadOnlyList<TradeRow> TradeRows,
    IReadOnlyList<TradePair> TradePairs,
    IReadOnlyList<SummaryRow> SummaryRows,
    DailyTotals DailyTotals,
    IReadOnlyList<string> Warnings
);
