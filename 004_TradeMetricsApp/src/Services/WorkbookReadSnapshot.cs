using System.IO;
using ClosedXML.Excel;

namespace TradeMetricsApp.Services;

/// <summary>
/// A read-only copy of a workbook taken with shared read, so a workbook open in Excel can still be
/// read. Disposing releases the copy.
/// </summary>
public sealed class WorkbookReadSnapshot : IDisposable
{
    private readonly MemoryStream _buffer;

    private WorkbookReadSnapshot(MemoryStream buffer)
    {
        _buffer = buffer;
        Workbook = new XLWorkbook(buffer);
    }

    public XLWorkbook Workbook { get; }

    public static WorkbookReadSnapshot Open(string path)
    {
        var buffer = new MemoryStream();
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            file.CopyTo(buffer);
        }

        buffer.Position = 0;
        try
        {
            return new WorkbookReadSnapshot(buffer);
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        Workbook.Dispose();
        _buffer.Dispose();
    }
}
