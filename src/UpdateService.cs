using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace BountyTrainer.Client;

/// <summary>
/// Offers updates: checks the server in the background, downloads an installer that the manifest
/// lets us verify, and starts it when the app closes (or at the next start); anything else is
/// offered for the person to install by hand.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Starts of one staged installer before it is given up on, so a broken installer
    /// cannot block every start.</summary>
    private const int MaxAttempts = 3;

    public static UpdateService Instance { get; } = new();

    private readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BountyTrainer", "updates");
    /// <summary>The downloaded installer of this run, started on exit unless already started.</summary>
    private StagedUpdate? _staged;
    /// <summary>True once this instance started an installer, so exit does not start one again.</summary>
    private bool _installerStarted;

    /// <summary>The update downloaded in the background, for windows that open after it was announced.</summary>
    public UpdateInfo? StagedUpdate { get; private set; }
    /// <summary>The update that has to be installed by hand.</summary>
    public UpdateInfo? ManualUpdate { get; private set; }

    public event EventHandler<UpdateInfo>? UpdateStaged;
    public event EventHandler<UpdateInfo>? ManualUpdateAvailable;

    private string RecordPath => Path.Combine(_folder, "staged-update.json");

    /// <summary>Checks for an update in the background; never shows an error.</summary>
    public void Start(string serverUrl) => _ = CheckAndStageAsync(serverUrl);

    /// <summary>
    /// Called from the UI thread, so every continuation, and with it both events, comes back to
    /// it: the handlers touch controls.
    /// </summary>
    private async Task CheckAndStageAsync(string serverUrl)
    {
        var info = await Updater.CheckAsync(serverUrl);
        if (info is null) return;

        // Attempts carry over for the same version, and one whose installer already failed too
        // often is offered by hand instead of staged again.
        var earlier = Load() is { } saved && saved.Version == info.Version ? saved : null;
        if (info.CanAutoInstall && earlier is not { Failed: true })
        {
            try
            {
                _staged = new StagedUpdate
                {
                    Version = info.Version,
                    InstallerPath = await DownloadInstallerAsync(info, null),
                    Sha256 = info.Sha256!,
                    DownloadUrl = info.DownloadUrl,
                    Attempts = earlier?.Attempts ?? 0
                };
                Save(_staged);
                StagedUpdate = info;
                UpdateStaged?.Invoke(this, info);
                return;
            }
            catch
            {
                // An update is an offer, never a gate: a failed or damaged download is offered by hand.
            }
        }

        ManualUpdate = info;
        ManualUpdateAvailable?.Invoke(this, info);
    }

    /// <summary>"Install now": starts the staged installer and closes the app. False when nothing
    /// is staged or the installer could not be started.</summary>
    public bool ApplyNow()
    {
        if (_staged is null || _installerStarted || !Launch(_staged)) return false;
        Application.Current.Shutdown();
        return true;
    }

    /// <summary>Starts the staged installer on exit, while the process still owns its files,
    /// unless it was started already.</summary>
    public void ApplyOnExit()
    {
        if (_staged is not null && !_installerStarted) Launch(_staged);
    }

    /// <summary>
    /// Starts an installer that an earlier run downloaded and closes the app. False when there is
    /// none to start; a record for this version or an older one (it was installed) is removed.
    /// </summary>
    public bool TryApplyPendingAtStartup()
    {
        var saved = Load();
        if (saved is null) return false;

        if (!Version.TryParse(saved.Version, out var version) || Updater.Normalize(version) <= Updater.CurrentVersion)
        {
            Remove(saved);
            return false;
        }
        if (saved.Failed || Hash(saved.InstallerPath) != saved.Sha256) return false;

        if (saved.Attempts >= MaxAttempts)
        {
            saved.Failed = true;
            Save(saved);
            return false;
        }
        if (!Launch(saved)) return false;
        Application.Current.Shutdown();
        return true;
    }

    /// <summary>
    /// "Update now": downloads the announced installer, checks it where the manifest gave a
    /// SHA-256, starts it for the person to click through, and closes the app. Throws on failure.
    /// </summary>
    public async Task RunInteractiveInstallAsync(IProgress<double> progress)
    {
        var info = ManualUpdate ?? StagedUpdate ?? throw new ApiException(0, "No update is available.");
        var path = await DownloadInstallerAsync(info, progress);

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        _installerStarted = true;
        Application.Current.Shutdown();
    }

    /// <summary>Counts the attempt and starts the installer; false when it could not start.</summary>
    private bool Launch(StagedUpdate staged)
    {
        staged.Attempts++;
        Save(staged);
        try
        {
            Process.Start(new ProcessStartInfo(staged.InstallerPath) { UseShellExecute = true });
            _installerStarted = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the installer into the per-user folder, capped at the manifest's size, and checks
    /// it against the manifest's SHA-256 where it gave one. Throws on failure.
    /// </summary>
    private async Task<string> DownloadInstallerAsync(UpdateInfo info, IProgress<double>? progress)
    {
        Directory.CreateDirectory(_folder);
        var path = InstallerPath(info);
        await ApiClient.DownloadFileAsync(info.DownloadUrl, path, progress, CancellationToken.None, info.Size);
        if (info.Sha256 is not null && await Task.Run(() => Hash(path)) != info.Sha256)
        {
            File.Delete(path);
            throw new ApiException(0, "The downloaded installer is damaged. Please try again later.");
        }
        return path;
    }

    private string InstallerPath(UpdateInfo info) => Path.Combine(_folder, $"BountyTrainerSetup-{info.Version}.exe");

    /// <summary>The file's SHA-256 as lowercase hex, or null when it cannot be read.</summary>
    private static string? Hash(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(file));
        }
        catch
        {
            return null;
        }
    }

    private StagedUpdate? Load()
    {
        try
        {
            return File.Exists(RecordPath) ? JsonSerializer.Deserialize<StagedUpdate>(File.ReadAllText(RecordPath)) : null;
        }
        catch
        {
            return null; // an unreadable record is treated as none
        }
    }

    private void Save(StagedUpdate staged)
    {
        try { File.WriteAllText(RecordPath, JsonSerializer.Serialize(staged)); }
        catch { /* the update still runs this time; only the record for a later start is lost */ }
    }

    private void Remove(StagedUpdate staged)
    {
        try
        {
            if (File.Exists(staged.InstallerPath)) File.Delete(staged.InstallerPath);
            File.Delete(RecordPath);
        }
        catch { /* tried again at the next start */ }
    }
}
