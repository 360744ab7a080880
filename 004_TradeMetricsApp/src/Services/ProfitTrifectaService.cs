/*
 * Builds a weekly trading scorecard from trade records. Weekday trades up to the latest completed
 * Monday–Friday week are grouped by the Monday that starts their week. Weeks are then walked
 * oldest to newest so that a streak of consecutive weeks with trades and positive net P&L carries
 * forward. The last six weeks are returned, with the newest as the current week. Each week's total
 * adds three scores of 1–6 (streak, win rate, and average win versus average loss) and is mapped
 * to a level label by the stateless public scoring methods.
 */
using TradeMetricsApp.Models;

namespace TradeMetricsApp.Services;

public sealed class ProfitTrifectaService
{
    /// <summary>
    /// This must stay in step with the 35-day offset on the first displayed week: a larger count
    /// would look up a Monday after the latest completed week and throw KeyNotFoundException.
    /// </summary>
    private const int HistoryWeekCount = 6;

    public ProfitTrifectaSnapshot Build(IEnumerable<TradeRecord> tradesInput, DateOnly today)
    {
        var currentWeekStart = StartOfWeek(today);
        // On Saturday or Sunday the current Monday–Friday week is already over and counts as
        // completed; on a Wednesday, for example, the previous Monday is used instead.
        var latestCompletedWeekStart = today.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday
            ? currentWeekStart
            : currentWeekStart.AddDays(-7);

        // This is the Friday of that week; later trades are cut off so a week still in progress
        // never gets scored.
        var latestCompletedWeekEnd = latestCompletedWeekStart.AddDays(4);
        // Weekend trades are dropped, and the rest are keyed by the Monday of their week; the date
        // sort keeps each week's list in chronological order.
        var tradesByWeek = tradesInput
            .Where(t => t.TradeDate.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Friday)
            .Where(t => DateOnly.FromDateTime(t.TradeDate.Date) <= latestCompletedWeekEnd)
            .OrderBy(t => t.TradeDate)
            .ToList()
            .GroupBy(t => StartOfWeek(DateOnly.FromDateTime(t.TradeDate.Date)))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<TradeRecord>)g.ToList());

        // Five weeks before the latest completed week, so the six displayed weeks end exactly on
        // it.
        var firstDisplayedWeek = latestCompletedWeekStart.AddDays(-35);
        // The streak depends on every earlier week, so the walk starts at the oldest week that has
        // trades when that week predates the display window.
        var firstRelevantWeek = tradesByWeek.Count > 0
            ? DateOnly.FromDayNumber(Math.Min(tradesByWeek.Keys.Min().DayNumber, firstDisplayedWeek.DayNumber))
            : firstDisplayedWeek;
        var resultsByWeek = new Dictionary<DateOnly, ProfitTrifectaWeekResult>();
        var greenStreak = 0;

        // Each Monday in the range gets a result, including weeks with no trades, so every history
        // lookup below finds its key.
        for (var weekStart = firstRelevantWeek; weekStart <= latestCompletedWeekStart; weekStart = weekStart.AddDays(7))
        {
            tradesByWeek.TryGetValue(weekStart, out var weekTrades);
            weekTrades ??= [];
            var weekNetPnl = weekTrades.Sum(t => t.NetPnl);
            // An empty week or a non-positive net resets the streak. For example, weekly nets of
            // +10, +5 and -3 give streaks of 1, 2 and 0.
            greenStreak = weekTrades.Count > 0 && weekNetPnl > 0m ? greenStreak + 1 : 0;
            resultsByWeek[weekStart] = BuildWeekResult(weekStart, weekTrades, weekNetPnl, greenStreak);
        }

        var history = Enumerable.Range(0, HistoryWeekCount)
            .Select(index => firstDisplayedWeek.AddDays(index * 7))
            .Select(weekStart => resultsByWeek[weekStart])
            .ToList();

        return new ProfitTrifectaSnapshot
        {
            CurrentWeek = history[^1],
            History = history
        };
    }

    /// <summary>
    /// Zero and negative streaks both score 1; four weeks scores 4, and six or more score 6.
    /// </summary>
    public static int ScoreConsistency(int consecutiveGreenWeeks) => consecutiveGreenWeeks switch
    {
        <= 0 => 1,
        1 => 2,
        2 => 3,
        3 or 4 => 4,
        5 => 5,
        _ => 6
    };

    /// <summary>
    /// For example, 55.99% scores 2 and 56% scores 3; 71% or more scores 6.
    /// </summary>
    public static int ScoreWinRate(decimal winRatePct) => winRatePct switch
    {
        < 51m => 1,
        < 56m => 2,
        < 61m => 3,
        < 66m => 4,
        < 71m => 5,
        _ => 6
    };

    public static int ScorePnlRatio(decimal pnlRatio, bool isInfinite = false)
    {
        // A ratio of exactly 2.00 scores 5, and only ratios strictly above 2 or an infinite ratio
        // score 6. For example, 1.6 scores 3.
        if (isInfinite || pnlRatio > 2.00m)
        {
            return 6;
        }

        return pnlRatio switch
        {
            < 1m => 1,
            < 1.5m => 2,
            < 1.75m => 3,
            < 2m => 4,
            2m => 5,
            _ => 6
        };
    }

    /// <summary>
    /// Three scores of 1–6 give totals from 3 to 18, so the first label applies only when every
    /// score is 1.
    /// </summary>
    public static string GetTradingLevel(int totalScore) => totalScore switch
    {
        <= 3 => "Not Profitable",
        <= 6 => "Beginner Trader",
        <= 9 => "Intermediate Trader",
        <= 13 => "Experienced Trader",
        _ => "Professional Trader"
    };

    private static ProfitTrifectaWeekResult BuildWeekResult(
        DateOnly weekStart,
        IReadOnlyList<TradeRecord> trades,
        decimal netPnl,
        int consecutiveGreenWeeks)
    {
        // An empty week sets only its dates, a zero P&L and a zero streak, and it skips scoring,
        // which also avoids dividing by a zero trade count.
        if (trades.Count == 0)
        {
            return new ProfitTrifectaWeekResult
            {
                WeekStart = weekStart,
                WeekEnd = weekStart.AddDays(4),
                NetPnl = 0m,
                ConsecutiveGreenWeeks = 0
            };
        }

        var winningTrades = trades.Where(t => t.NetPnl > 0m).ToList();
        var losingTrades = trades.Where(t => t.NetPnl < 0m).ToList();
        // Trades with a net P&L of exactly zero count as breakeven; they lower the win rate but
        // not the ratio.
        var breakevenTrades = trades.Count - winningTrades.Count - losingTrades.Count;
        // For example, 3 winners out of 5 trades give 60%, which scores 3.
        var winRatePct = winningTrades.Count * 100m / trades.Count;

        var averageWinningTrade = winningTrades.Count > 0 ? winningTrades.Average(t => t.NetPnl) : 0m;
        var averageLosingTradeAbs = losingTrades.Count > 0 ? Math.Abs(losingTrades.Average(t => t.NetPnl)) : 0m;
        // Winners with no losers mean a divisor of zero, so the ratio is flagged as infinite and
        // left null instead.
        var hasInfinitePnlRatio = winningTrades.Count > 0 && losingTrades.Count == 0;
        // The ratio is computed only when there are losers; with no winners it is 0. For example,
        // an average win of 150 against an average loss of -100 gives 1.5, which scores 3.
        decimal? pnlRatio = winningTrades.Count == 0 && losingTrades.Count == 0
            ? null
            : losingTrades.Count > 0
                ? averageWinningTrade / averageLosingTradeAbs
                : null;

        var consistencyScore = ScoreConsistency(consecutiveGreenWeeks);
        var winRateScore = ScoreWinRate(winRatePct);
        // A null ratio is scored as 0, so a week of only breakeven trades gets a ratio score of 1.
        var pnlRatioScore = ScorePnlRatio(pnlRatio ?? 0m, hasInfinitePnlRatio);
        var totalScore = consistencyScore + winRateScore + pnlRatioScore;

        return new ProfitTrifectaWeekResult
        {
            WeekStart = weekStart,
            WeekEnd = weekStart.AddDays(4),
            TradeCount = trades.Count,
            WinningTrades = winningTrades.Count,
            LosingTrades = losingTrades.Count,
            BreakevenTrades = breakevenTrades,
            NetPnl = netPnl,
            ConsecutiveGreenWeeks = consecutiveGreenWeeks,
            WinRatePct = winRatePct,
            PnlRatio = pnlRatio,
            HasInfinitePnlRatio = hasInfinitePnlRatio,
            AverageWinningTrade = averageWinningTrade,
            AverageLosingTradeAbs = averageLosingTradeAbs,
            ConsistencyScore = consistencyScore,
            WinRateScore = winRateScore,
            PnlRatioScore = pnlRatioScore,
            TotalScore = totalScore,
            TradingLevel = GetTradingLevel(totalScore)
        };
    }

    private static DateOnly StartOfWeek(DateOnly day)
    {
        // Shifts DayOfWeek so that Monday becomes 0: Monday goes back 0 days and Sunday (0) goes
        // back 6.
        var delta = ((int)day.DayOfWeek + 6) % 7;
        return day.AddDays(-delta);
    }
}
