using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using TelvoZa.Configuration;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services.Interfaces;

namespace TelvoZa.Services;

public class VersionService : IVersionService
{
    private readonly HttpClient _httpClient;

    public VersionService(IHttpClientFactory httpFactory)
    {
        _httpClient = httpFactory.CreateClient(HttpClientRegistration.ClientName);
    }

    /// <summary>The running launcher's own version, in the major.minor.patch form.</summary>
    public string GetCurrentPatcherVersion() =>
        typeof(VersionService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The client version stored after the last clean client update; empty before one.</summary>
    public string GetLocalVersion() => Settings.Default.LocalGameClientVersion;

    /// <summary>
    /// The releases on offer for the selected client type, newest first.
    /// </summary>
    public async Task<VersionResponse> GetRemoteVersionsAsync(CancellationToken cancellationToken = default)
    {
        string uri = $"{Settings.Default.PortalUri}/versions?clientType={Uri.EscapeDataString(Settings.Default.ClientType)}";
        return await _httpClient.GetFromJsonAsync<VersionResponse>(uri, cancellationToken)
               ?? throw new InvalidDataException("The version list from the server is empty.");
    }

    /// <summary>
    /// Keeps the first three numbers of a version such as "v1.4" or "1.4.2.7", padding missing ones
    /// with zero: "v1.4" gives "1.4.0". A missing version gives "0.0.0".
    /// </summary>
    public string ConvertToSemVer(string? version)
    {
        var numbers = Regex.Matches(version ?? string.Empty, @"\d+").Select(match => int.Parse(match.Value)).Take(3).ToList();
        while (numbers.Count < 3) numbers.Add(0);
        return string.Join('.', numbers);
    }
}
