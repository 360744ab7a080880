/*
 * Row model for a ticker performance grid that mixes two kinds of rows. Summary rows hold
 * per-symbol totals, and trade detail rows are built by CreateTradeDetail from one TradeRecord.
 * IsTradeDetailRow decides what each display property shows: summary-only columns are blank on
 * detail rows, while entry price and trade time appear only there. HasTradeChildren and IsExpanded
 * are settable, so the arrow in DisplaySymbol can follow expansion without a new instance.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public sealed class TickerPerformanceRow
{
    public string Symbol { get; init; } = string.Empty;

    public int Trades { get; init; }

    public int DistinctDays { get; init; }

    public decimal NetPnl { get; init; }

    public decimal AvgPnlPerTrade { get; init; }

    public decimal? AvgPnlPercent { get; init; }

    public decimal WinRatePct { get; init; }

    public decimal ProfitFactor { get; init; }

    public decimal BestTrade { get; init; }

    public decimal WorstTrade { get; init; }

    /// <summary>
    /// Shown as-is on summary rows. A detail row shows the source trade's hold time instead.
    /// </summary>
    public string AvgHold { get; init; } = "N/A";

    public bool IsTradeDetailRow { get; init; }

    public bool HasTradeChildren { get; set; }

    public bool IsExpanded { get; set; }

    public decimal? EntryPrice { get; init; }

    public DateTime? TradeTime { get; init; }

    public TradeRecord? SourceTrade { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<TradeRecord> TradeRows { get; init; } = Array.Empty<TradeRecord>();

    /// <summary>
    /// A summary row for XYZ that has children shows "▼ XYZ" when expanded and "▶ XYZ" when
    /// collapsed, and plain "XYZ" without children. Detail rows are indented by four spaces.
    /// </summary>
    public string DisplaySymbol => IsTradeDetailRow ? $"    {Symbol}" : $"{(HasTradeChildren ? (IsExpanded ? "▼ " : "▶ ") : string.Empty)}{Symbol}";

    public string TradesDisplay => IsTradeDetailRow ? string.Empty : Trades.ToString("N0");

    public string DistinctDaysDisplay => IsTradeDetailRow ? string.Empty : DistinctDays.ToString("N0");

    /// <summary>
    /// A detail row shows its own trade's net, or a blank when it has no source trade.
    /// </summary>
    public string NetPnlDisplay => IsTradeDetailRow ? SourceTrade is null ? string.Empty : CurrencyDisplay.Format(SourceTrade.NetPnl, 2) : CurrencyDisplay.Format(NetPnl, 2);

    public string AvgPnlPerTradeDisplay => IsTradeDetailRow ? string.Empty : CurrencyDisplay.Format(AvgPnlPerTrade, 2);

    /// <summary>
    /// P2 multiplies by 100, so 0.0125 shows as 1.25 percent. A null average shows N/A.
    /// </summary>
    public string AvgPnlPercentDisplay => IsTradeDetailRow ? SourceTrade?.PnlPercentDisplay ?? string.Empty : AvgPnlPercent.HasValue ? AvgPnlPercent.Value.ToString("P2") : "N/A";

    /// <summary>
    /// The stored value is already in percent units, so 62.5 shows as "62.5%".
    /// </summary>
    public string WinRatePctDisplay => IsTradeDetailRow ? string.Empty : $"{WinRatePct:N1}%";

    public string ProfitFactorDisplay => IsTradeDetailRow ? string.Empty : $"{ProfitFactor:N2}";

    public string BestTradeDisplay => IsTradeDetailRow ? string.Empty : CurrencyDisplay.Format(BestTrade, 2);

    public string WorstTradeDisplay => IsTradeDetailRow ? string.Empty : CurrencyDisplay.Format(WorstTrade, 2);

    public string AvgHoldDisplay => IsTradeDetailRow ? SourceTrade?.HoldTime?.ToString() ?? string.Empty : AvgHold;

    public string EntryPriceDisplay => !IsTradeDetailRow ? string.Empty : EntryPrice.HasValue ? CurrencyDisplay.Format(EntryPrice.Value, 2) : "N/A";

    /// <summary>
    /// A 12-hour time such as 9:35 with an AM or PM designator, on detail rows only.
    /// </summary>
    public string TradeTimeDisplay => IsTradeDetailRow && TradeTime.HasValue ? TradeTime.Value.ToString("h:mm tt") : string.Empty;

    /// <summary>
    /// Summary fields stay at their defaults, and the display properties read net, percent and hold
    /// time through SourceTrade.
    /// </summary>
    public static TickerPerformanceRow CreateTradeDetail(TradeRecord trade) =>
        new()
        {
            IsTradeDetailRow = true,
            Symbol = trade.Symbol,
            EntryPrice = trade.EntryPrice,
            TradeTime = trade.TradeDate,
            SourceTrade = trade
        };
}
