/*
 * Runs the launcher's main window: sign-in, patch notes, settings and one Play button whose label
 * and click handler follow the current update state. The constructor wires the injected services
 * to the child panels, then either completes a restored login or shows the signed-out update
 * state. Update checks, downloads, repairs and client switches all go through
 * RunFileOperationAsync. It chains each operation after the previous one, owns a cancellation
 * source, and lets only the current operation report progress. ProcessUpdateStatus turns the
 * latest CheckForUpdatesResult into one Play action, and RefreshFileActions recomputes button
 * labels and enabled states from shared flags. Failures become PatchException values shown on the
 * progress bar, with a retry handler bound to Play.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoZa.Models;
using TelvoZa.Services.Exceptions;
using TelvoZa.Services.Interfaces;
using TelvoZa.Services;
using TelvoZa.Views.Controls;
using Calnofen.Updating;
using System.Windows.Controls;
namespace TelvoZa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned once in the constructor from the injected values; the null-forgiving
        /// initializer only satisfies nullable analysis.
        /// </summary>
        private IAuthService _authService = null!;
        private IPatchManager _patchManager = null!;
        private IFileManager _fileManager = null!;
        private IVersionService _versionService = null!;
        /// <summary>
        /// Latest update-check result. Null means no result is available, which ProcessUpdateStatus
        /// shows as a network error with a Retry action. It is replaced after each successful check
        /// and changed in place by client switching and by file changes made from settings.
        /// </summary>
        private CheckForUpdatesResult? _updateStatus;
        /// <summary>
        /// Set just before LaunchGame, and cleared when launching fails or validation fails.
        /// PlayButton_Click ignores clicks while it is true.
        /// </summary>
        private bool _isGameLaunching = false; // Prevent multiple game launch attempts
        /// <summary>
        /// Completes when the most recent file operation has finished its cleanup. Each new
        /// operation awaits it before running, and logout awaits it before clearing credentials.
        /// </summary>
        private Task _fileOperationTask = Task.CompletedTask;
        /// <summary>
        /// Non-null only while a file operation is current. Reference comparison against this field
        /// tells callbacks and cleanup whether they still belong to the operation that created
        /// them.
        /// </summary>
        private CancellationTokenSource? _fileOperationCancellation;
        private bool _isSwitchingClient;
        private bool _isLoggingOut;
        private bool _deletionInProgress;
        /// <summary>
        /// Label shown on Play whenever no cancellable download is running; RefreshFileActions
        /// applies it.
        /// </summary>
        private string _playActionContent = "Play";
        private bool _playActionAvailable;
        /// <summary>
        /// Set from RunFileOperationAsync's argument, and cleared in RunUpdateAsync as soon as
        /// UpdateAsync returns. Cancelling is therefore offered only during the download phase.
        /// </summary>
        private bool _canCancelDownload; // Cancel before file verification/extraction begins.
        /// <summary>
        /// Last retry handler attached to PlayButton.Click. It is kept so ClearPlayHandlers can
        /// detach lambdas, such as the client-switch retry, that have no method name to remove.
        /// </summary>
        private RoutedEventHandler? _retryHandler;
        private bool _fetchingPatchNotes;
        /// <summary>
        /// Set in OnClosed. Async continuations check it so they stop touching panels once the
        /// window is gone.
        /// </summary>
        private bool _isClosed;
        private readonly ILogger<MainWindow> _logger;
        /// <summary>
        /// Delegates to the main constructor with no services and a logger that discards output.
        /// </summary>
        public MainWindow() : this(null, null, null, null, null, NullLogger<MainWindow>.Instance)
        {
        }

        /// <summary>
        /// Order matters here: InitializeComponent must run first so the named panels exist before
        /// events are attached. Patch notes start loading without being awaited, so the window
        /// appears while they load. With a restored session, OnLoginSuccess shows the panels and
        /// update state; otherwise ShowMainPanels and ProcessUpdateStatus do it directly.
        /// </summary>
        public MainWindow(IAuthService? authService, IFileManager? fileManager, IVersionService? versionService, IPatchManager? patchManager, CheckForUpdatesResult? updateStatus, ILogger<MainWindow> logger)
        {
            _logger = logger;

            try
            {
                InitializeComponent();
                _authService = authService;
                _fileManager = fileManager;
                _versionService = versionService;
                _patchManager = patchManager;
                _updateStatus = updateStatus;
                // Check if updateStatus is null
                if (_updateStatus == null)
                {
                    // A null status is not fatal; ProcessUpdateStatus later turns it into a Retry
                    // action.
                    _logger.LogWarning("Update status is null, unable to process updates.");
				}

				// Connect LoginPanel to services and subscribe to events
				LoginPanel.SetAuthService(_authService);
				LoginPanel.LoginSuccess += OnLoginSuccess;
				LoginPanel.ActivityChanged += UpdateActivityCube;

				_patchManager.PatchNotesFetched += UpdatePatchNotesWpf;
				PatchNotesPanel.RetryRequested += OnPatchNotesRetryRequested;
				PatchNotesPanel.LoadingChanged += UpdateActivityCube;
				SignedInLogo.SetAnchor(RootGrid);
				PatchNotesPanel.MinimizedChanged += UpdateBadgePosition;
				PatcherVersion.Text = _versionService.GetCurrentPatcherVersion();
				// Discarded task: LoadPatchNotesAsync catches and logs its own failures.
				_ = LoadPatchNotesAsync();

				// Connect SettingsPanel to services and subscribe to events
				SettingsPanel.SetAuthService(_authService);
				SettingsPanel.SetFileManager(_fileManager);
				SettingsPanel.SettingsPanelClosed += OnSettingsPanelClosed;
				SettingsPanel.ClientTypeChanged += OnClientTypeChanged;
				SettingsPanel.DeletionInProgressChanged += OnDeletionInProgressChanged;
				SettingsPanel.ClientFilesChanged += OnClientFilesChanged;

				if (_authService.IsLoggedIn)
				{
					// A signed-in session takes the same path as a fresh login, including optional
					// auto-patching.
					OnLoginSuccess();
				}
				else
				{
					ShowMainPanels();
					ProcessUpdateStatus();
				}
			}
			catch (Exception ex)
			{
				// Wiring failures are logged and rethrown, so the caller sees that the window
				// could not be built.
				_logger.LogError(ex, "MainWindow construction failed.");
				throw;
			}
		}
		/// <summary>
		/// The borderless window is clipped to a rounded rectangle that follows its size.
		/// </summary>
		private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Corner radius is 12 on both axes. Rebuilding the figures on each size change keeps
			// the clip matched to the new bounds.
			WindowClip.Figures = PathGeometry.CreateFromGeometry(
				new RectangleGeometry(new Rect(e.NewSize), 12, 12)).Figures;
		}
		private void UpdateBadgePosition()
		{
			// Badge switches to its compact form while the patch notes panel is minimized.
			SignedInLogo.IsCompact = PatchNotesPanel.IsMinimized;
		}
		private void ShowMainPanels()
		{
			// Shows either the login panel or the signed-in badge and logout button, and always
			// shows notes, progress and Play. With username "abc" the label reads "Logged in as
			// abc"; with a blank username it reads "Logged in".
			var isLoggedIn = _authService.IsLoggedIn;
			LoginPanel.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
			SignedInLogo.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
			LogoutButton.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
			LoggedInAs.Text = !isLoggedIn
				? string.Empty
				: string.IsNullOrWhiteSpace(_authService.Username)
					? "Logged in"
					: $"Logged in as {_authService.Username}";
			LoggedInAs.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
			PatchNotesPanel.Visibility = Visibility.Visible;
			ProgressBarPanel.Visibility = Visibility.Visible;
			PlayButton.Visibility = Visibility.Visible;
			RefreshFileActions();
		}
		private void OnLoginSuccess()
		{
			// Ignores login callbacks that arrive after the window closed.
			if (_isClosed) return;

			ShowMainPanels();
			ProcessUpdateStatus();
			// With AutoPatchOnLogin on, a required patcher update wins over a client update. A
			// client update starts only when the selected client may be used (a GM client needs GM
			// rights). PlayButton is passed as sender to mirror a real click.
			if (Properties.Settings.Default.AutoPatchOnLogin && _updateStatus != null)
			{
				if (_updateStatus.PatcherUpdateRequired)
				{
					UpdatePatcher_Click(PlayButton, new RoutedEventArgs());
				}
				else if (_updateStatus.GameClientUpdateRequired && CanUseSelectedClient)
				{
					UpdateGameClient_Click(PlayButton, new RoutedEventArgs());
				}
			}
		}

		public void ShowLoginNotice(string message)
		{
			// Shows the notice under the login form, with the support advice as its tooltip.
			LoginPanel.StatusMessage.Text = message;
			LoginPanel.StatusMessage.ToolTip =
				ErrorMessages.SupportAdvice;
			LoginPanel.StatusMessageBorder.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Example: version "1.2.3", token "t" and profile 5 give --patcherVersion "1.2.3"
		/// --refresh-token "t" --menu-profile-id 5. With a null profile, the last flag is left off.
		/// </summary>
		internal static string BuildClientArguments(
			string patcherVersion,
			string refreshToken,
			int? menuProfileId)
		{
			var arguments = $"--patcherVersion \"{patcherVersion}\" --refresh-token \"{refreshToken}\"";
			if (menuProfileId is int profileId)
			{
				arguments += $" --menu-profile-id {profileId}";
			}
			return arguments;
		}

		public void LaunchGame()
		{
			// Returns silently when signed out or when the selected client is not allowed.
			if (!_authService.IsLoggedIn || !CanUseSelectedClient)
			{
				return;
			}

			try
			{
				// Client runs from the Client folder under the install path, with that folder as
				// its working directory.
				var executablePath = Path.Combine(_fileManager.installPath, "Client", _fileManager.GetGameExecutableName());
				var arguments = BuildClientArguments(
					_updateStatus.LocalPatcherVersion!,
					_authService.RefreshToken ?? string.Empty,
					_authService.StartupMenuProfileId);
				var startInfo = new ProcessStartInfo
				{
					FileName = executablePath,
					Arguments = arguments,
					WorkingDirectory = Path.GetDirectoryName(executablePath)
				};
				_logger.LogInformation(
					"Launching verified game client. Executable={Executable} GameVersion={GameVersion}",
					executablePath,
					_updateStatus.RemoteGameClientVersion);
				// A null result counts as failure, so the launcher does not shut down without a
				// started client.
				if (Process.Start(startInfo) == null)
				{
					throw new InvalidOperationException("The game process did not start.");
				}
				// The whole application ends once the client process has started.
				Application.Current.Shutdown();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to launch the game client.");
				// Resetting the flag lets a later Play click try again. The wrapped PatchException
				// reaches RunFileOperationAsync, which shows it with a Retry action.
				_isGameLaunching = false;
				throw new PatchException(
					PatchFailureCategory.Unknown,
					"The game could not start.",
					"Click Retry to check its files again.",
					cause: ex);
			}
		}

		private void MinimizeButton_Click(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			// Shutdown ends the application instead of only closing this window.
			Application.Current.Shutdown();
		}

		protected override void OnClosed(EventArgs e)
		{
			// Marked closed first, so callbacks raised during teardown see the flag and the
			// activity cube goes inactive. The panel events are then detached, and loading and any
			// running file operation are cancelled.
			_isClosed = true;
			UpdateActivityCube();
			LoginPanel.ActivityChanged -= UpdateActivityCube;
			PatchNotesPanel.LoadingChanged -= UpdateActivityCube;
			PatchNotesPanel.MinimizedChanged -= UpdateBadgePosition;
			_patchManager.PatchNotesFetched -= UpdatePatchNotesWpf;
			PatchNotesPanel.RetryRequested -= OnPatchNotesRetryRequested;
			PatchNotesPanel.CancelLoading();
			_fileOperationCancellation?.Cancel();
			base.OnClosed(e);
		}
		private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove lets the borderless window be moved by dragging this grid.
			this.DragMove();
		}
		private async void LogoutButton_Click(object sender, RoutedEventArgs e)
		{
			// Guards against re-entry and against clicks after close.
			if (_isLoggingOut || _isClosed)
			{
				return;
			}

			_isLoggingOut = true;
			RefreshFileActions();
			try
			{
				// The current file operation is cancelled and awaited, so no download keeps
				// running after credentials are cleared.
				_fileOperationCancellation?.Cancel();
				// _fileOperationTask is a TaskCompletionSource task completed in
				// RunFileOperationAsync's finally block, so this await does not throw even when
				// that operation failed.
				await _fileOperationTask;

				try
				{
					await _authService.LogoutAsync();
				}
				catch (Exception ex)
				{
					// Remote revocation failures are only logged; local tokens, the GM flag and
					// the saved login are cleared regardless.
					_logger.LogWarning(ex, "Could not revoke the remote session during logout.");
				}
				_authService.Jwt = null;
				_authService.RefreshToken = null;
				_authService.IsGM = false;
				SavedLogin.Clear();
				LoginPanel.RememberMeCheckBox.IsChecked = false;
				SettingsPanel.Visibility = Visibility.Collapsed;
				// Re-renders the signed-out state, where update actions read "Login to Update" and
				// are unavailable.
				ShowMainPanels();
				ProcessUpdateStatus();
				LoginPanel.StatusMessage.Text = "You have been logged out successfully.";
				LoginPanel.LoginButton.IsEnabled = true;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to logout.");
			}
			finally
			{
				// Reset in finally, so a failed logout does not leave Logout and Play disabled.
				_isLoggingOut = false;
				RefreshFileActions();
			}
		}
		
		
		/// <summary>
		/// Serializes file work. Each call cancels the current operation, installs its own
		/// cancellation source and completion task, then waits for the previous task before running
		/// the action. Example: Update clicked during a check cancels the check's token, waits
		/// until the check's finally completes, then stops if it was superseded in turn.
		/// Non-cancellation errors on the current operation become a PatchException with a retry
		/// action.
		/// </summary>
		private async Task RunFileOperationAsync(
			Func<CancellationToken,IProgress<ProgressReport>,Task> action,
			string retryContent,
			RoutedEventHandler retryHandler,
			bool changingClient = false,
			bool canCancelDownload = false)
		{
			// No new file work during logout or after close.
			if (_isLoggingOut || _isClosed)
			{
				return;
			}

			var previousContent = _playActionContent;
			var previous = _fileOperationTask;
			_fileOperationCancellation?.Cancel();
			var cancellation = new CancellationTokenSource();
			// RunContinuationsAsynchronously keeps awaiting code, such as the next chained
			// operation or logout, from running inline inside this method's finally.
			var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			_fileOperationCancellation = cancellation;
			// Published before the first await, so a call made meanwhile chains after this
			// operation.
			_fileOperationTask = completion.Task;
			_isSwitchingClient = changingClient;
			_canCancelDownload = canCancelDownload;
			ProgressBarPanel.ClearError();
			ProgressBarPanel.ClearDownloadDetails();
			if (canCancelDownload)
			{
				ProgressBarPanel.Progress = 0;
				ProgressBarPanel.FileName = "Connecting to the download server...";
			}
			RefreshFileActions();
			// Progress<T> created on the UI thread posts its callbacks there. Reports from a
			// superseded or cancelled operation are dropped by comparing the current cancellation
			// source.
			var progress = new Progress<ProgressReport>(p =>
			{
				if (!ReferenceEquals(_fileOperationCancellation, cancellation) ||
					cancellation.IsCancellationRequested)
				{
					return;
				}

				// A status message replaces the file line and hides the byte details. Otherwise
				// the numeric fields are formatted, with progress clamped, so a report of 1.02
				// shows as 1.
				if (!string.IsNullOrWhiteSpace(p.StatusMessage))
				{
					ProgressBarPanel.FileName = p.StatusMessage;
					ProgressBarPanel.ClearDownloadDetails();
				}
				else
				{
					ProgressBarPanel.Progress = Math.Clamp(p.Progress, 0, 1);
					ProgressBarPanel.FileName = FormatProgressFileName(p.FileName);
					ProgressBarPanel.DownloadSpeed = FormatProgressSpeed(p.Speed);
					ProgressBarPanel.TotalFiles = FormatProgressFileCount(p.CurrentFileIndex, p.TotalFiles);
					ProgressBarPanel.DownloadProgress = FormatDownloadProgress(p.BytesDownloaded, p.TotalBytesToDownload);
				}
			});
			try
			{
				if (canCancelDownload)
				{
					// Let the cancel button render before any manifest/version preflight work.
					await Dispatcher.Yield(DispatcherPriority.Background);
				}
				// Waits for the prior, already cancelled operation to finish its cleanup. The next
				// check stops here if this operation was itself superseded while waiting.
				await previous;
				cancellation.Token.ThrowIfCancellationRequested();
				await action(cancellation.Token, progress);
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
			{
				// Only cancellations requested by this operation reach here; other
				// OperationCanceledExceptions fall to the general handler. A cancelled download
				// that is still current gets Play back with its earlier label, bound to
				// retryHandler.
				_logger.LogInformation("File operation cancelled.");
				if (canCancelDownload &&
					ReferenceEquals(_fileOperationCancellation, cancellation) &&
					!_isLoggingOut &&
					!_isClosed)
				{
					ProgressBarPanel.ClearError();
					ProgressBarPanel.Progress = 0;
					ProgressBarPanel.FileName = "Download cancelled.";
					ClearPlayHandlers();
					_retryHandler = retryHandler;
					PlayButton.Click += retryHandler;
					SetPlayActionContent(previousContent);
					SetPlayActionAvailable(true);
				}
			}
			catch (Exception ex)
			{
				// Errors are shown only for the current, uncancelled operation; superseded
				// operations fail silently. Exceptions that are not already a PatchException are
				// classified first.
				if (!_isClosed &&
					!cancellation.IsCancellationRequested &&
					ReferenceEquals(_fileOperationCancellation, cancellation))
				{
					var pex = ex as PatchException ?? PatchException.Classify(ex, _logger);
					HandlePatchFailure(pex, retryContent, retryHandler);
				}
			}
			finally
			{
				// Only the current operation resets shared state, so a superseded one cannot clear
				// a newer operation's cancellation source or flags.
				if (ReferenceEquals(_fileOperationCancellation, cancellation))
				{
					_fileOperationCancellation = null;
					_isSwitchingClient = false;
					_canCancelDownload = false;
					ProgressBarPanel.ClearDownloadDetails();
					// Restore Patch Notes only if the settings panel
					// isn't currently occupying that layout.
					if (!_isClosed && SettingsPanel.Visibility != Visibility.Visible)
					{
						PatchNotesPanel.Visibility = Visibility.Visible;
					}
					RefreshFileActions();
				}
				// Always completed, so the next chained operation and logout can continue.
				completion.TrySetResult(true);
				cancellation.Dispose();
			}
		}

		private void SetPlayActionAvailable(bool available)
		{
			// Both setters store their value and re-render at once through RefreshFileActions.
			_playActionAvailable = available;
			RefreshFileActions();
		}

		private void SetPlayActionContent(string content)
		{
			_playActionContent = content;
			RefreshFileActions();
		}

		private bool TryCancelDownload()
		{
			// Returns true whenever a cancellable operation exists, even if cancellation was
			// already requested. The click handlers then treat the click as consumed and start no
			// new work.
			if (!_canCancelDownload || _fileOperationCancellation is not { } cancellation)
			{
				return false;
			}
			if (!cancellation.IsCancellationRequested)
			{
				ProgressBarPanel.FileName = "Cancelling download...";
				cancellation.Cancel();
			}
			RefreshFileActions();
			return true;
		}

		private void RefreshFileActions()
		{
			// Play reads "Cancel Download" or "Cancelling..." during a cancellable operation, and
			// the stored label otherwise.
			var hasOperation = _fileOperationCancellation != null;
			var isCancellable = hasOperation && _canCancelDownload;
			var isCancelling = _fileOperationCancellation?.IsCancellationRequested ?? false;
			ProgressBarPanel.IsDownloadActive = hasOperation && !isCancelling && !_isClosed;
			UpdateActivityCube();
			PlayButton.Content = isCancellable
				? isCancelling ? "Cancelling..." : "Cancel Download"
				: _playActionContent;

			SettingsButton.IsEnabled = true;
			SettingsPanel.IsEnabled = true;
			// First flag blocks settings file actions during any operation; the second blocks them
			// only during a client switch. Logout and deletion block both.
			SettingsPanel.SetFileActionsEnabled(
				!hasOperation && !_isLoggingOut && !_deletionInProgress,
				!_isSwitchingClient && !_isLoggingOut && !_deletionInProgress);
			LogoutButton.IsEnabled = !_isLoggingOut;
			// Play needs a login, or no status at all so a signed-out Retry still works. It also
			// needs no close, logout or deletion, and then either a pending cancel or an available
			// action with no operation running.
			PlayButton.IsEnabled = (_authService.IsLoggedIn || _updateStatus == null) &&
				!_isClosed && !_isLoggingOut && !_deletionInProgress &&
				(isCancellable ? !isCancelling : _playActionAvailable && !hasOperation);
			// Label, error flag and file line are joined by newlines; the file line is left empty
			// while an operation runs.
			PlayButton.NotifyStatusChanged(
				$"{PlayButton.Content}\n{ProgressBarPanel.IsError}\n{(hasOperation ? "" : ProgressBarPanel.FileName)}");
		}

		private void UpdateActivityCube()
		{
			// Cube is active while any of these is busy; a closed window always forces it off.
			bool busy = !_isClosed && (
				_fileOperationCancellation != null ||
				_isLoggingOut ||
				_deletionInProgress ||
				LoginPanel.IsBusy ||
				PatchNotesPanel.IsLoading);
			ActivityCube.SetActive(busy, !_isClosed);
		}

		private async void PlayButton_Click(object sender, RoutedEventArgs e)
		{
			// A click during a download only cancels it.
			if (TryCancelDownload())
			{
				return;
			}
			if (!_authService.IsLoggedIn || !CanUseSelectedClient || _isGameLaunching || _fileOperationCancellation != null)
			{
				return;
			}

			// Runs a fresh update check first. If an update has appeared, Play is rebound through
			// ProcessUpdateStatus instead of launching. Otherwise the files are checked against a
			// freshly downloaded manifest for the remote version: success launches, failure
			// switches to repair.
			await RunFileOperationAsync(async (token, progress) =>
			{
				ProgressBarPanel.FileName = "Checking for updates...";
				var status = await _patchManager.CheckForUpdatesAsync(token);
				token.ThrowIfCancellationRequested();
				// Stored before branching, so ProcessUpdateStatus and LaunchGame read this check's
				// result.
				_updateStatus = status;

				// Check if any updates are needed
				if (status.PatcherUpdateRequired || status.GameClientUpdateRequired)
				{
					ProcessUpdateStatus(); // This will set up the update button
					return;
				}

				// No updates in progress - validate files then launch
				ProgressBarPanel.FileName = "Validating files...";
				var manifest = await _fileManager.DownloadAndReadManifestAsync(
					UpdateType.GameClient,
					status.RemoteGameClientVersion!,
					token);
				var validation = await _fileManager.ValidateFilesAgainstManifestAsync(
					manifest,
					Path.Combine(_fileManager.installPath, "Client"),
					token);
				token.ThrowIfCancellationRequested();
				if (validation.Success)
				{
					_isGameLaunching = true;
					ProgressBarPanel.FileName = "Launching game...";
					LaunchGame();
				}
				else
				{
					_isGameLaunching = false;
					ShowRepairMode(validation.Invalid.Count);
				}
			}, "Retry", PlayButton_Click);
		}		        private void ShowRepairMode(int invalidFileCount)
		{
			// Count 1 gives "1 game file needs fixing. Click Repair to download it again."; 3
			// gives the plural form. Zero or a negative count (used when the manifest is missing)
			// gives the generic text. Play is then rebound only to RepairFiles_Click.
			ProgressBarPanel.Progress = 0;
			ProgressBarPanel.FileName = invalidFileCount <= 0
				? "Some game files need fixing. Click Repair to download them again."
				: $"{invalidFileCount} game {(invalidFileCount == 1 ? "file needs" : "files need")} fixing. " +
				  $"Click Repair to download {(invalidFileCount == 1 ? "it" : "them")} again.";
			ProgressBarPanel.DownloadSpeed = "";
			ProgressBarPanel.TotalFiles = "";

			SetPlayActionContent("Repair");
			ClearPlayHandlers();
			PlayButton.Click += RepairFiles_Click;
			SetPlayActionAvailable(true);
		}

		private async void RepairFiles_Click(object sender, RoutedEventArgs e)
		{
			if (TryCancelDownload())
			{
				return;
			}
			// Repair reuses the game client update path, showing "Repairing" while it runs.
			await RunUpdateAsync(
				UpdateType.GameClient,
				"Repairing",
				"Retry",
				RepairFiles_Click);
		}

		private async void UpdatePatcher_Click(object sender, RoutedEventArgs e)
		{
			if (TryCancelDownload())
			{
				return;
			}
			// Same cancel-first rule as the other Play actions, then a patcher update.
			await RunUpdateAsync(UpdateType.Patcher, "Updating", "Retry", UpdatePatcher_Click);
		}

		private async void UpdateGameClient_Click(object sender, RoutedEventArgs e)
		{
			if (TryCancelDownload())
			{
				return;
			}
			await RunUpdateAsync(UpdateType.GameClient, "Updating", "Retry", UpdateGameClient_Click);
		}

		/// <summary>
		/// No-op when signed out, busy, or when the GM client is not permitted. Captures the
		/// current label as the idle label before the operation starts.
		/// </summary>
		private Task RunUpdateAsync(
			UpdateType type,
			string activeContent,
			string retryContent,
			RoutedEventHandler retryHandler)
		{
			if (!_authService.IsLoggedIn ||
				_fileOperationCancellation != null ||
				(type == UpdateType.GameClient && !CanUseSelectedClient))
			{
				return Task.CompletedTask;
			}

			var idleContent = _playActionContent;
			return RunFileOperationAsync(async (token, progress) =>
			{
				ProgressBarPanel.ClearError();
				SetPlayActionContent(activeContent);
				var updated = await _patchManager.UpdateAsync(type, progress, token);
				token.ThrowIfCancellationRequested();
				// Once UpdateAsync returns, cancelling is withdrawn, so verification or the
				// updater hand-off cannot be cut short from the button.
				_canCancelDownload = false;
				RefreshFileActions();
				if (updated)
				{
					await OnUpdateFinishedAsync(type, token);
				}
				else
				{
					// The patcher and both client modes were already current.
					SetPlayActionContent(idleContent);
				}
			}, retryContent, retryHandler, canCancelDownload: true);
		}
		private void HandlePatchFailure(PatchException pex, string retryContent, RoutedEventHandler retryHandler)
		{
			// Logs with the category, shows the error and binds only the retry handler to Play.
			_logger.LogError(pex, "Patch operation failed. Category={Category}", pex.Category);
			ProgressBarPanel.Progress = 0;
			ProgressBarPanel.ShowError(pex);
			SetPlayActionContent(retryContent);
			ClearPlayHandlers();
			_retryHandler = retryHandler;
			PlayButton.Click += retryHandler;
			SetPlayActionAvailable(true);
		}
  
        private void ClearPlayHandlers()
        {
            // Detaches every named Play handler plus the stored retry handler, so Play carries at
            // most one action. Removing a handler that is not attached leaves the event unchanged.
            PlayButton.Click -= RetryUpdateCheck_Click;
			PlayButton.Click -= ChooseClient_Click;
            PlayButton.Click -= PlayButton_Click;
            PlayButton.Click -= UpdatePatcher_Click;
            PlayButton.Click -= UpdateGameClient_Click;
			PlayButton.Click -= RepairFiles_Click;
			if (_retryHandler != null)
			{
				PlayButton.Click -= _retryHandler;
			}
			_retryHandler = null;
        }
        
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing is delegated to the panel. Its SettingsPanelClosed event calls
            // ShowMainPanels, which restores the hidden panels.
            if (SettingsPanel.Visibility == Visibility.Visible)
            {
                SettingsPanel.CloseSettingsPanel();
            }
            else
            {
                // Hide the other panels that share the same grid cell
                PatchNotesPanel.Visibility = Visibility.Collapsed;
                LoginPanel.Visibility = Visibility.Collapsed;
                SignedInLogo.Visibility = Visibility.Collapsed;
                PlayButton.Visibility = Visibility.Collapsed;
                ProgressBarPanel.Visibility = Visibility.Collapsed;
                // Signed out, ShowMainPanels has already collapsed the logout button.
                if (_authService.IsLoggedIn)
                {
                    LogoutButton.Visibility = Visibility.Collapsed;
                }
                SettingsPanel.OpenSettingsPanel();
            }
        }
        
        #region Formatting Methods for ProgressBarPanel Display
        
        private string FormatProgressFileName(string fileName)
        {
            // Empty input and "No Updates Required" show a preparing message, and "Finished..."
            // text passes through. Other input is cut to its last path segment and limited to 32
            // characters: a 40-character name keeps 29 characters plus "...".
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName.Equals("No Updates Required", StringComparison.OrdinalIgnoreCase))
            {
                return "Preparing download...";
            }
            if (fileName.StartsWith("Finished", StringComparison.OrdinalIgnoreCase))
            {
                return fileName;
            }
            // Extract just the filename from the full path, regardless of length.
            var pureFileName = Path.GetFileName(fileName);
            const int maxLength = 32;
            var shortFileName = pureFileName.Length > maxLength ? 
                pureFileName.Substring(0, maxLength - 3) + "..." : 
                pureFileName;
            return "Downloading ... " + shortFileName;
        }
        
        private string FormatDownloadProgress(double bytesDownloaded, double totalBytesToDownload)
        {
            // An unknown or zero total shows nothing.
            if (totalBytesToDownload <= 0) return "";
            return $"{FormatBytes(bytesDownloaded)} of {FormatBytes(totalBytesToDownload)}";
        }
        
        private string FormatBytes(double bytes)
        {
            // Thresholds are strict: exactly 1024 bytes prints "1024 B", 1536 prints "1.50 KB",
            // and 3221225472 prints "3.00 GB".
            if (bytes > 1024*1024*1024) // GB
                return $"{bytes / (1024*1024*1024):0.00} GB";
            else if (bytes > 1024*1024) // MB
                return $"{bytes / (1024*1024):0.00} MB";
            else if (bytes > 1024) // KB
                return $"{bytes / 1024:0.00} KB";
            
            return $"{bytes:0} B";
        }
        
        private string FormatProgressSpeed(double speed)
        {
            return FormatBytes(speed) + "/s";
        }
        
        private string FormatProgressFileCount(int current, int total)
        {
            // Example: 3 and 10 give "3 / 10"; zero on either side gives an empty string.
            if (current <= 0 || total <= 0) return "";
            return $"{current} / {total}";
        }
        #endregion        

        private async void OnPatchNotesRetryRequested()
        {
            // Async bridge from the panel's retry event.
            await LoadPatchNotesAsync();
        }

        private async Task LoadPatchNotesAsync()
        {
            // Single-flight guard. Results arrive through the PatchNotesFetched event, not through
            // this method's return.
            if (_fetchingPatchNotes || _isClosed)
            {
                return;
            }

            _fetchingPatchNotes = true;
            PatchNotesPanel.ShowLoading();
            try
            {
                await _patchManager.FetchPatchNotesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch patch notes.");
                if (!_isClosed)
                {
                    // Error view shown only while the window is still open.
                    PatchNotesPanel.ShowLoadError();
                }
            }
            finally
            {
                _fetchingPatchNotes = false;
            }
        }
        private async void UpdatePatchNotesWpf(List<PatchNoteData> patchNotes)
        {
            // The fetched event may be raised off the UI thread, so rendering is marshalled to the
            // dispatcher. Unwrap lets the render task itself be awaited.
            if (_isClosed) return;
            try
            {
                await Dispatcher.InvokeAsync(() =>
                    _isClosed
                        ? Task.CompletedTask
                        : PatchNotesPanel.RenderPatchNotesAsync(patchNotes)).Task.Unwrap();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to render patch notes.");
                // The fallback error view is posted only while the dispatcher is still running.
                if (!_isClosed && !Dispatcher.HasShutdownStarted)
                {
                    _ = Dispatcher.InvokeAsync(PatchNotesPanel.ShowLoadError);
                }
            }
        }
        private void CloseAndLaunchUpdater(string tempDirectory)
		{
			// Starts UpdateLauncher.exe elevated through the "runas" verb, passing the temp
			// directory, install directory and this process id. The process then ends at once with
			// Environment.Exit, so code after a successful start never runs.
			var installDir = _fileManager.installPath;
			var updateLauncherPath = Path.Combine(installDir, "UpdateLauncher.exe");
			var arguments = $"--tempDir=\"{tempDirectory}\" --installDir=\"{installDir}\" --parentPid={Environment.ProcessId}";

			var startInfo = new ProcessStartInfo
			{
				FileName = updateLauncherPath,
				Arguments = arguments,
				Verb = "runas",
				UseShellExecute = true,
				WorkingDirectory = installDir
			};
			try
			{
				UpdaterBootstrap.Prepare(installDir, tempDirectory);
				if (!File.Exists(updateLauncherPath))
				{
					throw new FileNotFoundException(
						"The launcher updater is missing.",
						updateLauncherPath);
				}
				_ = Process.Start(startInfo) ??
					throw new InvalidOperationException("The updater process did not start.");
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to start the updater process.");
				// 1223 is the Windows ERROR_CANCELLED code, raised when the elevation prompt is
				// declined.
				if (ex is System.ComponentModel.Win32Exception { NativeErrorCode: 1223 })
				{
					throw new PatchException(
						PatchFailureCategory.Unknown,
						"Windows permission was declined.",
						"Click Retry and choose Yes to allow the launcher update.",
						updateLauncherPath,
						ex);
				}
				// A missing updater and other start failures get separate messages; both keep the
				// updater path and cause.
				throw ex switch
				{
					FileNotFoundException => new PatchException(PatchFailureCategory.Unknown,
						"The launcher updater is missing.", "Run the Calnofen installer again, then retry the update.",
						updateLauncherPath, ex),
					_ => new PatchException(PatchFailureCategory.Unknown,
						"The launcher update could not start.",
						"Click Retry. If it still fails, run the Calnofen installer again.", updateLauncherPath, ex)
				};
			}
		}

		/// <summary>
		/// Only "GM Client" needs GM rights; any other ClientType value is allowed.
		/// </summary>
		private bool CanUseSelectedClient =>
			Properties.Settings.Default.ClientType != "GM Client" || _authService.IsGM;

		private void ChooseClient_Click(object sender, RoutedEventArgs e)
		{
			// "Select Client" opens the settings panel.
			SettingsButton_Click(sender, e);
		}

        private async void RetryUpdateCheck_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while another file operation runs.
            if (_fileOperationCancellation != null)
            {
                return;
            }
            await RunFileOperationAsync(async (token, progress) =>
            {
                SetPlayActionContent("Checking...");
                ProgressBarPanel.FileName = "Checking for updates...";
                var status = await _patchManager.CheckForUpdatesAsync(token);
                token.ThrowIfCancellationRequested();
                _updateStatus = status;
                ProcessUpdateStatus();
            }, "Retry", RetryUpdateCheck_Click);
        }        private void ProcessUpdateStatus()
        {
            // Clear any previous handlers
            ClearPlayHandlers();
            // Chooses one Play action in priority order: no status gives Retry; then a patcher
            // update; then Select Client for a signed-in user who cannot use the GM client; then a
            // client update; otherwise Play. Signed out, the labels still show but the action is
            // unavailable.
            ProgressBarPanel.ClearError();
            ProgressBarPanel.ClearDownloadDetails();

            if (_updateStatus == null)
            {
                ProgressBarPanel.Progress = 0;
                ProgressBarPanel.ShowError(new PatchException(
                    PatchFailureCategory.Network,
                    "Couldn't check for updates.",
                    "Check your connection and click Retry."));
                SetPlayActionContent("Retry");
                PlayButton.Click += RetryUpdateCheck_Click;
                SetPlayActionAvailable(true);
                return;
            }
            PlayButton.ToolTip = null;
            ToolTipService.SetShowOnDisabled(PlayButton, true);
            var clientName = Properties.Settings.Default.ClientType == "GM Client" ? "GM" : "Game";
            var updateContent = _authService.IsLoggedIn
                ? "Update"
                : "Login to Update";
            var downloadContent = _authService.IsLoggedIn
                ? "Download"
                : "Login to Download";
            if (_updateStatus.PatcherUpdateRequired)
            {
                // Patcher update available
                ProgressBarPanel.Progress = 0;
                ProgressBarPanel.FileName = "Update Patcher Required";
                ProgressBarPanel.DownloadSpeed = "";
                ProgressBarPanel.TotalFiles = "";

                SetPlayActionContent(updateContent);
                PlayButton.Click -= PlayButton_Click;
                PlayButton.Click -= UpdateGameClient_Click;
				PlayButton.Click -= RepairFiles_Click;
				PlayButton.Click += UpdatePatcher_Click;
                // Available only when signed in; signed out the label reads "Login to Update".
                SetPlayActionAvailable(_authService.IsLoggedIn);
            }
			else if (_authService.IsLoggedIn && !CanUseSelectedClient)
			{
				ProgressBarPanel.Progress = 0;
				ProgressBarPanel.FileName = "Choose the Production client in Settings.";
				SetPlayActionContent("Select Client");
				PlayButton.Click += ChooseClient_Click;
				SetPlayActionAvailable(true);
			}
			else if (_updateStatus.GameClientUpdateRequired)
            {
                // Game client update available or needs verification.
                ProgressBarPanel.Progress = 0;
				// True only when both versions parse, local is above 0.0.0 and remote is greater.
				// Local "1.2.0" with remote "1.3.0" shows "New Game Client Available". Local
				// "0.0.0", stored after a client switch, shows "Verification Required" when the
				// client is installed.
				var isNewVersion = Version.TryParse(_updateStatus.LocalVersion, out var localVersion) &&
					localVersion > new Version(0, 0, 0) &&
					Version.TryParse(_updateStatus.RemoteGameClientVersion, out var remoteVersion) &&
					remoteVersion > localVersion;
				ProgressBarPanel.FileName = !_updateStatus.GameClientInstalled
					? $"{clientName} Client Not Installed"
					: isNewVersion
						? $"New {clientName} Client Available"
						: $"{clientName} Client Verification Required";
                ProgressBarPanel.DownloadSpeed = "";
                ProgressBarPanel.TotalFiles = "";

                // Installed clients offer Update; missing clients offer Download.
                SetPlayActionContent(_updateStatus.GameClientInstalled ? updateContent : downloadContent);
				if (!_updateStatus.GameClientInstalled && !_authService.IsLoggedIn)
				{
					PlayButton.ToolTip = "Log in to download your game client.";
				}
				PlayButton.Click -= PlayButton_Click;
				PlayButton.Click -= UpdatePatcher_Click;
				PlayButton.Click -= RepairFiles_Click;
				PlayButton.Click += UpdateGameClient_Click;
                SetPlayActionAvailable(_authService.IsLoggedIn);
            }
            else
            {
                // Everything is up to date
                ProgressBarPanel.Progress = 1;
                // Full bar with Play bound as the only action.
                ProgressBarPanel.FileName = "Ready to Play";
                ProgressBarPanel.DownloadSpeed = "";
                ProgressBarPanel.TotalFiles = "";

                SetPlayActionContent("Play");
                PlayButton.Click -= UpdatePatcher_Click;
                PlayButton.Click -= UpdateGameClient_Click;
				PlayButton.Click -= RepairFiles_Click;
				PlayButton.Click += PlayButton_Click;
                SetPlayActionAvailable(_authService.IsLoggedIn);
            }
        }        private async Task OnUpdateFinishedAsync(UpdateType updateType, CancellationToken cancellationToken)
        {
            // After a client update, it rechecks the status and validates the installed files
            // against the local manifest. Any invalid file or a missing manifest switches to
            // repair mode; otherwise the status is re-rendered. After a patcher update, control
            // passes to the external updater, which ends the process.
            cancellationToken.ThrowIfCancellationRequested();
            switch (updateType)
            {
                case UpdateType.GameClient:
                    // 500 ms pause so the completion message is visible; it honours cancellation.
                    await Task.Delay(500, cancellationToken); // Brief pause to show completion message

                    // Re-check for updates to get the new version
                    var newStatus = await _patchManager.CheckForUpdatesAsync(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    _updateStatus = newStatus;

                    // Validate installed files against their verified manifest
                    try
                    {
                        var manifest = _fileManager.ReadManifestFile(UpdateType.GameClient);
                        var clientDirectory = Path.Combine(_fileManager.installPath, "Client");
                        var validation = await _fileManager.ValidateFilesAgainstManifestAsync(
                            manifest,
                            clientDirectory,
                            cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!validation.Success || validation.Invalid.Count > 0)
                        {
                            ShowRepairMode(validation.Invalid.Count);
                            return;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // -1 selects the generic repair message.
                        ShowRepairMode(-1);
                        return;
                    }
                    // Refresh status to reflect the new client version
                    ProcessUpdateStatus();
                    break;

                case UpdateType.Patcher:
                    // Launches the updater and exits the process; failures come back as a
                    // PatchException.
                    CloseAndLaunchUpdater(_fileManager.tempDirectory);
                    break;
            }
		}

		private async void OnClientTypeChanged(string newClientType)
		{
			// Async bridge from the settings event; also used as the retry action.
			await SwitchClientAsync(newClientType);
		}

		private Task SwitchClientAsync(string newClientType)
		{
			// The GM client is refused for non-GM users without any change.
			if (newClientType == "GM Client" && !_authService.IsGM)
			{
				return Task.CompletedTask;
			}

			return RunFileOperationAsync(async (token, progress) =>
			{
				token.ThrowIfCancellationRequested();
				// Stores the choice and resets the local version to "0.0.0" before deleting files.
				// The status is marked as needing an update, so if the later check fails, Play
				// still offers an update rather than Play.
				Properties.Settings.Default.ClientType = newClientType;
				Properties.Settings.Default.LocalGameClientVersion = "0.0.0";
				Properties.Settings.Default.Save();
				// Creates a blank result when no check has ever succeeded.
				_updateStatus ??= new CheckForUpdatesResult();
				_updateStatus.GameClientUpdateRequired = true;
				if (SettingsPanel.Visibility == Visibility.Visible)
				{
					SettingsPanel.CloseSettingsPanel();
				}
				ShowMainPanels();
				ProgressBarPanel.ClearError();
				ProgressBarPanel.FileName = $"Switching to {newClientType}...";
				ProgressBarPanel.Progress = 0;
				ProgressBarPanel.DownloadSpeed = "";
				ProgressBarPanel.TotalFiles = "";
				ProgressBarPanel.DownloadProgress = "";
				var clientDirectory = Path.Combine(_fileManager.installPath, "Client");
				if (Directory.Exists(clientDirectory))
				{
					ProgressBarPanel.FileName = "Clearing old client files...";
					// Deletion runs on the thread pool. The token only stops the work from
					// starting, and cancellation is checked again afterwards.
					await Task.Run(() => _fileManager.DeleteAllFilesInDirectory(clientDirectory), token);
				}
				token.ThrowIfCancellationRequested();
				ProgressBarPanel.FileName = $"Checking for {newClientType} updates...";
				var status = await _patchManager.CheckForUpdatesAsync(token);
				token.ThrowIfCancellationRequested();
				_updateStatus = status;
				ProcessUpdateStatus();
			}, "Retry", (_, _) => OnClientTypeChanged(newClientType), changingClient: true);
		}

		private void OnSettingsPanelClosed()
		{
			// Settings closed: restore the main layout.
			ShowMainPanels();
		}

		private void OnDeletionInProgressChanged(bool isInProgress)
		{
			// While true, Play and the settings file actions stay disabled.
			_deletionInProgress = isInProgress;
			RefreshFileActions();
		}

		private void OnClientFilesChanged()
		{
			// Without a status there is nothing to update.
			if (_isClosed || _updateStatus == null)
			{
				return;
			}
			var executablePath = Path.Combine(
				_fileManager.installPath,
				"Client",
				_fileManager.GetGameExecutableName());
			// Re-derives "installed" from the presence of the client executable and reads the
			// stored local version. It then forces an update, so Play offers Update or Download
			// instead of Play.
			_updateStatus.GameClientInstalled = File.Exists(executablePath);
			_updateStatus.LocalVersion = Properties.Settings.Default.LocalGameClientVersion;
			_updateStatus.GameClientUpdateRequired = true;
			ProcessUpdateStatus();
		}
	}
}
