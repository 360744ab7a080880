namespace TradeMetricsApp.Models;

/// <summary>Trades read from a set of workbooks, and one message per file that could not be read.</summary>
public sealed class ParseResult
{
    public List<TradeRecord> Trades { get; init; } = new();

    public List<string> Errors { get; init; } = new();
}
