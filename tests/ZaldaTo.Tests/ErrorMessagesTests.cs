using System.Configuration;
using System.Net;
using System.Security.Authentication;
using System.Text.Json;
using TelvoZa.Services;
using TelvoZa.Services.Exceptions;
using Xunit;

namespace ZaldaTo.Tests;

public class ErrorMessagesTests
{
    [Fact]
    public void Login_results_and_failures_map_to_their_messages()
    {
        Assert.Equal(LoginFailure.InvalidCredentials, ErrorMessages.LoginResponseFailure(15));
        Assert.Equal(LoginFailure.Banned, ErrorMessages.LoginResponseFailure(18));
        Assert.Equal(LoginFailure.NoActiveTest, ErrorMessages.LoginResponseFailure(17));
        Assert.Equal(LoginFailure.Busy, ErrorMessages.LoginResponseFailure(61));
        Assert.Equal(LoginFailure.Expired, ErrorMessages.LoginResponseFailure(53));
        Assert.Equal(LoginFailure.Rejected, ErrorMessages.LoginResponseFailure(1));

        Assert.Equal(ErrorMessages.Login(LoginFailure.SaveFailed),
            ErrorMessages.Login(new LoginException(LoginFailure.SaveFailed, new ConfigurationErrorsException())));
        Assert.Equal(ErrorMessages.Login(LoginFailure.SaveFailed), ErrorMessages.Login(new ConfigurationErrorsException()));
        Assert.Equal(ErrorMessages.Login(LoginFailure.InvalidResponse), ErrorMessages.Login(new JsonException()));
        Assert.Equal(ErrorMessages.Login(LoginFailure.Rejected), ErrorMessages.Login(new InvalidOperationException()));
    }

    [Fact]
    public void Http_failures_are_told_apart_by_status_and_cause()
    {
        static string Http(HttpStatusCode? status, Exception? inner = null) =>
            ErrorMessages.Login(new HttpRequestException("failed", inner, status));

        Assert.Equal(ErrorMessages.Login(LoginFailure.InvalidCredentials), Http(HttpStatusCode.Unauthorized));
        Assert.Equal(ErrorMessages.Login(LoginFailure.Busy), Http(HttpStatusCode.TooManyRequests));
        Assert.Contains("isn't available", Http(HttpStatusCode.Forbidden));
        Assert.Contains("unavailable", Http(HttpStatusCode.BadGateway));
        Assert.Equal(ErrorMessages.Login(LoginFailure.InvalidResponse), Http(HttpStatusCode.NotFound));
        Assert.Contains("date and time", Http(null, new AuthenticationException()));
        Assert.Contains("Can't reach", Http(null));
        Assert.Contains("too long", ErrorMessages.Login(new TaskCanceledException()));
    }

    [Fact]
    public void Settings_failures_explain_the_first_cause()
    {
        const string Locked = "Another program is using one of these files";
        const string Full = "The drive is full";
        var locked = new IOException("locked") { HResult = unchecked((int)0x80070020) };

        Assert.Contains(Locked, ErrorMessages.SettingsFailure("reset", new AggregateException(locked, new UnauthorizedAccessException())));
        Assert.Contains(Full, ErrorMessages.SettingsFailure("reset", new IOException("full") { HResult = unchecked((int)0x80070070) }));
        Assert.Contains("Windows blocked", ErrorMessages.SettingsFailure("reset", new UnauthorizedAccessException()));
        Assert.Contains(Locked, ErrorMessages.SettingsFailure("reset",
            new PatchException(PatchFailureCategory.DiskSpace, "m", "a", cause: locked)));
        Assert.Contains(Full, ErrorMessages.SettingsFailure("reset", new PatchException(PatchFailureCategory.DiskSpace, "m", "a")));
        Assert.StartsWith("Couldn't reset.", ErrorMessages.SettingsFailure("reset", new Exception()));
    }

    [Fact]
    public void Raw_patch_failures_are_classified()
    {
        var logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        Assert.Equal(PatchFailureCategory.Network, PatchException.Classify(new HttpRequestException(), logger).Category);
        Assert.Equal(PatchFailureCategory.DiskSpace,
            PatchException.Classify(new IOException("full") { HResult = unchecked((int)0x80070070) }, logger).Category);
        Assert.Equal(PatchFailureCategory.AccessDeniedOrAntivirus, PatchException.Classify(new UnauthorizedAccessException(), logger).Category);
        Assert.Equal(PatchFailureCategory.ChecksumMismatch, PatchException.Classify(new InvalidDataException(), logger).Category);
        var unknown = new InvalidOperationException();
        Assert.Same(unknown, PatchException.Classify(unknown, logger).InnerException);
    }
}
