/*
 * Turns timestamped trade events into numbered video cut segments, each with an entry time, an
 * exit time and padding seconds. When no event has a side, each event simply becomes a
 * fixed-length segment in time order. Otherwise events are replayed chronologically, with
 * IsSourceOrderDescending deciding how rows sharing a time are ordered. Entries wait in per-symbol
 * first-in first-out queues, kept separately for long and short trades, until a matching exit
 * closes them. Exits with no waiting entry, and rows with an unknown side, still yield short
 * segments tagged for review.
 */
using TradeVideoCutter.Core.Models;

namespace TradeVideoCutter.Core.Services;

public sealed class SegmentBuilder
{
    /// <summary>
    /// Segments are emitted as exits arrive, so TradeNumber follows exit order, not entry order.
    /// Entries still queued when the events run out produce no segment.
    /// </summary>
    public IReadOnlyList<CutSegment> BuildSegments(
        IReadOnlyList<TradeEvent> events,
        int defaultPreSeconds,
        int defaultPostSeconds,
        int defaultHoldSecondsIfNoExit = 20)
    {
        if (events.Count == 0)
            return Array.Empty<CutSegment>();

        // Without side information entries and exits cannot be paired.
        // Still create usable segments: each event becomes a short/default segment.
        if (!events.Any(e => !string.IsNullOrWhiteSpace(e.Side)))
        {
            // This path runs only when every Side is null or whitespace; one event with a side
            // sends all events through the pairing path, where the sideless ones land in the
            // unknown-side branch. OrderBy is stable, so equal times keep their source order.
            int fallbackId = 0;
            return events
                .OrderBy(e => e.TimeOfDay)
                .Select(e =>
                {
                    var start = e.TimeOfDay;
                    // TimeSpan.Add is not wrapped at midnight, so an event near 23:59:50 yields an
                    // exit time past 24:00.
                    var end = start.Add(TimeSpan.FromSeconds(defaultHoldSecondsIfNoExit));

                    return new CutSegment(
                        TradeNumber: ++fallbackId,
                        Symbol: e.Symbol,
                        EntryTime: start,
                        ExitTime: end,
                        PreSeconds: defaultPreSeconds,
                        PostSeconds: defaultPostSeconds,
                        TotalPnl: e.TotalPnl,
                        ResultTag: "Needs Review",
                        Notes: "No Side/Exit info detected; default duration used.");
                })
                .ToList();
        }

        // Source rows can be in descending order.
        // Queues must still pair by real chronological trade order.
        Dictionary<string, Queue<TradeEvent>> longQueues = new(StringComparer.OrdinalIgnoreCase);
        // Symbols are also upper-cased before lookup, so "aapl" and "AAPL" share a queue, and
        // separate queues mean a SELL only closes a BUY and a COVER only closes a SHORT.
        Dictionary<string, Queue<TradeEvent>> shortQueues = new(StringComparer.OrdinalIgnoreCase);

        List<CutSegment> segments = new();
        int id = 0;
        bool sourceIsDescending = IsSourceOrderDescending(events);

        // The index tiebreak reverses rows with equal times when the source is descending.
        // Example: a descending file lists a SELL at index 0 and a BUY at index 1, both at
        // 10:00:05; keys 0 and -1 put the BUY first, so it is queued before the SELL looks for it.
        foreach (var tradeEvent in events
                     .Select((ev, idx) => new { ev, idx })
                     .OrderBy(x => x.ev.TimeOfDay)
                     .ThenBy(x => sourceIsDescending ? -x.idx : x.idx)
                     .Select(x => x.ev))
        {
            // A null side becomes an empty string, and after trimming and upper-casing " buy"
            // matches "BUY".
            var side = (tradeEvent.Side ?? "").Trim().ToUpperInvariant();
            var symbol = tradeEvent.Symbol.ToUpperInvariant();

            bool isBuy = side is "B" or "BUY";
            bool isSell = side is "S" or "SELL";
            bool isShortEntry = side is "SS" or "SHORT";
            bool isCover = side is "BC" or "COVER";

            if (isBuy)
            {
                if (!longQueues.TryGetValue(symbol, out var q))
                    longQueues[symbol] = q = new Queue<TradeEvent>();
                q.Enqueue(tradeEvent);
            }
            else if (isSell)
            {
                if (longQueues.TryGetValue(symbol, out var q) && q.Count > 0)
                {
                    // First-in first-out: with BUYs at 9:30 and 9:35, a SELL at 9:40 closes the
                    // 9:30 entry and the 9:35 one waits for the next SELL.
                    var entry = q.Dequeue();
                    id++;

                    // The exit row's PnL wins, and the entry's is used only when the exit has
                    // none. A PnL of zero counts as a winner, and a missing PnL leaves the tag
                    // empty.
                    decimal? pnl = tradeEvent.TotalPnl ?? entry.TotalPnl;
                    string kind = pnl is null
                        ? ""
                        : pnl >= 0 ? "Winner" : "Failed Attempt";

                    segments.Add(new CutSegment(
                        TradeNumber: id,
                        Symbol: symbol,
                        EntryTime: entry.TimeOfDay,
                        ExitTime: tradeEvent.TimeOfDay,
                        PreSeconds: defaultPreSeconds,
                        PostSeconds: defaultPostSeconds,
                        TotalPnl: pnl,
                        ResultTag: kind,
                        Notes: ""));
                }
                else
                {
                    // Sell without entry. Keep a short visible segment for review.
                    id++;
                    segments.Add(new CutSegment(
                        TradeNumber: id,
                        Symbol: symbol,
                        EntryTime: tradeEvent.TimeOfDay,
                        ExitTime: tradeEvent.TimeOfDay.Add(TimeSpan.FromSeconds(10)),
                        PreSeconds: defaultPreSeconds,
                        PostSeconds: defaultPostSeconds,
                        TotalPnl: tradeEvent.TotalPnl,
                        ResultTag: "Needs Review",
                        Notes: "Exit found without matching entry."));
                }
            }
            else if (isShortEntry)
            {
                if (!shortQueues.TryGetValue(symbol, out var q))
                    shortQueues[symbol] = q = new Queue<TradeEvent>();
                q.Enqueue(tradeEvent);
            }
            else if (isCover)
            {
                if (shortQueues.TryGetValue(symbol, out var q) && q.Count > 0)
                {
                    // The earliest waiting SHORT for this symbol is closed, with the same PnL and
                    // tag rules as the long side.
                    var entry = q.Dequeue();
                    id++;

                    decimal? pnl = tradeEvent.TotalPnl ?? entry.TotalPnl;
                    string kind = pnl is null
                        ? ""
                        : pnl >= 0 ? "Winner" : "Failed Attempt";

                    segments.Add(new CutSegment(
                        TradeNumber: id,
                        Symbol: symbol,
                        EntryTime: entry.TimeOfDay,
                        ExitTime: tradeEvent.TimeOfDay,
                        PreSeconds: defaultPreSeconds,
                        PostSeconds: defaultPostSeconds,
                        TotalPnl: pnl,
                        ResultTag: kind,
                        Notes: ""));
                }
                else
                {
                    id++;
                    segments.Add(new CutSegment(
                        TradeNumber: id,
                        Symbol: symbol,
                        EntryTime: tradeEvent.TimeOfDay,
                        ExitTime: tradeEvent.TimeOfDay.Add(TimeSpan.FromSeconds(10)),
                        PreSeconds: defaultPreSeconds,
                        PostSeconds: defaultPostSeconds,
                        TotalPnl: tradeEvent.TotalPnl,
                        ResultTag: "Needs Review",
                        Notes: "Cover found without matching short entry."));
                }
            }
            else
            {
                // Unknown side, but time exists. Create a short review segment.
                id++;
                // This uses the no-exit hold length rather than the fixed ten seconds given to
                // unmatched exits.
                segments.Add(new CutSegment(
                    TradeNumber: id,
                    Symbol: symbol,
                    EntryTime: tradeEvent.TimeOfDay,
                    ExitTime: tradeEvent.TimeOfDay.Add(TimeSpan.FromSeconds(defaultHoldSecondsIfNoExit)),
                    PreSeconds: defaultPreSeconds,
                    PostSeconds: defaultPostSeconds,
                    TotalPnl: tradeEvent.TotalPnl,
                    ResultTag: "Needs Review",
                    Notes: $"Unrecognized side '{tradeEvent.Side}'."));
            }
        }

        return segments;
    }

    /// <summary>
    /// Compares each adjacent pair of times, and equal neighbours cast no vote. A tie, an empty
    /// list or a single event returns false, which counts as ascending. Example: 10:05, 10:03,
    /// 10:03, 10:04 gives one descending step and one ascending step, so the result is false.
    /// </summary>
    private static bool IsSourceOrderDescending(IReadOnlyList<TradeEvent> events)
    {
        int ascendingSteps = 0;
        int descendingSteps = 0;

        for (int i = 1; i < events.Count; i++)
        {
            TimeSpan previous = events[i - 1].TimeOfDay;
            TimeSpan current = events[i].TimeOfDay;

            if (current > previous)
                ascendingSteps++;
            else if (current < previous)
                descendingSteps++;
        }

        return descendingSteps > ascendingSteps;
    }
}
