/*
 * Checks cut segments and returns every issue found instead of throwing. Each segment may collect
 * several errors: a blank symbol, an exit not after entry, or negative padding. Overlap warnings
 * come from a second pass over the segments sorted by entry time.
 */
using TradeVideoCutter.Core.Models;
namespace TradeVideoCutter.Core.Services;
public sealed class Validator
{
    public IReadOnlyList<ValidationIssue> Validate(IReadOnlyList<CutSegment> segments)
    {
        var issues = new List<ValidationIssue>();
        foreach (var s in segments)
        {
            if (string.IsNullOrWhiteSpace(s.Symbol))
            {
                issues.Add(new("Error", "Missing symbol.", s.TradeNumber));
            }

            if (s.ExitTime <= s.EntryTime)
            {
                issues.Add(new("Error", "Exit time must be after entry time.", s.TradeNumber));
            }

            if (s.PreSeconds < 0 || s.PostSeconds < 0)
            {
                issues.Add(new("Error", "Pre/Post seconds must be non-negative.", s.TradeNumber));
            }
        }
        // Sorting lets each trade be compared only with the trade just before it in clock order.
        // An empty or single-segment list produces no warnings.
        var ordered = segments.OrderBy(s => s.EntryTime).ToList();
        for (var i = 1; i < ordered.Count; i++)
        {
            var prev = ordered[i - 1];
            var cur = ordered[i];
            // Equal times do not count as overlap, so a trade entering exactly when the previous
            // one exits passes.
            if (cur.EntryTime < prev.ExitTime)
            {
                issues.Add(new("Warning", "This trade starts before the previous trade ends (overlap in clock time).", cur.TradeNumber));
            }
        }
        return issues;
    }
}
