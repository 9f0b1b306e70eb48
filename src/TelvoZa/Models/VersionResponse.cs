namespace TelvoZa.Models;

/// <summary>
/// Release versions as the portal lists them, newest first.
/// </summary>
public class VersionResponse
{
    public List<string>? PatcherVersion { get; set; }
    public List<string>? LatestVersion { get; set; }
}
