/*
 * Tests the update rules: parsing "path: checksum" lists, checking relative paths, requiring the
 * launcher's files, and writing and reading lists. It also covers UpdaterBootstrap.Prepare, which
 * installs the updater from a staging folder. Hash produces SHA-256 as uppercase hex of the UTF-8
 * text, the checksum form the lists hold. StageUpdate builds a staging folder whose updater
 * contents can differ from the checksum its list gives.
 */
using System.Security.Cryptography;
using System.Text;
using Calnofen.Updating;
using Xunit;

namespace ZaldaTo.Tests;

public class UpdateRulesTests
{
    private static string Hash(string contents) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contents)));

    [Fact]
    public void Parse_reads_path_and_checksum_lines_and_refuses_broken_lists()
    {
        // The input mixes a backslash path, a lowercase checksum, CRLF, a blank line and a space
        // before the colon, and Parse must accept all of these.
        var list = UpdateManifest.Parse($"Data\\Level.bin: {Hash("a").ToLowerInvariant()}\r\n\nZaldaTo.exe : {Hash("b")}\n");

        // The lookup uses a lowercase, forward-slash key, so the list matches paths
        // case-insensitively after normalizing separators. The checksum comparison ignores case
        // whether or not Parse changes it.
        Assert.Equal(Hash("a"), list["data/level.bin"], ignoreCase: true);
        Assert.Equal(Hash("b"), list["ZaldaTo.exe"]);
        // A list with only blank lines is refused rather than read as empty.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse("\n \n"));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse("C:/Game/a.txt: " + Hash("a")));
        // 63 hex characters is one short of a SHA-256 checksum, and the next line keeps 64 but
        // makes the last one non-hex.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse("a.txt: " + Hash("a")[..63]));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse("a.txt: " + Hash("a")[..63] + "g"));
        // Two paths that differ only by case count as duplicates.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse($"a.txt: {Hash("a")}\nA.TXT: {Hash("b")}"));
    }

    /// <summary>
    /// Each case climbs out, holds a dot or empty segment, is rooted or ends in a dot. The others
    /// use a reserved device name, with or without an extension, or a wildcard character.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("Data/./a.txt")]
    [InlineData("/rooted.txt")]
    [InlineData("Data//a.txt")]
    [InlineData("trailing.")]
    [InlineData("nul.txt")]
    [InlineData("Data/COM1")]
    [InlineData("LPT9.log")]
    [InlineData("what?.txt")]
    public void Paths_that_leave_the_folder_or_Windows_refuses_are_rejected(string path)
    {
        Assert.Throws<InvalidDataException>(() => UpdateManifest.NormalizeRelativePath(path));
        // GetFilePath applies the same checks before joining the path to the root.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.GetFilePath("/game", path));
    }

    [Fact]
    public void Reserved_names_only_match_whole_device_names()
    {
        // COM10 is not a device name, so it passes, and the backslash comes back as a forward
        // slash.
        Assert.Equal("Data/COM10.txt", UpdateManifest.NormalizeRelativePath("Data\\COM10.txt"));
        Assert.Equal("console.txt", UpdateManifest.NormalizeRelativePath("console.txt"));
        // A trailing slash on the root still gives a single separator in the full path.
        Assert.Equal(Path.GetFullPath("/game/Data/a.txt"), UpdateManifest.GetFilePath("/game/", "Data/a.txt"));
    }

    [Fact]
    public void A_launcher_list_must_be_complete_and_hold_no_game_files()
    {
        // The complete list maps each required name to a hash and looks names up
        // case-insensitively.
        var complete = UpdateManifest.RequiredPatcherFiles.ToDictionary(name => name, Hash, StringComparer.OrdinalIgnoreCase);
        UpdateManifest.RequirePatcherFiles(complete);

        var missing = new Dictionary<string, string>(complete);
        missing.Remove("UpdateLauncher.exe");
        Assert.Throws<InvalidDataException>(() => UpdateManifest.RequirePatcherFiles(missing));
        // A client file or either list file inside the launcher list makes it invalid.
        foreach (string extra in new[] { "Client/Calnofen.exe", "client_manifest.txt", "patcher_manifest.txt" })
        {
            var withGameFile = new Dictionary<string, string>(complete) { [extra] = Hash(extra) };
            Assert.Throws<InvalidDataException>(() => UpdateManifest.RequirePatcherFiles(withGameFile));
        }
    }

    [Fact]
    public void Written_lists_read_back_and_a_missing_list_reads_as_null()
    {
        string folder = TestLauncher.NewFolder();
        var list = new Dictionary<string, string> { ["b.txt"] = Hash("b"), ["a.txt"] = Hash("a") };
        string path = Path.Combine(folder, "list.txt");

        UpdateManifest.Write(path, list);

        // Dictionary equality ignores entry order, so writing b before a still reads back equal.
        Assert.Equal(list, UpdateManifest.Read(path));
        // A missing list file gives null instead of an exception.
        Assert.Null(UpdateManifest.Read(Path.Combine(folder, "missing.txt")));
    }

    private static (string Install, string Staging) StageUpdate(string updaterContents, string listedContents)
    {
        string install = TestLauncher.NewFolder();
        string staging = TestLauncher.NewFolder();
        TestLauncher.WriteFiles(staging, ("UpdateLauncher.exe", updaterContents));
        // Only the updater is written to staging, yet the list names all three launcher files, and
        // the Prepare tests pass without the other two present.
        UpdateManifest.Write(Path.Combine(staging, UpdateManifest.PatcherFileName), new Dictionary<string, string>
        {
            ["ZaldaTo.exe"] = Hash("launcher"),
            ["UpdateLauncher.exe"] = Hash(listedContents),
            ["ZaldaTo.dll.config"] = Hash("config")
        });
        return (install, staging);
    }

    [Fact]
    public void Prepare_installs_the_verified_updater()
    {
        var (install, staging) = StageUpdate("updater 2", "updater 2");
        TestLauncher.WriteFiles(install, ("UpdateLauncher.exe", "updater 1"));

        string installed = UpdaterBootstrap.Prepare(install, staging);

        Assert.Equal(Path.Combine(install, "UpdateLauncher.exe"), installed);
        Assert.Equal("updater 2", File.ReadAllText(installed));
        // Prepare replaces only the updater and copies nothing else into the install folder.
        Assert.Single(Directory.GetFiles(install));
    }

    [Fact]
    public void Prepare_refuses_a_damaged_updater_and_a_staging_folder_around_the_install()
    {
        var (install, staging) = StageUpdate("tampered", "updater 2");
        TestLauncher.WriteFiles(install, ("UpdateLauncher.exe", "updater 1"));

        Assert.Throws<InvalidDataException>(() => UpdaterBootstrap.Prepare(install, staging));
        // A checksum mismatch leaves the old updater untouched.
        Assert.Equal("updater 1", File.ReadAllText(Path.Combine(install, "UpdateLauncher.exe")));

        var (_, around) = StageUpdate("updater 2", "updater 2");
        string nested = Directory.CreateDirectory(Path.Combine(around, "Game")).FullName;
        // The install folder sits inside staging, and a trailing slash on staging must not hide
        // that.
        Assert.Throws<ArgumentException>(() => UpdaterBootstrap.Prepare(nested, around + "/"));
        // A staging folder that is the install folder itself is refused as well.
        Assert.Throws<ArgumentException>(() => UpdaterBootstrap.Prepare(around, around));
    }
}
