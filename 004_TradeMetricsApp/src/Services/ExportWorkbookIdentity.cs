using ClosedXML.Excel;

namespace TradeMetricsApp.Services;

/// <summary>
/// Marks the app's own exports with a custom document property, so that scanning a folder never
/// reads them back in as trades.
/// </summary>
public static class ExportWorkbookIdentity
{
    private const string PropertyName = "TradeMetricsAppExport";

    public static void MarkWorkbook(IXLWorkbook workbook)
    {
        if (!IsMarkedExportWorkbook(workbook))
        {
            workbook.CustomProperties.Add(PropertyName, "1");
        }
    }

    public static bool IsMarkedExportWorkbook(IXLWorkbook workbook)
        => workbook.CustomProperties.Any(p => string.Equals(p.Name, PropertyName, StringComparison.OrdinalIgnoreCase));
}
