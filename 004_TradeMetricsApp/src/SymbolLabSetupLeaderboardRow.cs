/*
 * One leaderboard row per setup reason: trade count, expectancy, net P&L and win rate.
 */
namespace TradeMetricsApp;

public sealed class SymbolLabSetupLeaderboardRow
{
    public string Reason { get; init; } = string.Empty;

    public int Trades { get; init; }

    public decimal Expectancy { get; init; }

    public decimal NetPnl { get; init; }

    public decimal WinRatePct { get; init; }
}
