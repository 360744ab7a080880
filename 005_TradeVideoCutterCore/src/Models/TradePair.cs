/*
 * Holds one numbered trade's symbol, entry and exit times, optional PnL and result tag.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record TradePair(
    int TradeNumber,
    string Symbol,
    DateTime? Date,
    TimeSpan EntryTime,
    TimeSpan ExitTime,
    decimal? TotalPnl,
    string ResultTag);
