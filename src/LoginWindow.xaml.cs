/*
 * Sign-in window. It checks the email, password and server address, then drives an ApiClient
 * through password login and, when the server asks, a security-key step. The signed-in client is
 * then handed to MainWindow and this window closes. The server box starts with
 * App.DefaultServerUrl and falls back to it when left blank, and the register link resolves the
 * server the same way. ShowError and ShowPrompt each hide the other's text, so an error never sits
 * beside the security-key prompt.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace BountyTrainer.Client;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        ServerBox.Text = App.DefaultServerUrl;
        Loaded += (_, _) => EmailBox.Focus();
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        string password = PasswordBox.Password;
        string server = string.IsNullOrWhiteSpace(ServerBox.Text) ? App.DefaultServerUrl : ServerBox.Text.Trim();

        if (email.Length == 0 || password.Length == 0)
        {
            ShowError("Enter your email and password.");
            return;
        }
        if (!Uri.TryCreate(server, UriKind.Absolute, out var serverUri))
        {
            ShowError("The server address is not a valid URL.");
            return;
        }
        // Addresses that Updater.IsTransportTrusted rejects are refused before any request, since
        // the first call already sends the password.
        if (!Updater.IsTransportTrusted(serverUri))
        {
            ShowError("The server address must start with https:// so your password is not sent in the clear.");
            return;
        }

        SetBusy(true);
        ClearMessages();

        try
        {
            // A new client for each attempt, so every attempt starts with an empty cookie
            // container.
            var api = new ApiClient(server);
            var outcome = await api.LoginAsync(email, password);

            if (outcome.TwoFactorRequired)
            {
                SetBusy(true, "Waiting for security key…");
                ShowPrompt("Touch your security key to finish signing in.");
                // EnsureHandle supplies the window handle passed to CompleteSecurityKeyAsync as
                // the owner window.
                nint owner = new WindowInteropHelper(this).EnsureHandle();
                await api.CompleteSecurityKeyAsync(owner);
            }

            // The new window becomes the application's main window before this one closes.
            var main = new MainWindow(api);
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception)
        {
            // Any other exception, such as a network failure, shows a generic connection message
            // instead of its own text.
            ShowError("Could not reach the server. Check your connection and the server address.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OnRegisterClick(object sender, MouseButtonEventArgs e)
    {
        string server = string.IsNullOrWhiteSpace(ServerBox.Text) ? App.DefaultServerUrl : ServerBox.Text.Trim();
        try
        {
            // Opens the server's /register page through the shell; any launch failure is ignored.
            Process.Start(new ProcessStartInfo(server.TrimEnd('/') + "/register") { UseShellExecute = true });
        }
        catch { /* not fatal */ }
    }

    private void SetBusy(bool busy, string? busyLabel = null)
    {
        LoginButton.IsEnabled = !busy;
        LoginButton.Content = busy ? (busyLabel ?? "Signing in…") : "Sign in";
        EmailBox.IsEnabled = PasswordBox.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        PromptText.Visibility = Visibility.Collapsed;
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void ShowPrompt(string message)
    {
        StatusText.Visibility = Visibility.Collapsed;
        PromptText.Text = message;
        PromptText.Visibility = Visibility.Visible;
    }

    private void ClearMessages()
    {
        StatusText.Visibility = Visibility.Collapsed;
        PromptText.Visibility = Visibility.Collapsed;
    }
}
