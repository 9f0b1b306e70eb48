namespace TelvoZa.Models;

/// <summary>
/// A status message alone replaces the bar's text; without one the report carries download figures.
/// </summary>
public class ProgressReport
{
    public string? StatusMessage { get; set; }
    public double Progress { get; set; }
    public string FileName { get; set; } = string.Empty;
    public double Speed { get; set; }
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public double BytesDownloaded { get; set; }
    public double TotalBytesToDownload { get; set; }
}
