/*
 * Builds the user-facing text for launcher failures: login outcomes, settings operations, startup
 * and unexpected errors, and folder-opening problems. Server result codes become a LoginFailure
 * through LoginResponseFailure, and Login turns either that failure or a caught exception into one
 * sentence, so both paths share the same wording. SettingsFailure picks a reason by walking the
 * exception and joins it with SupportAdvice. Startup and Unexpected attach a log path through
 * WithLogFile. The class keeps no state.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using TelvoZa.Services.Exceptions;

namespace TelvoZa.Services;

/// <summary>
/// Shared plain-language, actionable copy for user-facing launcher failures.
/// </summary>
public static class ErrorMessages
{
    public const string SupportAdvice =
        "If this keeps happening, contact support. Use Settings > Open Logs to find the log files to include.";

    public const string SavedLoginUnavailable =
        "Your saved login couldn't be restored. Please log in again.";

    public static string Login(LoginFailure failure)
    {
        // Rejected has no arm of its own, so it and any other unlisted value get the default
        // sentence.
        return failure switch
        {
            LoginFailure.Required => "Enter your username and password, then click Login.",
            LoginFailure.InvalidCredentials => "Username or password is incorrect. Check both and try again.",
            LoginFailure.Banned => "This account is banned. Contact support on Discord for help.",
            LoginFailure.NoActiveTest => "The test is closed. Check Discord for news about the next test.",
            LoginFailure.Busy => "Logins are limited right now. Wait a few minutes and try again.",
            LoginFailure.Expired => "Your saved login is no longer valid. Please log in again.",
            LoginFailure.InvalidResponse => "The login server couldn't finish signing you in. Try again shortly.",
            LoginFailure.SaveFailed => "Can't save login settings. Reopen the launcher as administrator.",
            _ => "We couldn't log you in. Try again, or contact support for help."
        };
    }

    /// <summary>
    /// Maps the numeric result from the login response. Any code not listed, such as 0, becomes
    /// Rejected. Both 52 and 53 count as Expired.
    /// </summary>
    public static LoginFailure LoginResponseFailure(int result)
    {
        return result switch
        {
            15 => LoginFailure.InvalidCredentials,
            18 => LoginFailure.Banned,
            17 => LoginFailure.NoActiveTest,
            61 => LoginFailure.Busy,
            52 or 53 => LoginFailure.Expired,
            _ => LoginFailure.Rejected
        };
    }

    public static string Login(Exception exception)
    {
        // A LoginException already carries its failure, so no further inspection is needed.
        if (exception is LoginException login) return Login(login.Failure);
        if (exception is HttpRequestException http)
        {
            if (http.StatusCode.HasValue)
            {
                // Only these three statuses get specific text. Other statuses fall through to the
                // checks below.
                switch (http.StatusCode.Value)
                {
                    case HttpStatusCode.Unauthorized: return Login(LoginFailure.InvalidCredentials);
                    case HttpStatusCode.Forbidden: return "Login isn't available right now. Try later, or contact support.";
                    case HttpStatusCode.TooManyRequests: return Login(LoginFailure.Busy);
                }
            }
            // Comparing a null StatusCode yields false, so a request that got no response skips
            // this check and the next one. For example, 503 gives the "unavailable" text, while
            // 404 reaches the next line and becomes InvalidResponse.
            if (http.StatusCode >= HttpStatusCode.InternalServerError) return "The login server is unavailable. Try again in a few minutes.";
            if (http.StatusCode.HasValue) return Login(LoginFailure.InvalidResponse);
            // With no status, the request never got a response. An AuthenticationException inside
            // it means the secure connection failed rather than the network.
            if (exception.InnerException is AuthenticationException) return "Can't connect securely. Check your PC's date and time, then retry.";
            return "Can't reach the login server. Check your internet and try again.";
        }
        // TaskCanceledException is reported as slowness, whatever cancelled the task.
        if (exception is TaskCanceledException or TimeoutException) return "Login took too long. Check your internet connection and try again.";
        if (exception is SocketException) return "Can't reach the login server. Check your internet and try again.";
        if (exception is JsonException) return Login(LoginFailure.InvalidResponse);
        // These file and configuration errors are treated as failures to save login settings.
        if (exception is UnauthorizedAccessException or ConfigurationErrorsException or IOException) return Login(LoginFailure.SaveFailed);
        return Login(LoginFailure.Rejected);
    }

    public static string SettingsFailure(string operation, Exception exception)
    {
        // Operation, reason and support advice are separated by blank lines. For example,
        // "Couldn't save settings." is followed by a reason and then SupportAdvice.
        return $"Couldn't {operation}.\n\n{SettingsFailureReason(exception)}\n\n{SupportAdvice}";
    }

    private static string SettingsFailureReason(Exception exception)
    {
        // Only the first inner exception is examined. An empty aggregate falls through to the
        // generic text at the end.
        if (exception is AggregateException aggregate && aggregate.InnerExceptions is { Count: > 0 })
            return SettingsFailureReason(aggregate.InnerExceptions[0]);
        if (exception is IOException io)
        {
            // Only these HResult pairs get specific wording. Any other IOException gets the
            // generic close-windows advice.
            if (io.HResult == unchecked((int)0x80070020) || io.HResult == unchecked((int)0x80070021))
                return "Another program is using one of these files. Close the game and other launcher windows, then try again.";
            if (io.HResult == unchecked((int)0x80070070) || io.HResult == unchecked((int)0x80070027))
                return "The drive is full. Free up some space, then try again.";
            return "Close the game and other launcher windows, then try again.";
        }
        if (exception is UnauthorizedAccessException)
            return "Windows blocked access to these files. Close the game. If this still fails, right-click the launcher and choose Run as administrator.";
        // A PatchException with an inner exception is judged by that inner exception, so its
        // Category is read only when there is none. A DiskSpace PatchException wrapping an
        // unmatched IOException therefore yields the generic text, not the disk-full text.
        if (exception is PatchException { InnerException: { } inner })
            return SettingsFailureReason(inner);
        if (exception is PatchException { Category: PatchFailureCategory.DiskSpace })
            return "The drive is full. Free up some space, then try again.";
        if (exception is PatchException { Category: PatchFailureCategory.AccessDeniedOrAntivirus })
            return "Windows blocked access to these files. Close the game and reopen the launcher as administrator, then try again.";
        return "Close the game and other launcher windows, then try again.";
    }

    public static string Startup(string logPath) => WithLogFile(
        "The launcher couldn't open.\n\nClose it and try opening it again. If it still won't open, run the Calnofen installer again.", logPath);

    public static string Unexpected(string logPath) => WithLogFile(
        "The launcher ran into a problem.\n\nClose it and open it again. If the problem returns, contact support.", logPath);

    public static string OpenFolder(string folder, string path)
    {
        // A blank path means the folder location itself is unknown, so there is nothing to paste.
        if (string.IsNullOrWhiteSpace(path))
            return $"The launcher couldn't find the {folder} folder. Close and reopen the launcher, then try again.";

        return $"Couldn't open the {folder} folder.\n\nOpen File Explorer, click the address bar, paste this path and press Enter:\n{path}\n\nIf it still won't open, contact support.";
    }

    /// <summary>
    /// A blank log path leaves the message unchanged. Otherwise the path is appended after a blank
    /// line.
    /// </summary>
    public static string WithLogFile(string message, string logPath) => string.IsNullOrWhiteSpace(logPath)
        ? message
        : $"{message}\n\nIf you contact support, include this log file:\n{logPath}";
}
