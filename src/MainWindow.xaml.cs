/*
 * Shows open bounty pools fetched through the ApiClient, loads the chosen pool's detail and builds
 * that detail panel in code. The panel has the reward and description, the owner's command, a job
 * card for downloading the dataset and running the command, and a submit section that depends on
 * the pool. _pool and _jobFolder carry the selected pool and the chosen job folder between the
 * click handlers. The control fields point at the controls that RenderDetail built most recently.
 * The window also listens to the shared update service to show an update banner, and it stops
 * listening once it is closed.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace BountyTrainer.Client;

/// <summary>The bounty browser: search open pools, see what to train, run the job, submit the result.</summary>
public partial class MainWindow : Window
{
    private readonly ApiClient _api;
    /// <summary>
    /// Set only after a detail fetch succeeds while its pool is still selected; the run, download
    /// and submit handlers all read the pool from here.
    /// </summary>
    private PoolDetail? _pool;
    /// <summary>
    /// Cleared on every new selection and set by OnPrepareJob once the job folder exists;
    /// OnRunCommand uses it as the working directory.
    /// </summary>
    private string? _jobFolder;
    /// <summary>The folder last chosen for a job, offered first the next time.</summary>
    private string? _lastFolder;
    /// <summary>
    /// These control fields are nulled at the start of each RenderDetail; _prepareBtn and
    /// _progressBar stay null for pools without a dataset URL.
    /// </summary>
    private System.Windows.Controls.ProgressBar? _progressBar;
    private System.Windows.Controls.TextBlock? _jobStatus;
    private System.Windows.Controls.Button? _prepareBtn;
    private System.Windows.Controls.Button? _runBtn;
    private System.Windows.Controls.Button? _openBtn;
    /// <summary>True when the shown update was already downloaded in the background (it installs when the app closes).</summary>
    private bool _updateIsStaged;

    /// <summary>
    /// The account line and pool list are filled in the Loaded handler, so they run once the
    /// window's controls exist; the list is first requested with a null query.
    /// </summary>
    public MainWindow(ApiClient api)
    {
        _api = api;
        InitializeComponent();
        HookUpdates();
        Loaded += async (_, _) =>
        {
            RefreshAccount();
            await LoadPoolsAsync(null);
        };
    }

    /// <summary>
    /// Subscribes to the UpdateService singleton and unsubscribes on Closed, so a closed window's
    /// banner methods are not called later. A staged update takes precedence over a manual one when
    /// both are already known.
    /// </summary>
    private void HookUpdates()
    {
        var updates = UpdateService.Instance;
        updates.UpdateStaged += OnUpdateStaged;
        updates.ManualUpdateAvailable += OnManualUpdateAvailable;
        Closed += (_, _) =>
        {
            updates.UpdateStaged -= OnUpdateStaged;
            updates.ManualUpdateAvailable -= OnManualUpdateAvailable;
        };

        // Windows that open after the announcement still show the banner.
        if (updates.StagedUpdate is { } staged) ShowStagedBanner(staged);
        else if (updates.ManualUpdate is { } manual) ShowManualBanner(manual);
    }

    private void OnUpdateStaged(object? sender, UpdateInfo info) => ShowStagedBanner(info);

    private void OnManualUpdateAvailable(object? sender, UpdateInfo info) => ShowManualBanner(info);

    /// <summary>
    /// _updateIsStaged decides which path OnUpdateAction takes and which label it restores after a
    /// failure.
    /// </summary>
    private void ShowStagedBanner(UpdateInfo info)
    {
        _updateIsStaged = true;
        UpdateText.Text = $"BountyTrainer {info.Version} is downloaded and installs itself when you close the app.";
        UpdateActionBtn.Content = "Install now";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void ShowManualBanner(UpdateInfo info)
    {
        _updateIsStaged = false;
        UpdateText.Text = $"BountyTrainer {info.Version} is available — you're on {Updater.CurrentVersionDisplay}.";
        UpdateActionBtn.Content = "Update now";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only hides the banner; _updateIsStaged is left as is, and a later update event shows the
    /// banner again.
    /// </summary>
    private void OnUpdateLater(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Both buttons are disabled first, so repeat clicks cannot start a second install. If the
    /// update is staged but ApplyNow returns false, the code falls through to the interactive
    /// download and install.
    /// </summary>
    private async void OnUpdateAction(object sender, RoutedEventArgs e)
    {
        UpdateActionBtn.IsEnabled = false;
        UpdateLaterBtn.IsEnabled = false;

        if (_updateIsStaged && UpdateService.Instance.ApplyNow())
        {
            return; // this instance closed; the update finishes underneath
        }

        try
        {
            // Progress<T> created on the UI thread reports back on that thread, so it can set the
            // button text; a value of 0.42 is formatted by P0 as about 42%.
            var progress = new Progress<double>(v => UpdateActionBtn.Content = $"Downloading… {v:P0}");
            await UpdateService.Instance.RunInteractiveInstallAsync(progress);
        }
        catch (Exception ex)
        {
            UpdateActionBtn.IsEnabled = true;
            UpdateLaterBtn.IsEnabled = true;
            UpdateActionBtn.Content = _updateIsStaged ? "Install now" : "Update now";
            MessageBox.Show(this, "Could not install the update:\n" + ex.Message, "BountyTrainer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Does nothing when no user is signed in; the wallet balance is held in cents and formatted by
    /// Money.FromCents.
    /// </summary>
    private void RefreshAccount()
    {
        var u = _api.CurrentUser;
        if (u == null) return;
        UserText.Text = u.Name;
        WalletText.Text = Money.FromCents(u.WalletBalance);
    }

    /// <summary>
    /// The old list is cleared before the request, so stale pools are never shown. After a failure
    /// the list stays empty and the error text goes into a message box.
    /// </summary>
    private async Task LoadPoolsAsync(string? query)
    {
        ListStatus.Text = "Loading pools…";
        PoolList.ItemsSource = null;
        try
        {
            var pools = await _api.GetPoolsAsync(query);
            PoolList.ItemsSource = pools;
            // Pluralises the count: 1 gives "1 open pool" and 3 gives "3 open pools".
            ListStatus.Text = pools.Count == 0 ? "No open pools found." : $"{pools.Count} open pool{(pools.Count == 1 ? "" : "s")}";
        }
        catch (Exception ex)
        {
            ListStatus.Text = "Could not load pools.";
            MessageBox.Show(this, ex.Message, "BountyTrainer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The button and the Enter key both search with the trimmed text of the search box.
    /// </summary>
    private async void OnSearchClick(object sender, RoutedEventArgs e) => await LoadPoolsAsync(SearchBox.Text.Trim());

    private async void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadPoolsAsync(SearchBox.Text.Trim());
    }

    /// <summary>
    /// The guard also returns when the selection becomes null, for example when LoadPoolsAsync
    /// clears ItemsSource. A "Loading…" placeholder replaces the old detail until the fetch
    /// finishes.
    /// </summary>
    private async void OnPoolSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PoolList.SelectedItem is not PoolSummary summary) return;

        EmptyState.Visibility = Visibility.Collapsed;
        DetailScroller.Visibility = Visibility.Visible;
        DetailPanel.Children.Clear();
        DetailPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Loading…", Foreground = Brush("Muted") });
        // Dropping the folder here keeps a folder chosen for the previous pool from enabling this
        // pool's run button.
        _jobFolder = null;

        try
        {
            var pool = await _api.GetPoolAsync(summary.Id);
            if (PoolList.SelectedItem != summary) return; // a later click owns the detail now
            _pool = pool;
            RenderDetail(_pool);
        }
        catch (Exception ex)
        {
            // The same stale-selection check runs on the error path, so an old failure does not
            // overwrite a newer pool's detail.
            if (PoolList.SelectedItem != summary) return;
            DetailPanel.Children.Clear();
            DetailPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = ex.Message, Foreground = Brush("Danger") });
        }
    }

    /// <summary>
    /// Rebuilds the whole panel in a fixed order: title, reward, meta line, description,
    /// requirements, command, job card, then the submit section.
    /// </summary>
    private void RenderDetail(PoolDetail p)
    {
        DetailPanel.Children.Clear();
        _progressBar = null;
        _jobStatus = null;
        _prepareBtn = _runBtn = null;
        _openBtn = null;

        DetailPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = p.Title, Style = Res("H1"), Margin = new Thickness(0, 0, 0, 6) });

        // Reward strip
        var reward = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
        reward.Children.Add(new System.Windows.Controls.TextBlock { Text = Money.FromCents(p.RewardPool), Style = Res("MoneyText") });
        reward.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"  in the pool · goal {Money.FromCents(p.FundingTarget)}",
            Style = Res("MutedText"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 0, 3)
        });
        DetailPanel.Children.Add(reward);

        // Runs is pluralised: 1 gives "1 run" and 4 gives "4 runs"; the base model is added only
        // when it has text.
        var meta = $"{Labels.Category(p.Category)}  ·  {(p.Runs == 1 ? "1 run" : p.Runs + " runs")}  ·  by {p.OwnerName}";
        if (!string.IsNullOrWhiteSpace(p.ModelName)) meta += $"  ·  base model {p.ModelName}";
        DetailPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = meta, Style = Res("MutedText"), Margin = new Thickness(0, 0, 0, 4) });

        AddSection("What this pool needs", p.Description);
        AddSection("Requirements", p.Requirements);

        // The job itself
        DetailPanel.Children.Add(Header("The command to run"));
        if (!string.IsNullOrWhiteSpace(p.TrainingConfig))
        {
            DetailPanel.Children.Add(CodeBox(p.TrainingConfig));
            var copyBtn = SecondaryButton("Copy command");
            copyBtn.HorizontalAlignment = HorizontalAlignment.Left;
            copyBtn.Margin = new Thickness(0, 8, 0, 0);
            // Exceptions from the clipboard are swallowed. After a successful copy the label stays
            // "Copied!" for as long as this panel is shown.
            copyBtn.Click += (_, _) =>
            {
                try
                {
                    System.Windows.Clipboard.SetText(p.TrainingConfig!);
                    copyBtn.Content = "Copied!";
                }
                catch { /* clipboard busy */ }
            };
            DetailPanel.Children.Add(copyBtn);
        }
        else
        {
            DetailPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "The pool owner didn't attach an exact command — follow the description above, or ask in the comments on the pool page.",
                Style = Res("MutedText")
            });
        }

        // Run the job
        DetailPanel.Children.Add(Header("Run the job"));
        var jobCard = new System.Windows.Controls.Border { Style = Res("CardBorder"), Margin = new Thickness(0, 0, 0, 4) };
        var jobStack = new System.Windows.Controls.StackPanel();
        jobCard.Child = jobStack;
        DetailPanel.Children.Add(jobCard);

        // The download step, with its button and progress bar, exists only when the pool gives a
        // dataset URL.
        if (!string.IsNullOrWhiteSpace(p.DatasetUrl))
        {
            jobStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Step 1 — download the training data into a folder on this PC.",
                Margin = new Thickness(0, 0, 0, 8)
            });
            _prepareBtn = PrimaryButton("Download data…");
            _prepareBtn.HorizontalAlignment = HorizontalAlignment.Left;
            _prepareBtn.Click += OnPrepareJob;
            jobStack.Children.Add(_prepareBtn);

            // The range 0 to 1 matches the fractional values that OnPrepareJob's progress callback
            // writes into Value.
            _progressBar = new System.Windows.Controls.ProgressBar
            {
                Height = 8,
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
                Minimum = 0,
                Maximum = 1
            };
            jobStack.Children.Add(_progressBar);
        }
        else
        {
            jobStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "This pool has no direct download link — get the data from the pool description, then run the command below.",
                Style = Res("MutedText"),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        _jobStatus = new System.Windows.Controls.TextBlock
        {
            Style = Res("MutedText"),
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        jobStack.Children.Add(_jobStatus);

        var runRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0)
        };
        _openBtn = SecondaryButton("Open job folder");
        _openBtn.Visibility = Visibility.Collapsed;
        _openBtn.Margin = new Thickness(0, 0, 8, 0);
        // The folder is read when the button is clicked, not when the panel is built, so it points
        // at the folder chosen by the latest download.
        _openBtn.Click += (_, _) => { if (_jobFolder != null) OpenFolder(_jobFolder); };
        runRow.Children.Add(_openBtn);

        _runBtn = PrimaryButton("Run the command");
        // The run button is shown only when there is a command. It is enabled once a job folder is
        // set, or right away when there is no dataset to download.
        _runBtn.Visibility = string.IsNullOrWhiteSpace(p.TrainingConfig) ? Visibility.Collapsed : Visibility.Visible;
        _runBtn.IsEnabled = _jobFolder != null || string.IsNullOrWhiteSpace(p.DatasetUrl);
        _runBtn.Click += OnRunCommand;
        runRow.Children.Add(_runBtn);
        jobStack.Children.Add(runRow);

        // Submit
        DetailPanel.Children.Add(Header("Submit your result"));
        // The coordinated case is checked first, so it wins even for the pool's owner; the owner
        // gets only a message, and everyone else gets the submit button.
        if (p.Coordinated)
        {
            DetailPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "This pool pays per work unit. Claim a unit on the pool's page to have your run counted — a result submitted " +
                       "from here could not be paid.",
                Style = Res("MutedText"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            var webBtn = SecondaryButton("Open this pool in your browser");
            webBtn.HorizontalAlignment = HorizontalAlignment.Left;
            webBtn.Click += (_, _) =>
            {
                // The pool page URL is BaseUrl plus "/bounties/" plus the pool id; shell execution
                // hands it to the default browser, and failures are ignored.
                try { Process.Start(new ProcessStartInfo(_api.BaseUrl + "/bounties/" + p.Id) { UseShellExecute = true }); }
                catch { }
            };
            DetailPanel.Children.Add(webBtn);
        }
        else if (p.IsOwner)
        {
            DetailPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "This is your own pool, so you can't submit a run to it. Review incoming runs on the website.",
                Style = Res("MutedText")
            });
        }
        else
        {
            DetailPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "When your run finishes, upload the result somewhere shareable and submit the link — your share is paid to your wallet when the owner approves it.",
                Style = Res("MutedText"),
                Margin = new Thickness(0, 0, 0, 10)
            });
            var submitBtn = PrimaryButton("Submit a result…");
            submitBtn.HorizontalAlignment = HorizontalAlignment.Left;
            submitBtn.Click += OnSubmitClick;
            DetailPanel.Children.Add(submitBtn);
        }
    }

    private void AddSection(string header, string body)
    {
        DetailPanel.Children.Add(Header(header));
        DetailPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = body, Foreground = Brush("Ink") });
    }

    /// <summary>
    /// Returns at once unless the selected pool has a dataset URL. The chosen parent folder is
    /// remembered and offered first by the next dialog.
    /// </summary>
    private async void OnPrepareJob(object sender, RoutedEventArgs e)
    {
        if (_pool?.DatasetUrl is not { } url) return;

        var dlg = new OpenFolderDialog { Title = "Choose where to save this job" };
        if (_lastFolder is { Length: > 0 } lastFolder) dlg.InitialDirectory = lastFolder;
        if (dlg.ShowDialog(this) != true) return;
        _lastFolder = dlg.FolderName;

        // The job subfolder uses at most the first 8 characters of the id: "a1b2c3d4e5" gives
        // "bountytrainer-job-a1b2c3d4", while a shorter id is used whole.
        var folder = Path.Combine(dlg.FolderName, "bountytrainer-job-" + _pool.Id[..Math.Min(8, _pool.Id.Length)]);
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not create the job folder:\n" + ex.Message, "BountyTrainer");
            return;
        }
        // The folder is recorded before the download starts, so "Open job folder" and a later run
        // use it even if the download then fails.
        _jobFolder = folder;
        var dataFile = Path.Combine(folder, "training-data");

        // This pool's controls: choosing another pool while the download runs renders new ones into the fields.
        var prepareBtn = _prepareBtn!;
        var progressBar = _progressBar!;
        var jobStatus = _jobStatus!;
        var openBtn = _openBtn!;
        var runBtn = _runBtn;

        prepareBtn.IsEnabled = false;
        progressBar.Visibility = Visibility.Visible;
        // The bar stays indeterminate until the first progress report arrives; the callback then
        // switches it to show the value.
        progressBar.IsIndeterminate = true;
        jobStatus.Visibility = Visibility.Visible;
        jobStatus.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty); // a failed try left it red
        jobStatus.Text = "Downloading the training data… (this can take a while)";

        var progress = new Progress<double>(v =>
        {
            progressBar.IsIndeterminate = false;
            progressBar.Value = v;
        });

        try
        {
            // CancellationToken.None means the window offers no way to stop a download once it has
            // started.
            await ApiClient.DownloadFileAsync(url, dataFile, progress, CancellationToken.None);
            jobStatus.Text = "Data saved to \"training-data\" in your job folder.";
            progressBar.Visibility = Visibility.Collapsed;
            prepareBtn.Content = "Download again";
            prepareBtn.IsEnabled = true;
            openBtn.Visibility = Visibility.Visible;
            // The run button is enabled only after a successful download; a failure leaves it as
            // it was.
            if (runBtn != null) runBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            progressBar.Visibility = Visibility.Collapsed;
            prepareBtn.IsEnabled = true;
            jobStatus.Foreground = Brush("Danger");
            jobStatus.Text = "Download failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns when the pool has no command. Without a job folder the process's current directory
    /// is used. The command is shown in full and must be confirmed before anything is written or
    /// started.
    /// </summary>
    private void OnRunCommand(object sender, RoutedEventArgs e)
    {
        if (_pool?.TrainingConfig is not { } cmd || string.IsNullOrWhiteSpace(cmd)) return;

        var folder = _jobFolder ?? Directory.GetCurrentDirectory();
        var confirm = MessageBox.Show(this,
            "This will open a command window and run the following, provided by the pool owner:\n\n" + cmd +
            "\n\nOnly run jobs from pools you trust. Continue?",
            "Run training command", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Run it through a .bat so the window stays open at the end and the person can read the
            // trainer's own output (errors, loss curves, where it saved the result).
            var batPath = Path.Combine(folder, "run-job.bat");
            // cd /d also switches drives when the folder is on a different drive; the command's
            // newlines become CRLF for the batch file, and the final pause keeps the console
            // window open.
            var bat = "@echo off\r\n" +
                      $"cd /d \"{folder}\"\r\n" +
                      "echo Running the BountyTrainer job...\r\n" +
                      "echo.\r\n" +
                      cmd.Replace("\n", "\r\n") + "\r\n" +
                      "echo.\r\necho === Job command finished. Leave this window open to read any output. ===\r\npause\r\n";
            // Writes run-job.bat into the folder, replacing any earlier copy, and then starts it
            // through the shell.
            File.WriteAllText(batPath, bat);

            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                WorkingDirectory = folder
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not start the command:\n" + ex.Message, "BountyTrainer");
        }
    }

    /// <summary>
    /// The dialog is modal; only a true result shows the confirmation and starts the account
    /// refresh, which is not awaited.
    /// </summary>
    private void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        if (_pool == null) return;
        var win = new SubmitWindow(_api, _pool) { Owner = this };
        if (win.ShowDialog() == true)
        {
            System.Windows.MessageBox.Show(this, "Your result was submitted! The pool owner will review it, and your share lands in your wallet when it's approved.",
                "Submitted", MessageBoxButton.OK, MessageBoxImage.Information);
            _ = RefreshAfterSubmitAsync();
        }
    }

    /// <summary>
    /// RefreshAccount reads _api.CurrentUser afterwards; the value GetMeAsync returns is not used
    /// here, and any failure is ignored.
    /// </summary>
    private async Task RefreshAfterSubmitAsync()
    {
        try
        {
            await _api.GetMeAsync(); // picks up anything else that changed
            RefreshAccount();
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// Shell execution opens the folder in the system's file browser; any exception is swallowed.
    /// </summary>
    private static void OpenFolder(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// The login window becomes Application.Current.MainWindow before this window closes, so
    /// closing this one does not close the application's main window.
    /// </summary>
    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        await _api.LogoutAsync();
        var login = new LoginWindow();
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    // ---- Small UI construction helpers ----

    private System.Windows.Controls.TextBlock Header(string text) => new()
    {
        Text = text, Style = Res("H2"), Margin = new Thickness(0, 18, 0, 6)
    };

    /// <summary>
    /// A read-only TextBox keeps the command selectable. It does not wrap, and it scrolls both ways
    /// once it reaches 200 units high.
    /// </summary>
    private System.Windows.Controls.Border CodeBox(string text)
    {
        var box = new System.Windows.Controls.TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE2, 0xE8, 0xF0)),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            MaxHeight = 200,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        return new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x17, 0x2A)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = box
        };
    }

    /// <summary>
    /// Both button helpers differ only in the style key they look up.
    /// </summary>
    private System.Windows.Controls.Button PrimaryButton(string text)
    {
        var btn = new System.Windows.Controls.Button { Content = text };
        btn.Style = Res("BtnPrimary");
        return btn;
    }

    private System.Windows.Controls.Button SecondaryButton(string text)
    {
        var btn = new System.Windows.Controls.Button { Content = text };
        btn.Style = Res("BtnSecondary");
        return btn;
    }

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws if the resource is not of
    /// the expected type.
    /// </summary>
    private Style Res(string key) => (Style)FindResource(key);

    private System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)FindResource(key);
}
