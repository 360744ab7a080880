/*
 * Record pairing a read-only list of trade events with a read-only list of warning messages.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record ParseResult(
    IReadOnlyList<TradeEvent> Events,
    IReadOnlyList<string> Warnings)
{
}
