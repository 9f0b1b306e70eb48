/*
 * Starts the WPF launcher by choosing a render mode from command-line flags, setting up logging
 * and process-wide exception handlers, and moving the working directory to the installation root.
 * Two diagnostic modes can then run and exit. Otherwise a per-folder lock is taken, settings are
 * upgraded, singleton services are built, a saved session is restored if possible, and one update
 * check runs. MainWindow then opens with those results. Login failures are gathered into a single
 * notice, and OnExit releases the lock and calls LogFactory.Shutdown.
 */
using Calnofen.Updating;
using TelvoZa.Configuration;
using TelvoZa.Services;
using TelvoZa.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelvoZa
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only after the installation lock is acquired, so it stays unset when startup
        /// ends early in a diagnostic mode, on a second instance, or on failure.
        /// </summary>
        public static IServiceProvider Services { get; private set; }

        private ILogger<App>? _logger;
        /// <summary>
        /// Held open for the whole run; TryAcquire returns null when another instance already holds
        /// it for the same folder, and OnExit disposes it.
        /// </summary>
        private FileStream? _installationLock;

        /// <summary>
        /// Being async void, each await hands control back to the dispatcher, and failures inside
        /// the try are handled by its catch block rather than escaping to the caller.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            bool softwareRender = e.Args.Any(arg => string.Equals(arg, "--software-rendering", StringComparison.OrdinalIgnoreCase));
            bool hardwareRender = e.Args.Any(arg => string.Equals(arg, "--hardware-rendering", StringComparison.OrdinalIgnoreCase));

            // Software rendering is the default; hardware rendering is used only when
            // --hardware-rendering is given without --software-rendering, so passing both flags
            // gives SoftwareOnly. This is set before any window is created.
            RenderOptions.ProcessRenderMode = hardwareRender && !softwareRender
                ? System.Windows.Interop.RenderMode.Default
                : System.Windows.Interop.RenderMode.SoftwareOnly;

            base.OnStartup(e);

            // Probe mode discards all logging through NullLoggerFactory. The match needs exactly
            // two arguments and a case-sensitive flag, so adding a render flag to a probe run
            // disables it.
            ILoggerFactory loggerFactory = e.Args.Length == 2 && e.Args[0] == "--verify-installation-root"
                ? NullLoggerFactory.Instance
                : LogFactory.CreateLoggerFactory();
            LogProvider.Initialize(loggerFactory);
            _logger = loggerFactory.CreateLogger<App>();
            _logger.LogInformation("UI rendering mode: {RenderMode}", RenderOptions.ProcessRenderMode);

            // The handlers are attached before the try block so that failures in every later step,
            // including inside MainWindow, reach the log.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            Exit += OnExit;

            try
            {
                // Captured before SetWorkingDirectory changes it, so the probe can report both the
                // starting and the resulting directory.
                var originalDirectory = Directory.GetCurrentDirectory();
                string installPath = InstallationContext.SetWorkingDirectory(AppContext.BaseDirectory);
                _logger.LogInformation(
                    "Launcher installation root: {InstallPath}; original working directory: {OriginalDirectory}",
                    installPath, originalDirectory);

                // Installation probe: writes the startup paths to the given file and exits.
                if (e.Args.Length == 2 && e.Args[0] == "--verify-installation-root")
                {
                    // Writes a JSON object with four paths to the file named in the second
                    // argument. ClientRoot is only combined from the install path and is not
                    // checked for existence.
                    await File.WriteAllTextAsync(
                        e.Args[1],
                        JsonSerializer.Serialize(new
                        {
                            LauncherRoot = installPath,
                            CurrentDirectory = Directory.GetCurrentDirectory(),
                            ClientRoot = Path.Combine(installPath, "Client"),
                            OriginalDirectory = originalDirectory
                        }));
                    Shutdown();
                    return;
                }

                // Progress bar diagnostics run without a window and exit afterwards
                if (e.Args.Length == 2 && e.Args[0] == "--verify-progress-bar")
                {
                    // Keeps the application from ending when a window closes before the explicit
                    // Shutdown that follows the diagnostics.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    await Diagnostics.BarAssetDiagnostics.RunAsync(e.Args[1]);
                    Shutdown();
                    return;
                }
                // The lock is taken only after the diagnostic branches, so those modes still run
                // while another launcher instance is open.
                _installationLock = InstallationContext.TryAcquire(installPath);
                if (_installationLock is null)
                {
                    MessageBox.Show(
                        "Calnofen is already open from this folder.\n\n" +
                        "Use the existing launcher window. If an update is running, wait for it to finish.",
                        "Calnofen is already open", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }

                // Migrate user settings from older versions
                TelvoZa.Properties.Settings.Default.UpgradeIfRequired();

                // Build DI container
                Services = BuildServiceProvider(loggerFactory);

                var authService = Services.GetRequiredService<IAuthService>();
                var patchManager = Services.GetRequiredService<IPatchManager>();

                // Attempt automatic re-login using the saved refresh token
                string? loginNotice = null;

                // Records a notice only for a failed LoginCompleted; success leaves any earlier
                // value untouched. The handler is attached only for the restore attempt and
                // removed in the finally block.
                Action<bool, Exception> onLoginCompleted = (success, exception) =>
                {
                    if (!success)
                    {
                        loginNotice = ErrorMessages.Login(exception);
                    }
                };
                authService.LoginCompleted += onLoginCompleted;

                try
                {
                    bool rememberMe = TelvoZa.Properties.Settings.Default.RememberMe;

                    string? storedToken = SavedLogin.LoadRefreshToken();

                    if (!string.IsNullOrEmpty(storedToken))
                    {
                        // The loaded token is placed on the service before the refresh call.
                        authService.RefreshToken = storedToken;

                        try
                        {
                            // Attempt to refresh the saved session
                            await authService.AttemptRefreshAsync();
                        }
                        catch (Exception refreshEx)
                        {
                            _logger.LogWarning(refreshEx, "Token refresh failed during startup.");
                            // An exception from the refresh replaces any notice the LoginCompleted
                            // handler already set.
                            loginNotice = ErrorMessages.Login(refreshEx);
                        }
                    }
                    else
                    {
                        // A missing token produces a notice only when RememberMe is set; otherwise
                        // the user simply sees the normal manual login.
                        if (rememberMe)
                        {
                            // The user asked to be remembered but the saved token is missing.
                            loginNotice = ErrorMessages.SavedLoginUnavailable;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures in reading the setting or loading the token, which would
                    // otherwise fall through to the fatal startup handler.
                    _logger.LogWarning(ex, "Could not restore the saved login. Manual login is available.");
                    loginNotice = ErrorMessages.SavedLoginUnavailable;
                }
                finally
                {
                    authService.LoginCompleted -= onLoginCompleted;
                }

                // Single update check at startup
                Models.CheckForUpdatesResult? updateResult = null;
                try
                {
                    // If the check throws, updateResult stays null and MainWindow is built with no
                    // update status.
                    updateResult = await patchManager.CheckForUpdatesAsync();
                    _logger.LogInformation(
                        "Update check complete. LocalPatcher={LocalPatcher} RemotePatcher={RemotePatcher} LocalClient={LocalClient} RemoteClient={RemoteClient} ClientInstalled={ClientInstalled}",
                        updateResult.LocalPatcherVersion,
                        updateResult.RemotePatcherVersion,
                        updateResult.LocalVersion,
                        updateResult.RemoteGameClientVersion,
                        updateResult.GameClientInstalled);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Initial CheckForUpdatesAsync failed. Launching without update status.");
                }

                // Pass latest version state to MainWindow
                var mainWindow = new MainWindow(
                    authService,
                    Services.GetRequiredService<IFileManager>(),
                    Services.GetRequiredService<IVersionService>(),
                    patchManager,
                    updateResult,
                    Services.GetRequiredService<ILogger<MainWindow>>());
                // The notice appears only when the user is still logged out, so a failure followed
                // by a successful login shows nothing.
                if (!authService.IsLoggedIn && loginNotice is not null)
                {
                    mainWindow.ShowLoginNotice(loginNotice);
                }
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                _logger?.LogCritical(ex, "Fatal error during application startup.");

                MessageBox.Show(
                    ErrorMessages.Startup(LogFactory.LogFilePath),
                    "Couldn't open Calnofen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exits with code -1 so a failed startup can be told apart from a normal exit.
                Shutdown(-1);
            }
        }

        /// <summary>
        /// Registers the one shared logger factory and replaces AddLogging's providers with a
        /// pass-through, so ILogger&lt;T&gt; from the container writes through the same factory
        /// that LogProvider uses.
        /// </summary>
        private static IServiceProvider BuildServiceProvider(ILoggerFactory loggerFactory)
        {
            var services = new ServiceCollection();

            services.AddSingleton(loggerFactory);
            services.AddLogging(builder =>
            {
                builder.ClearProviders();
                builder.AddProvider(new PassThroughLoggerProvider(loggerFactory));
            });

            // Register the HTTP clients
            HttpClientRegistration.AddHttpClient(services);

            // Services
            services.AddSingleton<IAuthService, AuthService>();
            // All services are singletons, so MainWindow receives the same IAuthService and
            // IPatchManager instances that were used during startup.
            services.AddSingleton<IFileManager, FileManager>();
            services.AddSingleton<IVersionService, VersionService>();
            services.AddSingleton<IPatchNotesService, PatchNotesService>();
            services.AddSingleton<IPatchManager, PatchManager>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Setting Handled keeps the app alive after exceptions on the UI thread. The message box
        /// sits in its own try block because showing it can itself fail.
        /// </summary>
        private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogProvider.CreateLogger("Dispatcher").LogError(
                e.Exception,
                "Unhandled dispatcher exception. The application will continue if possible.");

            try
            {
                MessageBox.Show(
                    ErrorMessages.Unexpected(LogFactory.LogFilePath),
                    "Launcher problem",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // The logger entry is the durable record even if the UI is unavailable.
            }

            e.Handled = true;
        }

        private static void OnAppDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be a non-Exception object, in which case null is logged along
            // with the message.
            var exception = e.ExceptionObject as Exception;
            LogProvider.CreateLogger("AppDomain").LogCritical(
                exception,
                "Unhandled AppDomain exception. IsTerminating={IsTerminating}",
                e.IsTerminating);

            // Logging is shut down here only when the process is terminating, because the Exit
            // event and OnExit will not run in that case.
            if (e.IsTerminating)
            {
                LogFactory.Shutdown();
            }
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            LogProvider.CreateLogger("TaskScheduler").LogError(
                e.Exception,
                "Unobserved task exception.");
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            // The lock is released first, and the exit message is logged before
            // LogFactory.Shutdown so it is not lost.
            _installationLock?.Dispose();
            _logger?.LogInformation("Application exiting with code {ExitCode}.", e.ApplicationExitCode);
            LogFactory.Shutdown();
        }

        /// <summary>
        /// Forwards every category to the shared factory; Dispose does nothing, so disposing the
        /// service provider leaves that factory usable by LogProvider and OnExit.
        /// </summary>
        private sealed class PassThroughLoggerProvider(ILoggerFactory factory) : ILoggerProvider
        {
            private readonly ILoggerFactory _factory = factory;

            public ILogger CreateLogger(string categoryName)
                => _factory.CreateLogger(categoryName);

            public void Dispose()
            {
                // This provider does not own the shared LoggerFactory.
            }
        }
    }
}
