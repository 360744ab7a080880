using System.IO;

namespace TradeMetricsApp.Services;

public sealed class FileDiscoveryResult
{
    public List<string> ExcelFiles { get; } = new();

    public List<string> VideoFiles { get; } = new();

    public List<string> Errors { get; } = new();
}

/// <summary>
/// Finds the trade workbooks (.xlsx, without Excel's "~$" lock files) and the videos under a base
/// folder, skipping folders whose name is excluded; unreadable folders are reported, not thrown.
/// </summary>
public sealed class FileDiscoveryService
{
    private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".mov", ".avi", ".wmv", ".m4v" };

    public FileDiscoveryResult Discover(string baseFolder, List<string> excludedFolderNames)
    {
        var result = new FileDiscoveryResult();
        if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
        {
            result.Errors.Add($"Folder not found: {baseFolder}");
            return result;
        }

        var excluded = new HashSet<string>(excludedFolderNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        pending.Push(baseFolder);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            try
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    var name = Path.GetFileName(file);
                    var extension = Path.GetExtension(file);
                    if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("~$", StringComparison.Ordinal))
                    {
                        result.ExcelFiles.Add(file);
                    }
                    else if (VideoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                    {
                        result.VideoFiles.Add(file);
                    }
                }

                foreach (var child in Directory.GetDirectories(folder))
                {
                    if (!excluded.Contains(Path.GetFileName(child)))
                    {
                        pending.Push(child);
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                result.Errors.Add($"Could not read {folder}: {ex.Message}");
            }
        }

        result.ExcelFiles.Sort(StringComparer.OrdinalIgnoreCase);
        result.VideoFiles.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }
}
