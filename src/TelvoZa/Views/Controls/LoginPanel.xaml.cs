/*
 * Code-behind for the sign-in form. The button, or Enter in either field, validates the inputs,
 * builds a LoginRequest and passes it to the auth service. The outcome arrives through the
 * service's LoginCompleted event, or directly from the catch block when LoginAsync throws. Busy
 * state is reported through ActivityChanged, and a successful sign-in hides the panel and raises
 * LoginSuccess. A failure shows the message in the status area and forwards it, with the
 * exception, through UpdateStatus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using TelvoZa.Configuration;
using TelvoZa.Models;
using TelvoZa.Services;
using TelvoZa.Services.Exceptions;
using TelvoZa.Services.Interfaces;

namespace TelvoZa.Views.Controls
{
    public partial class LoginPanel
    {
        private IAuthService _authService;

        // Raised with the full exception so the host can record a reportable record.
        public event Action<string, Exception> UpdateStatus;

        public event Action LoginSuccess;
        public event Action ActivityChanged;

        public bool IsBusy { get; private set; }

        /// <summary>
        /// Raises ActivityChanged only on an actual change, so SetBusy(false) from both the
        /// completion handler and the finally block notifies once.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (IsBusy == busy) return;
            IsBusy = busy;
            ActivityChanged?.Invoke();
        }

        public LoginPanel()
        {
            InitializeComponent();
            // Prefill only the username.
            UsernameBox.Text = SavedLogin.Username;
            RememberMeCheckBox.IsChecked = Properties.Settings.Default.RememberMe;

            UsernameBox.KeyDown += InputField_KeyDown;
            PasswordBox.KeyDown += InputField_KeyDown;
        }

        private void InputField_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits only while the panel is shown and the button is enabled; the button is
            // disabled during an attempt, so holding Enter cannot start a second login.
            if (e.Key == Key.Enter && Visibility == Visibility.Visible && LoginButton.IsEnabled)
            {
                e.Handled = true;
                LoginButton_Click(sender, e);
            }
        }

        // Must be called after initialization to set the auth service
        public void SetAuthService(IAuthService authService)
        {
            _authService = authService;
            _authService.LoginCompleted += OnLoginCompleted;
        }

        /// <summary>
        /// Reached both from the service's LoginCompleted event and from the catch in
        /// LoginButton_Click when LoginAsync throws.
        /// </summary>
        private void OnLoginCompleted(bool success, Exception? ex)
        {
            SetBusy(false);
            if (success)
            {
                StatusMessage.ClearValue(ToolTipProperty);
                // Don't retain the credentials on a panel that outlives the session.
                PasswordBox.Clear();

                // Hidden rather than Collapsed keeps the panel's layout space.
                Visibility = Visibility.Hidden;
                LoginSuccess?.Invoke();
            }
            else
            {
                // Surface the real reason instead of a generic message.
                string message = ErrorMessages.Login(ex);
                StatusMessage.Text = message;
                StatusMessage.ToolTip = ErrorMessages.SupportAdvice;
                StatusMessageBorder.Visibility = Visibility.Visible;
                LoginButton.IsEnabled = true;
                UpdateStatus?.Invoke(message, ex);
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only entries count as missing; nothing is sent, and the button and busy
            // state are left as they were.
            if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                StatusMessage.Text = ErrorMessages.Login(LoginFailure.Required);
                StatusMessageBorder.Visibility = Visibility.Visible;
                return;
            }

            LoginButton.IsEnabled = false;
            SetBusy(true);
            // Removes the support tooltip left by an earlier failure.
            StatusMessage.ClearValue(ToolTipProperty);
            StatusMessage.Text = "Logging in...";
            StatusMessageBorder.Visibility = Visibility.Visible;


            // Create request object
            var request = new LoginRequest
            {
                Username = UsernameBox.Text,
                Password = PasswordBox.Password,
                RememberMe = RememberMeCheckBox.IsChecked ?? false
            };

            try
            {
                // Delegate authentication to service
                await _authService.LoginAsync(request);
            }
            catch (Exception ex)
            {
                // Logged here because the service never reported a result for this attempt.
                LogProvider.CreateLogger(typeof(LoginPanel).FullName!)
                    .LogError(ex, "Login failed before completion.");
                OnLoginCompleted(false, ex);
            }
            finally
            {
                // Drop the plaintext password from the request as soon as the attempt ends.
                request.Password = string.Empty;
                SetBusy(false);
                // After a success the button stays disabled; it is re-enabled only when the
                // service reports no active login.
                if (!_authService.IsLoggedIn) LoginButton.IsEnabled = true;
            }
        }
    }
}
