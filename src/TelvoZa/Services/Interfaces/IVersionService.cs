using TelvoZa.Models;

namespace TelvoZa.Services.Interfaces;

public interface IVersionService
{
    string GetCurrentPatcherVersion();
    string GetLocalVersion();
    Task<VersionResponse> GetRemoteVersionsAsync(CancellationToken cancellationToken = default);
    string ConvertToSemVer(string? version);
}
