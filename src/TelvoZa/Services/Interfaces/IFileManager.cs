using TelvoZa.Models;

namespace TelvoZa.Services.Interfaces;

public interface IFileManager
{
    /// <summary>The launcher's folder; the game client lives in its Client subfolder.</summary>
    string installPath { get; set; }

    /// <summary>The staging folder of the last CreateTempDirectory call.</summary>
    string tempDirectory { get; }

    string CreateTempDirectory();
    string GetGameExecutableName();
    Task<Dictionary<string, string>> DownloadAndReadManifestAsync(UpdateType updateType, string version, CancellationToken cancellationToken = default);
    Dictionary<string, string> ReadManifestFile(UpdateType updateType);
    Task<(bool Success, List<string> Invalid)> ValidateFilesAgainstManifestAsync(IReadOnlyDictionary<string, string> manifest, string directory, CancellationToken cancellationToken = default);
    Task<long> GetTotalDownloadSizeAsync(UpdateType updateType, List<string> files, string version, CancellationToken cancellationToken = default);
    Task DownloadFilesAsync(UpdateType updateType, List<string> files, string version, IProgress<ProgressReport> progress,
        string destinationDirectory, CancellationToken cancellationToken, IReadOnlyDictionary<string, string> manifest, long knownTotalBytes = 0);

    string GetGameDataPath();
    void DeleteAllFilesInDirectory(string directory);
    Task<Exception?> ResetLocalDataAsync(IReadOnlyCollection<string> protectedNames);
    Task<(int FilesCleared, Exception? Failure, string Details)> ClearCacheAsync();
}
