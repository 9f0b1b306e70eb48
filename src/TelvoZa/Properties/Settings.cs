using System.Configuration;

namespace TelvoZa.Properties;

/// <summary>
/// The launcher's settings: user-scoped values persist per user, PortalUri comes from
/// ZaldaTo.dll.config.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// The portal's API base; sign-in, versions, release files and patch notes are requested under
    /// it, so pointing it elsewhere moves every request.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("https://api.game-portal.example/api")]
    public string PortalUri => (string)this[nameof(PortalUri)];

    /// <summary>"Production" or "GM Client".</summary>
    [UserScopedSetting]
    [DefaultSettingValue("Production")]
    public string ClientType
    {
        get => (string)this[nameof(ClientType)];
        set => this[nameof(ClientType)] = value;
    }

    /// <summary>Empty until a client update has finished cleanly.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LocalGameClientVersion
    {
        get => (string)this[nameof(LocalGameClientVersion)];
        set => this[nameof(LocalGameClientVersion)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool RememberMe
    {
        get => (bool)this[nameof(RememberMe)];
        set => this[nameof(RememberMe)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool AutoPatchOnLogin
    {
        get => (bool)this[nameof(AutoPatchOnLogin)];
        set => this[nameof(AutoPatchOnLogin)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SavedUsername
    {
        get => (string)this[nameof(SavedUsername)];
        set => this[nameof(SavedUsername)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SavedRefreshToken
    {
        get => (string)this[nameof(SavedRefreshToken)];
        set => this[nameof(SavedRefreshToken)] = value;
    }

    /// <summary>True until the settings of an older launcher version have been taken over.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool UpgradeRequired
    {
        get => (bool)this[nameof(UpgradeRequired)];
        set => this[nameof(UpgradeRequired)] = value;
    }

    public void UpgradeIfRequired()
    {
        if (!UpgradeRequired) return;
        // Upgrade copies the previous version's user.config values; the flag then stops it from
        // running again in this version.
        Upgrade();
        UpgradeRequired = false;
        Save();
    }
}
