/*
 * Narrows the loaded trades to the chosen start and end dates, then rebuilds every dependent view
 * from that subset: symbols, monthly calendars, profit/loss, winner and loser figures, analytics
 * and the journal. The profit trifecta is rebuilt separately from the full trade list and today's
 * date, so the date filter does not change it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using System.Windows.Controls.Primitives;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void ApplyGlobalDateFilter()
    {
        IEnumerable<TradeRecord> filtered = _allTrades;
        // An unset bound leaves that side open. Both bounds compare calendar dates and are
        // inclusive, so a trade at 15:30 on the end date still passes.
        if (StartDateFilter.HasValue)
        {
            var start = StartDateFilter.Value.Date;
            filtered = filtered.Where(t => t.TradeDate.Date >= start);
        }
        if (EndDateFilter.HasValue)
        {
            var end = EndDateFilter.Value.Date;
            filtered = filtered.Where(t => t.TradeDate.Date <= end);
        }
        // The deferred Where chain runs once here, newest first, and the same list feeds the
        // cache, aggregation and analytics.
        var filteredList = filtered.OrderByDescending(t => t.TradeDate).ToList();
        // Clearing and refilling keeps the existing list instance for any code holding it.
        _dateFilteredTrades.Clear();
        _dateFilteredTrades.AddRange(filteredList);
        var aggregation = _aggregationService.Build(filteredList);

        _allSymbols.Clear();
        _allSymbols.AddRange(aggregation.Symbols);

        MonthlyCalendars.Clear();
        foreach (var calendar in aggregation.MonthlyCalendars)
            MonthlyCalendars.Add(calendar);

        GrossPnl = aggregation.ProfitLoss.GrossPnl;
        NetPnl = aggregation.ProfitLoss.NetPnl;
        Commissions = aggregation.ProfitLoss.Commissions;
        AverageDaily = aggregation.ProfitLoss.AverageDailyGainLoss;
        AveragePnlPercent = aggregation.ProfitLoss.AveragePnlPercent;
        SuccessRate = aggregation.ProfitLoss.SuccessRatePct;
        PnlRatio = aggregation.ProfitLoss.PnlRatio;
        AvgWinningTrade = aggregation.Winners.AverageWinningTrade;
        AvgWinningPnlPercent = aggregation.Winners.AverageWinningPnlPercent;
        AverageWinningHoldTime = aggregation.Winners.AverageWinningHoldTime;
        LargestGain = aggregation.Winners.LargestGain;
        AvgLosingTrade = aggregation.Losers.AverageLosingTrade;
        AvgLosingPnlPercent = aggregation.Losers.AverageLosingPnlPercent;
        AverageLosingHoldTime = aggregation.Losers.AverageLosingHoldTime;
        LargestLoss = aggregation.Losers.LargestLoss;

        RefreshAdvancedAnalytics(filteredList);
        RefreshJournalTrades();
        // Symbol sorting is skipped while `_isLoading` is set.
        if (!_isLoading) ApplySymbolSort();
    }

    private void RefreshProfitTrifecta()
    {
        // The property is raised explicitly after assignment.
        ProfitTrifecta = _profitTrifectaService.Build(_allTrades, DateOnly.FromDateTime(DateTime.Today));
        OnPropertyChanged(nameof(ProfitTrifecta));
    }
}
