/*
 * Checks for and applies updates to two targets, the launcher ("patcher") and the game client,
 * each described by a downloaded manifest that maps file names to hashes. CheckForUpdatesAsync
 * fetches the remote versions and compares each remote manifest with the last locally written one,
 * or validates the files on disk when none exists. UpdateAsync then validates the destination,
 * downloads only the invalid files, re-validates, and writes the manifest (plus, for the client,
 * the saved version) only after everything succeeded. Both methods update the Remote*Version
 * properties, so values read afterwards reflect whichever ran last. Update failures surface as
 * PatchException, while failed checks fall back to "update required".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calnofen.Updating;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services.Exceptions;
using TelvoZa.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TelvoZa.Configuration;

namespace TelvoZa
{
    /// <summary>
    /// Needs no call order between the check and the update: UpdateAsync fetches its own remote
    /// version, so it can run without a prior CheckForUpdatesAsync.
    /// </summary>
    public class PatchManager : IPatchManager
    {
        private readonly IFileManager _fileManager;
        private readonly IVersionService _versionService;
        private readonly IPatchNotesService _patchNotesService;
        private readonly ILogger<PatchManager> _logger;

        /// <summary>
        /// Subscribers receive a null list when fetching fails, so handlers must handle null.
        /// </summary>
        public event Action<List<PatchNoteData>>? PatchNotesFetched;
        public event Action<UpdateType>? UpdateFinished;
        /// <summary>
        /// Starts empty and is overwritten by CheckInstalledFilesAsync and by a GameClient run of
        /// UpdateAsync.
        /// </summary>
        public string RemoteGameClientVersion { get; private set; } = string.Empty;
        /// <summary>
        /// Starts empty and is overwritten by CheckInstalledFilesAsync and by a Patcher run of
        /// UpdateAsync.
        /// </summary>
        public string RemotePatcherVersion { get; private set; } = string.Empty;
        /// <summary>
        /// Assigned only by CheckInstalledFilesAsync, so it stays unset until a check has reached
        /// the version request.
        /// </summary>
        public VersionResponse RemoteVersions { get; private set; }
        public string LocalVersion { get; private set; }
        /// <summary>
        /// Stays empty until CheckForUpdatesAsync runs.
        /// </summary>
        public string LocalPatcherVersion { get; private set; } = string.Empty;

        public PatchManager(IFileManager fileManager, IVersionService versionService, IPatchNotesService patchNotesService, ILogger<PatchManager> logger)
        {
            _fileManager = fileManager;
            _versionService = versionService;
            _patchNotesService = patchNotesService;
            _logger = logger;
            // The local version is read at construction and again by every update check.
            LocalVersion = _versionService.GetLocalVersion();
        }

        /// <summary>
        /// Lets no exception escape, cancellation included: any failure is logged and reported to
        /// subscribers as a null list.
        /// </summary>
        public async Task FetchPatchNotesAsync()
        {
            try
            {
                var patchNotes = await _patchNotesService.FetchPatchNotesAsync();
                PatchNotesFetched?.Invoke(patchNotes);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch patch notes.");
                PatchNotesFetched?.Invoke(null!);
            }
        }

        /// <summary>
        /// Returns true on success and never returns false: every failure, including cancellation,
        /// is thrown to the caller.
        /// </summary>
        public async Task<bool> UpdateAsync(UpdateType updateType, IProgress<ProgressReport> progress, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string destinationRootDirectory;
            string remoteVersion;

            switch (updateType)
            {
                case UpdateType.Patcher:
                    var versionResponsePatcher = await _versionService.GetRemoteVersionsAsync(cancellationToken);
                    remoteVersion = _versionService.ConvertToSemVer(versionResponsePatcher.PatcherVersion?.FirstOrDefault());
                    RemotePatcherVersion = remoteVersion;

                    // Stale-release guard: if /latest is being served from a cached manifest
                    // that reports a version <= what we're already running, refuse to finalize.
                    // Otherwise the helper would exit, the launcher would close, and the
                    // post-update relaunch would restart the same outdated binary forever.
                    if (System.Version.TryParse(remoteVersion, out var remote) &&
                        System.Version.TryParse(_versionService.GetCurrentPatcherVersion(), out var current) &&
                        remote <= current)
                    {
                        // Reached only when both strings parse as System.Version and the remote
                        // one is not newer. For example, remote 1.4.2 against current 1.4.2 throws
                        // here, while 1.4.3 proceeds. If either string fails to parse, the guard
                        // is skipped and the update goes ahead.
                        throw new PatchException(
                            PatchFailureCategory.Network,
                            "The server is no longer offering a newer launcher version.",
                            "Close and reopen the launcher to check again.",
                            cause: null);
                    }

                    // Launcher files are gathered in a temporary directory rather than over the
                    // running launcher's own folder, and the manifest is also written there at the
                    // end.
                    destinationRootDirectory = _fileManager.CreateTempDirectory();
                    break;

                case UpdateType.GameClient:
                    var versionResponseClient = await _versionService.GetRemoteVersionsAsync(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    remoteVersion = _versionService.ConvertToSemVer(versionResponseClient.LatestVersion?.FirstOrDefault());
                    RemoteGameClientVersion = remoteVersion;
                    // Client files are validated and downloaded in place under installPath\Client,
                    // the same folder CheckForUpdatesAsync inspects.
                    destinationRootDirectory = Path.Combine(_fileManager.installPath, "Client");
                    break;

                default:
                    // Any UpdateType value other than the two handled above is rejected before any
                    // download starts.
                    throw new ArgumentException("Invalid update type.", nameof(updateType));
            }

            _logger.LogInformation(
                "Starting update. Type={UpdateType} Version={Version} Destination={Destination}",
                updateType, remoteVersion, destinationRootDirectory);

            try
            {
                progress.Report(new ProgressReport { StatusMessage = "Getting the file list..." });
                // Keys are file names and values are hashes, as the hash comparisons in
                // CheckInstalledFilesAsync show.
                var manifest = await _fileManager.DownloadAndReadManifestAsync(updateType, remoteVersion, cancellationToken);

                if (updateType == UpdateType.Patcher)
                {
                    try
                    {
                        // The InvalidDataException it throws for an incomplete launcher list is
                        // rewrapped below as a ChecksumMismatch failure that keeps the original as
                        // its cause.
                        UpdateManifest.RequirePatcherFiles(manifest);
                    }
                    catch (InvalidDataException ex)
                    {
                        throw new PatchException(
                            PatchFailureCategory.ChecksumMismatch,
                            "The launcher update file list is incomplete.",
                            "Try again later. If it keeps happening, contact support.",
                            cause: ex);
                    }
                }

                // A client manifest without the game executable can't run — treat it as
                // corrupt rather than attempting a download that is guaranteed to fail.
                if (updateType == UpdateType.GameClient &&
                    !manifest.Keys.Any(name => string.Equals(name, _fileManager.GetGameExecutableName(), StringComparison.OrdinalIgnoreCase)))
                {
                    // The executable name is matched case-insensitively, so "Game.exe" and
                    // "game.EXE" count as the same entry.
                    throw new PatchException(
                        PatchFailureCategory.ChecksumMismatch,
                        "The update file list is incomplete.",
                        "Click Retry to download it again.");
                }

                progress.Report(new ProgressReport
                {
                    StatusMessage = updateType == UpdateType.Patcher
                        ? "Checking launcher files..."
                        : "Checking your game files..."
                });
                // The returned pair is the overall success flag plus the list of file names that
                // are missing or differ from the manifest.
                var (allFilesValid, invalidFiles) = await _fileManager.ValidateFilesAgainstManifestAsync(
                    manifest,
                    destinationRootDirectory,
                    cancellationToken);

                // Downloading is triggered by either a failed flag or a non-empty list. When both
                // say everything is valid, the download is skipped and execution goes straight to
                // writing the manifest.
                if (!allFilesValid || invalidFiles.Count > 0)
                {
                    progress.Report(new ProgressReport { StatusMessage = "Preparing the download..." });
                    // Only the invalid files are counted. A result of zero or less makes
                    // CheckDiskSpace skip its check with a warning instead of failing.
                    long totalSizeBytes = await _fileManager.GetTotalDownloadSizeAsync(updateType, invalidFiles, remoteVersion, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // Space is checked before writability, and CheckDirectoryWritable creates the
                    // folder if it is missing. Both run before any bytes are downloaded.
                    CheckDiskSpace(destinationRootDirectory, totalSizeBytes, _logger);
                    CheckDirectoryWritable(destinationRootDirectory);

                    _logger.LogInformation("Downloading {Count} files for {UpdateType} update.", invalidFiles.Count, updateType);
                    progress.Report(new ProgressReport { StatusMessage = "Starting the download..." });
                    // The total computed above is passed on, together with the manifest, to the
                    // download.
                    await _fileManager.DownloadFilesAsync(updateType, invalidFiles, remoteVersion,
                        progress, destinationRootDirectory, cancellationToken, manifest,
                        knownTotalBytes: totalSizeBytes);

                    progress.Report(new ProgressReport { StatusMessage = "Checking the downloaded files..." });
                    // Re-validates the whole manifest, not just the downloaded files. Any
                    // remaining mismatch fails the update and names the first invalid file.
                    var postVerify = await _fileManager.ValidateFilesAgainstManifestAsync(manifest, destinationRootDirectory, cancellationToken);
                    if (!postVerify.Success || postVerify.Invalid.Count > 0)
                    {
                        throw new PatchException(
                            PatchFailureCategory.ChecksumMismatch,
                            "A downloaded file is damaged or incomplete.",
                            "Click Retry to download it again.",
                            affectedFile: postVerify.Invalid.FirstOrDefault());
                    }
                }

                // Persist the manifest only after a complete update. A failed or
                // cancelled check/download must not make a partial patcher look current.
                if (updateType == UpdateType.Patcher)
                {
                    UpdateManifest.Write(Path.Combine(destinationRootDirectory, UpdateManifest.PatcherFileName), manifest);
                }
                else
                {
                    UpdateManifest.Write(Path.Combine(destinationRootDirectory, "client_manifest.txt"), manifest);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation requested through this method's token is logged and rethrown
                // as is. An OperationCanceledException from any other source falls through to
                // Classify below.
                _logger.LogInformation("Update cancelled. Type={UpdateType} Version={Version}", updateType, remoteVersion);
                throw;
            }
            catch (PatchException)
            {
                // Already-categorised failures pass through unchanged so Classify can't replace
                // their category and message.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception is turned into a PatchException by Classify.
                throw PatchException.Classify(ex, _logger);
            }

            // A cancellation that arrives after the files and manifest are written still prevents
            // the saved version from changing and UpdateFinished from being raised.
            cancellationToken.ThrowIfCancellationRequested();

            // Persist the installed client version only after the update finished cleanly,
            // so a cancelled or failed download can't mark a partial install as current.
            if (updateType == UpdateType.GameClient)
            {
                // This saved value is what CheckInstalledFilesAsync tests; while it is blank,
                // every check reports a client update as required.
                Settings.Default.LocalGameClientVersion = remoteVersion;
                Settings.Default.Save();
            }

            _logger.LogInformation(
                "Update finished. Type={UpdateType} LocalGameClientVersion={Version}",
                updateType, RemoteGameClientVersion);
            // Raised only on this success path, never after a thrown failure.
            OnUpdateFinished(updateType);
            return true;
        }

        /// <summary>
        /// Fails fast when the destination drive plainly can't hold the update, instead of
        /// downloading for minutes and then surfacing a raw IOException.
        /// </summary>
        private static void CheckDiskSpace(string destinationRoot, long requiredBytes, ILogger logger)
        {
            // Zero or negative means the size is unknown, so the check is skipped rather than
            // blocking the update.
            if (requiredBytes <= 0)
            {
                logger.LogWarning(
                    "Skipping disk space check; required byte count could not be determined for {Destination}.",
                    destinationRoot);
                return;
            }

            // The destination is made absolute first so a relative path still yields a drive root
            // such as "C:\". If no root is found, the check is skipped.
            string? rootPath = Path.GetPathRoot(Path.GetFullPath(destinationRoot));
            if (string.IsNullOrEmpty(rootPath))
                return;

            var drive = new DriveInfo(rootPath);
            // A drive that exists but isn't ready fails immediately, before its free space is
            // read.
            if (!drive.IsReady)
            {
                throw new PatchException(
                    PatchFailureCategory.Unknown,
                    $"The game drive ({rootPath}) isn't available.",
                    "Reconnect it, then click Retry.",
                    destinationRoot);
            }

            // Keep a buffer of 10% or 100 MiB, whichever is larger.
            long buffer = Math.Max(requiredBytes / 10, 100L * 1024 * 1024);
            // For 500 MiB required, 10% is 50 MiB, so the 100 MiB floor applies and 600 MiB must
            // be free. For 2 GiB required, the buffer is about 204.8 MiB.
            long needed = requiredBytes + buffer;
            if (drive.AvailableFreeSpace < needed)
            {
                // Sizes are divided by 1024 three times and shown with one decimal in the message.
                double neededGb = needed / 1024d / 1024 / 1024;
                double freeGb = drive.AvailableFreeSpace / 1024d / 1024 / 1024;
                throw new PatchException(
                    PatchFailureCategory.DiskSpace,
                    $"This download needs {neededGb:0.0} GB free; only {freeGb:0.0} GB is available.",
                    "Free up space, then click Retry.",
                    destinationRoot);
            }
        }

        /// <summary>
        /// Verifies we can actually create a file in the destination folder before downloading.
        /// </summary>
        private static void CheckDirectoryWritable(string destinationPath)
        {
            // The folder is created first so the write test runs against an existing directory. If
            // creation itself fails, the exception reaches UpdateAsync's generic catch and is
            // classified there.
            if (!Directory.Exists(destinationPath))
                Directory.CreateDirectory(destinationPath);

            // A false result is reported as an access or antivirus problem together with the
            // folder path.
            if (!SystemInfoLogger.TestDirectoryWritable(destinationPath))
            {
                throw new PatchException(
                    PatchFailureCategory.AccessDeniedOrAntivirus,
                    "Windows blocked changes to the game folder.",
                    "Reopen the launcher using Run as administrator, then retry.",
                    destinationPath);
            }
        }

        /// <summary>
        /// Reports, beside what needs updating, the versions the check found and whether the game
        /// client is on disk.
        /// </summary>
        public async Task<CheckForUpdatesResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // The result object carries only the update flags; the version fields and install
            // state are filled in below. Local versions are re-read on every call rather than kept
            // from construction.
            var result = await CheckInstalledFilesAsync(cancellationToken);
            LocalVersion = _versionService.GetLocalVersion();
            LocalPatcherVersion = _versionService.GetCurrentPatcherVersion();
            result.LocalVersion = LocalVersion;
            result.LocalPatcherVersion = LocalPatcherVersion;
            result.RemotePatcherVersion = RemotePatcherVersion;
            result.RemoteGameClientVersion = RemoteGameClientVersion;
            // The client counts as installed only if the game executable exists under
            // installPath\Client.
            result.GameClientInstalled = File.Exists(
                Path.Combine(_fileManager.installPath, "Client", _fileManager.GetGameExecutableName()));
            return result;
        }

        /// <summary>
        /// Compares the server's manifest against the last cleanly-applied one
        /// (patcher_manifest.txt under the game folder). Entries that exist locally
        /// but differ in hash are treated as updated. Any error in reading the
        /// manifest or enumerating versions, other than the caller's cancellation, falls
        /// back to "update available" so we never make the launcher worse than before.
        /// </summary>
        private async Task<CheckForUpdatesResult> CheckInstalledFilesAsync(CancellationToken cancellationToken)
        {
            try
            {
                var versionResponse = await _versionService.GetRemoteVersionsAsync(cancellationToken);
                RemoteVersions = versionResponse;
                cancellationToken.ThrowIfCancellationRequested();
                RemotePatcherVersion = _versionService.ConvertToSemVer(versionResponse.PatcherVersion?.FirstOrDefault());
                RemoteGameClientVersion = _versionService.ConvertToSemVer(versionResponse.LatestVersion?.FirstOrDefault());

                var remotePatcherManifest = await _fileManager.DownloadAndReadManifestAsync(
                    UpdateType.Patcher, RemotePatcherVersion, cancellationToken);
                // An incomplete launcher list throws here, and the general catch below turns that
                // into "both updates required".
                UpdateManifest.RequirePatcherFiles(remotePatcherManifest);

                // Read from the install folder itself, not from the temporary folder that
                // UpdateAsync writes the launcher manifest into.
                var localPatcherManifestPath = Path.Combine(_fileManager.installPath, UpdateManifest.PatcherFileName);
                var localPatcherManifest = UpdateManifest.Read(localPatcherManifestPath);
                // Without a local launcher manifest, the files on disk are validated instead of
                // comparing hashes.
                if (localPatcherManifest is null)
                {
                    var validate = await _fileManager.ValidateFilesAgainstManifestAsync(
                        remotePatcherManifest, _fileManager.installPath, cancellationToken);
                    // A required launcher update returns at once. The client is then not checked
                    // at all, and GameClientUpdateRequired stays false.
                    if (!validate.Success || validate.Invalid.Count > 0)
                        return new CheckForUpdatesResult { PatcherUpdateRequired = true };
                }
                else
                {
                    // True when any remote entry is missing locally or its hash differs, ignoring
                    // case. Local entries absent from the remote list are ignored. For example,
                    // remote {a: "AB"} against local {a: "ab", b: "x"} means no update.
                    bool patcherUpdateAvailable = remotePatcherManifest.Any(entry =>
                        !localPatcherManifest.TryGetValue(entry.Key, out var installedHash) ||
                        !string.Equals(installedHash, entry.Value, StringComparison.OrdinalIgnoreCase));
                    if (patcherUpdateAvailable)
                        return new CheckForUpdatesResult { PatcherUpdateRequired = true };
                }

                // With no saved client version, a client update is required without downloading
                // the client manifest.
                if (string.IsNullOrWhiteSpace(Settings.Default.LocalGameClientVersion))
                    return new CheckForUpdatesResult { GameClientUpdateRequired = true };

                var remoteManifest = await _fileManager.DownloadAndReadManifestAsync(
                    UpdateType.GameClient, RemoteGameClientVersion, cancellationToken);

                // A client list without the game executable is treated as requiring an update,
                // matching the rejection UpdateAsync applies to the same list.
                if (!remoteManifest.Keys.Any(name => string.Equals(name, _fileManager.GetGameExecutableName(), StringComparison.OrdinalIgnoreCase)))
                {
                    _logger.LogWarning("Remote client manifest doesn't contain the game executable. Marking client update as required.");
                    return new CheckForUpdatesResult { GameClientUpdateRequired = true };
                }

                var localManifestPath = Path.Combine(_fileManager.installPath, "Client", "client_manifest.txt");
                var localManifest = UpdateManifest.Read(localManifestPath);
                // With no local client manifest, the files on disk are validated against the list;
                // with one, hashes are compared entry by entry as for the patcher.
                bool update = localManifest is null
                    ? await _fileManager.ValidateFilesAgainstManifestAsync(
                        remoteManifest, Path.Combine(_fileManager.installPath, "Client"), cancellationToken) is var clientValidation
                        && (!clientValidation.Success || clientValidation.Invalid.Count > 0)
                    : remoteManifest.Any(entry =>
                        !localManifest.TryGetValue(entry.Key, out var installedHash) ||
                        !string.Equals(installedHash, entry.Value, StringComparison.OrdinalIgnoreCase));
                // When the launcher is current, this result carries only the client flag.
                return new CheckForUpdatesResult { GameClientUpdateRequired = update };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only the caller's own cancellation propagates. Any other
                // OperationCanceledException falls into the fallback below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, from networking, parsing or manifest checks, reports both
                // updates as required.
                _logger.LogWarning(ex, "CheckForUpdatesAsync failed; assuming updates are available.");
                return new CheckForUpdatesResult { PatcherUpdateRequired = true, GameClientUpdateRequired = true };
            }
        }

        /// <summary>
        /// Subclasses can override this to react to a finished update; the base version just raises
        /// UpdateFinished.
        /// </summary>
        protected virtual void OnUpdateFinished(UpdateType updateType)
        {
            UpdateFinished?.Invoke(updateType);
        }
    }
}
