using TelvoZa.Properties;

namespace TelvoZa.Services;

/// <summary>
/// The remembered login, kept in the user settings. Saving throws the settings' own exceptions
/// (ConfigurationErrorsException, IOException), which ErrorMessages.Login maps to SaveFailed.
/// </summary>
public static class SavedLogin
{
    public static string Username => Settings.Default.SavedUsername;

    public static string? LoadRefreshToken()
    {
        string token = Settings.Default.SavedRefreshToken;
        return string.IsNullOrEmpty(token) ? null : token;
    }

    /// <summary>
    /// Without "remember me" nothing of the login is kept, and an earlier saved login is dropped.
    /// </summary>
    public static void Save(string username, string? refreshToken, bool rememberMe)
    {
        Settings.Default.RememberMe = rememberMe;
        Settings.Default.SavedUsername = rememberMe ? username : string.Empty;
        Settings.Default.SavedRefreshToken = rememberMe ? refreshToken ?? string.Empty : string.Empty;
        Settings.Default.Save();
    }

    /// <summary>
    /// Replaces the saved token with the one a refresh issued; a login that was not remembered
    /// stays unsaved.
    /// </summary>
    public static void RotateRefreshToken(string? refreshToken)
    {
        if (LoadRefreshToken() is null) return;
        Settings.Default.SavedRefreshToken = refreshToken ?? string.Empty;
        Settings.Default.Save();
    }

    public static void Clear()
    {
        Settings.Default.RememberMe = false;
        Settings.Default.SavedUsername = string.Empty;
        Settings.Default.SavedRefreshToken = string.Empty;
        Settings.Default.Save();
    }
}
