using System;
using System.Windows;
using System.Windows.Threading;

namespace BountyTrainer.Client;

public partial class App
{
    /// <summary>
    /// Server URL used to sign in. Defaults to the public service for normal users;
    /// advanced users can override it with the BOUNTYTRAINER_SERVER environment variable
    /// (e.g. "http://localhost:5000" when running the server from the Visual Studio IDE).
    /// </summary>
    public static string DefaultServerUrl
    {
        // An unset or empty variable falls back to the public service; a set value has trailing
        // slashes removed so relative API paths join with exactly one slash.
        get
        {
            var env = Environment.GetEnvironmentVariable("BOUNTYTRAINER_SERVER");
            return string.IsNullOrEmpty(env) ? "https://api.example" : env.TrimEnd('/');
        }
    }

    public App()
    {
        // Registered in the constructor so exceptions raised during startup and the login window
        // are caught too.
        DispatcherUnhandledException += OnUnhandledException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // If the previous run downloaded an update, swap it in and relaunch — done before
        // any UI is shown. If that returns true the process is exiting; stop here.
        if (UpdateService.Instance.TryApplyPendingAtStartup()) return;

        UpdateService.Instance.Start(DefaultServerUrl);

        MainWindow = new LoginWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs before base.OnExit so a pending update is applied while the process still owns its
        // files.
        UpdateService.Instance.ApplyOnExit();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message,
            "BountyTrainer", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message box instead of
        // terminating.
        e.Handled = true;
    }
}
