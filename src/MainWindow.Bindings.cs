/*
 * Shows the active profile's aim-feel values and its binding, alt-binding and combo rows, and runs
 * a single capture mode in which the next key, mouse button or wheel step becomes a binding. Only
 * one capture target field is set at a time: a primary button, an alt slot, a combo trigger, a
 * macro trigger, the anti-recoil trigger, the toggle hotkey or a tuning hotkey. A click sets that field and
 * _captureStartTicks, then rebuilds the rows so the pill shows the prompt. Hook callbacks queue
 * ExitCapture on the dispatcher, which writes the input, saves, hands the profile to the engine
 * and rebuilds the rows. Every edit follows that same order: change the profile, save the store,
 * reassign _engine.Profile, rebuild the UI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace QuateFen;

public partial class MainWindow : Window
{
    // Reload the slider UI from the active profile's current values.
    // The slider's ValueChanged event would otherwise feed back into the
    // settings, so we suppress events during the assignment.
    private void SyncAimFeelUi()
    {
        var p = ActiveProfile();
        // Each value is divided by its UI scale and rounded to a slider integer; for example a
        // Decay of 0.35 gives 35. The curve is shifted by 1 first, so a ResponseCurve of 1 shows
        // as 0.
        int sens = (int)Math.Round(p.Sensitivity / SensUiScale);
        int decay = (int)Math.Round(p.Decay / DecayUiScale);
        int adz = (int)Math.Round(p.AntiDeadzone / AdzUiScale);
        int smoothing = (int)Math.Round(p.Smoothing / SmoothingUiScale);
        int curve = (int)Math.Round((p.ResponseCurve - 1f) / CurveUiScale);

        // The firing values use the same scales as the normal values, so both panels show the same
        // units.
        int firingSens = (int)Math.Round(p.FiringSensitivity / SensUiScale);
        int firingDecay = (int)Math.Round(p.FiringDecay / DecayUiScale);
        int firingAdz = (int)Math.Round(p.FiringAntiDeadzone / AdzUiScale);
        int firingSmoothing = (int)Math.Round(p.FiringSmoothing / SmoothingUiScale);
        int firingCurve = (int)Math.Round((p.FiringResponseCurve - 1f) / CurveUiScale);

        _suppressSliderEvents = true;
        SensSlider.Value = sens;
        DecaySlider.Value = decay;
        AdzSlider.Value = adz;
        SmoothingSlider.Value = smoothing;
        CurveSlider.Value = curve;
        FiringAimFeelEnabled.IsChecked = p.FiringAimFeelEnabled;
        // The whole firing panel is enabled or disabled from the same flag as its checkbox, so its
        // sliders are greyed out while firing aim feel is off.
        FiringAimFeelContent.IsEnabled = p.FiringAimFeelEnabled;
        FiringSensSlider.Value = firingSens;
        FiringDecaySlider.Value = firingDecay;
        FiringAdzSlider.Value = firingAdz;
        FiringSmoothingSlider.Value = firingSmoothing;
        FiringCurveSlider.Value = firingCurve;
        _suppressSliderEvents = false;

        // The text labels are filled from the computed integers after suppression ends, because
        // the suppressed ValueChanged handlers will not update them.
        SensValue.Text = sens.ToString();
        DecayValue.Text = decay.ToString();
        AdzValue.Text = adz.ToString();
        SmoothingValue.Text = smoothing.ToString();
        CurveValue.Text = curve.ToString();
        FiringSensValue.Text = firingSens.ToString();
        FiringDecayValue.Text = firingDecay.ToString();
        FiringAdzValue.Text = firingAdz.ToString();
        FiringSmoothingValue.Text = firingSmoothing.ToString();
        FiringCurveValue.Text = firingCurve.ToString();

        UpdateSummary();
    }

    // -------- Bindings grid (data-driven from BindableButtons) --------

    private void BuildBindingsUi()
    {
        // The grid is a full rebuild: rows, children and the pill map are cleared so no pill from
        // an earlier build survives. Capture clicks call this to redraw the prompt state.
        BindingsGrid.RowDefinitions.Clear();
        BindingsGrid.Children.Clear();
        _pillButtons.Clear();

        var buttons = BindableButtons.All;
        // The buttons are split into two columns with rows = ceil(n/2). For example, 15 buttons
        // give 8 rows: indexes 0–7 fill columns 0 and 1, and indexes 8–14 fill rows 0–6 of columns
        // 3 and 4.
        int rows = (buttons.Length + 1) / 2;
        for (int r = 0; r < rows; r++)
            BindingsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < buttons.Length; i++)
        {
            var btn = buttons[i];
            int row = i < rows ? i : i - rows;
            int labelCol = i < rows ? 0 : 3;
            int pillCol = i < rows ? 1 : 4;

            var label = new TextBlock
            {
                Text = BindableButtons.Label(btn),
                Foreground = (Brush)FindResource("AccentBrush"),
                Margin = new Thickness(0, 5, 8, 5),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, labelCol);
            BindingsGrid.Children.Add(label);

            var cell = BuildBindingPills(btn);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, pillCol);
            BindingsGrid.Children.Add(cell);
        }

        UpdateHotkeyConflictLabels();
        SyncControllerLabels();
    }

    /// <summary>Build the primary pill + alt-pills + "+" composite for one button.</summary>
    private UIElement BuildBindingPills(PadButton btn)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };

        var profile = ActiveProfile();
        var primaryText = profile.Get(btn).Display;
        // The primary pill shows the capture prompt instead of its binding while this button is
        // the primary capture target.
        var primaryPill = MakePill(primaryText, _capturingButton == btn);
        primaryPill.Click += (_, _) => OnPillClick(btn);
        primaryPill.MouseRightButtonUp += (_, e) =>
        {
            // Marking the right-click handled stops the event from routing further once the
            // binding is cleared.
            e.Handled = true;
            UnbindButton(btn);
        };
        panel.Children.Add(primaryPill);
        // Only the primary pill is recorded in _pillButtons; alt pills are not tracked.
        _pillButtons[btn] = primaryPill;

        var alts = profile.GetAlts(btn);
        for (int idx = 0; idx < alts.Count; idx++)
        {
            // The index is copied into a per-iteration local because a C# for-loop variable is
            // shared by all iterations. Without the copy, every lambda would see the final count.
            int index = idx;
            // The capture prompt is shown only when both the button and the slot index match the
            // nullable tuple _capturingAlt.
            bool capturing = _capturingAlt is { } ca && ca.button == btn && ca.index == index;
            var altPill = MakePill(alts[index].Display, capturing);
            altPill.Margin = new Thickness(4, 0, 0, 0);
            altPill.Click += (_, _) => OnAltPillClick(btn, index);
            altPill.MouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                RemoveAltBinding(btn, index);
            };
            panel.Children.Add(altPill);
        }

        var addBtn = new Button
        {
            Content = "+",
            Style = (Style)FindResource("IconButton"),
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Add another input that also fires this button.",
        };
        addBtn.Click += (_, _) => AddAltBinding(btn);
        panel.Children.Add(addBtn);

        return panel;
    }

    private Button MakePill(string content, bool capturing)
    {
        return new Button
        {
            Style = (Style)FindResource("BindingPill"),
            MinWidth = 70,
            Content = capturing ? "Press a key…" : content,
            Tag = capturing ? "capturing" : null,
            ToolTip = "Click to rebind. Right-click to clear.",
        };
    }

    // -------- Pill click handlers --------

    private void OnPillClick(PadButton btn)
    {
        // Clicking the pill that is already capturing cancels the capture and does not start a new
        // one.
        if (_capturingButton == btn)
        {
            ExitCapture(commit: false);
            return;
        }
        // Any other active capture is cancelled first so that only one target is ever set. That
        // cancel rebuilds the UI, and the rebuild below runs again for the new target.
        if (IsCapturing()) ExitCapture(commit: false);
        _capturingButton = btn;
        // The hook callbacks compare against this tick and ignore input that arrives within
        // CaptureWarmupTicks of the click.
        _captureStartTicks = DateTime.UtcNow.Ticks;
        BuildBindingsUi();
    }

    private void OnAltPillClick(PadButton btn, int index)
    {
        if (_capturingAlt is { } ca && ca.button == btn && ca.index == index)
        {
            ExitCapture(commit: false);
            return;
        }
        if (IsCapturing()) ExitCapture(commit: false);
        _capturingAlt = (btn, index);
        _captureStartTicks = DateTime.UtcNow.Ticks;
        BuildBindingsUi();
    }

    /// <summary>Append a fresh alt slot and immediately start capturing into it.</summary>
    private void AddAltBinding(PadButton btn)
    {
        // Cancelling first can drop another empty alt placeholder before AddAlt runs, so the index
        // it returns matches the slot list as it will be drawn.
        if (IsCapturing()) ExitCapture(commit: false);
        var profile = ActiveProfile();
        // The new slot is saved as Unbound right away. If this capture is cancelled, ExitCapture
        // removes it again.
        int newIndex = profile.AddAlt(btn, InputCode.Unbound);
        _profileStore.Save(_profileState);
        if (_engine is not null) _engine.Profile = profile;
        _capturingAlt = (btn, newIndex);
        _captureStartTicks = DateTime.UtcNow.Ticks;
        BuildBindingsUi();
    }

    private void RemoveAltBinding(PadButton btn, int index)
    {
        // Only the capture target is cleared: a cancel through ExitCapture would already drop an
        // unbound slot, and the removal below would then take the next alt.
        if (_capturingAlt is { } ca && ca.button == btn && ca.index == index)
        {
            _capturingAlt = null;
        }
        var profile = ActiveProfile();
        profile.RemoveAlt(btn, index);
        _profileStore.Save(_profileState);
        if (_engine is not null) _engine.Profile = profile;
        // The rebuild recreates every alt pill, so each click handler captures the slot index as
        // it stands after the removal.
        BuildBindingsUi();
    }

    private void UnbindButton(PadButton btn)
    {
        if (_capturingButton == btn) ExitCapture(commit: false);
        // The primary slot is not removed; it is overwritten with Unbound, so the button keeps its
        // pill.
        ActiveProfile().Set(btn, InputCode.Unbound);
        _profileStore.Save(_profileState);
        if (_engine is not null) _engine.Profile = ActiveProfile();
        BuildBindingsUi();
    }

    /// <summary>Common exit path. <paramref name="commit"/> = true writes the captured input into
    /// the appropriate slot (primary or alt); false cancels. Refreshes the grid in either case.</summary>
    private void ExitCapture(bool commit, InputCode? captured = null)
    {
        // The targets are checked in a fixed order and the first one that is set is handled and
        // returns. Each field is cleared before the rebuild so its pill no longer shows the
        // prompt.
        if (_capturingButton is { } btn)
        {
            _capturingButton = null;
            // A commit call without a captured input is handled exactly like a cancel.
            if (commit && captured is not null)
            {
                ActiveProfile().Set(btn, captured);
                _profileStore.Save(_profileState);
                if (_engine is not null) _engine.Profile = ActiveProfile();
            }
            BuildBindingsUi();
            return;
        }

        if (_capturingAlt is { } alt)
        {
            _capturingAlt = null;
            var profile = ActiveProfile();
            if (commit && captured is not null)
            {
                profile.SetAlt(alt.button, alt.index, captured);
                _profileStore.Save(_profileState);
                if (_engine is not null) _engine.Profile = profile;
            }
            else
            {
                // Cancelled — drop the placeholder slot if it's still Unbound.
                var alts = profile.GetAlts(alt.button);
                // The bounds check and the None kind together select only a slot that was never
                // filled. For example, Add on a button with two alts creates slot 2, and Esc
                // removes it again. Cancelling a recapture of an existing bound alt keeps that
                // alt.
                if (alt.index < alts.Count && alts[alt.index].Kind == InputKind.None)
                {
                    profile.RemoveAlt(alt.button, alt.index);
                    _profileStore.Save(_profileState);
                    if (_engine is not null) _engine.Profile = profile;
                }
            }
            BuildBindingsUi();
            return;
        }

        if (_capturingComboIndex is { } comboIdx)
        {
            _capturingComboIndex = null;
            if (commit && captured is not null)
            {
                var profile = ActiveProfile();
                // The index is bounds-checked because the combo list could have changed since the
                // capture started; an out-of-range index writes nothing.
                if (comboIdx < profile.Combos.Count)
                {
                    profile.Combos[comboIdx].Trigger = captured;
                    _profileStore.Save(_profileState);
                    if (_engine is not null) _engine.Profile = profile;
                }
            }
            // Always rebuild — capture cancellation should restore the original label.
            BuildCombosUi();
            return;
        }

        if (_capturingMacroIndex is { } macroIdx)
        {
            _capturingMacroIndex = null;
            if (commit && captured is not null)
            {
                var profile = ActiveProfile();
                if (macroIdx < profile.Macros.Count)
                {
                    profile.Macros[macroIdx].Trigger = captured;
                    _profileStore.Save(_profileState);
                    if (_engine is not null) _engine.Profile = profile;
                }
            }
            BuildMacrosUi();
            return;
        }

        if (_capturingAntiRecoil)
        {
            _capturingAntiRecoil = false;
            if (commit && captured is not null)
            {
                ActiveProfile().AntiRecoil.Trigger = captured;
                _profileStore.Save(_profileState);
                if (_engine is not null) _engine.Profile = ActiveProfile();
            }
            SyncAntiRecoilUi();
            return;
        }

        if (_capturingHotkey is { } hotkeyKind)
        {
            _capturingHotkey = null;
            // Hotkeys accept only keyboard input. A mouse or wheel press still ends the capture
            // but leaves the settings unchanged.
            if (commit && captured is not null && captured.Kind == InputKind.Keyboard)
            {
                var vk = captured.Vk;
                // Only the Toggle kind changes a value; every other kind returns _settings as it
                // is. The with expression produces a new settings instance, which is then saved.
                _settings = hotkeyKind switch
                {
                    HotkeyKind.Toggle  => _settings with { ToggleKey  = vk },
                    _ => _settings,
                };
                _settingsStore.Save(_settings);
                ApplyHotkeysToEngine();
            }
            // Engine hotkeys are resumed whether or not anything was committed.
            if (_engine is not null) _engine.HotkeysSuspended = false;
            SyncHotkeysUi();
            return;
        }

        if (_capturingTuningIndex is { } tuningIdx)
        {
            _capturingTuningIndex = null;
            if (commit && captured is not null && captured.Kind == InputKind.Keyboard)
            {
                var vk = captured.Vk;
                if (tuningIdx < _settings.TuningHotkeys.Count)
                {
                    // Tuning hotkeys are changed in place on the list entry, unlike the toggle
                    // key, which replaces _settings.
                    _settings.TuningHotkeys[tuningIdx].Vk = vk;
                    _settingsStore.Save(_settings);
                    ApplyHotkeysToEngine();
                }
            }
            if (_engine is not null) _engine.HotkeysSuspended = false;
            SyncHotkeysUi();
        }
    }

    // -------- Capture callbacks (wired on engine.Start) --------

    private void OnHookKeyPressed(uint vk)
    {
        // IsCapturing is checked when the hook fires, but ExitCapture runs later on the
        // dispatcher. If two presses are queued, the second finds no target set and does nothing.
        if (!IsCapturing()) return;
        if (DateTime.UtcNow.Ticks - _captureStartTicks < CaptureWarmupTicks) return;
        // Esc cancels; everything else (including VKs already bound elsewhere)
        // becomes the new binding.
        if (vk == VK_ESCAPE) Dispatcher.BeginInvoke(() => ExitCapture(commit: false));
        else Dispatcher.BeginInvoke(() => ExitCapture(commit: true, captured: InputCode.Key(vk)));
    }

    /// <summary>
    /// Mouse buttons and wheel steps have no cancel input; any press after the warm-up commits. For
    /// hotkey targets, the keyboard-only check in ExitCapture discards these presses.
    /// </summary>
    private void OnHookMouseButtonPressed(MouseBtn btn)
    {
        if (!IsCapturing()) return;
        if (DateTime.UtcNow.Ticks - _captureStartTicks < CaptureWarmupTicks) return;
        Dispatcher.BeginInvoke(() => ExitCapture(commit: true, captured: InputCode.Btn(btn)));
    }

    private void OnHookWheelScrolled(WheelDir dir)
    {
        if (!IsCapturing()) return;
        if (DateTime.UtcNow.Ticks - _captureStartTicks < CaptureWarmupTicks) return;
        Dispatcher.BeginInvoke(() => ExitCapture(commit: true, captured: InputCode.Scroll(dir)));
    }

    // -------- Combos --------

    /// <summary>Rebuild every row from ActiveProfile().Combos. Called on full UI refresh.</summary>
    private void BuildCombosUi()
    {
        // Rows are rebuilt from index 0, so each row's handlers hold its current position in
        // Combos.
        CombosList.Children.Clear();
        var profile = ActiveProfile();
        for (int i = 0; i < profile.Combos.Count; i++)
            CombosList.Children.Add(BuildComboRow(i, profile.Combos[i]));
        // When there are no combos, a muted hint is shown in place of the rows.
        if (profile.Combos.Count == 0)
        {
            CombosList.Children.Add(new TextBlock
            {
                Text = "No combos yet. Click \"+ Add combo\" above.",
                Style = (Style)FindResource("MutedText"),
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 4, 0, 4),
            });
        }
        UpdateHotkeyConflictLabels();
        UpdateSummary();
    }

    private UIElement BuildComboRow(int index, BindingCombo combo)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });   // fixed pill width so the arrow stays anchored
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // arrow
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // delete

        var triggerPill = new Button
        {
            Style = (Style)FindResource("BindingPill"),
            MinWidth = 80,
            ToolTip = "Click to rebind. Right-click to clear.",
        };
        // This row's trigger pill shows the prompt only while its index is the combo capture
        // target.
        if (_capturingComboIndex == index)
        {
            triggerPill.Content = "Press a key…";
            triggerPill.Tag = "capturing";
        }
        else
        {
            triggerPill.Content = combo.Trigger.Display;
        }
        triggerPill.Click += (_, _) => OnComboTriggerClick(index);
        triggerPill.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            ClearComboTrigger(index);
        };
        Grid.SetColumn(triggerPill, 0);
        grid.Children.Add(triggerPill);

        var arrow = new TextBlock
        {
            Text = "→",
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 16,
            Foreground = (Brush)FindResource("MutedBrush"),
        };
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);

        var outputsPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var output in combo.Outputs)
        {
            var pill = new Button
            {
                Style = (Style)FindResource("BindingPill"),
                Content = BindableButtons.Label(output),
                MinWidth = 50,
                Margin = new Thickness(0, 0, 4, 2),
                ToolTip = "Click to remove from this combo.",
            };
            // The output is removed by its value, not by its position in the outputs panel.
            pill.Click += (_, _) => RemoveComboOutput(index, output);
            outputsPanel.Children.Add(pill);
        }
        var addBtn = new Button
        {
            Content = "+",
            Style = (Style)FindResource("IconButton"),
            ToolTip = "Add a button this combo will fire.",
        };
        // The + button itself is passed along with the combo index.
        addBtn.Click += (s, _) => OpenAddOutputMenu(index, (Button)s);
        outputsPanel.Children.Add(addBtn);
        Grid.SetColumn(outputsPanel, 2);
        grid.Children.Add(outputsPanel);

        var deleteBtn = new Button
        {
            Content = "🗑",
            Style = (Style)FindResource("IconButton"),
            ToolTip = "Delete this combo.",
        };
        deleteBtn.Click += (_, _) => DeleteCombo(index);
        Grid.SetColumn(deleteBtn, 3);
        grid.Children.Add(deleteBtn);

        return grid;
    }

    private void AddCombo_Click(object sender, RoutedEventArgs e)
    {
        // A new combo starts with BindingCombo's defaults and is saved and sent to the engine
        // before its row appears.
        ActiveProfile().Combos.Add(new BindingCombo());
        _profileStore.Save(_profileState);
        if (_engine is not null) _engine.Profile = ActiveProfile();
        BuildCombosUi();
    }

    private void OnComboTriggerClick(int index)
    {
        // As with the binding pills, a second click cancels, and any other active capture is
        // cancelled before this one starts.
        if (_capturingComboIndex == index) { ExitCapture(commit: false); return; }
        if (IsCapturing()) ExitCapture(commit: false);
        _capturingComboIndex = index;
        _captureStartTicks = DateTime.UtcNow.Ticks;
        BuildCombosUi();
    }
}
