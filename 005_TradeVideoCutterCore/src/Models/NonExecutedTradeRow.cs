/*
 * Immutable row of a time and a symbol; price and quantity are nullable, so either may be absent.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record NonExecutedTradeRow(
    TimeSpan Time,
    string Symbol,
    decimal? Price,
    int? Quantity)
{
}
