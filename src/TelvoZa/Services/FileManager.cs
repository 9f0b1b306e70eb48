using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Calnofen.Updating;
using Microsoft.Extensions.Logging;
using TelvoZa.Configuration;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services.Interfaces;

namespace TelvoZa.Services;

/// <summary>
/// Release file lists and downloads from the portal, checks of installed files, and the file work
/// of the settings panel.
/// </summary>
public class FileManager : IFileManager
{
    private const string GameExecutableName = "Calnofen.exe";
    private const string ClientManifestFileName = "client_manifest.txt";

    private readonly HttpClient _httpClient;
    private readonly ILogger<FileManager> _logger;

    /// <summary>
    /// The game's own per-user data folder, where the client keeps Player.log, local.db and
    /// content_cache, and the launcher its logs.
    /// </summary>
    public static string GameDataPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnofen");

    /// <summary>
    /// App makes the launcher's folder the working directory before the services are built.
    /// </summary>
    public string installPath { get; set; } = Directory.GetCurrentDirectory();

    public string tempDirectory { get; private set; } = string.Empty;

    public FileManager(IHttpClientFactory httpFactory, ILogger<FileManager> logger)
    {
        _httpClient = httpFactory.CreateClient(HttpClientRegistration.ClientName);
        _logger = logger;
    }

    public string GetGameExecutableName() => GameExecutableName;

    public string GetGameDataPath() => GameDataPath;

    /// <summary>
    /// A fresh staging folder under the system temp folder, never inside the installation.
    /// </summary>
    public string CreateTempDirectory()
    {
        tempDirectory = Path.Combine(Path.GetTempPath(), "Calnofen-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDirectory);
        return tempDirectory;
    }

    private static string ReleaseUri(UpdateType updateType, string version) => updateType == UpdateType.Patcher
        ? $"{Settings.Default.PortalUri}/patcher/{Uri.EscapeDataString(version)}"
        : $"{Settings.Default.PortalUri}/client/{Uri.EscapeDataString(Settings.Default.ClientType)}/{Uri.EscapeDataString(version)}";

    private static string FileUri(UpdateType updateType, string version, string file) =>
        $"{ReleaseUri(updateType, version)}/files/{string.Join('/', UpdateManifest.NormalizeRelativePath(file).Split('/').Select(Uri.EscapeDataString))}";

    public async Task<Dictionary<string, string>> DownloadAndReadManifestAsync(UpdateType updateType, string version, CancellationToken cancellationToken = default)
    {
        string contents = await _httpClient.GetStringAsync($"{ReleaseUri(updateType, version)}/manifest", cancellationToken);
        return UpdateManifest.Parse(contents);
    }

    public Dictionary<string, string> ReadManifestFile(UpdateType updateType)
    {
        string path = updateType == UpdateType.Patcher
            ? Path.Combine(installPath, UpdateManifest.PatcherFileName)
            : Path.Combine(installPath, "Client", ClientManifestFileName);
        return UpdateManifest.Read(path) ?? throw new FileNotFoundException("The installed file list is missing.", path);
    }

    public async Task<(bool Success, List<string> Invalid)> ValidateFilesAgainstManifestAsync(
        IReadOnlyDictionary<string, string> manifest, string directory, CancellationToken cancellationToken = default)
    {
        var invalid = new List<string>();
        foreach (var (file, checksum) in manifest)
        {
            string path = UpdateManifest.GetFilePath(directory, file);
            if (!File.Exists(path))
            {
                invalid.Add(file);
                continue;
            }

            await using var stream = File.OpenRead(path);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
            if (!Convert.ToHexString(hash).Equals(checksum, StringComparison.OrdinalIgnoreCase))
                invalid.Add(file);
        }

        return (invalid.Count == 0, invalid);
    }

    /// <summary>
    /// The sum of the files' lengths as the server reports them; 0 when any length is unknown.
    /// </summary>
    public async Task<long> GetTotalDownloadSizeAsync(UpdateType updateType, List<string> files, string version, CancellationToken cancellationToken = default)
    {
        long total = 0;
        foreach (string file in files)
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, FileUri(updateType, version, file));
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is not long length) return 0;
            total += length;
        }
        return total;
    }

    public async Task DownloadFilesAsync(UpdateType updateType, List<string> files, string version, IProgress<ProgressReport> progress,
        string destinationDirectory, CancellationToken cancellationToken, IReadOnlyDictionary<string, string> manifest, long knownTotalBytes = 0)
    {
        var clock = Stopwatch.StartNew();
        long downloaded = 0;
        var buffer = new byte[81920];
        for (int index = 0; index < files.Count; index++)
        {
            string file = files[index];
            string target = UpdateManifest.GetFilePath(destinationDirectory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The file is written beside its target and moved over it only when complete, so a
            // cancelled or broken download never leaves a half-written file under the real name.
            string partial = target + ".download";
            using (var response = await _httpClient.GetAsync(FileUri(updateType, version, file), HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var destination = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                var lastReport = TimeSpan.Zero;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    downloaded += read;
                    // Reports are spaced out so the window is not flooded with one per buffer.
                    if (clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(100)) continue;
                    lastReport = clock.Elapsed;
                    progress.Report(Report(file, index, files.Count, downloaded, knownTotalBytes, clock.Elapsed));
                }
            }

            File.Move(partial, target, true);
            _logger.LogDebug("Downloaded {File}", file);
            progress.Report(Report(file, index, files.Count, downloaded, knownTotalBytes, clock.Elapsed));
        }
    }

    private static ProgressReport Report(string file, int index, int count, long downloaded, long total, TimeSpan elapsed) => new()
    {
        FileName = file,
        // Without a known total, progress follows the file count.
        Progress = total > 0 ? (double)downloaded / total : (double)(index + 1) / count,
        Speed = elapsed.TotalSeconds > 0 ? downloaded / elapsed.TotalSeconds : 0,
        CurrentFileIndex = index + 1,
        TotalFiles = count,
        BytesDownloaded = downloaded,
        TotalBytesToDownload = total
    };

    /// <summary>
    /// Empties the folder and keeps the folder itself.
    /// </summary>
    public void DeleteAllFilesInDirectory(string directory)
    {
        var folder = new DirectoryInfo(directory);
        if (!folder.Exists) return;
        foreach (var file in folder.EnumerateFiles()) file.Delete();
        foreach (var subfolder in folder.EnumerateDirectories()) subfolder.Delete(true);
    }

    /// <summary>
    /// Removes everything in the game data folder except the protected names. Every entry is
    /// tried; the failures come back together instead of being thrown.
    /// </summary>
    public Task<Exception?> ResetLocalDataAsync(IReadOnlyCollection<string> protectedNames) => Task.Run(() =>
    {
        var failures = new List<Exception>();
        var folder = new DirectoryInfo(GetGameDataPath());
        if (folder.Exists)
        {
            foreach (var entry in folder.EnumerateFileSystemInfos())
            {
                if (!protectedNames.Contains(entry.Name, StringComparer.OrdinalIgnoreCase))
                    TryDelete(entry, failures);
            }
        }
        return failures.Count == 0 ? null : (Exception)new AggregateException(failures);
    });

    /// <summary>
    /// Removes local.db and content_cache from the game data folder, counting the files removed.
    /// </summary>
    public Task<(int FilesCleared, Exception? Failure, string Details)> ClearCacheAsync() => Task.Run(() =>
    {
        string gameData = GetGameDataPath();
        var failures = new List<Exception>();
        int cleared = 0;
        foreach (var entry in new FileSystemInfo[]
                 {
                     new FileInfo(Path.Combine(gameData, "local.db")),
                     new DirectoryInfo(Path.Combine(gameData, "content_cache"))
                 })
        {
            if (!entry.Exists) continue;
            int files = entry is DirectoryInfo folder ? folder.EnumerateFiles("*", SearchOption.AllDirectories).Count() : 1;
            if (TryDelete(entry, failures)) cleared += files;
        }

        string details = string.Join("; ", failures.Select(failure => failure.Message));
        return (cleared, failures.Count == 0 ? null : (Exception?)new AggregateException(failures), details);
    });

    private bool TryDelete(FileSystemInfo entry, List<Exception> failures)
    {
        try
        {
            if (entry is DirectoryInfo folder) folder.Delete(true);
            else entry.Delete();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not delete {Path}", entry.FullName);
            failures.Add(ex);
            return false;
        }
    }
}
