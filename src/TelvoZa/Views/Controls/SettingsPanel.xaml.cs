/*
 * Code-behind for the launcher's settings overlay. It persists the auto-patch option and the
 * chosen client type. It also offers uninstall, settings reset, cache clearing and folder
 * shortcuts, all built on an IFileManager and an IAuthService that the host must inject through
 * the setters before these actions work. Results and progress are not handled here: the panel
 * reports them outward through its events. DeletionInProgressChanged(true) is always paired with a
 * later false, and ClientTypeChanged leaves the actual switch to whoever listens. A guard flag
 * keeps programmatic selection changes from being treated as user choices.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TelvoZa.Services;
using TelvoZa.Services.Exceptions;
using TelvoZa.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace TelvoZa.Views.Controls;

/// <summary>
/// Interaction logic for SettingsPanel.xaml
/// </summary>
public partial class SettingsPanel: UserControl
{
    private IFileManager? _fileManager;
    private IAuthService? _authService;
    /// <summary>
    /// True while the code itself changes ClientSelect, so the SelectionChanged handler ignores
    /// that change instead of prompting.
    /// </summary>
    private bool _updatingClientSelection;

    public event Action<string, Exception?>? UpdateStatus;
    public event Action<string>? ClientTypeChanged;
    public event Action? SettingsPanelClosed;
    public event Action<bool>? DeletionInProgressChanged;
    public event Action? ClientFilesChanged;
    private static readonly ILogger _logger = Configuration.LogProvider.CreateLogger(typeof(SettingsPanel).FullName);
    /// <summary>
    /// Names handed to ResetLocalDataAsync when settings are reset. It includes local.db and
    /// content_cache, the same entries the cache-clearing action looks for.
    /// </summary>
    private static readonly string[] ProtectedSettingsPaths =
    [
        "Captures",
        "journalData.json",
        "mapData.json",
        "Player.log",
        "Player-prev.log",
        "launcher.log",
        "updater.log",
        "logs",
        "local.db",
        "content_cache",
    ];
    private const string ClientFolderName = "Client";
    private const string GmClientType = "GM Client";
    private const string ProductionClientType = "Production";

    public SettingsPanel()
    {
        InitializeComponent();

        // Initial values are set before the handlers are attached, so loading them does not
        // trigger a save or a confirmation prompt.
        AutoPatchCheckBox.IsChecked = Properties.Settings.Default.AutoPatchOnLogin;
        SetClientSelection(Properties.Settings.Default.ClientType);

        AutoPatchCheckBox.Checked += AutoPatchCheckBox_Changed;
        AutoPatchCheckBox.Unchecked += AutoPatchCheckBox_Changed;
        ClientSelect.SelectionChanged += ClientSelect_SelectionChanged;
        KeyDown += SettingsPanel_KeyDown;

        // Lets the panel take keyboard focus, which OpenSettingsPanel requests so Enter can close
        // it.
        this.Focusable = true;
    }

    private void AutoPatchCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        Properties.Settings.Default.AutoPatchOnLogin =
            AutoPatchCheckBox.IsChecked ?? false;
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Compares the picked item's text with the stored setting; the text falls back to Production
    /// when the item has no content. On Yes it only raises ClientTypeChanged and does not write the
    /// setting itself. On No it restores the combo box to the stored type without prompting again.
    /// </summary>
    private void ClientSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingClientSelection)
        {
            return;
        }

        if (ClientSelect.SelectedItem is ComboBoxItem selectedItem)
        {
            var newType = selectedItem.Content?.ToString() ?? ProductionClientType;
            var currentType = Properties.Settings.Default.ClientType;

            if (newType != currentType)
            {
                var result = MessageBox.Show(
                    $"Switching to {newType} will clear your existing {currentType} files and download the new client type. Continue?",
                    "Confirm Client Type Change",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );

                if (result == MessageBoxResult.Yes)
                {
                    ClientTypeChanged?.Invoke(newType);
                }
                else
                {
                    RevertClientSelection(currentType);
                }
            }
        }
    }

    public void SetAuthService(IAuthService authService)
    {
        _authService = authService;
    }

    public void SetFileManager(IFileManager fileManager)
    {
        _fileManager = fileManager;
    }

    /// <summary>
    /// The uninstall flag enables all three deletion buttons together; client selection is enabled
    /// separately.
    /// </summary>
    public void SetFileActionsEnabled(bool canUninstall, bool canSelectClient)
    {
        UninstallButton.IsEnabled = canUninstall;
        ClearSettingsButton.IsEnabled = canUninstall;
        ClearCacheButton.IsEnabled = canUninstall;
        ClientSelect.IsEnabled = canSelectClient;
    }

    /// <summary>
    /// Raises ClientFilesChanged and DeletionInProgressChanged(false) in finally only when deletion
    /// actually began. Cancelled or unavailable paths therefore never send the closing events.
    /// </summary>
    private void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        var deletionStarted = false;
        try
        {
            var clientDirectoryPath = GetClientDirectoryPath();
            if (clientDirectoryPath == null)
            {
                ShowFileManagerUnavailable("uninstall the game client");
                return;
            }

            var result = MessageBox.Show(
                "Are you sure you want to uninstall the game client? All local files will be deleted.",
                "Confirm Uninstall",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result == MessageBoxResult.Yes)
            {
                deletionStarted = true;
                DeletionInProgressChanged?.Invoke(true);
                // The stored client version is reset and saved before any file is deleted, so it
                // is already "0.0.0" even if deletion throws partway.
                Properties.Settings.Default.LocalGameClientVersion = "0.0.0";
                Properties.Settings.Default.Save();
                _fileManager!.DeleteAllFilesInDirectory(clientDirectoryPath);

                MessageBox.Show(
                    "Game client has been successfully uninstalled.",
                    "Uninstall Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                UpdateStatus?.Invoke("Game client uninstalled successfully", null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during uninstall process.");
            ShowSettingsFailure("remove all game files", ex);
        }
        finally
        {
            if (deletionStarted)
            {
                ClientFilesChanged?.Invoke();
                DeletionInProgressChanged?.Invoke(false);
            }
        }
    }

    private void OpenGameDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        string? clientDirectoryPath = null;
        try
        {
            clientDirectoryPath = GetClientDirectoryPath();
            if (clientDirectoryPath == null)
            {
                ShowFileManagerUnavailable("open the game directory");
                return;
            }

            // A missing folder is created first, so Explorer opens an empty folder rather than
            // failing on a nonexistent path.
            if (!Directory.Exists(clientDirectoryPath))
            {
                Directory.CreateDirectory(clientDirectoryPath);
            }

            Process.Start("explorer.exe", clientDirectoryPath);
            UpdateStatus?.Invoke("Opened game directory", null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening game directory.");
            ShowFolderFailure("game", clientDirectoryPath, ex);
        }
    }

    private void OpenSettingsDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        string? settingsDirectory = null;
        try
        {
            settingsDirectory = _fileManager?.GetGameDataPath();
            if (string.IsNullOrWhiteSpace(settingsDirectory))
            {
                ShowFileManagerUnavailable("open the settings directory");
                return;
            }

            if (!Directory.Exists(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
            }

            Process.Start("explorer.exe", settingsDirectory);
            UpdateStatus?.Invoke("Opened settings directory", null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening settings directory.");
            ShowFolderFailure("game settings", settingsDirectory, ex);
        }
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty log path is turned into an exception so it reaches the same failure dialog
            // as a failed launch.
            if (string.IsNullOrWhiteSpace(Configuration.LogFactory.LogDirectory))
            {
                throw new InvalidOperationException("The log directory is unavailable.");
            }

            // With shell execute on, starting a directory path opens it in the default file
            // browser.
            var processInfo = new ProcessStartInfo
            {
                FileName = Configuration.LogFactory.LogDirectory,
                UseShellExecute = true
            };
            Process.Start(processInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open the log directory.");
            ShowFolderFailure("log", Configuration.LogFactory.LogDirectory, ex);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseSettingsPanel();
    }

    private void SettingsPanel_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CloseSettingsPanel();
            e.Handled = true;
        }
    }

    public void OpenSettingsPanel()
    {
        // The client choice section shows for GMs, and for any signed-in user whose stored type is
        // the GM client, so that user can still switch back. Only a GM can pick the GM entry at
        // index 1.
        if (IsCurrentUserGm() ||
            ((_authService?.IsLoggedIn ?? false) && Properties.Settings.Default.ClientType == GmClientType))
        {
            ClientDownload.Visibility = Visibility.Visible;
            SetClientSelection(Properties.Settings.Default.ClientType);
            ((ComboBoxItem)ClientSelect.Items[1]).IsEnabled = IsCurrentUserGm();
        }
        else
        {
            ClientDownload.Visibility = Visibility.Collapsed;
        }

        this.Visibility = Visibility.Visible;
        this.Focus();
    }

    public void CloseSettingsPanel()
    {
        this.Visibility = Visibility.Collapsed;
        SettingsPanelClosed?.Invoke();
    }

    /// <summary>
    /// Asks for confirmation, then awaits the reset with the button disabled. A returned exception
    /// is shown as a failure, while a thrown one is caught below. The returns inside the try still
    /// run the finally that re-enables the button.
    /// </summary>
    private async void ClearSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var deletionStarted = false;
        try
        {
            var gameDataPath = _fileManager?.GetGameDataPath();
            if (string.IsNullOrWhiteSpace(gameDataPath))
            {
                ShowFileManagerUnavailable("reset local data");
                return;
            }

            if (!Directory.Exists(gameDataPath))
            {
                MessageBox.Show(
                    "There are no saved game settings to reset.",
                    "Clear Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            var result = MessageBox.Show(
                "This will reset your game settings back to their default settings. This cannot be undone.\n\n" +
                "Are you sure?",
                "Reset Local Data",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result == MessageBoxResult.Yes)
            {
                ClearSettingsButton.IsEnabled = false;
                deletionStarted = true;
                DeletionInProgressChanged?.Invoke(true);
                UpdateStatus?.Invoke("Resetting game settings to default values, please wait...", null);

                var resetException = await _fileManager!.ResetLocalDataAsync(ProtectedSettingsPaths);
                if (resetException != null)
                {
                    _logger.LogError(resetException, "Some game settings could not be reset.");
                    ShowSettingsFailure("reset all game settings", resetException);
                    return;
                }

                MessageBox.Show(
                    "Game settings have been reset to their default values.",
                    "Reset Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                UpdateStatus?.Invoke("Game settings have been reset to their default values.", null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting game settings.");
            ShowSettingsFailure("reset all game settings", ex);
        }
        finally
        {
            if (deletionStarted)
            {
                ClearSettingsButton.IsEnabled = true;
                DeletionInProgressChanged?.Invoke(false);
            }
        }
    }

    private async void ClearCacheButton_Click(object sender, RoutedEventArgs e)
    {
        var deletionStarted = false;
        try
        {
            var gameDataPath = _fileManager?.GetGameDataPath();
            if (string.IsNullOrWhiteSpace(gameDataPath))
            {
                ShowFileManagerUnavailable("clear cache");
                return;
            }

            var databasePath = Path.Combine(gameDataPath, "local.db");
            var contentCachePath = Path.Combine(gameDataPath, "content_cache");

            // Skips the operation when neither the database file nor the cache folder exists.
            // Unlike reset and uninstall, clearing starts without a confirmation prompt.
            if (!File.Exists(databasePath) && !Directory.Exists(contentCachePath))
            {
                MessageBox.Show(
                    "There are no temporary game files to clear.",
                    "Clear Cache",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            ClearCacheButton.IsEnabled = false;
            deletionStarted = true;
            DeletionInProgressChanged?.Invoke(true);
            UpdateStatus?.Invoke("Deleting cache files, please wait...", null);
            var (filesCleared, clearException, clearDetails) = await _fileManager!.ClearCacheAsync();

            if (clearException != null)
            {
                _logger.LogWarning(clearException, "Some cache files could not be removed. {Details}", clearDetails);
                ShowSettingsFailure("remove all temporary game files", clearException);
                return;
            }

            // A successful run that reports zero cleared files shows no message and no status
            // update.
            if (filesCleared > 0)
            {
                MessageBox.Show(
                    "Cache files have been cleared successfully.",
                    "Cache Cleared",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                UpdateStatus?.Invoke("Cache cleared successfully", null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing cache.");
            ShowSettingsFailure("remove all temporary game files", ex);
        }
        finally
        {
            if (deletionStarted)
            {
                ClearCacheButton.IsEnabled = true;
                DeletionInProgressChanged?.Invoke(false);
            }
        }
    }

    private bool IsCurrentUserGm()
    {
        // Reaching IsGM only after IsLoggedIn is true relies on the ?. check having already ruled
        // out a null service.
        return (_authService?.IsLoggedIn ?? false) && _authService.IsGM;
    }

    private void SetClientSelection(string clientType)
    {
        _updatingClientSelection = true;
        try
        {
            // Index 1 is the GM client and index 0 Production; any other stored value, including
            // an unknown one, selects Production.
            ClientSelect.SelectedIndex = clientType == GmClientType ? 1 : 0;
        }
        finally
        {
            _updatingClientSelection = false;
        }
    }

    private void RevertClientSelection(string clientType)
    {
        SetClientSelection(clientType);
    }

    private string? GetClientDirectoryPath()
    {
        // Null when no file manager has been injected; otherwise the Client subfolder of its
        // install path.
        return _fileManager == null ? null : Path.Combine(_fileManager.installPath, ClientFolderName);
    }

    private void ShowFileManagerUnavailable(string action)
    {
        var message = $"The launcher couldn't prepare to {action}. Close and reopen it, then try again.";
        MessageBox.Show(
            message,
            "Launcher Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error
        );
        UpdateStatus?.Invoke(message, null);
    }

    /// <summary>
    /// Shows the same text in the dialog and the status event, and passes the exception only to the
    /// event.
    /// </summary>
    private void ShowSettingsFailure(string operation, Exception exception)
    {
        var message = ErrorMessages.SettingsFailure(operation, exception);
        MessageBox.Show(
            message,
            "Couldn't finish this step",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        UpdateStatus?.Invoke(message, exception);
    }

    /// <summary>
    /// The path may be null when the failure happened before it was resolved.
    /// </summary>
    private void ShowFolderFailure(string folder, string? path, Exception exception)
    {
        var message = ErrorMessages.OpenFolder(folder, path);
        MessageBox.Show(
            message,
            "Couldn't open folder",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        UpdateStatus?.Invoke(message, exception);
    }
}
