namespace TradeMetricsApp.Models;

/// <summary>A video that may show a trade; a higher score is a better match.</summary>
public sealed class VideoMatch
{
    public string VideoPath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public double Score { get; init; }
}
