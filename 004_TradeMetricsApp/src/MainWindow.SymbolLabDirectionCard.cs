/*
 * Summarises one trade direction's trades into net P&L, win rate and average P&L, and appends the
 * result as a card to SymbolLabDirectionCards.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    #region Symbol Lab

    private void AddSymbolLabDirectionCard(string title, List<TradeRecord> sideTrades)
    {
        var netPnl  = sideTrades.Sum(x => x.NetPnl);
        // Only strictly positive NetPnl counts as a win, so breakeven trades lower the win rate.
        var wins    = sideTrades.Count(x => x.NetPnl > 0m);
        // Empty lists yield 0 rather than dividing by zero; for example, 3 wins in 4 trades gives
        // 75.0%.
        var winRate = sideTrades.Count > 0 ? wins * 100m / sideTrades.Count : 0m;
        var avgPnl  = sideTrades.Count > 0 ? netPnl / sideTrades.Count : 0m;

        SymbolLabDirectionCards.Add(new SymbolLabMetricCard(
            title,
            CurrencyDisplay.Format(netPnl, 2),
            $"Trades {sideTrades.Count:N0} | Win {winRate:N1}% | Avg {CurrencyDisplay.Format(avgPnl, 2)}"));
    }

    #endregion
}
