using Calnofen.Updating;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services.Exceptions;
using Xunit;

namespace ZaldaTo.Tests;

public class PatchManagerTests
{
    private static readonly (string, string)[] Client =
    [
        ("Calnofen.exe", "game 1.1"),
        ("Data/level1.bin", "level one"),
        ("Data/level2.bin", "level two")
    ];

    private static TestLauncher FreshInstall()
    {
        var launcher = new TestLauncher();
        launcher.InstallCurrentLauncher();
        TestLauncher.AddClientRelease("1.0.0", ("Calnofen.exe", "game 1.0"));
        TestLauncher.AddClientRelease("1.1.0", Client);
        return launcher;
    }

    private string ClientFile(TestLauncher launcher, string path) => Path.Combine(launcher.InstallPath, "Client", path);

    [Fact]
    public async Task The_check_on_a_fresh_install_asks_for_the_client_and_reports_versions()
    {
        using var launcher = FreshInstall();

        var status = await launcher.Patches.CheckForUpdatesAsync();

        Assert.False(status.PatcherUpdateRequired);
        Assert.True(status.GameClientUpdateRequired);
        Assert.False(status.GameClientInstalled);
        Assert.Equal("1.0.0", status.LocalPatcherVersion);
        Assert.Equal("1.0.0", status.RemotePatcherVersion);
        Assert.Equal("1.1.0", status.RemoteGameClientVersion);
        Assert.Equal("", status.LocalVersion);
    }

    [Fact]
    public async Task A_client_download_installs_verified_files_and_the_next_check_finds_nothing_to_do()
    {
        using var launcher = FreshInstall();
        var progress = new ProgressRecorder();

        Assert.True(await launcher.Patches.UpdateAsync(UpdateType.GameClient, progress));

        foreach (var (path, contents) in Client) Assert.Equal(contents, File.ReadAllText(ClientFile(launcher, path)));
        Assert.Equal("1.1.0", Settings.Default.LocalGameClientVersion);
        Assert.Contains(progress.Reports, report => report.CurrentFileIndex == 3 && report.TotalFiles == 3 && report.Progress == 1);
        // What the window does after an update and before Play: the installed list checks clean.
        var installed = launcher.Files.ReadManifestFile(UpdateType.GameClient);
        Assert.True((await launcher.Files.ValidateFilesAgainstManifestAsync(installed, ClientFile(launcher, ""))).Success);
        var status = await launcher.Patches.CheckForUpdatesAsync();
        Assert.False(status.PatcherUpdateRequired || status.GameClientUpdateRequired);
        Assert.True(status.GameClientInstalled);
        Assert.Equal("1.1.0", status.LocalVersion);
        var remote = await launcher.Files.DownloadAndReadManifestAsync(UpdateType.GameClient, status.RemoteGameClientVersion!);
        Assert.True((await launcher.Files.ValidateFilesAgainstManifestAsync(remote, ClientFile(launcher, ""))).Success);
    }

    [Fact]
    public async Task A_repair_downloads_only_the_damaged_file()
    {
        using var launcher = FreshInstall();
        await launcher.Patches.UpdateAsync(UpdateType.GameClient, new ProgressRecorder());
        File.WriteAllText(ClientFile(launcher, "Data/level2.bin"), "damaged");
        var progress = new ProgressRecorder();

        Assert.True(await launcher.Patches.UpdateAsync(UpdateType.GameClient, progress));

        Assert.Equal("level two", File.ReadAllText(ClientFile(launcher, "Data/level2.bin")));
        var downloads = progress.Reports.Where(report => report.StatusMessage == null).ToList();
        Assert.NotEmpty(downloads);
        Assert.All(downloads, report => Assert.Equal("Data/level2.bin", report.FileName));
    }

    [Fact]
    public async Task A_cancelled_download_stores_no_version()
    {
        using var launcher = FreshInstall();
        using var cancellation = new CancellationTokenSource();
        var progress = new ProgressRecorder(report =>
        {
            if (report.CurrentFileIndex == 1) cancellation.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => launcher.Patches.UpdateAsync(UpdateType.GameClient, progress, cancellation.Token));

        Assert.Equal("", Settings.Default.LocalGameClientVersion);
        Assert.False(File.Exists(ClientFile(launcher, "client_manifest.txt")));
    }

    [Fact]
    public async Task A_launcher_update_is_staged_with_its_list_and_hands_over_the_updater()
    {
        using var launcher = FreshInstall();
        TestLauncher.AddPatcherRelease("2.0.0");

        Assert.True((await launcher.Patches.CheckForUpdatesAsync()).PatcherUpdateRequired);
        Assert.True(await launcher.Patches.UpdateAsync(UpdateType.Patcher, new ProgressRecorder()));

        string staging = launcher.Files.tempDirectory;
        Assert.False(staging.StartsWith(launcher.InstallPath));
        Assert.Equal("ZaldaTo.exe 2.0.0", File.ReadAllText(Path.Combine(staging, "ZaldaTo.exe")));
        UpdateManifest.RequirePatcherFiles(UpdateManifest.Read(Path.Combine(staging, UpdateManifest.PatcherFileName))!);
        string updater = UpdaterBootstrap.Prepare(launcher.InstallPath, staging);
        Assert.Equal("UpdateLauncher.exe 2.0.0", File.ReadAllText(updater));
    }

    [Fact]
    public async Task A_launcher_update_is_refused_when_the_server_offers_no_newer_launcher()
    {
        using var launcher = FreshInstall();

        var refusal = await Assert.ThrowsAsync<PatchException>(
            () => launcher.Patches.UpdateAsync(UpdateType.Patcher, new ProgressRecorder()));

        Assert.Equal(PatchFailureCategory.Network, refusal.Category);
    }

    [Fact]
    public async Task Incomplete_release_lists_are_refused_before_any_download()
    {
        using var launcher = FreshInstall();
        TestLauncher.AddPatcherRelease("2.0.0", leaveOut: "UpdateLauncher.exe");
        TestLauncher.AddClientRelease("1.2.0", ("Data/level1.bin", "level one"));

        var patcher = await Assert.ThrowsAsync<PatchException>(
            () => launcher.Patches.UpdateAsync(UpdateType.Patcher, new ProgressRecorder()));
        var client = await Assert.ThrowsAsync<PatchException>(
            () => launcher.Patches.UpdateAsync(UpdateType.GameClient, new ProgressRecorder()));

        Assert.Equal(PatchFailureCategory.ChecksumMismatch, patcher.Category);
        Assert.Equal(PatchFailureCategory.ChecksumMismatch, client.Category);
        Assert.False(Directory.Exists(ClientFile(launcher, "")));
    }

    [Fact]
    public async Task A_download_that_does_not_match_its_list_is_not_recorded()
    {
        using var launcher = FreshInstall();
        // The release changes on the server after its list was read, so the download differs.
        var progress = new ProgressRecorder(report =>
        {
            if (report.StatusMessage == "Preparing the download...")
                File.WriteAllText(Path.Combine(TestLauncher.Releases, "client", "Production", "1.1.0", "Data", "level1.bin"), "changed");
        });

        var failure = await Assert.ThrowsAsync<PatchException>(
            () => launcher.Patches.UpdateAsync(UpdateType.GameClient, progress));

        Assert.Equal(PatchFailureCategory.ChecksumMismatch, failure.Category);
        Assert.Equal("Data/level1.bin", failure.AffectedFile);
        Assert.Equal("", Settings.Default.LocalGameClientVersion);
    }

    [Fact]
    public async Task A_failed_check_assumes_updates_are_available()
    {
        using var launcher = new TestLauncher(portalUri: "http://127.0.0.1:9/api");

        var status = await launcher.Patches.CheckForUpdatesAsync();

        Assert.True(status.PatcherUpdateRequired);
        Assert.True(status.GameClientUpdateRequired);
    }

    [Fact]
    public async Task Patch_notes_are_handed_to_the_window_and_a_failure_hands_on_null()
    {
        using var launcher = new TestLauncher();
        List<PatchNoteData>? notes = null;
        launcher.Patches.PatchNotesFetched += fetched => notes = fetched;

        await launcher.Patches.FetchPatchNotesAsync();

        Assert.Equal(["1.1.0", "1.0.0"], notes!.Select(note => note.Version));
        using var offline = new TestLauncher(portalUri: "http://127.0.0.1:9/api");
        offline.Patches.PatchNotesFetched += fetched => notes = fetched;
        await offline.Patches.FetchPatchNotesAsync();
        Assert.Null(notes);
    }
}
