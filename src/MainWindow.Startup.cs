/*
 * Runs the main window's startup and license handling. OnLoaded loads settings and builds the UI,
 * then awaits EnsureValidLicense, which picks a tier from a fresh cached license, an online check,
 * the offline grace period or the trial, and otherwise shows LicenseDialog. A null tier shuts the
 * app down. Otherwise it creates the GamepadEngine, wires its events and hooks, and starts a 33 ms
 * UI timer and a periodic license timer. RecheckLicense repeats validation later, guarded by
 * _licenseBusy, and reapplies tier gating only when the tier changes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace QuateFen;

public partial class MainWindow : Window
{
    private enum HotkeyKind { Toggle }

    /// <summary>
    /// Returns null only when the dialog is dismissed without success, and OnLoaded treats null as
    /// a reason to shut down.
    /// </summary>
    private async Task<LicenseTier?> EnsureValidLicense()
    {
        var store = new LicenseStore();
        var current = store.Load();

        // Old single-key records predate account keys; treat them as no license.
        if (current != null && (string.IsNullOrEmpty(current.Key)
            || string.IsNullOrEmpty(current.ActivationId)))
            current = null;

        var offlineFor = TimeSpan.Zero;
        string? dialogNote = null;
        string? dialogStatus = null;

        if (current is { } lic)
        {
            // If the stored time is ahead of the clock, offlineFor is negative, so fresh is false
            // and the license is checked online, e.g. a stamp 2 hours ahead gives -2h.
            offlineFor = DateTime.UtcNow - lic.LastValidatedUtc;
            var fresh = offlineFor >= TimeSpan.Zero && offlineFor < Tuning.License.FreshFor;

            if (fresh) return lic.Tier;

            var live = await new LicenseValidator().ValidateAsync(lic.Key, lic.ActivationId);
            if (live.Valid)
            {
                // The record copy keeps Key and ActivationId, and Usage and Limit fall back to the
                // stored values when the server omits them.
                var updated = lic with
                {
                    LastValidatedUtc = DateTime.UtcNow,
                    Status = live.Status,
                    Tier = live.Tier,
                    Usage = live.Usage ?? lic.Usage,
                    Limit = live.Limit ?? lic.Limit,
                };
                store.Save(updated);
                return updated.Tier;
            }
            if (live.Status == "unreachable")
            {
                // A failed contact is accepted while offlineFor is under OfflineGrace, which
                // includes any negative offlineFor. After that the dialog is shown with the
                // grace-days note.
                if (offlineFor < Tuning.License.OfflineGrace) return lic.Tier;
                dialogNote = $"Could not contact the license server in " +
                             $"{(int)Tuning.License.OfflineGrace.TotalDays} days. Please connect to the internet.";
            }
            else
            {
                dialogStatus = live.Status;
                dialogNote = live.Status switch
                {
                    "expired" => "Your license has expired.",
                    "disabled" => "This license has been disabled.",
                    _ => live.Error ?? "License is no longer valid.",
                };
            }
        }
        else
        {
            var trialStore = new TrialStore();
            // The trial record returned by EnsureStarted decides the outcome, and an invalid one
            // falls through to the dialog with the trial-ended note.
            if (TrialStore.IsValid(trialStore.EnsureStarted()))
                return LicenseTier.Trial;

            dialogNote = $"Your {(int)Tuning.Trial.Length.TotalDays}-day trial has ended. Activate a license to continue.";
        }

        // current is null on the trial path, and dialogStatus is set only when the server gave a
        // status other than unreachable.
        var dialog = new LicenseDialog(current, dialogNote, dialogStatus) { Owner = this };
        if (dialog.ShowDialog() != true) return null;

        // The store is read again because the dialog may have saved a license, and Basic is used
        // if none is stored.
        return store.Load()?.Tier ?? LicenseTier.Basic;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The settings and UI are built before the license await, so the window has content while
        // the dialog is open.
        _settings = _settingsStore.Load();
        SyncSettingsUi();

        LoadProfiles();
        SyncHotkeysUi();
        BuildBindingsUi();
        BuildCombosUi();
        BuildMacrosUi();
        SyncAntiRecoilUi();
        SyncAimFeelUi();
        BuildControllerUi();

        var tier = await EnsureValidLicense();
        if (tier is null)
        {
            Application.Current.Shutdown();
            return;
        }
        _currentTier = tier.Value;
        SetLicenseStatus();
        ApplyTierGating();
        UpdateAccountSection();

        // If the engine constructor throws, the method returns before any event wiring or timers,
        // so neither timer runs.
        try
        {
            _engine = new GamepadEngine();
        }
        catch (Exception ex)
        {
            ShowDriverMissing(ex);
            return;
        }

        SetDriverStatus(true);
        _engine.EnabledChanged += OnEngineEnabledChanged;
        _engine.DriverLost += OnEngineDriverLost;
        _engine.TuningChanged += OnEngineTuningChanged;
        _engine.Log += msg => AppLog.Info(msg);
        Application.Current.Exit += OnApplicationExit;
        _engine.Profile = ActiveProfile();
        _engine.TickRateHz = _settings.TickRateHz;
        _engine.Tier = _currentTier;
        ApplyHotkeysToEngine();
        _engine.Start();

        // Losing focus cancels any capture in progress.
        Deactivated += (_, _) =>
        {
            if (IsCapturing()) ExitCapture(commit: false);
        };

        _engine.Keyboard.KeyPressed += OnHookKeyPressed;
        _engine.Mouse.ButtonPressed += OnHookMouseButtonPressed;
        _engine.Mouse.WheelScrolled += OnHookWheelScrolled;
        SyncAimFeelUi();
        SyncInputSourceUi();
        InitControllerDeviceFromSettings();

        // 33 ms gives about 30 live-view refreshes per second.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _uiTimer.Tick += OnUiTimerTick;
        _uiTimer.Start();

        _licenseTimer = new DispatcherTimer { Interval = Tuning.License.PeriodicCheck };
        _licenseTimer.Tick += OnLicenseRefreshTimerTick;
        _licenseTimer.Start();

        UpdateInstalledText.Text = "QuateFen " + UpdateChecker.CurrentVersion.ToString(3);
        // The update check is not awaited, so startup finishes without waiting for it.
        CheckForUpdatesAsync(silent: true);
    }

    private async Task RecheckLicense()
    {
        // This flag blocks overlapping rechecks, and the finally block clears it on every exit,
        // including the early returns.
        if (_licenseBusy) return;
        _licenseBusy = true;
        try
        {
            var store = new LicenseStore();
            var current = store.Load();
            var newTier = _currentTier;

            if (current is not null)
            {
                var result = await new LicenseValidator().ValidateAsync(current.Key, current.ActivationId);
                // If the window was disposed during the await, the method stops before saving or
                // touching the UI.
                if (_disposed) return;
                if (result.Valid)
                {
                    var updated = current with
                    {
                        LastValidatedUtc = DateTime.UtcNow,
                        Status = result.Status,
                        Tier = result.Tier,
                        Usage = result.Usage ?? current.Usage,
                        Limit = result.Limit ?? current.Limit,
                    };
                    store.Save(updated);
                    newTier = result.Tier;
                }
                else if (result.Status != "unreachable")
                {
                    // A definite rejection stores the new status without updating LastValidatedUtc
                    // and drops the tier to Basic.
                    store.Save(current with { Status = result.Status });
                    newTier = LicenseTier.Basic;
                }
                else
                {
                    // An unreachable server leaves the stored record, the tier and the UI
                    // untouched, and no grace period is checked here.
                    return;
                }
            }
            else
            {
                var trialStore = new TrialStore();
                // Load is used instead of EnsureStarted, so the trial is only read here.
                newTier = TrialStore.IsValid(trialStore.Load()) ? LicenseTier.Trial : LicenseTier.Basic;
            }

            // Gating and the engine tier change only when the tier differs, while the status text
            // and account section are refreshed on every completed check.
            if (newTier != _currentTier)
            {
                _currentTier = newTier;
                if (_engine != null) _engine.Tier = _currentTier;
                ApplyTierGating();
            }
            SetLicenseStatus();
            UpdateAccountSection();
        }
        finally
        {
            _licenseBusy = false;
        }
    }
}
