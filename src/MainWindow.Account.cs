/*
 * Checks a virtual-key code against every keyboard binding and tuning hotkey, and runs the
 * licensing side of the main window: working out the current tier, showing the license dialog,
 * refreshing or deactivating a key, and drawing the account page. Tier decisions reload the
 * license and trial state from LicenseStore and TrialStore each time rather than caching them. The
 * chosen tier then goes to _currentTier, the engine and the UI through ApplyTierGating,
 * SetLicenseStatus and UpdateAccountSection. The _licenseBusy flag stops the dialog and
 * deactivation from overlapping, and refresh is skipped while it is set. Async paths recheck
 * _disposed after each await before they touch controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuateFen;

public partial class MainWindow : Window
{
    // Hotkeys
    private string FindHotkeyConflict(uint vk, int? excludeTuningIndex = null)
    {
        // A code of 0 means no key, so it never conflicts and the method returns null.
        if (vk == 0) return null;
        // Collects one label per clash. For example, a key bound to a button in profile FPS and
        // also used as the second tuning hotkey gives "FPS/<button label>, Tuning #2".
        var hits = new List<string>();
        foreach (var p in _profileState.Profiles)
        {
            // Only keyboard inputs are compared, so a mouse binding that happens to carry the same
            // Vk number is ignored.
            foreach (var kvp in p.Map)
                if (kvp.Value.Kind == InputKind.Keyboard && kvp.Value.Vk == vk)
                    hits.Add(p.Name + "/" + BindableButtons.Label(kvp.Key));
            // MapAlt keeps a list of alternates for each button, and each matching alternate adds
            // its own entry marked " alt".
            foreach (var kvp in p.MapAlt)
                for (int i = 0; i < kvp.Value.Count; i++)
                    if (kvp.Value[i].Kind == InputKind.Keyboard && kvp.Value[i].Vk == vk)
                        hits.Add(p.Name + "/" + BindableButtons.Label(kvp.Key) + " alt");
            // Combos have no names, so they are labelled by their 1-based position.
            for (int i = 0; i < p.Combos.Count; i++)
                if (p.Combos[i].Trigger.Kind == InputKind.Keyboard && p.Combos[i].Trigger.Vk == vk)
                    hits.Add(p.Name + "/Combo " + (i + 1));
            for (int i = 0; i < p.Macros.Count; i++)
                if (p.Macros[i].Trigger.Kind == InputKind.Keyboard && p.Macros[i].Trigger.Vk == vk)
                    hits.Add(p.Name + "/" + p.Macros[i].Name);
            // The anti-recoil trigger can be null when none is set, so it is checked before use.
            var at = p.AntiRecoil.Trigger;
            if (at != null && at.Kind == InputKind.Keyboard && at.Vk == vk)
                hits.Add(p.Name + "/Anti-recoil");
        }
        // excludeTuningIndex lets the tuning hotkey being edited skip itself. Tuning hotkeys are
        // compared by Vk alone, with no Kind check.
        for (int i = 0; i < _settings.TuningHotkeys.Count; i++)
            if (excludeTuningIndex == null || i != excludeTuningIndex)
                if (_settings.TuningHotkeys[i].Vk == vk)
                    hits.Add("Tuning #" + (i + 1));
        // Null means no clash, and callers treat a non-null string as a ready-made description.
        return hits.Count > 0 ? string.Join(", ", hits) : null;
    }

    private void ToggleKeyPill_Click(object s, RoutedEventArgs e) => StartHotkeyCapture(HotkeyKind.Toggle);
    /// <summary>
    /// Marks the right click handled so it stops routing, then restores the default toggle key.
    /// </summary>
    private void ToggleKeyPill_RightClick(object s, MouseButtonEventArgs e) { e.Handled = true; ResetHotkey(HotkeyKind.Toggle, DefaultToggleKey); }

    private void LicenseStatus_Click(object sender, MouseButtonEventArgs e)
    {
        OpenLicenseDialog();
    }

    /// <summary>
    /// Opens the dialog with the cached license and its status. The status labels and account page
    /// are redrawn even when the dialog is cancelled, because the dialog may have changed the
    /// store.
    /// </summary>
    private void OpenLicenseDialog()
    {
        if (_licenseBusy) return;
        _licenseBusy = true;
        try
        {
            LicenseInfo info = new LicenseStore().Load();
            var dlg = new LicenseDialog(info, null, info?.Status) { Owner = this };
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                var after = new LicenseStore().Load();
                _currentTier = after?.Tier ?? LicenseTier.Basic;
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

    // ---- Account / Licence page ----
    private void UpdateAccountSection()
    {
        // Hides any leftover copy, refresh or deactivate message each time the page is rebuilt.
        AccountActionStatus.Visibility = Visibility.Collapsed;
        LicenseInfo info = new LicenseStore().Load();
        TrialState session = new TrialStore().Load();
        if (info != null)
        {
            // An empty or missing status counts as active, the same as an explicit "active".
            bool ok = info.Status == "active" || string.IsNullOrEmpty(info.Status);
            string tierName = TierFeatures.DisplayName(info.Tier);
            string statusLabel = ok ? "active" : info.Status;
            Brush statusBrush = ok ? (Brush)FindResource("StatusOkBrush") : (Brush)FindResource("DangerBrush");
            AccountPlanText.Text = tierName;
            AccountPlanSeparator.Visibility = Visibility.Visible;
            AccountStatusText.Visibility = Visibility.Visible;
            AccountStatusText.Text = statusLabel;
            AccountStatusText.Foreground = statusBrush;
            // Expired and disabled get their own text. Any other status is shown inside the
            // generic message.
            AccountSubText.Text = ok ? PlanFeatureSummary(info.Tier) : (info.Status switch {
                "expired" => "Your subscription period has ended. Renew it, switch to a lifetime license, or paste a different key to keep the paid features unlocked.",
                "disabled" => "This license has been disabled (refund or chargeback). Contact support if this is unexpected.",
                _ => "License is no longer valid (" + info.Status + "). Paste a different key to continue."
            });
            AccountLicenseDetails.Visibility = Visibility.Visible;
            AccountDeviceText.Text = (string.IsNullOrWhiteSpace(info.ActivationLabel) ? "this machine" : info.ActivationLabel);
            // The key is masked unless the user chose Reveal.
            AccountKeyText.Text = _accountKeyRevealed ? info.Key : MaskLicenseKey(info.Key);
            AccountRevealKeyBtn.Content = _accountKeyRevealed ? "Hide" : "Reveal";
            if (info.Limit.HasValue)
            {
                AccountUsageLabel.Visibility = Visibility.Visible;
                AccountUsageText.Visibility = Visibility.Visible;
                // A missing usage count is shown as 0. For example, usage 3 with limit 3 shows "3
                // / 3" in the warning brush.
                int usage = info.Usage ?? 0;
                AccountUsageText.Text = $"{usage} / {info.Limit.Value}";
                AccountUsageText.Foreground = (usage >= info.Limit.Value ? (Brush)FindResource("StatusWarnBrush") : (Brush)FindResource("TextBrush"));
            }
            else
            {
                AccountUsageLabel.Visibility = Visibility.Collapsed;
                AccountUsageText.Visibility = Visibility.Collapsed;
            }
            AccountActivateBtn.Content = "Change license key";
            AccountManageBtn.Visibility = Visibility.Visible;
            AccountRefreshBtn.Visibility = Visibility.Visible;
            // The pricing button appears only when the stored license is not usable.
            AccountPricingBtn.Visibility = (ok ? Visibility.Collapsed : Visibility.Visible);
            AccountDeactivateBtn.Visibility = Visibility.Visible;
            // Returns early. Everything below handles the case with no stored license.
            return;
        }
        AccountLicenseDetails.Visibility = Visibility.Collapsed;
        AccountManageBtn.Visibility = Visibility.Collapsed;
        AccountRefreshBtn.Visibility = Visibility.Collapsed;
        AccountPricingBtn.Visibility = Visibility.Visible;
        AccountDeactivateBtn.Visibility = Visibility.Collapsed;
        AccountActivateBtn.Content = "Enter license key";
        // Trial details need both the Trial tier and a valid session, so a valid session on a
        // window that resolved to Basic falls through.
        if (_currentTier == LicenseTier.Trial && TrialStore.IsValid(session))
        {
            // Both 0 and 1 remaining days are shown as "1 day left".
            int daysLeft = TrialStore.DaysRemaining(session);
            AccountPlanText.Text = "Trial";
            AccountPlanSeparator.Visibility = Visibility.Visible;
            AccountStatusText.Visibility = Visibility.Visible;
            AccountStatusText.Text = (daysLeft <= 1 ? "1 day left" : $"{daysLeft} days left");
            AccountStatusText.Foreground = (Brush)FindResource("StatusWarnBrush");
            AccountSubText.Text = $"Trial mode runs core controller emulation for {(int)Tuning.Trial.Length.TotalDays} days. Macros and anti-recoil need a subscription or lifetime license — activate one before the trial ends to keep using QuateFen.";
        }
        else if (session != null && !TrialStore.IsValid(session))
        {
            // A session that exists but is no longer valid shows as an expired trial, in the
            // danger colour.
            AccountPlanText.Text = "Trial";
            AccountPlanSeparator.Visibility = Visibility.Visible;
            AccountStatusText.Visibility = Visibility.Visible;
            AccountStatusText.Text = "expired";
            AccountStatusText.Foreground = (Brush)FindResource("DangerBrush");
            AccountSubText.Text = $"Your {(int)Tuning.Trial.Length.TotalDays}-day trial has ended. Enter a license key to keep using QuateFen.";
        }
        else
        {
            // Neither a license nor a trial session exists.
            AccountPlanText.Text = "Not activated";
            AccountPlanSeparator.Visibility = Visibility.Collapsed;
            AccountStatusText.Visibility = Visibility.Collapsed;
            AccountSubText.Text = "Enter a license key from your purchase email, or see pricing to buy one.";
        }
    }

    /// <summary>
    /// Trial and any unlisted tier get an empty summary.
    /// </summary>
    private static string PlanFeatureSummary(LicenseTier tier)
    {
        return tier switch {
            LicenseTier.Subscriber => "Macros and anti-recoil unlocked. Renews monthly.",
            LicenseTier.Lifetime => "Lifetime license — macros and anti-recoil unlocked forever.",
            LicenseTier.Basic => "Core controller emulation. Macros and anti-recoil require a subscription or lifetime license.",
            _ => "",
        };
    }

    /// <summary>
    /// Keeps only the last four characters. For example, "ABCD-1234" becomes "•••• •••• •••• 1234".
    /// Keys shorter than four characters are shown whole, and a blank key shows a dash.
    /// </summary>
    internal static string MaskLicenseKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "—";
        string tail = key.Length >= 4 ? key.Substring(key.Length - 4) : key;
        return "•••• •••• •••• " + tail;
    }

    private void AccountRevealKey_Click(object sender, RoutedEventArgs e)
    {
        // Flips the flag and rebuilds the page, which shows or masks the key and swaps the button
        // caption.
        _accountKeyRevealed = !_accountKeyRevealed;
        UpdateAccountSection();
    }

    private void AccountCopyKey_Click(object sender, RoutedEventArgs e)
    {
        // Reads the key from the store, not from the display text, so the full key is copied even
        // while it is masked.
        LicenseInfo info = new LicenseStore().Load();
        if (info == null || string.IsNullOrEmpty(info.Key)) return;
        // Clipboard.SetText can throw when another process holds the clipboard open, so the
        // failure is reported on the page instead.
        try
        {
            Clipboard.SetText(info.Key);
            AccountActionStatus.Visibility = Visibility.Visible;
            AccountActionStatus.Foreground = (Brush)FindResource("StatusOkBrush");
            AccountActionStatus.Text = "License key copied to clipboard.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Clipboard.SetText failed", ex);
            AccountActionStatus.Visibility = Visibility.Visible;
            AccountActionStatus.Foreground = (Brush)FindResource("DangerBrush");
            AccountActionStatus.Text = "Couldn't access clipboard — try again.";
        }
    }

    private void AccountActivate_Click(object sender, RoutedEventArgs e)
    {
        OpenLicenseDialog();
    }

    /// <summary>
    /// The button is disabled for the duration of the refresh. The tier before the call is kept to
    /// choose the result message.
    /// </summary>
    private async void AccountRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseBusy) return;
        AccountRefreshBtn.IsEnabled = false;
        AccountActionStatus.Visibility = Visibility.Visible;
        AccountActionStatus.Foreground = (Brush)FindResource("MutedBrush");
        AccountActionStatus.Text = "Refreshing…";
        try
        {
            LicenseTier before = _currentTier;
            await RecheckLicense();
            if (_disposed) return;
            AccountActionStatus.Visibility = Visibility.Visible;
            AccountActionStatus.Foreground = (Brush)FindResource("StatusOkBrush");
            // If the tier is unchanged the message reads "Refreshed — still on X". A change reads
            // "Updated to X".
            AccountActionStatus.Text = ((before == _currentTier) ? ("Refreshed — still on " + TierFeatures.DisplayName(_currentTier) + ".") : ("Updated to " + TierFeatures.DisplayName(_currentTier) + "."));
        }
        finally
        {
            // The button is re-enabled only while the window still exists.
            if (!_disposed) AccountRefreshBtn.IsEnabled = true;
        }
    }

    private void AccountPricing_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed to open a URL in the default browser.
        Process.Start(new ProcessStartInfo("https://padtool.example/#pricing") { UseShellExecute = true });
    }

    /// <summary>
    /// Frees this machine's activation on the server after the user confirms, and only then clears
    /// the local license.
    /// </summary>
    private async void AccountDeactivate_Click(object sender, RoutedEventArgs e)
    {
        if (_licenseBusy) return;
        LicenseInfo info = new LicenseStore().Load();
        if (info == null) return;
        MessageBoxResult choice = MessageBox.Show(
            this,
            "Deactivate this license on this device? The activation slot will be freed up so you can re-activate here or on a different machine.",
            "Deactivate device",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (choice != MessageBoxResult.OK) return;

        // The busy flag is set only after confirmation, so a cancelled prompt never holds it.
        _licenseBusy = true;
        AccountDeactivateBtn.IsEnabled = false;
        AccountActionStatus.Visibility = Visibility.Visible;
        AccountActionStatus.Foreground = (Brush)FindResource("MutedBrush");
        AccountActionStatus.Text = "Deactivating…";
        try
        {
            LicenseValidator validator = new LicenseValidator();
            LicenseValidator.DeactivationResult result = await validator.DeactivateAsync(info.Key, info.ActivationId);
            if (_disposed) return;
            if (result.Success)
            {
                // The local license is cleared only after the server confirms. On failure the
                // stored license and tier are kept.
                new LicenseStore().Clear();
                TrialState session = new TrialStore().Load();
                _currentTier = (TrialStore.IsValid(session) ? LicenseTier.Trial : LicenseTier.Basic);
                if (_engine != null) _engine.Tier = _currentTier;
                ApplyTierGating();
                SetLicenseStatus();
                UpdateAccountSection();
                // UpdateAccountSection hides the action status, so the success message is shown
                // again after the rebuild.
                AccountActionStatus.Visibility = Visibility.Visible;
                AccountActionStatus.Foreground = (Brush)FindResource("StatusOkBrush");
                AccountActionStatus.Text = "Device deactivated. You can activate again any time.";
            }
            else
            {
                AccountActionStatus.Foreground = (Brush)FindResource("DangerBrush");
                // Shows the server's error text, or a generic message when none was returned.
                AccountActionStatus.Text = result.Error ?? "Deactivation failed.";
            }
        }
        finally
        {
            // The finally block releases the flag and re-enables the button even if
            // DeactivateAsync throws.
            _licenseBusy = false;
            if (!_disposed) AccountDeactivateBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sets the header and status pill in order of precedence: Trial tier first, then the stored
    /// license's status, then expired trial versus not activated.
    /// </summary>
    private void SetLicenseStatus()
    {
        // HeaderTier is checked for null before use.
        if (HeaderTier != null)
            HeaderTier.Text = TierFeatures.DisplayName(_currentTier).ToUpperInvariant();
        if (_currentTier == LicenseTier.Trial)
        {
            int days = TrialStore.DaysRemaining(new TrialStore().Load());
            LicenseDot.Fill = (Brush)FindResource("StatusWarnBrush");
            LicenseText.Text = ((days <= 1) ? "Trial · 1 day left" : $"Trial · {days} days left");
            return;
        }
        LicenseInfo info = new LicenseStore().Load();
        if (info != null)
        {
            if (info.Status == "active" || string.IsNullOrEmpty(info.Status))
            {
                LicenseDot.Fill = (Brush)FindResource("StatusOkBrush");
                // A lifetime license shows just "Lifetime". Other active tiers show "<name> ·
                // active".
                LicenseText.Text = ((_currentTier == LicenseTier.Lifetime) ? "Lifetime" : (TierFeatures.DisplayName(_currentTier) + " · active"));
                return;
            }
        }
        // Reached only for a stored license whose status is neither active nor empty.
        if (info != null)
        {
            LicenseDot.Fill = (Brush)FindResource("DangerBrush");
            LicenseText.Text = TierFeatures.DisplayName(_currentTier) + " · " + info.Status;
            return;
        }
        // With no stored license, the text depends on whether an expired trial session exists.
        TrialState session = new TrialStore().Load();
        LicenseDot.Fill = (Brush)FindResource("DangerBrush");
        LicenseText.Text = ((session != null && !TrialStore.IsValid(session))
            ? "Trial expired — click to activate"
            : "License: not activated");
    }

    /// <summary>
    /// Locks or unlocks the macro and anti-recoil panels for _currentTier. A locked panel is
    /// disabled, dimmed to 0.45 opacity and covered by its overlay.
    /// </summary>
    private void ApplyTierGating()
    {
        bool macrosAllowed = TierFeatures.MacrosAllowed(_currentTier);
        MacrosLockOverlay.Visibility = (macrosAllowed ? Visibility.Collapsed : Visibility.Visible);
        MacrosContent.IsEnabled = macrosAllowed;
        MacrosContent.Opacity = (macrosAllowed ? 1.0 : 0.45);
        bool antiRecoilAllowed = TierFeatures.AntiRecoilAllowed(_currentTier);
        AntiRecoilLockOverlay.Visibility = (antiRecoilAllowed ? Visibility.Collapsed : Visibility.Visible);
        AntiRecoilContent.IsEnabled = antiRecoilAllowed;
        AntiRecoilContent.Opacity = (antiRecoilAllowed ? 1.0 : 0.45);
        // The summary is refreshed so it matches what is now allowed.
        UpdateSummary();
    }

    private void UpgradeToPro_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://padtool.example/#pricing") { UseShellExecute = true });

    /// <summary>
    /// Opens the account management portal in the default browser.
    /// </summary>
    private void ManageAccount_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://polar.sh/padtool/portal") { UseShellExecute = true });

    /// <summary>
    /// Rebuilds the macro list from scratch for the active profile, with one panel per macro in
    /// order and a placeholder line when the list is empty.
    /// </summary>
    private void BuildMacrosUi()
    {
        MacrosList.Children.Clear();
        BindingProfile p = ActiveProfile();
        for (int i = 0; i < p.Macros.Count; i++)
            MacrosList.Children.Add(BuildMacroPanel(i, p.Macros[i]));
        if (p.Macros.Count == 0)
        {
            MacrosList.Children.Add(new TextBlock
            {
                Text = "No macros yet. Click \"+ Add macro\" above.",
                Style = (Style)FindResource("MutedText"),
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 4, 0, 4)
            });
        }
        // The badge shows "· 3" for three macros and is blank when there are none.
        if (MacroCountBadge != null)
            MacroCountBadge.Text = ((p.Macros.Count > 0) ? ("· " + p.Macros.Count) : "");
        // Macro triggers take part in FindHotkeyConflict, so the conflict labels are refreshed
        // whenever the list is rebuilt.
        UpdateHotkeyConflictLabels();
        UpdateSummary();
    }
}
