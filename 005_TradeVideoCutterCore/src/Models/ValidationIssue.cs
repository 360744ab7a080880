/*
 * Holds a validation message with a severity string and, optionally, the trade number it concerns.
 */
namespace TradeVideoCutter.Core.Models;

public sealed record ValidationIssue(string Severity, string Message, int? TradeNumber);
