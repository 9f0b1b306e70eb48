using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelvoZa;
using TelvoZa.Configuration;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services;
using TelvoZa.Services.Interfaces;

// The tests share the settings and one portal stand-in, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaTo.Tests;

/// <summary>
/// The launcher's services, built as App builds them, against the portal stand-in on a loopback
/// port, with a temp install folder and a fresh release folder for each test.
/// </summary>
public sealed class TestLauncher : IDisposable
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "zaldato-tests-" + Environment.ProcessId);
    private static readonly Lazy<string> PortalUri = new(StartPortal);
    private readonly ServiceProvider _services;

    public static string Releases => Path.Combine(Root, "releases");
    public string InstallPath { get; } = NewFolder();

    /// <summary>
    /// User settings and the game data folder both live under XDG_DATA_HOME here, so they go to a
    /// temp folder instead of the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateUserData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    public TestLauncher(string? portalUri = null)
    {
        if (Directory.Exists(Releases)) Directory.Delete(Releases, true);
        Directory.CreateDirectory(Releases);
        Settings.Default.Reset();
        Settings.Default["PortalUri"] = portalUri ?? PortalUri.Value;

        var services = new ServiceCollection();
        services.AddLogging(builder => builder.SetMinimumLevel(LogLevel.Warning));
        HttpClientRegistration.AddHttpClient(services);
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IFileManager, FileManager>();
        services.AddSingleton<IVersionService, VersionService>();
        services.AddSingleton<IPatchNotesService, PatchNotesService>();
        services.AddSingleton<IPatchManager, PatchManager>();
        _services = services.BuildServiceProvider();
        Files.installPath = InstallPath;
    }

    public IAuthService Auth => _services.GetRequiredService<IAuthService>();
    public IFileManager Files => _services.GetRequiredService<IFileManager>();
    public PatchManager Patches => (PatchManager)_services.GetRequiredService<IPatchManager>();
    public AuthService NewAuthService() => ActivatorUtilities.CreateInstance<AuthService>(_services);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static void WriteFiles(string folder, params (string Path, string Contents)[] files)
    {
        foreach (var (path, contents) in files)
        {
            string target = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, contents);
        }
    }

    /// <summary>A patcher release with the files a launcher update must hold.</summary>
    public static string AddPatcherRelease(string version, params string[] leaveOut)
    {
        string folder = Path.Combine(Releases, "patcher", version);
        WriteFiles(folder, new[] { "ZaldaTo.exe", "UpdateLauncher.exe", "ZaldaTo.dll.config" }
            .Where(name => !leaveOut.Contains(name)).Select(name => (name, $"{name} {version}")).ToArray());
        return folder;
    }

    public static string AddClientRelease(string version, params (string Path, string Contents)[] files)
    {
        string folder = Path.Combine(Releases, "client", "Production", version);
        WriteFiles(folder, files);
        return folder;
    }

    /// <summary>An install whose launcher files match patcher release 1.0.0, without a client.</summary>
    public void InstallCurrentLauncher()
    {
        string release = AddPatcherRelease("1.0.0");
        foreach (string file in Directory.GetFiles(release))
            File.Copy(file, Path.Combine(InstallPath, Path.GetFileName(file)));
    }

    public void Dispose()
    {
        _services.Dispose();
        Settings.Default.Reset();
        if (Directory.Exists(FileManager.GameDataPath)) Directory.Delete(FileManager.GameDataPath, true);
    }

    private static string StartPortal()
    {
        var portal = PortalHost.Build(["--urls", "http://127.0.0.1:0", "--releases", Releases, "--Logging:LogLevel:Default=Warning"]);
        portal.StartAsync().GetAwaiter().GetResult();
        return portal.Urls.First() + "/api";
    }
}

/// <summary>Records progress as it is reported, on the reporting thread.</summary>
public sealed class ProgressRecorder(Action<ProgressReport>? onReport = null) : IProgress<ProgressReport>
{
    public List<ProgressReport> Reports { get; } = [];

    public void Report(ProgressReport value)
    {
        lock (Reports) Reports.Add(value);
        onReport?.Invoke(value);
    }
}
