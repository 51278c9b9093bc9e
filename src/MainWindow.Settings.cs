/*
 * Keeps the Settings tab's controls and the app-wide settings record in step, and runs update
 * checks that drive an in-window banner. SyncSettingsUi pushes _settings into the controls while
 * _suppressSettingsEvents is raised, so the change handlers don't write the loaded values straight
 * back. Each handler replaces _settings with a `with` copy and saves it through _settingsStore;
 * the tick-rate handler also pushes the rate to a running engine. CheckForUpdatesAsync fills the
 * banner and keeps the download URL in _pendingUpdateUrl. Download opens that URL, and Dismiss
 * stores the shown version as SkippedUpdateVersion, which later silent checks compare against.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuateFen;

// Settings tab: polling rate, toggle sound, crash reports and update checks. Settings are app-wide, not
// per-profile — they're hardware/feel preferences, not binding choices.
public partial class MainWindow
{
    // The Settings tab's radio buttons; each one's Tag holds its rate in Hz.
    private IEnumerable<RadioButton> TickRateRadioButtons =>
        TickRateRadios.Children.OfType<RadioButton>();

    /// <summary>
    /// A missing or non-numeric Tag yields 0, which TickRate_Changed ignores and which sorts lowest
    /// in SyncSettingsUi's fallback.
    /// </summary>
    private static int HzOf(RadioButton btn) =>
        int.TryParse(btn.Tag as string, out var hz) ? hz : 0;

    // Hydrate the Settings tab from the loaded settings without letting the change handlers fire.
    private void SyncSettingsUi()
    {
        // Setting IsChecked below raises the controls' change events, and without this flag every
        // assignment would re-save settings during load.
        _suppressSettingsEvents = true;
        var matched = false;
        foreach (var radio in TickRateRadioButtons)
        {
            // Each radio is set explicitly to true or false, so a previously checked button is
            // cleared as well.
            radio.IsChecked = HzOf(radio) == _settings.TickRateHz;
            if (radio.IsChecked == true)
                matched = true;
        }
        // No preset matched (e.g. a custom value in the settings file): select the nearest one at or below it,
        // else the lowest, instead of leaving none checked.
        if (!matched)
        {
            // Example with presets 60, 125 and 250 and a stored 200: the descending order is 250,
            // 125, 60, and the first at or below 200 is 125. A stored 30 matches none, so
            // LastOrDefault picks 60, the lowest.
            var ordered = TickRateRadioButtons.OrderByDescending(HzOf).ToList();
            var nearest = ordered.FirstOrDefault(r => HzOf(r) <= _settings.TickRateHz) ?? ordered.LastOrDefault();
            // The handlers are still suppressed here, so this only changes the UI; the stored
            // custom TickRateHz stays as it was until the user picks a rate.
            if (nearest is not null) nearest.IsChecked = true;
        }
        PlayToggleSoundCheck.IsChecked = _settings.PlayToggleSound;
        SendCrashReportsCheck.IsChecked = _settings.SendCrashReports;
        _suppressSettingsEvents = false;
    }

    private void PlayToggleSound_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingsEvents) return;
        // The `with` expression replaces _settings instead of mutating it, and the whole settings
        // object is then saved.
        _settings = _settings with { PlayToggleSound = PlayToggleSoundCheck.IsChecked == true };
        _settingsStore.Save(_settings);
    }

    private void SendCrashReports_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingsEvents) return;
        _settings = _settings with { SendCrashReports = SendCrashReportsCheck.IsChecked == true };
        _settingsStore.Save(_settings);
    }

    private void TickRate_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingsEvents) return;
        if (sender is not RadioButton btn || btn.IsChecked != true) return;          // only act on the one being checked
        var hz = HzOf(btn);
        // A zero comes from a bad Tag and is dropped instead of being saved as a rate.
        if (hz == 0) return;

        _settings = _settings with { TickRateHz = hz };
        _settingsStore.Save(_settings);
        if (_engine is not null) _engine.TickRateHz = hz;                            // applies live, same instance
        UpdateSummary();
    }

    // Check for a newer release and toggle the banner. `silent` = the background startup check: only reports
    // anything when a newer version exists, and stays quiet on failure or when up to date.
    private async Task CheckForUpdatesAsync(bool silent)
    {
        // A manual check disables the button and shows progress, while a silent one touches no
        // control unless a newer version turns up.
        if (!silent)
        {
            UpdateCheckBtn.IsEnabled = false;
            UpdateCheckStatus.Text = "Checking…";
            UpdateCheckStatus.Foreground = (Brush)FindResource("MutedBrush");
        }
        // The finally re-enables the button even when CheckAsync throws, and the exception then
        // carries on to the caller.
        UpdateCheckResult result;
        try { result = await UpdateChecker.CheckAsync(); }
        finally { if (!silent && !_disposed) UpdateCheckBtn.IsEnabled = true; }
        // The window may have closed during the await, and from here on no control is touched.
        if (_disposed) return;

        switch (result.Status)
        {
            case UpdateOutcome.Newer:
                var info = result.Info!;
                // Formats as major.minor.build, e.g. 2.4.1; this string goes into the banner title
                // and is what UpdateDismiss_Click later pulls back out.
                var latestStr = info.Latest.ToString(3);
                // Kept for UpdateDownload_Click, which has no other way to learn the URL.
                _pendingUpdateUrl = info.DownloadUrl;
                UpdateBannerTitle.Text = "QuateFen " + latestStr + " is available";
                if (!string.IsNullOrWhiteSpace(info.Notes))
                {
                    UpdateBannerNotes.Text = info.Notes;
                    UpdateBannerNotes.Visibility = Visibility.Visible;
                }
                else UpdateBannerNotes.Visibility = Visibility.Collapsed;
                // Background check is muted if the user already dismissed this exact version; a manual check re-shows.
                var skipped = _settings.SkippedUpdateVersion;
                // Example: with 2.4.1 skipped, a silent check finding 2.4.1 hides the banner, one
                // finding 2.5.0 shows it, and a manual check for 2.4.1 shows it. The status line
                // below is still written either way.
                UpdateBanner.Visibility = silent && !string.IsNullOrEmpty(skipped) && skipped == latestStr
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                UpdateCheckStatus.Text = "Version " + latestStr + " available — click Download in the banner above.";
                UpdateCheckStatus.Foreground = (Brush)FindResource("AccentBrush");
                break;
            case UpdateOutcome.UpToDate:
                if (!silent)
                {
                    UpdateCheckStatus.Text = $"You're on the latest version (checked {DateTime.Now:HH:mm}).";
                    UpdateCheckStatus.Foreground = (Brush)FindResource("StatusOkBrush");
                }
                break;
            case UpdateOutcome.Failed:
                if (!silent)
                {
                    UpdateCheckStatus.Text = "Couldn't reach the update server. Check your internet connection and try again.";
                    UpdateCheckStatus.Foreground = (Brush)FindResource("DangerBrush");
                }
                break;
        }
    }

    private void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the URL to the shell, which opens it with its default handler; the
        // banner is hidden even when no URL is stored.
        if (!string.IsNullOrWhiteSpace(_pendingUpdateUrl))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_pendingUpdateUrl) { UseShellExecute = true });
        UpdateBanner.Visibility = Visibility.Collapsed;                              // hand back to the browser; banner served its purpose
    }

    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
        // The version is recovered from the banner text, since it is not held in a field.
        var v = ExtractVersionFromTitle(UpdateBannerTitle.Text);
        // Dismissing the same version twice does not rewrite the settings file.
        if (!string.IsNullOrEmpty(v) && _settings.SkippedUpdateVersion != v)
        {
            _settings = _settings with { SkippedUpdateVersion = v };
            _settingsStore.Save(_settings);
        }
    }

    // The banner title is "QuateFen <version> is available"; pull the version back out so we can persist
    // the dismissal without re-querying the network. Empty string if the title doesn't match the expected shape.
    internal static string ExtractVersionFromTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        var parts = title.Split(' ');
        // "QuateFen 2.4.1 is available" splits into four words, and parts[1] is "2.4.1"; a
        // single-word title returns "".
        return parts.Length < 2 ? "" : parts[1];
    }

    /// <summary>
    /// Written as async void because it must match the click handler signature.
    /// </summary>
    private async void UpdateCheck_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(silent: false);
}
