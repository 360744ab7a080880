/*
 * Checks three services on in-memory data: weekly profit-trifecta scoring, a settings save and
 * load round trip, and the ranking of video files against one trade. Trade builds a minimal
 * TradeRecord holding only the date, the symbol and the net P&L.
 */
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using Xunit;

namespace TradeMetricsApp.Tests;

public sealed class ServiceTests
{
    private static TradeRecord Trade(DateTime at, string symbol, decimal pnl) => new() { TradeDate = at, Symbol = symbol, NetPnl = pnl };

    [Fact]
    public void The_trifecta_scores_the_latest_completed_week()
    {
        // The start of the week under test; one trade falls a week earlier and three fall inside
        // this week.
        var monday = new DateTime(2026, 4, 6);
        var trades = new[]
        {
            Trade(monday.AddDays(-7).AddHours(10), "AAPL", 30m),
            Trade(monday.AddHours(10), "AAPL", 100m),
            Trade(monday.AddDays(1).AddHours(10), "TSLA", 60m),
            Trade(monday.AddDays(2).AddHours(10), "MSFT", -40m),
        };

        // The as-of date is the Saturday of that same week, and the test expects that week to be
        // current, with six weeks of history.
        var snapshot = new ProfitTrifectaService().Build(trades, new DateOnly(2026, 4, 11));

        var week = snapshot.CurrentWeek;
        Assert.Equal(new DateOnly(2026, 4, 6), week.WeekStart);
        Assert.Equal(6, snapshot.History.Count);
        Assert.Equal(3, week.TradeCount);
        // 100 + 60 − 40 = 120 over three trades; the +30 trade from the week before is not
        // counted.
        Assert.Equal(120m, week.NetPnl);
        // Two green weeks in a row: the earlier week at +30 and this week at +120.
        Assert.Equal(2, week.ConsecutiveGreenWeeks);
        // 2 matches the average win of 80, that is (100 + 60) / 2, divided by the average loss of
        // 40.
        Assert.Equal(2m, week.PnlRatio);
        // The total must be exactly the sum of the three public component scores, and the level
        // must be derived from that total.
        Assert.Equal(ProfitTrifectaService.ScoreConsistency(2) + ProfitTrifectaService.ScoreWinRate(week.WinRatePct) + ProfitTrifectaService.ScorePnlRatio(2m), week.TotalScore);
        Assert.Equal(ProfitTrifectaService.GetTradingLevel(week.TotalScore), week.TradingLevel);
    }

    [Fact]
    public void Settings_survive_a_save_and_load()
    {
        var service = new SettingsService();
        // Non-default values in every kind of field, including a nested font, a theme, a list and
        // a dictionary of lists, so the round trip is tested for each shape.
        service.Save(new AppSettings
        {
            BaseFolder = "/data/trades",
            ExcludedFolders = "bin, Archive",
            ThemeName = "Custom",
            TradeReasons = new List<string> { "Breakout", "Fade" },
            UiFont = new UiFontSettings { Family = "Georgia", Size = 14, Bold = true },
            CustomTheme = new CustomThemeSettings { Accent = "#FF0000" },
            GridColumnWidths = new Dictionary<string, List<double>> { ["TradeReviewGrid"] = new() { 80, 120 } }
        });

        // A fresh instance loads the values, so they must come from storage and not from the
        // saving instance.
        var loaded = new SettingsService().Load();

        Assert.Equal("/data/trades", loaded.BaseFolder);
        Assert.Equal("bin, Archive", loaded.ExcludedFolders);
        Assert.Equal(new[] { "Breakout", "Fade" }, loaded.TradeReasons);
        Assert.Equal("Georgia", loaded.UiFont!.Family);
        Assert.Equal(14, loaded.UiFont.Size);
        Assert.Equal("#FF0000", loaded.CustomTheme!.Accent);
        Assert.Equal(new double[] { 80, 120 }, loaded.GridColumnWidths!["TradeReviewGrid"]);
    }

    [Fact]
    public void The_clip_of_the_trades_day_and_symbol_ranks_first()
    {
        var root = Path.Combine("/videos", "cut");
        // Two cut clips of AAPL on different days, a TSLA clip on the trade's day, and a raw
        // recording named by that day's timestamp.
        var videos = new List<string>
        {
            Path.Combine(root, "04-07-2026 Tuesday", "Winning Trades", "Trade 01 AAPL Winner.mkv"),
            Path.Combine(root, "04-08-2026 Wednesday", "Failed Attempts", "Trade 02 TSLA Failed Attempt.mkv"),
            Path.Combine(root, "04-08-2026 Wednesday", "Winning Trades", "Trade 01 AAPL Winner.mkv"),
            Path.Combine("/videos", "raw", "2026-04-08 09-15-00.mkv"),
        };

        var matches = new VideoMatchingService().FindMatches(Trade(new DateTime(2026, 4, 8, 9, 31, 5), "AAPL", 50m), videos, 100);

        // The Wednesday folder with the matching symbol ranks first; the Tuesday AAPL clip is left
        // out because its folder date differs from the trade's day.
        Assert.Equal(videos[2], matches[0].VideoPath);
        Assert.Equal("Trade 01 AAPL Winner.mkv", matches[0].FileName);
        Assert.DoesNotContain(matches, m => m.VideoPath == videos[0]);
        Assert.Equal(3, matches.Count);
        // The third argument caps the results, so a cap of 1 returns just one match.
        Assert.Single(new VideoMatchingService().FindMatches(Trade(new DateTime(2026, 4, 8, 9, 31, 5), "AAPL", 50m), videos, 1));
    }
}
