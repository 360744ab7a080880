using System;
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.Core.Services;
using Xunit;

namespace TradeVideoCutter.Tests;

public sealed class MultiVideoPlannerTests
{
    // Segments carry times of day only and no pre/post padding, so a trade's relative range in a
    // source is exactly its entry and exit less the source's recording start.

    private static readonly TimeSpan RecordingStart = new(8, 0, 0);
    private static readonly TimeSpan Duration = new(2, 0, 0);

    /// <summary>
    /// Builds a 5-minute trade ending at exit. The kept number drives TradeNumber and the symbol,
    /// and the label goes into the notes, so every trade in a test needs a distinct kept value.
    /// </summary>
    private static CutSegment Trade(int kept, DateTime exit, string label)
        => new(kept, $"S{kept}", exit.TimeOfDay - TimeSpan.FromMinutes(5), exit.TimeOfDay, 0, 0, null, "", label);

    /// <summary>
    /// Every source built here starts at 08:00. Tests that need another start construct
    /// VideoCutSource directly.
    /// </summary>
    private static VideoCutSource Source(string path, TimeSpan duration)
        => new(path, RecordingStart, duration);

    [Fact]
    public void Returns_Empty_When_No_Segments()
    {
        // An empty segment list returns before sources are looked at, so both result lists are
        // empty.
        var result = MultiVideoPlanner.Plan(Array.Empty<CutSegment>(), new[] { Source("A.mp4", Duration) });
        Assert.Empty(result.Assigned);
        Assert.Empty(result.Unassigned);
    }

    [Fact]
    public void All_Unassigned_When_No_Sources()
    {
        var t = Trade(1, new DateTime(2026, 6, 15, 8, 5, 0), "x");
        // With no sources, every segment comes back in Unassigned rather than being dropped.
        var result = MultiVideoPlanner.Plan(new[] { t }, Array.Empty<VideoCutSource>());
        Assert.Empty(result.Assigned);
        Assert.Single(result.Unassigned);
    }

    [Fact]
    public void Single_Source_Fits_All()
    {
        var segs = new[]
        {
            Trade(1, new DateTime(2026, 6, 15, 8, 5, 0), "s"),
            Trade(2, new DateTime(2026, 6, 15, 8, 10, 0), "s"),
        };
        // Both trades end at 08:05 and 08:10, inside the 08:00–10:00 range, so both go to index 0.
        var result = MultiVideoPlanner.Plan(segs, new[] { Source("A.mp4", Duration) });
        Assert.Equal(2, result.Assigned.Count);
        Assert.Empty(result.Unassigned);
        Assert.All(result.Assigned, p => Assert.Equal(0, p.SourceIndex));
    }

    [Fact]
    public void Partition_Second_Source_Picks_Missed_Trades()
    {
        // Trades 3 and 4 end after 12:00, past A's 10:00 end. Only B, recording from 12:00, can
        // hold them.
        var segs = new[]
        {
            Trade(1, new DateTime(2026, 6, 15, 8, 5, 0), "A"),
            Trade(2, new DateTime(2026, 6, 15, 8, 10, 0), "A"),
            Trade(3, new DateTime(2026, 6, 15, 12, 5, 0), "B"),
            Trade(4, new DateTime(2026, 6, 15, 12, 10, 0), "B"),
        };
        var sources = new[]
        {
            Source("A.mp4", Duration),
            new VideoCutSource("B.mp4", new TimeSpan(12, 0, 0), Duration),
        };
        // Assigned follows trade-number order, so positions 0–3 match trades 1–4.
        var result = MultiVideoPlanner.Plan(segs, sources);
        Assert.Equal(4, result.Assigned.Count);
        Assert.Empty(result.Unassigned);
        // First two from A, last two from B
        Assert.Equal(0, result.Assigned[0].SourceIndex);
        Assert.Equal(0, result.Assigned[1].SourceIndex);
        Assert.Equal(1, result.Assigned[2].SourceIndex);
        Assert.Equal(1, result.Assigned[3].SourceIndex);
    }

    [Fact]
    public void Tiebreak_First_Source_When_Both_Contain_Trade()
    {
        // Trade sits well within both 2 h ranges. Source A is listed first; the
        // planner must pick A (lower index wins on tie) and not hand it to B.
        var segs = new[]
        {
            Trade(1, new DateTime(2026, 6, 15, 8, 30, 0), "tie"),
        };
        // Both sources share the same start and duration, so their relative starts are equal. Only
        // the index tiebreak decides.
        var sources = new[]
        {
            Source("A.mp4", Duration),
            Source("B.mp4", Duration),
        };
        // The planner replaces its best match only on a strictly smaller relative start, so the
        // first listed source keeps a tie.
        var result = MultiVideoPlanner.Plan(segs, sources);
        Assert.Single(result.Assigned);
        Assert.Equal(0, result.Assigned[0].SourceIndex);
    }

    [Fact]
    public void Window_Exclusive_Of_Boundary()
    {
        // An exit past the window end by more than the 750 ms tolerance is rejected.
        // No padding keeps the wall-clock = source-time math obvious.
        var segs = new[]
        {
            Trade(1, new DateTime(2026, 6, 15, 10, 0, 1), "x"),
            Trade(2, new DateTime(2026, 6, 15, 9, 59, 59), "x"),
        };
        // Trade 2 ends one second earlier than trade 1. The asserts pin which one the window
        // boundary accepts.
        var result = MultiVideoPlanner.Plan(segs, new[] { Source("A.mp4", Duration) });
        Assert.Single(result.Assigned);
        Assert.Equal(2, result.Assigned[0].Segment.TradeNumber);
        Assert.Single(result.Unassigned);
        Assert.Equal(1, result.Unassigned[0].TradeNumber);
    }

    [Fact]
    public void Partial_Trade_Dropped()
    {
        // Exit inside window, Entry before StartTime. Naively this would land
        // partially within A's clock range; the planner requires BOTH endpoints.
        var segs = new[]
        {
            Trade(1, new DateTime(2026, 6, 15, 8, 5, 0), "x"),
        };
        // Hand-build a CutSegment whose Entry is outside the window despite
        // a legit Exit. MakeTrade helper sets Duration=5min so rewrite Entry/Exit.
        var partial = segs[0] with
        {
            ExitTime = new TimeSpan(8, 5, 0),
            EntryTime = new TimeSpan(7, 55, 0), // pre-StartTime 08:00
        };
        // A relative start before zero fails containment even though the exit is inside the range.
        var result = MultiVideoPlanner.Plan(new[] { partial }, new[] { Source("A.mp4", Duration) });
        Assert.Empty(result.Assigned);
        Assert.Single(result.Unassigned);
    }

    [Fact]
    public void Picks_Earliest_Start_Among_Multiple_Containing_Sources()
    {
        // Each source has its own RecordingStart so both contain the same
        // exit-time window. Source A starts at 08:00, B starts at 08:30; both
        // can carry a 08:40–08:45 trade. B wins by the smallest relative start.
        var early = new VideoCutSource("A.mp4",
            RecordingStart: new TimeSpan(8, 0, 0),
            Duration: new TimeSpan(1, 30, 0));
        // Each source is 90 minutes long, so A covers 08:00–09:30 and B covers 08:30–10:00.
        var late = new VideoCutSource("B.mp4",
            RecordingStart: new TimeSpan(8, 30, 0),
            Duration: new TimeSpan(1, 30, 0));
        var seg = Trade(1, new DateTime(2026, 6, 15, 8, 45, 0), "x");
        // Sources are passed late-first, so the asserted index shows which one the planner chose,
        // not which came first.
        var result = MultiVideoPlanner.Plan(new[] { seg }, new[] { late, early });
        Assert.Single(result.Assigned);
        // 'late' is at index 0 after the caller's ordering; 'early' is index 1.
        // Planner should pick the smaller RelativeStart (10 min into 'late') and index 0.
        Assert.Equal(0, result.Assigned[0].SourceIndex);
    }
}
