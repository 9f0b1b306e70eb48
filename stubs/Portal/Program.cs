// Stand-in for the game's portal, which can't be had here: a small ASP.NET Core app on 127.0.0.1
// that signs players in from accounts.json, serves the patcher and client releases laid out in the
// folder given as --releases, and the patch notes of patchnotes.json, at the addresses the launcher
// asks for under its PortalUri setting.
//   dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 --releases <folder>
// Release folder layout: patcher/<version>/<files> and client/<client type>/<version>/<files>.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

PortalHost.Build(args).Run();

public record Account(string username, string password, int result, int menuProfileId);

public static class PortalHost
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        string releases = Path.GetFullPath(app.Configuration["releases"] ?? "releases");
        string accountsPath = app.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
        string patchNotesPath = app.Configuration["patchnotes"] ?? Path.Combine(AppContext.BaseDirectory, "patchnotes.json");
        var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsPath))!;
        // Refresh token -> account. A JWT here is an opaque token valid while its refresh token is.
        var sessions = new ConcurrentDictionary<string, Account>();

        object Issue(Account account, string? oldToken = null)
        {
            if (oldToken != null) sessions.TryRemove(oldToken, out _);
            string refreshToken = NewToken();
            sessions[refreshToken] = account;
            return new { message = "OK", account.result, refreshToken, jwt = NewToken(), account.menuProfileId };
        }

        var api = app.MapGroup("/api");
        api.MapPost("/login", (HttpRequest request) =>
        {
            var form = request.Form;
            var account = accounts.FirstOrDefault(a => a.username.Equals(form["Username"], StringComparison.OrdinalIgnoreCase));
            if (account == null || account.password != form["Password"])
                return Results.Json(new { message = "Invalid username or password", result = 15 });
            // Result codes other than 0 (player) and 99 (game master) refuse the account, such as
            // 18 for a banned one.
            if (account.result is not (0 or 99))
                return Results.Json(new { message = "Login refused", account.result });
            return Results.Json(Issue(account));
        }).DisableAntiforgery();
        api.MapPost("/refresh", (HttpRequest request) =>
        {
            string token = request.Form["token"].ToString();
            return sessions.TryGetValue(token, out var account)
                ? Results.Json(Issue(account, token))
                : Results.Unauthorized();
        }).DisableAntiforgery();
        api.MapPost("/logout", (HttpRequest request) =>
        {
            sessions.TryRemove(request.Form["token"].ToString(), out _);
            return Results.Json(new { message = "OK" });
        }).DisableAntiforgery();

        api.MapGet("/versions", (string? clientType) => Results.Json(new
        {
            PatcherVersion = Versions(Path.Combine(releases, "patcher")),
            LatestVersion = Versions(Path.Combine(releases, "client", clientType ?? "Production"))
        }));
        api.MapGet("/patcher/{version}/manifest", (string version) =>
            Manifest(Path.Combine(releases, "patcher", version), isPatcher: true));
        api.MapMethods("/patcher/{version}/files/{**path}", ["GET", "HEAD"], (string version, string path) =>
            ReleaseFile(Path.Combine(releases, "patcher", version), path));
        api.MapGet("/client/{clientType}/{version}/manifest", (string clientType, string version) =>
            Manifest(Path.Combine(releases, "client", clientType, version), isPatcher: false));
        api.MapMethods("/client/{clientType}/{version}/files/{**path}", ["GET", "HEAD"], (string clientType, string version, string path) =>
            ReleaseFile(Path.Combine(releases, "client", clientType, version), path));
        api.MapGet("/patchnotes", () => Results.Text(File.ReadAllText(patchNotesPath), "application/json"));
        return app;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The release folders' names that are versions, newest first.</summary>
    private static List<string> Versions(string folder) => !Directory.Exists(folder)
        ? []
        : Directory.GetDirectories(folder).Select(path => new DirectoryInfo(path).Name)
            .Where(name => Version.TryParse(name, out _))
            .OrderByDescending(Version.Parse).ToList();

    /// <summary>
    /// "path: sha256" of every file of the release; a patcher list leaves out the lists themselves
    /// and anything under Client/.
    /// </summary>
    private static IResult Manifest(string folder, bool isPatcher)
    {
        if (!Directory.Exists(folder)) return Results.NotFound();
        var lines = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => (File: file, Name: Path.GetRelativePath(folder, file).Replace('\\', '/')))
            .Where(entry => entry.Name is not ("patcher_manifest.txt" or "client_manifest.txt") &&
                            !(isPatcher && entry.Name.StartsWith("Client/", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(entry => entry.Name, StringComparer.Ordinal)
            .Select(entry => $"{entry.Name}: {Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(entry.File)))}");
        return Results.Text(string.Join('\n', lines) + "\n");
    }

    private static IResult ReleaseFile(string folder, string path)
    {
        string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        string file = Path.GetFullPath(Path.Combine(root, path));
        return file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file)
            ? Results.File(file, "application/octet-stream")
            : Results.NotFound();
    }
}
