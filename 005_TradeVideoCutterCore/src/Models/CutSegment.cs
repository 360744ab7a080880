/*
 * Immutable record of one trade's entry and exit times, padding values, nullable P&L, result tag
 * and notes.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record CutSegment(
    int TradeNumber,
    string Symbol,
    TimeSpan EntryTime,
    TimeSpan ExitTime,
    int PreSeconds,
    int PostSeconds,
    decimal? TotalPnl,
    string ResultTag,
    string Notes)
{
}
