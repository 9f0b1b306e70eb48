using TelvoZa.Models;
using TelvoZa.Services;
using TelvoZa.Services.Exceptions;
using TelvoZa.Services.Interfaces;
using Xunit;

namespace ZaldaTo.Tests;

public class AuthServiceTests
{
    private static async Task<(bool Success, string? Message)> SignIn(IAuthService auth, string username, string password, bool rememberMe = false)
    {
        (bool, string?) outcome = default;
        Action<bool, Exception?> handler = (success, ex) => outcome = (success, ex is null ? null : ErrorMessages.Login(ex));
        auth.LoginCompleted += handler;
        await auth.LoginAsync(new LoginRequest { Username = username, Password = password, RememberMe = rememberMe });
        auth.LoginCompleted -= handler;
        return outcome;
    }

    [Fact]
    public async Task SignIn_starts_a_session_and_remembers_it()
    {
        using var launcher = new TestLauncher();
        var auth = launcher.Auth;

        var (success, _) = await SignIn(auth, "player", "player-pass", rememberMe: true);

        Assert.True(success);
        Assert.True(auth.IsLoggedIn);
        Assert.False(auth.IsGM);
        Assert.Equal("player", auth.Username);
        Assert.Equal(3, auth.StartupMenuProfileId);
        Assert.Equal(auth.RefreshToken, SavedLogin.LoadRefreshToken());
        Assert.Equal("player", SavedLogin.Username);
    }

    [Fact]
    public async Task SignIn_failures_give_their_messages_and_a_game_master_is_recognised()
    {
        using var launcher = new TestLauncher();
        var auth = launcher.Auth;

        Assert.Equal((false, ErrorMessages.Login(LoginFailure.Required)), await SignIn(auth, "player", " "));
        Assert.Equal((false, ErrorMessages.Login(LoginFailure.InvalidCredentials)), await SignIn(auth, "player", "wrong"));
        Assert.Equal((false, ErrorMessages.Login(LoginFailure.Banned)), await SignIn(auth, "banned", "banned-pass"));
        Assert.False(auth.IsLoggedIn);

        Assert.True((await SignIn(auth, "gamemaster", "gm-pass")).Success);
        Assert.True(auth.IsGM);
        // Without "remember me" nothing is kept for the next start.
        Assert.Null(SavedLogin.LoadRefreshToken());
    }

    [Fact]
    public async Task A_saved_login_is_restored_at_start_with_a_new_token()
    {
        using var launcher = new TestLauncher();
        await SignIn(launcher.Auth, "player", "player-pass", rememberMe: true);
        string saved = SavedLogin.LoadRefreshToken()!;

        // As App does at start: a new service given the saved token.
        var restored = launcher.NewAuthService();
        restored.RefreshToken = SavedLogin.LoadRefreshToken();
        await restored.AttemptRefreshAsync();

        Assert.True(restored.IsLoggedIn);
        Assert.Equal("player", restored.Username);
        Assert.NotEqual(saved, restored.RefreshToken);
        Assert.Equal(restored.RefreshToken, SavedLogin.LoadRefreshToken());
    }

    [Fact]
    public async Task A_refused_refresh_ends_the_session_and_forgets_the_saved_login()
    {
        using var launcher = new TestLauncher();
        await SignIn(launcher.Auth, "player", "player-pass", rememberMe: true);
        var restored = launcher.NewAuthService();
        Exception? failure = null;
        restored.LoginCompleted += (_, ex) => failure = ex;
        restored.RefreshToken = "not-a-token-the-portal-issued";

        await restored.AttemptRefreshAsync();

        Assert.False(restored.IsLoggedIn);
        Assert.Null(restored.RefreshToken);
        Assert.Null(SavedLogin.LoadRefreshToken());
        Assert.Equal(ErrorMessages.Login(LoginFailure.Expired), ErrorMessages.Login(failure!));
    }

    [Fact]
    public async Task Logout_ends_the_session_and_revokes_its_token()
    {
        using var launcher = new TestLauncher();
        var auth = launcher.Auth;
        await SignIn(auth, "player", "player-pass", rememberMe: true);
        string token = auth.RefreshToken!;

        await auth.LogoutAsync();

        Assert.False(auth.IsLoggedIn);
        Assert.Null(SavedLogin.LoadRefreshToken());
        var other = launcher.NewAuthService();
        other.RefreshToken = token;
        await other.AttemptRefreshAsync();
        Assert.False(other.IsLoggedIn);
    }
}
