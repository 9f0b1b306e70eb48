using System.Net.Http;
using System.Net.Http.Json;
using TelvoZa.Configuration;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services.Interfaces;

namespace TelvoZa.Services;

public class PatchNotesService : IPatchNotesService
{
    private readonly HttpClient _httpClient;

    public PatchNotesService(IHttpClientFactory httpFactory)
    {
        _httpClient = httpFactory.CreateClient(HttpClientRegistration.ClientName);
    }

    public async Task<List<PatchNoteData>> FetchPatchNotesAsync() =>
        await _httpClient.GetFromJsonAsync<List<PatchNoteData>>($"{Settings.Default.PortalUri}/patchnotes") ?? [];
}
