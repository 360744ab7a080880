using TradeVideoCutter.Core.Models;

namespace TradeVideoCutter.Core.Services;

/// <summary>
/// Raw input to the planner — a video file plus the time it started recording and its
/// total duration on disk.
/// </summary>
public sealed record VideoCutSource(string VideoPath, TimeSpan RecordingStart, TimeSpan? Duration);

/// <summary>
/// One trade assigned to one source. <paramref name="RelativeStart"/> and
/// <paramref name="RelativeEnd"/> are in the source's own clock.
/// </summary>
public sealed record PlannedSegmentCut(
    CutSegment Segment,
    int SourceIndex,
    TimeSpan RelativeStart,
    TimeSpan RelativeEnd);

/// <summary>
/// Result of a planner run. Assigned records are the to-do list for the orchestrator;
/// Unassigned are trades where no source's recording range fully contained the trade.
/// </summary>
public sealed record MultiVideoPlanResult(
    IReadOnlyList<PlannedSegmentCut> Assigned,
    IReadOnlyList<CutSegment> Unassigned);

/// <summary>
/// Pure trade → video assigner for multi-video / partition cutting. No I/O, no
/// ffmpeg, no time-offset arithmetic beyond what <see cref="ClipCutter.ToVideoRelativeRaw"/>
/// already does.
/// </summary>
public static class MultiVideoPlanner
{
    /// <summary>
    /// Upper-bound slack for the recording length. A 2 h source accepts a relative end up to
    /// 2:00:00.750.
    /// </summary>
    private static readonly TimeSpan DurationTolerance = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Assign each segment, in trade-number order, to a source whose recording range
    /// fully contains it. When several sources contain it, the one with the smallest
    /// relative start wins; on equal relative starts the lower index wins.
    /// </summary>
    public static MultiVideoPlanResult Plan(
        IReadOnlyList<CutSegment> segments,
        IReadOnlyList<VideoCutSource> sources)
    {
        // No segments means nothing to plan, so sources are not inspected.
        if (segments.Count == 0)
            return new MultiVideoPlanResult(Array.Empty<PlannedSegmentCut>(), Array.Empty<CutSegment>());

        // All segments are returned as unassigned, copied into a new list.
        if (sources.Count == 0)
            return new MultiVideoPlanResult(Array.Empty<PlannedSegmentCut>(), segments.ToList());

        var assigned = new List<PlannedSegmentCut>(segments.Count);
        var unassigned = new List<CutSegment>();

        // OrderBy is stable, so equal trade numbers keep their input order. Assigned and
        // Unassigned come out in trade-number order.
        foreach (var seg in segments.OrderBy(s => s.TradeNumber))
        {
            // -1 marks "no containing source yet"; bestRelStart and bestRelEnd mean nothing until
            // it changes.
            var bestSrcIndex = -1;
            var bestRelStart = TimeSpan.MaxValue;
            var bestRelEnd = TimeSpan.Zero;

            for (var i = 0; i < sources.Count; i++)
            {
                var src = sources[i];
                if (IsFullyContained(seg, src, out var rs, out var re))
                {
                    // Strict less-than: on an equal relative start the earlier index is kept.
                    if (bestSrcIndex < 0 || rs < bestRelStart)
                    {
                        bestSrcIndex = i;
                        bestRelStart = rs;
                        bestRelEnd = re;
                    }
                }
            }

            // A trade with no fully containing source is reported, never cut partially.
            if (bestSrcIndex < 0)
                unassigned.Add(seg);
            else
                assigned.Add(new PlannedSegmentCut(seg, bestSrcIndex, bestRelStart, bestRelEnd));
        }

        return new MultiVideoPlanResult(assigned, unassigned);
    }

    /// <summary>
    /// True when <paramref name="segment"/> falls entirely within the recording of
    /// <paramref name="source"/>. When a duration is supplied it caps the upper bound
    /// at Duration + 750 ms to absorb rounding; missing duration treats the recording
    /// as open-ended. Outputs the clip's relative start and end in
    /// <paramref name="source"/>'s clock.
    /// </summary>
    public static bool IsFullyContained(
        CutSegment segment,
        VideoCutSource source,
        out TimeSpan relativeStart,
        out TimeSpan relativeEnd)
    {
        // Converts the trade's entry and exit into offsets from this source's recording start.
        var raw = ClipCutter.ToVideoRelativeRaw(segment, source.RecordingStart);
        relativeStart = raw.RelStart;
        relativeEnd = raw.RelEnd;

        // An empty or reversed clip is rejected. The out values are still set for the caller.
        if (relativeEnd <= relativeStart) return false;
        // A clip starting before the recording began cannot be fully inside it.
        if (relativeStart < TimeSpan.Zero) return false;

        // A null duration leaves the upper end unchecked.
        if (source.Duration is { } d)
        {
            if (relativeEnd > d + DurationTolerance) return false;
        }

        return true;
    }
}
