/*
 * Turns one day's trade fills into per-fill trade rows, flat-to-flat trade pairs, per-symbol
 * summary rows, day totals and a list of warnings. Compute drops fills with a blank symbol, sorts
 * the rest by time of day, and then walks them once. On that walk each closing fill is matched
 * against per-symbol FIFO queues of open long or short lots, and its realized P&L is added to the
 * symbol's current trade. A trade becomes a pair only when both lot queues for its symbol are
 * empty. Finalizing it clears that symbol's running state, so the symbol's next fill opens a new
 * trade number. The summary and totals are built afterwards from the pairs and rows, and the
 * phases share the TimeBetween and AverageTime helpers.
 */
using TradeVideoCutter.Core.Models;

namespace TradeVideoCutter.Core.Services;

/// <summary>
/// Holds no state between calls, because every collection is local to one Compute call.
/// </summary>
public sealed class TradeMetricsCalculator
{
    /// <summary>
    /// With no events it returns today's date, empty row lists, zeroed totals and one warning.
    /// Otherwise each warning raised during the walk goes into Warnings in the order it was met.
    /// </summary>
    public ComputedTradesResult Compute(IReadOnlyList<TradeEvent> events)
    {
        // Collects warnings for skipped or partly applied fills and for positions still open at
        // the end.
        var messages = new List<string>();
        if (events.Count == 0)
        {
            return new ComputedTradesResult(
                DateTime.Today,
                Array.Empty<TradeRow>(),
                Array.Empty<TradePair>(),
                Array.Empty<SummaryRow>(),
                new DailyTotals(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, 0m, 0m, 0m, 0, 0),
                new[] { "No events provided." });
        }

        // Takes the calendar date of the first event, in source order, that has a date. If no
        // event has one, today's date is used and stamped on every trade pair.
        var sessionDate = events.Select(e => e.Date).FirstOrDefault(d => d.HasValue)?.Date ?? DateTime.Today;

        // Preserve the vendor/source row ordering. Cancel rows can carry
        // timestamps that do not sort exactly where the report reader expects
        // them, so only change direction when the source appears descending.
        var sourceIsDescending = IsSourceOrderDescending(events);
        // Sorting uses time of day only. Equal times fall back to source position, reversed when
        // the source runs descending, so ties replay in reverse source order. Blank-symbol events
        // are dropped here but still count in the direction check above.
        var ordered = events
            .Select((e, idx) => (Event: e, Index: idx))
            .Where(x => !string.IsNullOrWhiteSpace(x.Event.Symbol))
            .OrderBy(x => x.Event.TimeOfDay)
            .ThenBy(x => sourceIsDescending ? -x.Index : x.Index)
            .Select(x => x.Event)
            .ToList();

        // Open lots by symbol
        var longLots = new Dictionary<string, Queue<Lot>>(StringComparer.OrdinalIgnoreCase);
        // Open lots per symbol, oldest first. A symbol can have lots in both queues at once,
        // because a short sale arriving while long does not offset the long lots; only buys and
        // sells first offset the opposite side.
        var shortLots = new Dictionary<string, Queue<Lot>>(StringComparer.OrdinalIgnoreCase);
        // One row per fill that opens or closes shares, tagged with the trade number current for
        // its symbol at that moment.
        var tradeRows = new List<TradeRow>();
        // One entry per finalized flat-to-flat trade.
        var tradePairs = new List<TradePair>();

        // Per-trade-session pairing: per symbol, one "trade number" from flat → flat
        var completedTradePnl = new List<decimal>();
        // Parallel lists filled by FinalizeTrade, one entry per finalized trade, feeding the day
        // totals.
        var completedTradePnlPerShare = new List<decimal>();
        var completedTradeDurations = new List<TimeSpan>();
        var winDurations = new List<TimeSpan>();
        var lossDurations = new List<TimeSpan>();
        // Symbols with at least one finalized trade; symbols that were only opened are not
        // counted.
        var completedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Day-wide counter shared by all symbols, so numbers interleave: one symbol may hold
        // trades 1 and 3 while another holds 2.
        int tradeNum = 0;
        // Adds price times quantity for every opening fill. Closes never subtract from it, so it
        // only grows through the day and is reported as TotalBuyingPower.
        decimal openNotional = 0m;

        // Track current open trade per symbol in flat-to-flat accumulation
        var symbolCurrentTradeNum = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // symbol -> current trade number
        // These running-trade dictionaries hold an entry for a symbol only while it has an open
        // trade. EnsureTradeStarted creates all of them together and FinalizeTrade removes them
        // together.
        var symbolTradeEntryTime = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);
        var symbolAccumPnl = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var symbolAccumClosedQty = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var ev in ordered)
        {
            // The local functions below capture this normalized symbol. The queue and state
            // dictionaries also compare ignoring case.
            var sym = ev.Symbol.Trim().ToUpperInvariant();
            // Canceled, rejected, expired or voided rows are skipped before any price or side
            // check, so they neither move positions nor raise warnings.
            if (IsNonExecutedEvent(ev))
            {
                continue;
            }
            // Starts a new trade number only if the symbol has none open, so calling it on every
            // fill of an ongoing trade changes nothing.
            void EnsureTradeStarted(TimeSpan entryTime)
            {
                if (!symbolCurrentTradeNum.ContainsKey(sym))
                {
                    tradeNum += 1;
                    symbolCurrentTradeNum[sym] = tradeNum;
                    symbolTradeEntryTime[sym] = entryTime;
                    symbolAccumPnl[sym] = 0m;
                    symbolAccumClosedQty[sym] = 0;
                }
            }

            // Finalizes only when the symbol has a running trade and both of its lot queues are
            // empty, so a partial close leaves the trade running.
            void CheckForTradeFinalization(TimeSpan exitTime)
            {
                if (!symbolCurrentTradeNum.ContainsKey(sym)) return;
                var longOpen = longLots.TryGetValue(sym, out var lq) && lq.Count > 0;
                var shortOpen = shortLots.TryGetValue(sym, out var sq) && sq.Count > 0;
                if (!longOpen && !shortOpen)
                {
                    FinalizeTrade(sym, exitTime);
                }
            }

            // Moves the symbol's accumulated P&L and timing into a TradePair and the day-total
            // lists, then deletes the running state.
            void FinalizeTrade(string symbol, TimeSpan exitTime)
            {
                var tn = symbolCurrentTradeNum[symbol];
                var entryTime = symbolTradeEntryTime[symbol];
                // Duration runs from the trade's recorded entry time to the fill that flattened
                // it, wrapping past midnight.
                var duration = TimeBetween(entryTime, exitTime);
                var pnl = symbolAccumPnl[symbol];
                // Floors the divisor at 1, so a trade that closed zero shares reports per-share
                // P&L equal to its total instead of dividing by zero.
                var closedQty = Math.Max(1, symbolAccumClosedQty[symbol]);
                var pnlPerShare = pnl / closedQty;

                // A break-even trade (P&L exactly 0) counts as a winner, both here and in the
                // win/loss duration split.
                var outcome = pnl >= 0m ? "Winner" : "Failed Attempt";
                tradePairs.Add(new TradePair(
                    tn,
                    symbol,
                    sessionDate,
                    entryTime,
                    exitTime,
                    pnl,
                    outcome));
                completedSymbols.Add(symbol);
                completedTradePnl.Add(pnl);
                completedTradePnlPerShare.Add(pnlPerShare);
                completedTradeDurations.Add(duration);
                if (pnl >= 0m) winDurations.Add(duration);
                else lossDurations.Add(duration);

                // Removing these entries is what lets the symbol's next fill start a fresh trade
                // number.
                symbolCurrentTradeNum.Remove(symbol);
                symbolTradeEntryTime.Remove(symbol);
                symbolAccumPnl.Remove(symbol);
                symbolAccumClosedQty.Remove(symbol);
            }

            // Side is matched after trimming and upper-casing, so " buy " and "B" both count as a
            // buy; a null side becomes empty and is rejected below.
            var side = (ev.Side ?? "").Trim().ToUpperInvariant();
            // Fills without price or quantity are skipped entirely, so they neither open nor close
            // lots.
            if (!ev.Price.HasValue || !ev.Quantity.HasValue)
            {
                messages.Add($"Missing Price/Qty for {sym} at {ev.TimeOfDay}; P&L not computed for that fill.");
                continue;
            }

            var price = ev.Price.Value;
            var qty = ev.Quantity.Value;

            // Only these eight side codes are accepted; anything else is reported and skipped.
            var isBuy = side == "B" || side == "BUY";
            var isSell = side == "S" || side == "SELL";
            var isShort = side == "SS" || side == "SHORT";
            var isCover = side == "BC" || side == "COVER";

            if (!isBuy && !isSell && !isShort && !isCover)
            {
                messages.Add($"Unrecognized Side '{ev.Side}' for {sym} at {ev.TimeOfDay}.");
                continue;
            }

            if (isShort)
            {
                // Short sale: SS/SHORT opens a short position
                EnsureTradeStarted(ev.TimeOfDay);
                var notionalOpen = price * qty;
                openNotional += notionalOpen;

                // Opening rows carry notional and no P&L or duration, while closing rows carry
                // P&L, duration and a null notional.
                tradeRows.Add(new TradeRow(
                    symbolCurrentTradeNum[sym],
                    ev.TimeOfDay,
                    null,
                    sym,
                    side,
                    price,
                    null,
                    null,
                    qty,
                    notionalOpen));

                // Creates the queue the first time the symbol opens on this side.
                if (!shortLots.TryGetValue(sym, out var shortQ))
                    shortLots[sym] = shortQ = new Queue<Lot>();
                shortQ.Enqueue(new Lot(ev.TimeOfDay, price, qty));

                // Pulls the trade's entry time back if this fill is earlier than the recorded one;
                // the recorded time is never moved forward.
                if (symbolTradeEntryTime.TryGetValue(sym, out var existingEntry) && ev.TimeOfDay < existingEntry)
                    symbolTradeEntryTime[sym] = ev.TimeOfDay;
            }
            else if (isBuy)
            {
                // A buy first covers open shorts, and only the leftover opens or adds to a long
                // lot.
                var remaining = qty;

                if (shortLots.TryGetValue(sym, out var sq) && sq.Count > 0)
                {
                    // Normally changes nothing, since the opening short already started the trade;
                    // otherwise the trade is dated from the oldest short lot.
                    EnsureTradeStarted(sq.Peek().EntryTime);
                    var pnl = 0m;
                    var closedQty = 0;
                    // Tracks the oldest lot this fill touches, which is the head lot when lots
                    // were queued in time order.
                    var firstEntryTime = sq.Peek().EntryTime;
                    while (remaining > 0 && sq.Count > 0)
                    {
                        var lot = sq.Peek();
                        firstEntryTime = firstEntryTime < lot.EntryTime ? firstEntryTime : lot.EntryTime;
                        var take = Math.Min(remaining, lot.Qty);
                        // Short P&L per share is the entry price minus the cover price.
                        pnl += (lot.Price - price) * take;
                        closedQty += take;
                        remaining -= take;

                        // Queue<T> cannot edit its head in place, so a partly used lot is replaced
                        // by rebuilding the queue with the remainder first. Example: shorts of 100
                        // at 10 and 50 at 11 meet a buy of 120 at 9. The first lot closes for 100,
                        // then 20 of the second close for (11 - 9) * 20 = 40. That leaves a
                        // 30-share lot at 11 at the front and a P&L of 140 over 120 shares.
                        sq.Dequeue();
                        if (take < lot.Qty)
                        {
                            var newLot = new Lot(lot.EntryTime, lot.Price, lot.Qty - take);
                            var newQ = new Queue<Lot>();
                            newQ.Enqueue(newLot);
                            while (sq.Count > 0) newQ.Enqueue(sq.Dequeue());
                            shortLots[sym] = sq = newQ;
                        }
                    }

                    // One row reports the whole multi-lot close, with P&L per share averaged over
                    // the shares closed: 140 / 120 ≈ 1.17 in the example above.
                    if (closedQty > 0)
                    {
                        var duration = TimeBetween(firstEntryTime, ev.TimeOfDay);
                        var pnlPerShare = pnl / closedQty;
                        tradeRows.Add(new TradeRow(
                            symbolCurrentTradeNum[sym],
                            ev.TimeOfDay,
                            duration,
                            sym,
                            side,
                            price,
                            pnlPerShare,
                            pnl,
                            closedQty,
                            null));
                        // Adds this close to the running trade so FinalizeTrade reports the sum of
                        // all partial exits.
                        symbolAccumPnl[sym] += pnl;
                        symbolAccumClosedQty[sym] += closedQty;
                        // Runs before the leftover is handled. A buy that flips short to long
                        // therefore finalizes the short trade first, and the long remainder then
                        // gets a new trade number.
                        CheckForTradeFinalization(ev.TimeOfDay);
                    }
                }

                if (remaining > 0)
                {
                    EnsureTradeStarted(ev.TimeOfDay);
                    var notionalOpen = price * remaining;
                    openNotional += notionalOpen;

                    tradeRows.Add(new TradeRow(
                        symbolCurrentTradeNum[sym],
                        ev.TimeOfDay,
                        null,
                        sym,
                        side,
                        price,
                        null,
                        null,
                        remaining,
                        notionalOpen));

                    // Long lots keep the buy price and time for FIFO matching by later sells.
                    if (!longLots.TryGetValue(sym, out var q))
                        longLots[sym] = q = new Queue<Lot>();
                    q.Enqueue(new Lot(ev.TimeOfDay, price, remaining));

                    if (symbolTradeEntryTime.TryGetValue(sym, out var existingEntry) && ev.TimeOfDay < existingEntry)
                        symbolTradeEntryTime[sym] = ev.TimeOfDay;
                }
            }
            else if (isSell)
            {
                var remaining = qty;

                // Mirrors the buy branch on long lots: sells close longs oldest first, and any
                // excess opens a short.
                if (longLots.TryGetValue(sym, out var q) && q.Count > 0)
                {
                    EnsureTradeStarted(q.Peek().EntryTime);
                    var pnl = 0m;
                    var closedQty = 0;
                    var firstEntryTime = q.Peek().EntryTime;
                    while (remaining > 0 && q.Count > 0)
                    {
                        var lot = q.Peek();
                        firstEntryTime = firstEntryTime < lot.EntryTime ? firstEntryTime : lot.EntryTime;
                        var take = Math.Min(remaining, lot.Qty);
                        // Long P&L per share is the sell price minus the entry price; 100 shares
                        // bought at 20 and sold at 21.5 give 150.
                        pnl += (price - lot.Price) * take;
                        closedQty += take;
                        remaining -= take;

                        q.Dequeue();
                        // Same head-lot rebuild as in the buy branch.
                        if (take < lot.Qty)
                        {
                            var newLot = new Lot(lot.EntryTime, lot.Price, lot.Qty - take);
                            var newQ = new Queue<Lot>();
                            newQ.Enqueue(newLot);
                            while (q.Count > 0) newQ.Enqueue(q.Dequeue());
                            longLots[sym] = q = newQ;
                        }
                    }

                    if (closedQty > 0)
                    {
                        var duration = TimeBetween(firstEntryTime, ev.TimeOfDay);
                        var pnlPerShare = pnl / closedQty;
                        tradeRows.Add(new TradeRow(
                            symbolCurrentTradeNum[sym],
                            ev.TimeOfDay,
                            duration,
                            sym,
                            side,
                            price,
                            pnlPerShare,
                            pnl,
                            closedQty,
                            null));
                        symbolAccumPnl[sym] += pnl;
                        symbolAccumClosedQty[sym] += closedQty;
                        // As with buys, a sell that flips long to short closes the long trade
                        // before the remainder starts a new one.
                        CheckForTradeFinalization(ev.TimeOfDay);
                    }
                }

                if (remaining > 0)
                {
                    // Sell more than held => short sale: open a short position
                    EnsureTradeStarted(ev.TimeOfDay);
                    var notionalOpen = price * remaining;
                    openNotional += notionalOpen;

                    tradeRows.Add(new TradeRow(
                        symbolCurrentTradeNum[sym],
                        ev.TimeOfDay,
                        null,
                        sym,
                        side,
                        price,
                        null,
                        null,
                        remaining,
                        notionalOpen));

                    if (!shortLots.TryGetValue(sym, out var shortQ))
                        shortLots[sym] = shortQ = new Queue<Lot>();
                    shortQ.Enqueue(new Lot(ev.TimeOfDay, price, remaining));

                    if (symbolTradeEntryTime.TryGetValue(sym, out var existingEntry) && ev.TimeOfDay < existingEntry)
                        symbolTradeEntryTime[sym] = ev.TimeOfDay;
                }
            }
            else if (isCover)
            {
                // BC/COVER: closes a short position (buy-to-cover)
                if (!shortLots.TryGetValue(sym, out var sq) || sq.Count == 0)
                {
                    // A cover with no open short is reported and ignored; unlike a buy, it never
                    // opens a long.
                    messages.Add($"Cover without open short for {sym} at {ev.TimeOfDay}.");
                    continue;
                }

                // Normally changes nothing, because the short that is being covered already
                // started the trade.
                EnsureTradeStarted(sq.Peek().EntryTime);
                var remaining = qty;
                var pnl = 0m;
                var firstEntryTime = sq.Peek().EntryTime;
                var closedQty = 0;
                // Same FIFO consumption and P&L sign as the buy branch.
                while (remaining > 0 && sq.Count > 0)
                {
                    var lot = sq.Peek();
                    firstEntryTime = firstEntryTime < lot.EntryTime ? firstEntryTime : lot.EntryTime;
                    var take = Math.Min(remaining, lot.Qty);
                    pnl += (lot.Price - price) * take;
                    closedQty += take;
                    remaining -= take;

                    sq.Dequeue();
                    if (take < lot.Qty)
                    {
                        var newLot = new Lot(lot.EntryTime, lot.Price, lot.Qty - take);
                        var newQ = new Queue<Lot>();
                        newQ.Enqueue(newLot);
                        while (sq.Count > 0) newQ.Enqueue(sq.Dequeue());
                        shortLots[sym] = sq = newQ;
                    }
                }

                // Shares beyond the open short are only warned about and then dropped.
                if (remaining > 0)
                {
                    messages.Add($"Cover qty exceeded open short qty for {sym} at {ev.TimeOfDay} (remaining {remaining}).");
                }

                var duration = TimeBetween(firstEntryTime, ev.TimeOfDay);
                // A zero or negative quantity closes nothing, so per-share P&L stays null while a
                // row with zero quantity is still written.
                var pnlPerShare = closedQty > 0 ? pnl / closedQty : (decimal?)null;
                tradeRows.Add(new TradeRow(
                    symbolCurrentTradeNum[sym],
                    ev.TimeOfDay,
                    duration,
                    sym,
                    side,
                    price,
                    pnlPerShare,
                    pnl,
                    closedQty,
                    null));
                symbolAccumPnl[sym] += pnl;
                symbolAccumClosedQty[sym] += closedQty;
                // Uses the same both-queues-empty test, so a cover that clears the short while a
                // long is still open leaves the trade running.
                CheckForTradeFinalization(ev.TimeOfDay);
            }
        }

        // Warn about open positions remaining
        var allSymbols = new HashSet<string>(longLots.Keys, StringComparer.OrdinalIgnoreCase);
        // Includes every symbol that ever had a queue, even ones since emptied; those net to zero
        // and are skipped.
        allSymbols.UnionWith(shortLots.Keys);
        foreach (var sym in allSymbols.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            var longOpen = longLots.TryGetValue(sym, out var q) ? q.Sum(l => l.Qty) : 0;
            var shortOpen = shortLots.TryGetValue(sym, out var sq) ? sq.Sum(l => l.Qty) : 0;
            // Reports the net of long and short shares, so equal open long and short lots produce
            // no warning.
            var mixedOpen = longOpen - shortOpen;
            if (mixedOpen != 0)
            {
                var direction = mixedOpen > 0 ? "long" : "short";
                messages.Add($"Open {direction} position remains for {sym}: {Math.Abs(mixedOpen)} shares.");
            }
        }

        // Build summary: aggregate trade pairs for every traded symbol
        var summaryRows = tradePairs
            .GroupBy(t => t.Symbol, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Each group holds only finalized trades; rows of a trade still open are not
                // counted.
                var tradesCount = g.Count();
                // A null TotalPnl counts as 0.
                var totalPnl = g.Sum(t => t.TotalPnl ?? 0);
                var avgTime = AverageTime(g.Select(t => TimeBetween(t.EntryTime, t.ExitTime)));
                var totalQty = 0;
                foreach (var tp in g)
                {
                    // Sums both opening and closing rows of each trade, so buying 100 and selling
                    // 100 gives 200.
                    totalQty += tradeRows
                        .Where(r => r.TradeNumber == tp.TradeNumber && r.Symbol.Equals(tp.Symbol, StringComparison.OrdinalIgnoreCase))
                        .Sum(r => r.Quantity);
                }

                return new SummaryRow(g.Key, tradesCount, totalQty, totalPnl, avgTime);
            })
            .OrderBy(r => r.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The TOTAL row is appended after sorting so it stays last. Its average time is taken over
        // all trades, not over the per-symbol averages.
        if (summaryRows.Count > 0)
        {
            var total = new SummaryRow(
                "TOTAL",
                summaryRows.Sum(r => r.ClosedTrades),
                summaryRows.Sum(r => r.ClosedQty),
                summaryRows.Sum(r => r.TotalPnl),
                AverageTime(tradePairs.Select(t => TimeBetween(t.EntryTime, t.ExitTime))));
            summaryRows.Add(total);
        }

        // Wins and losses split on P&L ≥ 0. TotalPnlPerShareSum adds each trade's per-share figure
        // rather than dividing the day's P&L by shares.
        var daily = new DailyTotals(
            TotalTimeInTrade: SumTime(completedTradeDurations),
            AvgTimeInTrade: AverageTime(completedTradeDurations),
            AvgWinTimeInTrade: AverageTime(winDurations),
            AvgLossTimeInTrade: AverageTime(lossDurations),
            TotalBuyingPower: openNotional,
            TotalPnlPerShareSum: completedTradePnlPerShare.Sum(),
            TotalPnlDay: completedTradePnl.Sum(),
            TotalTradesTaken: tradePairs.Count,
            TotalDifferentSymbols: completedSymbols.Count);

        // Rows were collected in fill order. This groups them by trade number with time order
        // inside each trade, and it keeps rows of trades never finalized.
        tradeRows = tradeRows.OrderBy(r => r.TradeNumber).ThenBy(r => r.Time).ToList();
        tradePairs = tradePairs.OrderBy(t => t.TradeNumber).ToList();

        return new ComputedTradesResult(
            SessionDate: sessionDate,
            TradeRows: tradeRows,
            TradePairs: tradePairs,
            SummaryRows: summaryRows,
            DailyTotals: daily,
            Warnings: messages);

        // Sums in ticks; an empty sequence gives zero.
        static TimeSpan SumTime(IEnumerable<TimeSpan> times)
        {
            long ticks = 0;
            foreach (var t in times) ticks += t.Ticks;
            return new TimeSpan(ticks);
        }

        static bool IsNonExecutedEvent(TradeEvent e)
        {
            // A fill counts as non-executed if any Extra key containing "status" has a value
            // containing "cancel", "reject", "expired" or "void", as the parser counts them. A row
            // with no Extra always counts as executed.
            if (e.Extra is null || e.Extra.Count == 0) return false;
            foreach (var kvp in e.Extra)
            {
                // Keys are matched as substrings, so names such as "OrderStatus" or "status_code"
                // are checked too.
                if (kvp.Key.Contains("status", StringComparison.OrdinalIgnoreCase) && IsNonExecutedStatus(kvp.Value))
                    return true;
            }
            return false;
        }

        // Decides by majority of strict steps between adjacent TimeOfDay values; equal neighbours
        // are ignored and a tie counts as ascending. Example: 10:05, 10:03, 10:03, 10:01 gives 2
        // descending and 0 ascending steps, so it returns true.
        static bool IsSourceOrderDescending(IReadOnlyList<TradeEvent> events)
        {
            var descendingSteps = 0;
            var ascendingSteps = 0;
            for (var i = 1; i < events.Count; i++)
            {
                var previous = events[i - 1].TimeOfDay;
                var current = events[i].TimeOfDay;
                if (current > previous) ascendingSteps++;
                else if (current < previous) descendingSteps++;
            }

            return descendingSteps > ascendingSteps;
        }

        static bool IsNonExecutedStatus(string status)
        {
            // Substring match, so "Partially Cancelled" and "VOIDED" also count as non-executed,
            // while a blank status counts as executed.
            if (string.IsNullOrWhiteSpace(status)) return false;
            return status.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0
                || status.IndexOf("reject", StringComparison.OrdinalIgnoreCase) >= 0
                || status.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0
                || status.IndexOf("void", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Remaining open shares of one opening fill, with the price and time used in FIFO matching.
    /// </summary>
    private sealed record Lot(TimeSpan EntryTime, decimal Price, int Qty);

    /// <summary>
    /// Treats an end earlier than the start as the next day, so 23:50 to 00:10 gives 20 minutes and
    /// equal times give zero. Spans longer than a day cannot be represented.
    /// </summary>
    internal static TimeSpan TimeBetween(TimeSpan start, TimeSpan end)
    {
        if (end < start) end = end.Add(TimeSpan.FromDays(1)); // handle crossing midnight
        return end - start;
    }

    internal static TimeSpan AverageTime(IEnumerable<TimeSpan> times)
    {
        // Materializes once so that count and sum come from the same enumeration. The integer
        // division of ticks truncates any remainder.
        var list = times.ToList();
        if (list.Count == 0) return TimeSpan.Zero;
        long ticks = 0;
        foreach (var t in list) ticks += t.Ticks;
        return new TimeSpan(ticks / list.Count);
    }
}
