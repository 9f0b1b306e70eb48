using TelvoZa.Models;

namespace TelvoZa.Services.Interfaces;

public interface IAuthService
{
    string Username { get; }
    string? RefreshToken { get; set; }
    string? Jwt { get; set; }
    bool IsLoggedIn { get; }
    bool IsGM { get; set; }
    int? StartupMenuProfileId { get; }

    event Action<bool, Exception?>? LoginCompleted;

    Task LoginAsync(LoginRequest loginRequest);
    Task AttemptRefreshAsync();
    Task LogoutAsync();
}
