/*
 * Handles the launcher's sign-in session against the portal: it logs in with a username and
 * password, renews the session with the stored refresh token, and logs out. Each of LoginAsync and
 * AttemptRefreshAsync ends by raising LoginCompleted with a success flag and, on failure, the
 * exception. Both of those methods fill the same session fields (Jwt, RefreshToken, Username,
 * IsGM) and persist the refresh token through SavedLogin. ClearSession empties all of these, and
 * StartupMenuProfileId reads the menu profile id captured alongside the current token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using TelvoZa.Models;
using TelvoZa.Properties;
using TelvoZa.Services.Exceptions;
using TelvoZa.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace TelvoZa.Services
{
    public class AuthService : IAuthService
    {
        /// <summary>
        /// LoginAsync, AttemptRefreshAsync and LogoutAsync all build their endpoints under this
        /// base, the portal address from the settings.
        /// </summary>
        private readonly string _apiUri = Settings.Default.PortalUri;
        public string Username { get; private set;} = string.Empty;
        public string? RefreshToken { get; set; }
        public string? Jwt { get; set; }
        /// <summary>
        /// A session counts as active purely from a non-empty Jwt, so ClearSession or any outside
        /// assignment of null ends it.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(Jwt);
        public bool IsGM { get; set; } = false;

        private readonly HttpClient _httpClient;
        private readonly ILogger<AuthService> _logger;
        private string? menuPresentationJwt;
        private int menuPresentationId;

        public event Action<bool, Exception?>? LoginCompleted;

        public AuthService(IHttpClientFactory httpFactory, ILogger<AuthService> logger)
        {
            _httpClient = httpFactory.CreateClient("launcher");
            _logger = logger;
        }

        /// <summary>
        /// Logs the failure, if there is one, before listeners run. This is the single place login
        /// and refresh outcomes are reported.
        /// </summary>
        protected virtual void OnLoginCompleted(bool status, Exception? ex = null)
        {
            if (ex != null)
            {
                _logger.LogWarning(ex, "Login completed with failure: {Message}", ex.Message);
            }

            LoginCompleted?.Invoke(status, ex);
        }

        /// <summary>
        /// Reports every outcome through LoginCompleted rather than by throwing. Failures inside
        /// the try, including the save failure rethrown below, are caught at the end and forwarded
        /// with the exception.
        /// </summary>
        public async Task LoginAsync(LoginRequest loginRequest)
        {
            if (string.IsNullOrWhiteSpace(loginRequest.Username) ||
                string.IsNullOrWhiteSpace(loginRequest.Password))
            {
                OnLoginCompleted(false, new LoginException(LoginFailure.Required));
                return;
            }

            try
            {
                var form = new List<KeyValuePair<string, string>>
                {
                    new("Username", loginRequest.Username),
                    new("Password", loginRequest.Password),
                };

                using var content = new FormUrlEncodedContent(form);
                using var response = await _httpClient.PostAsync($"{_apiUri}/login", content);

                if (!response.IsSuccessStatusCode)
                {
                    OnLoginCompleted(
                        false,
                        new HttpRequestException(
                            $"Login returned HTTP {response.StatusCode}.",
                            null,
                            response.StatusCode));
                    return;
                }

                var loginResponse = JsonSerializer.Deserialize<LoginResponse>(
                    await response.Content.ReadAsStringAsync());

                if (loginResponse == null)
                {
                    OnLoginCompleted(false, new LoginException(LoginFailure.InvalidResponse));
                    return;
                }

                // Only the exact message "OK" counts as accepted. Any other message is reported
                // using the server's result code.
                if (loginResponse.message != "OK")
                {
                    _logger.LogWarning(
                        "Login rejected. Result={Result} Message={ServerMessage}",
                        loginResponse.result,
                        loginResponse.message);
                    OnLoginCompleted(
                        false,
                        new LoginException(ErrorMessages.LoginResponseFailure(loginResponse.result)));
                    return;
                }

                if (string.IsNullOrEmpty(loginResponse.refreshToken) ||
                    string.IsNullOrEmpty(loginResponse.jwt))
                {
                    OnLoginCompleted(false, new LoginException(LoginFailure.InvalidResponse));
                    return;
                }

                // Saving happens before any session field is assigned, so a save failure leaves
                // the previous state untouched. It is wrapped as a SaveFailed LoginException and
                // caught by the outer handler.
                try
                {
                    SavedLogin.Save(
                        loginRequest.Username,
                        loginResponse.refreshToken,
                        loginRequest.RememberMe);
                }
                catch (Exception saveException)
                {
                    throw new LoginException(LoginFailure.SaveFailed, saveException);
                }

                RefreshToken = loginResponse.refreshToken;
                Jwt = loginResponse.jwt;
                // Must follow the Jwt assignment, because the capture snapshots the current Jwt to
                // tie the profile id to it.
                CaptureMenuPresentation(loginResponse);

                Username = loginRequest.Username;
                // Result code 99 marks a GM account; any other code clears the flag.
                IsGM = loginResponse.result == 99;

                _logger.LogInformation("Login succeeded. IsGM={IsGM}", IsGM);
                OnLoginCompleted(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Login request threw.");
                OnLoginCompleted(false, ex);
            }
        }

        /// <summary>
        /// Renews the session with the stored refresh token. Unlike LoginAsync, this method has no
        /// surrounding try, so network or JSON exceptions reach the caller instead of
        /// LoginCompleted.
        /// </summary>
        public async Task AttemptRefreshAsync()
        {
            if (string.IsNullOrEmpty(RefreshToken))
            {
                OnLoginCompleted(false, new LoginException(LoginFailure.Expired));
                return;
            }

            var form = new List<KeyValuePair<string, string>>{ new("token", RefreshToken!) };
            using var content = new FormUrlEncodedContent(form);
            using var response = await _httpClient.PostAsync($"{_apiUri}/refresh", content);

            if (!response.IsSuccessStatusCode)
            {
                // 401 and 403 are treated as a dead session: local and saved state are wiped and
                // Expired is reported. Other HTTP failures keep the session so a later retry can
                // still use the token.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    ClearSession();
                }

                OnLoginCompleted(
                    false,
                    response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                        ? new LoginException(LoginFailure.Expired)
                        : new HttpRequestException(
                            $"Session refresh returned HTTP {response.StatusCode}.",
                            null,
                            response.StatusCode));
                return;
            }

            var loginResponse = JsonSerializer.Deserialize<LoginResponse>(
                await response.Content.ReadAsStringAsync());
            if (loginResponse == null || loginResponse.message != "OK" ||
                string.IsNullOrEmpty(loginResponse.refreshToken) || string.IsNullOrEmpty(loginResponse.jwt))
            {
                // Result codes 52 and 53 are likewise treated as expiry and clear the session. Any
                // other rejection keeps it and reports RefreshRejected.
                if (loginResponse?.result is 52 or 53)
                {
                    ClearSession();
                }

                _logger.LogWarning(
                    "Session refresh rejected: {ServerMessage}",
                    loginResponse?.message);
                OnLoginCompleted(
                    false,
                    new LoginException(
                        loginResponse?.result is 52 or 53
                            ? LoginFailure.Expired
                            : LoginFailure.RefreshRejected));
                return;
            }

            Jwt = loginResponse.jwt;
            CaptureMenuPresentation(loginResponse);
            // A refresh after restart may start with no username in memory, so it is restored from
            // the saved login.
            if (string.IsNullOrEmpty(Username))
            {
                Username = SavedLogin.Username;
            }
            RefreshToken = loginResponse.refreshToken;
            IsGM = loginResponse.result == 99;
            // The server returns a new refresh token on each refresh, so the saved copy is
            // replaced to match the in-memory one.
            SavedLogin.RotateRefreshToken(loginResponse.refreshToken);
            OnLoginCompleted(true);
        }

        /// <summary>
        /// Sends the refresh token in the body and, when present, the JWT as a Bearer header.
        /// </summary>
        public async Task LogoutAsync()
        {
            var form = new List<KeyValuePair<string, string>> { new("token", RefreshToken!) };
            var content = new FormUrlEncodedContent(form);

            var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUri}/logout")
            {
                Content = content
            };
            try
            {
                if (!string.IsNullOrEmpty(Jwt))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Jwt);
                }

                try
                {
                    using var response = await _httpClient.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                }
                finally
                {
                    // Runs in finally, so the local session is cleared even when the request fails
                    // or returns a non-success status. That exception still propagates afterwards.
                    ClearSession();
                }
            }
            finally
            {
                request.Dispose();
            }
        }

        private void ClearSession()
        {
            Username = string.Empty;
            Jwt = null;
            RefreshToken = null;
            IsGM = false;
            // Also removes the persisted login, so a later start has no refresh token to reuse.
            SavedLogin.Clear();
        }

        /// <summary>
        /// Returns the id only while Jwt is still the token captured with it. For example, after
        /// login captures id 7 with token A this yields 7, but if Jwt is later set to B from
        /// outside it yields null until a new capture.
        /// </summary>
        public int? StartupMenuProfileId =>
            string.IsNullOrEmpty(Jwt) || Jwt != menuPresentationJwt
                ? null
                : menuPresentationId;

        /// <summary>
        /// Accepts only a JSON number that fits an int and is not negative. A missing value, a
        /// string, -3 or a too-large number all become 0.
        /// </summary>
        private void CaptureMenuPresentation(LoginResponse response)
        {
            menuPresentationId = response.menuProfileId.ValueKind == JsonValueKind.Number &&
                                 response.menuProfileId.TryGetInt32(out var value) &&
                                 value >= 0
                ? value
                : 0;
            menuPresentationJwt = Jwt;
        }
    }
}
