using System.Globalization;

namespace TradeMetricsApp.Services;

/// <summary>Dollar amounts in the style of the workbook exports: "$1,234.50", "-$12.50".</summary>
public static class CurrencyDisplay
{
    public static string Format(decimal value, int decimals)
    {
        var fraction = decimals > 0 ? "." + new string('0', decimals) : string.Empty;
        return value.ToString($"$#,##0{fraction};-$#,##0{fraction}", CultureInfo.InvariantCulture);
    }
}
