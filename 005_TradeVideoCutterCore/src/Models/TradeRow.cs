/*
 * Holds one numbered trade row; price and quantity are required, while time-in-trade, PnL and
 * buying power may be null.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record TradeRow(
    int TradeNumber,
    TimeSpan Time,
    TimeSpan? TimeInTrade,
    string Symbol,
    string Side,
    decimal Price,
    decimal? PnlPerShare,
    decimal? TotalPnl,
    int Quantity,
    decimal? BuyingPower);
