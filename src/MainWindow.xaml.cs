/*
 * Hosts the main window: it loads the saved profiles and settings, builds the controller preview
 * and the tuning sliders, then creates and starts the gamepad engine and polls it every frame to
 * animate sticks, triggers and buttons. Slider handlers write scaled values into the active
 * profile and ask for a save. Saves are debounced, so a burst of edits becomes one save, and any
 * pending save is flushed when the window closes. Two suppression flags stay set while controls
 * are populated at load, so the handlers don't echo those values back into the profile. A slower
 * timer re-syncs licence status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace QuateFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Geometry of the stick preview, in pixels. Range and centre both come to (120 - 22) / 2 =
        /// 49, so a dot at offset 49 ± 49 spans 0 to 98, and its 22 px body stays inside the 120 px
        /// well.
        /// </summary>
        private const double StickWellSize = 120;
        private const double StickDotSize = 22;
        private const double StickRangePx = (StickWellSize - StickDotSize) / 2.0;
        private const double StickCenterPx = (StickWellSize - StickDotSize) / 2.0;
        private const double TriggerFillSize = 55;
        /// <summary>
        /// Factors between integer slider positions and profile floats. Handlers multiply by them
        /// and the summary divides by them, so a sensitivity slider at 20 stores 20 × 0.0005 = 0.01
        /// and reads back as 20.
        /// </summary>
        private const float SensUiScale = 0.0005f;
        private const float DecayUiScale = 0.01f;
        private const float AdzUiScale = 0.01f;
        private const float SmoothingUiScale = 0.01f;
        private const float CurveUiScale = 0.02f;
        private const uint VK_ESCAPE = 0x1B;
        private const uint DefaultToggleKey = 0x77;
        private GamepadEngine? _engine;
        private DispatcherTimer? _uiTimer;
        private DispatcherTimer? _licenseTimer;
        private bool _suppressSliderEvents = true;
        private readonly BindingProfileStore _profileStore = new();
        private BindingProfileStore.State _profileState = new();
        /// <summary>
        /// Each edit restarts this 200 ms timer, so the profile is written once, 200 ms after the
        /// last change in a burst.
        /// </summary>
        private readonly DispatcherTimer _profileSaveDebouncer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Set by RequestProfileSave and cleared by FlushPendingProfileSave, so a flush with no
        /// edit since the last save writes nothing.
        /// </summary>
        private bool _profileSavePending;
        private bool _licenseBusy;
        private bool _disposed;
        private LicenseTier _currentTier;
        private readonly Dictionary<PadButton, Button> _pillButtons = new();
        private readonly Dictionary<PadButton, Border> _padButtons = new();
        private readonly Dictionary<PadButton, TextBlock> _padButtonLabels = new();
        /// <summary>
        /// Several capture slots can each hold a target; IsCapturing treats the window as capturing
        /// while any of them is set.
        /// </summary>
        private PadButton? _capturingButton;
        private (PadButton button, int index)? _capturingAlt;
        private int? _capturingComboIndex;
        private int? _capturingMacroIndex;
        private bool _capturingAntiRecoil;
        private HotkeyKind? _capturingHotkey;
        private int? _capturingTuningIndex;

        private bool IsCapturing() => _capturingButton.HasValue || _capturingAlt.HasValue || _capturingComboIndex.HasValue || _capturingMacroIndex.HasValue || _capturingAntiRecoil || _capturingHotkey.HasValue || _capturingTuningIndex.HasValue;

        private long _captureStartTicks;

        private Storyboard? _statusPulseStory;
        private bool _accountKeyRevealed;
        private string? _pendingUpdateUrl;

        private readonly AppSettingsStore _settingsStore = new();
        private AppSettings _settings = new();
        private bool _suppressSettingsEvents = true;
        private bool _suppressInputSourceEvents;

        /// <summary>
        /// Loading, closing and maximising are handled by the events wired here. Only the
        /// debouncer's tick needs wiring up front, because the field is created with the window.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
            StateChanged += OnStateChanged;
            _profileSaveDebouncer.Tick += (_, _) => FlushPendingProfileSave();
        }

        /// <summary>
        /// Restarts rather than just starts the timer, so every new edit pushes the save back
        /// another 200 ms.
        /// </summary>
        private void RequestProfileSave()
        {
            _profileSavePending = true;
            _profileSaveDebouncer.Stop();
            _profileSaveDebouncer.Start();
        }

        /// <summary>
        /// DispatcherTimer repeats, so it is stopped first to make each tick a one-shot. The
        /// pending check stops a save on close when no edit is outstanding.
        /// </summary>
        private void FlushPendingProfileSave()
        {
            _profileSaveDebouncer.Stop();
            if (!_profileSavePending) return;
            _profileSavePending = false;
            _profileStore.Save(_profileState);
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
        private void MaxRestore_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }
        private void Close_Click(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

        /// <summary>
        /// Adds a 7 px margin to the root grid while maximised and removes it on restore.
        /// </summary>
        private void OnStateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                MaxRestoreBtn.Content = "❐";
                MaxRestoreBtn.ToolTip = "Restore";
                ((Grid)Content).Margin = new Thickness(7);
            }
            else
            {
                MaxRestoreBtn.Content = "☐";
                MaxRestoreBtn.ToolTip = "Maximize";
                ((Grid)Content).Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Timers stop first so no tick reaches the engine after it is disposed. The pending
        /// profile save is flushed before disposal, so an edit made in the last 200 ms is still
        /// written.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            _disposed = true;
            _uiTimer?.Stop();
            _licenseTimer?.Stop();
            FlushPendingProfileSave();
            _engine?.Dispose();
        }

        private void SetDriverStatus(bool ok)
        {
            DriverDot.Fill = (Brush)FindResource(ok ? "StatusOkBrush" : "DangerBrush");
            DriverText.Text = ok ? "ViGEmBus driver: connected" : "ViGEmBus driver: missing";
        }

        /// <summary>
        /// Ignored until OnLoaded has created the engine.
        /// </summary>
        private void ToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_engine is null) return;
            _engine.SetEnabled(!_engine.Enabled);
        }

        /// <summary>
        /// Remembers the last state so RefreshStatusKeyDisplay can redraw the banner when only the
        /// toggle key changes. A toggle key of 0 is shown as a dash.
        /// </summary>
        private void UpdateStatusUi(bool on)
        {
            _lastStatusOn = on;
            var accent = (Brush)FindResource("StatusOkBrush");
            var muted = (Brush)FindResource("MutedBrush");
            var keyText = _settings.ToggleKey == 0 ? "—" : InputCode.Key(_settings.ToggleKey).Display;

            if (on)
            {
                StatusBanner.Background = (Brush)FindResource("StatusBannerOnBrush");
                StatusBanner.BorderBrush = (Brush)FindResource("AccentDeepBrush");
                StatusDot.Fill = accent;
                StatusPulseRing.Stroke = accent;
                StatusText.Text = "ACTIVE";
                StatusText.Foreground = accent;
                ToggleBtn.Content = $"TURN OFF  {keyText}";
                ToggleBtn.Background = (Brush)FindResource("DangerBrush");

                // The storyboard is fetched once from the banner's resources. It begins as
                // controllable so that the later Stop on the same banner can halt it.
                _statusPulseStory ??= (Storyboard)StatusBanner.Resources["StatusDotPulseStory"];
                _statusPulseStory.Begin(StatusBanner, isControllable: true);
            }
            else
            {
                StatusBanner.Background = (Brush)FindResource("PanelBrush");
                StatusBanner.BorderBrush = (Brush)FindResource("PanelBorderBrush");
                StatusDot.Fill = muted;
                StatusPulseRing.Stroke = muted;
                StatusText.Text = "OFFLINE";
                StatusText.Foreground = muted;
                ToggleBtn.Content = $"TURN ON  {keyText}";
                ToggleBtn.Background = (Brush)FindResource("AccentBrush");

                _statusPulseStory?.Stop(StatusBanner);
                // The pulse ring is hidden explicitly once the animation is stopped.
                StatusPulseRing.Opacity = 0;
            }
        }

        private void RefreshStatusKeyDisplay()
        {
            UpdateStatusUi(_lastStatusOn);
        }

        /// <summary>
        /// The engine is null until OnLoaded creates it, so ticks before that do nothing.
        /// </summary>
        private void UiTick()
        {
            if (_engine is null) return;
            try { UiTickInner(); }
            catch (Exception ex)
            {
                // Don't let a single bad frame back up the dispatcher and
                // wedge the whole UI. Log and keep ticking.
                AppLog.Error("UiTick failed", ex);
            }
        }

        /// <summary>
        /// When the engine is disabled the canvas is dimmed to half opacity and every indicator is
        /// reset to rest.
        /// </summary>
        private void UiTickInner()
        {
            if (_engine is null) return;
            bool enabled = _engine.Enabled;
            ControllerCanvas.Opacity = enabled ? 1.0 : 0.5;
            if (enabled)
            {
                // Screen Y grows downwards, so Y is subtracted: a StickY of 1 puts the dot's top
                // at 49 - 49 = 0.
                Canvas.SetLeft(RSDot, StickCenterPx + _engine.StickX * StickRangePx);
                Canvas.SetTop(RSDot, StickCenterPx - _engine.StickY * StickRangePx);
                // Each axis is +1, -1 or 0 depending on which of two fixed keys is held; holding
                // both cancels to 0, which centres the dot.
                double ldx = ((_engine.Keyboard.IsDown(0x44) ? 1 : 0) - (_engine.Keyboard.IsDown(0x41) ? 1 : 0));
                double ldy = ((_engine.Keyboard.IsDown(0x57) ? 1 : 0) - (_engine.Keyboard.IsDown(0x53) ? 1 : 0));
                Canvas.SetLeft(LSDot, StickCenterPx + ldx * StickRangePx);
                Canvas.SetTop(LSDot, StickCenterPx - ldy * StickRangePx);
                // The triggers are shown as fully on or fully off from the mouse buttons, with no
                // partial fill.
                LTFill.Height = _engine.Mouse.RightDown ? TriggerFillSize : 0;
                RTFill.Height = _engine.Mouse.LeftDown ? TriggerFillSize : 0;
            }
            else
            {
                Canvas.SetLeft(RSDot, StickCenterPx); Canvas.SetTop(RSDot, StickCenterPx);
                Canvas.SetLeft(LSDot, StickCenterPx); Canvas.SetTop(LSDot, StickCenterPx);
                LTFill.Height = 0; RTFill.Height = 0;
            }
            UpdateLiveButtons(enabled);
        }

        private bool _lastStatusOn;

        /// <summary>
        /// Runs every frame. A pad button lights when its primary binding or any alternate binding
        /// is held, and the alternates are checked only if the primary is not held. When live is
        /// false every button is drawn idle.
        /// </summary>
        private void UpdateLiveButtons(bool live)
        {
            if (_engine is null) return;
            var profile = ActiveProfile();
            var pressed = (Brush)FindResource("AccentBrush");
            var idle = Brushes.Transparent;
            var pressedText = (Brush)FindResource("AccentBrush");
            var idleText = (Brush)FindResource("TextBrush");
            foreach (var (btn, border) in _padButtons)
            {
                bool press = false;
                if (live)
                {
                    press = IsCodePressed(profile.Get(btn));
                    if (!press)
                    {
                        foreach (var alt in profile.GetAlts(btn))
                        {
                            if (IsCodePressed(alt)) { press = true; break; }
                        }
                    }
                }
                border.Background = press ? pressed : idle;
                // The stick-click buttons have no label entry, so only their background changes.
                if (_padButtonLabels.TryGetValue(btn, out var label))
                    label.Foreground = press ? pressedText : idleText;
            }
        }

        // Single source of truth for "is the user physically pressing this
        // input right now."
        private bool IsCodePressed(InputCode code)
        {
            if (_engine is null) return false;
            // Unknown input kinds and unknown mouse buttons count as not pressed. For the wheel,
            // any value other than Up is checked against the down state.
            return code.Kind switch
            {
                InputKind.Keyboard => _engine.Keyboard.IsDown(code.Vk),
                InputKind.Mouse => code.Mouse switch
                {
                    MouseBtn.Left => _engine.Mouse.LeftDown,
                    MouseBtn.Right => _engine.Mouse.RightDown,
                    MouseBtn.Middle => _engine.Mouse.MiddleDown,
                    MouseBtn.X1 => _engine.Mouse.X1Down,
                    MouseBtn.X2 => _engine.Mouse.X2Down,
                    _ => false,
                },
                InputKind.Wheel => code.Wheel == WheelDir.Up
                    ? _engine.IsWheelUpActive
                    : _engine.IsWheelDownActive,
                _ => false,
            };
        }

        /// <summary>
        /// The tick rate comes from the running engine, or from settings before the engine exists.
        /// When the current tier disallows macros the count shows 0, whatever the profile holds.
        /// Stored values are divided back into slider units and rounded, so a decay of 0.9 shows as
        /// 90.
        /// </summary>
        private void UpdateSummary()
        {
            var profile = ActiveProfile();
            int hz = _engine?.TickRateHz ?? _settings.TickRateHz;
            if (HeaderTickRate != null) HeaderTickRate.Text = $"{hz}Hz";
            bool macrosAllowed = TierFeatures.MacrosAllowed(_currentTier);
            ProfileMacrosValue.Text = macrosAllowed ? profile.Macros.Count.ToString() : "0";
            ProfileCombosValue.Text = profile.Combos.Count.ToString();
            SummarySens.Text = ((int)Math.Round(profile.Sensitivity / SensUiScale)).ToString();
            SummaryDecay.Text = ((int)Math.Round(profile.Decay / DecayUiScale)).ToString();
            SummaryAdz.Text = ((int)Math.Round(profile.AntiDeadzone / AdzUiScale)).ToString();
        }

        /// <summary>
        /// The maps are cleared and refilled so a rebuild leaves no stale entries. Both stick
        /// clicks get a border but no label, so they receive highlighting and a tooltip while label
        /// sync skips them.
        /// </summary>
        private void BuildControllerUi()
        {
            _padButtons.Clear();
            _padButtonLabels.Clear();
            _padButtons[PadButton.A] = BtnA; _padButtonLabels[PadButton.A] = BtnALabel;
            _padButtons[PadButton.B] = BtnB; _padButtonLabels[PadButton.B] = BtnBLabel;
            _padButtons[PadButton.X] = BtnX; _padButtonLabels[PadButton.X] = BtnXLabel;
            _padButtons[PadButton.Y] = BtnY; _padButtonLabels[PadButton.Y] = BtnYLabel;
            _padButtons[PadButton.LB] = BtnLB; _padButtonLabels[PadButton.LB] = BtnLBLabel;
            _padButtons[PadButton.RB] = BtnRB; _padButtonLabels[PadButton.RB] = BtnRBLabel;
            _padButtons[PadButton.DUp] = BtnDUp; _padButtonLabels[PadButton.DUp] = BtnDUpLabel;
            _padButtons[PadButton.DDown] = BtnDDown; _padButtonLabels[PadButton.DDown] = BtnDDownLabel;
            _padButtons[PadButton.DLeft] = BtnDLeft; _padButtonLabels[PadButton.DLeft] = BtnDLeftLabel;
            _padButtons[PadButton.DRight] = BtnDRight; _padButtonLabels[PadButton.DRight] = BtnDRightLabel;
            _padButtons[PadButton.Start] = BtnStart; _padButtonLabels[PadButton.Start] = BtnStartLabel;
            _padButtons[PadButton.Back] = BtnBack; _padButtonLabels[PadButton.Back] = BtnBackLabel;
            _padButtons[PadButton.LStickClick] = BtnLStickClick;
            _padButtons[PadButton.RStickClick] = BtnRStickClick;
            SyncControllerLabels();
        }

        /// <summary>
        /// An unbound button shows its default name, and a bound one shows its input's display
        /// text.
        /// </summary>
        private void SyncControllerLabels()
        {
            var profile = ActiveProfile();
            foreach (var (btn, label) in _padButtonLabels)
            {
                var code = profile.Get(btn);
                label.Text = code.Kind == InputKind.None ? BindableButtons.Label(btn) : code.Display;
            }
            foreach (var (btn, border) in _padButtons)
                border.ToolTip = $"Xbox {BindableButtons.Label(btn)}";
        }

        /// <summary>
        /// Every slider handler follows one pattern: it rounds to an integer, updates the readout,
        /// scales the value into the active profile and queues a debounced save. Sensitivity, decay
        /// and anti-deadzone also refresh the summary, which shows those three.
        /// </summary>
        private void SensSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            SensValue.Text = v.ToString();
            ActiveProfile().Sensitivity = v * SensUiScale;
            RequestProfileSave();
            UpdateSummary();
        }

        private void SmoothingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            SmoothingValue.Text = v.ToString();
            ActiveProfile().Smoothing = v * SmoothingUiScale;
            RequestProfileSave();
        }

        private void DecaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            DecayValue.Text = v.ToString();
            ActiveProfile().Decay = v * DecayUiScale;
            RequestProfileSave();
            UpdateSummary();
        }

        private void AdzSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            AdzValue.Text = v.ToString();
            ActiveProfile().AntiDeadzone = v * AdzUiScale;
            RequestProfileSave();
            UpdateSummary();
        }

        private void CurveSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            CurveValue.Text = v.ToString();
            // The curve is offset from 1, so slider 0 gives a linear 1.0 and slider 50 gives 1 +
            // 50 × 0.02 = 2.0.
            ActiveProfile().ResponseCurve = 1f + v * CurveUiScale;
            RequestProfileSave();
        }

        /// <summary>
        /// Switches the firing-specific panel on or off with the checkbox, so its sliders can only
        /// be edited while the feature is on.
        /// </summary>
        private void FiringAimFeelEnabled_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressSliderEvents) return;
            var enabled = FiringAimFeelEnabled.IsChecked == true;
            ActiveProfile().FiringAimFeelEnabled = enabled;
            FiringAimFeelContent.IsEnabled = enabled;
            RequestProfileSave();
        }

        /// <summary>
        /// The firing variants reuse the scale factors of the normal sliders, so equal slider
        /// positions store equal values in both sets. They do not refresh the summary.
        /// </summary>
        private void FiringSensSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            FiringSensValue.Text = v.ToString();
            ActiveProfile().FiringSensitivity = v * SensUiScale;
            RequestProfileSave();
        }

        private void FiringDecaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            FiringDecayValue.Text = v.ToString();
            ActiveProfile().FiringDecay = v * DecayUiScale;
            RequestProfileSave();
        }

        private void FiringSmoothingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            FiringSmoothingValue.Text = v.ToString();
            ActiveProfile().FiringSmoothing = v * SmoothingUiScale;
            RequestProfileSave();
        }

        private void FiringAdzSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            FiringAdzValue.Text = v.ToString();
            ActiveProfile().FiringAntiDeadzone = v * AdzUiScale;
            RequestProfileSave();
        }

        private void FiringCurveSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressSliderEvents) return;
            int v = (int)Math.Round(e.NewValue);
            FiringCurveValue.Text = v.ToString();
            ActiveProfile().FiringResponseCurve = 1f + v * CurveUiScale;
            RequestProfileSave();
        }
    }
}
