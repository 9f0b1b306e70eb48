namespace TelvoZa.Models;

public class CheckForUpdatesResult
{
    public bool PatcherUpdateRequired { get; set; }
    public bool GameClientUpdateRequired { get; set; }
    public string? LocalPatcherVersion { get; set; }
    public string? RemotePatcherVersion { get; set; }
    public string? LocalVersion { get; set; }
    public string? RemoteGameClientVersion { get; set; }
    public bool GameClientInstalled { get; set; }
}
