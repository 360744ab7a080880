/*
 * Holds one trade event with optional date, price, quantity and PnL, plus extra named string
 * values.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record TradeEvent(
    DateTime? Date,
    TimeSpan TimeOfDay,
    string Symbol,
    string Side,
    decimal? Price,
    int? Quantity,
    decimal? TotalPnl,
    IReadOnlyDictionary<string, string> Extra);
