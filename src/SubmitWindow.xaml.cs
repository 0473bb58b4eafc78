/*
 * Runs a modal dialog that collects one contribution for a given pool and sends it through
 * ApiClient. Validation runs in a fixed order and stops at the first problem, which appears in
 * ErrorText. A valid form becomes a ContributionInput, and DialogResult becomes true only after
 * the server accepts it.
 */
using System.Globalization;
using System.Windows;

namespace BountyTrainer.Client;

public partial class SubmitWindow : Window
{
    private readonly ApiClient _api;
    private readonly PoolDetail _pool;

    public SubmitWindow(ApiClient api, PoolDetail pool)
    {
        _api = api;
        _pool = pool;
        InitializeComponent();
        PoolTitle.Text = pool.Title;

        // Pre-fill the GPU from the profile; the contributor can edit it.
        GpuBox.Text = api.CurrentUser?.Hardware ?? "";

        // Focus is set on Loaded, because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => DescriptionBox.Focus();
    }

    /// <summary>
    /// When the window was opened with ShowDialog, setting DialogResult closes it.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// This is an async void event handler, so every exception is caught inside it; otherwise a
    /// failure would crash the app.
    /// </summary>
    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        var desc = DescriptionBox.Text.Trim();
        var url = UrlBox.Text.Trim();
        var content = ContentBox.Text.Trim();
        var gpu = GpuBox.Text.Trim();
        var hoursText = HoursBox.Text.Trim();

        // Say what you did, and give a result to look at — a link, or the result pasted inline.
        if (desc.Length < 10) { ShowError("Describe your run in at least 10 characters."); return; }
        if (url.Length == 0 && content.Length == 0) { ShowError("Add a link to your result or paste it inline."); return; }

        if (url.Length > 0 &&
            !(Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
              (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
        {
            ShowError("The result link must be a valid http(s) URL.");
            return;
        }

        int? computeMinutes = null;
        if (hoursText.Length > 0)
        {
            // Entered in hours, sent as minutes. InvariantCulture accepts a dot as the
            // decimal separator.
            if (!double.TryParse(hoursText, NumberStyles.Float, CultureInfo.InvariantCulture, out var hours) || hours <= 0)
            {
                ShowError("Hours must be a positive number (e.g. 2 or 1.5).");
                return;
            }
            // Round, don't truncate: 0.1 hours is 6 minutes, and never less than 1.
            computeMinutes = Math.Max(1, (int)Math.Round(hours * 60));
        }

        var input = new ContributionInput
        {
            Description = desc,
            Url = url.Length > 0 ? url : null,
            Content = content.Length > 0 ? content : null,
            GpuType = gpu.Length > 0 ? gpu : null,
            ComputeMinutes = computeMinutes
        };

        // The button is disabled before the await so repeated clicks cannot send twice. The
        // finally block re-enables it after a failure.
        SetBusy(true);
        try
        {
            await _api.SubmitContributionAsync(_pool.Id, input);
            DialogResult = true;
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception)
        {
            ShowError("Could not reach the server. Check your connection and try again.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        SubmitButton.IsEnabled = !busy;
        SubmitButton.Content = busy ? "Submitting…" : "Submit result";
    }

    /// <summary>
    /// Nothing hides the error, so it stays visible until the next message replaces it.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
