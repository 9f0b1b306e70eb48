/*
 * Tests the file actions of the FileManager that TestLauncher builds, against a temp install
 * folder and game data folder. They cover emptying one folder, resetting local data while keeping
 * protected names, and clearing the cache with a file count. The reset test blocks one entry with
 * an immutable flag or a folder without write permission. It restores that entry's state before
 * its second reset.
 */
using System.Diagnostics;
using TelvoZa.Services;
using Xunit;

namespace ZaldaTo.Tests;

/// <summary>The settings panel's file actions, through the FileManager the window is given.</summary>
public class SettingsFileActionsTests
{
    // The settings panel's protected names.
    private static readonly string[] Protected = ["Captures", "Player.log", "launcher.log", "logs", "local.db", "content_cache"];

    [Fact]
    public void Uninstall_empties_the_client_folder()
    {
        using var launcher = new TestLauncher();
        string client = Path.Combine(launcher.InstallPath, "Client");
        TestLauncher.WriteFiles(client, ("Calnofen.exe", "game"), ("Data/level1.bin", "level"));
        TestLauncher.WriteFiles(launcher.InstallPath, ("ZaldaTo.exe", "launcher"));

        // Only the Client folder is emptied, so the launcher file in the install folder above it
        // must survive.
        launcher.Files.DeleteAllFilesInDirectory(client);

        Assert.Empty(Directory.EnumerateFileSystemEntries(client));
        Assert.True(File.Exists(Path.Combine(launcher.InstallPath, "ZaldaTo.exe")));
    }

    [Fact]
    public async Task Reset_keeps_the_protected_names_and_returns_a_failure_instead_of_throwing()
    {
        using var launcher = new TestLauncher();
        string data = launcher.Files.GetGameDataPath();
        TestLauncher.WriteFiles(data, ("Player.log", "log"), ("logs/launcher.log", "log"), ("local.db", "db"),
            ("Captures/shot.png", "png"), ("settings.json", "{}"), ("Keybinds/keys.json", "{}"), ("locked.json", "{}"));
        // An entry the reset can't remove, as a file the game holds open can't be on Windows: for root an
        // immutable file, for anyone else a folder without write permission, whose file stays.
        string locked = Path.Combine(data, Environment.IsPrivilegedProcess ? "locked.json" : "Keybinds");
        // The mode is read before any change so the finally block can put it back.
        var mode = File.GetUnixFileMode(locked);
        if (Environment.IsPrivilegedProcess) Assert.Equal(0, Chattr("+i", locked));
        else File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        try
        {
            var failure = await launcher.Files.ResetLocalDataAsync(Protected);

            Assert.NotNull(failure);
            Assert.True(Path.Exists(locked));
        }
        finally
        {
            // The lock is lifted even when an assert fails, so the second reset and the temp
            // cleanup can delete the entry.
            if (Environment.IsPrivilegedProcess) Chattr("-i", locked);
            else File.SetUnixFileMode(locked, mode);
        }
        Assert.Null(await launcher.Files.ResetLocalDataAsync(Protected));
        // The expected names are sorted ordinally, so uppercase sorts first. settings.json,
        // Keybinds and locked.json are gone, and content_cache is protected but was never created.
        Assert.Equal(["Captures", "Player.log", "local.db", "logs"],
            Directory.EnumerateFileSystemEntries(data).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Clear_cache_removes_the_database_and_content_cache_and_counts_the_files()
    {
        using var launcher = new TestLauncher();
        string data = launcher.Files.GetGameDataPath();
        TestLauncher.WriteFiles(data, ("local.db", "db"), ("content_cache/a.bin", "a"), ("content_cache/sub/b.bin", "b"), ("Player.log", "log"));

        var (cleared, failure, _) = await launcher.Files.ClearCacheAsync();

        // The count of 3 is local.db plus the two files under content_cache, nested sub folder
        // included, and Player.log is not counted.
        Assert.Equal(3, cleared);
        Assert.Null(failure);
        Assert.Equal(["Player.log"], Directory.EnumerateFileSystemEntries(data).Select(Path.GetFileName));
        // With nothing left to clear, a second call reports zero files and no failure.
        Assert.Equal((0, null, ""), await launcher.Files.ClearCacheAsync());
    }

    /// <summary>
    /// Runs chattr, waits for it and returns its exit code, where zero means the flag was applied.
    /// </summary>
    private static int Chattr(string flag, string path)
    {
        using var process = Process.Start("chattr", [flag, path]);
        process.WaitForExit();
        return process.ExitCode;
    }
}
