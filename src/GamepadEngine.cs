/*
 * Runs a fixed-rate background loop that reads hooked keyboard and mouse state, raw mouse deltas
 * or a selected physical controller, and writes a combined stick, trigger and button state to the
 * virtual pad on each tick. Each profile is turned into an immutable ProfileSnapshot of lookup
 * arrays and swapped through a volatile field, so the UI can replace the profile while the tick
 * thread keeps reading. Start must run before any ticks happen. The keyboard hook's KeyPressed
 * event drives the toggle and tuning hotkeys, and SetEnabled cloaks or uncloaks the real
 * controller through HidHideManager. Dispose stops the loop, restores the timer period and
 * releases every hook, reader and the virtual pad.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace QuateFen;

/// <summary>
/// The core runtime:
///   MouseHook.Deltas ──┐
///   KeyboardHook.IsDown(VK) ─┴──► per-tick combine ──► ControllerEmulator.Submit()
/// Plus an optional global toggle hotkey that enable/disables the whole thing.
/// </summary>
public sealed class GamepadEngine : IDisposable
{
    // VK codes used for WASD regardless of user remapping
    private const uint VK_W = 0x57;
    private const uint VK_A = 0x41;
    private const uint VK_S = 0x53;
    private const uint VK_D = 0x44;

    /// <summary>
    /// Records whether timeBeginPeriod(1) is in effect, so Start raises the period at most once and
    /// Dispose lowers it only if it was raised.
    /// </summary>
    private bool _timerBoosted;

    private readonly MouseHook _mouse = new();
    private readonly KeyboardHook _keyboard = new();
    private readonly RawMouseInput _raw = new();
    /// <summary>
    /// Turns accumulated raw mouse deltas into a decaying right-stick position. Its tuning fields
    /// are rewritten from the profile on every enabled tick.
    /// </summary>
    private readonly MouseToStick _stick = new();
    private readonly HidHideManager _hidHide = new();
    /// <summary>
    /// Not readonly, because the tick loop replaces it with a fresh ControllerEmulator after a
    /// single failed Submit.
    /// </summary>
    private ControllerEmulator _controller;
    /// <summary>
    /// Replaced by SetControllerDevice while the tick thread reads Current from it. It is set to
    /// null before the old reader is disposed.
    /// </summary>
    private IPhysicalControllerReader? _phys;
    /// <summary>
    /// Set only for the HID path. The XInput path leaves it null, so ApplyControllerCloak hides
    /// nothing for XInput readers.
    /// </summary>
    private string? _controllerInterfacePath;
    /// <summary>
    /// Caches one controller reading per enabled tick, so the sticks, the triggers and IsDown for
    /// Controller bindings all see the same sample.
    /// </summary>
    private PhysControllerSnapshot _physTick;

    // Raise the system timer resolution while the tick thread runs; always called as a pair.
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")] private static extern uint timeBeginPeriod(uint uPeriod);
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")] private static extern uint timeEndPeriod(uint uPeriod);

    /// <summary>
    /// The Profile setter replaces this whole snapshot. The tick loop copies the field into a local
    /// once per enabled tick.
    /// </summary>
    private volatile ProfileSnapshot _snapshot = new(BindingProfile.DefaultApex());
    /// <summary>
    /// Counts consecutive failed Submits. Any successful Submit resets it to zero.
    /// </summary>
    private int _submitFailures;
    private const int MaxSubmitFailures = 3; // disable toggle and notify UI after this many consecutive failures
    /// <summary>
    /// Kept within 60..1000 by the TickRateHz setter. The loop rereads it on every iteration.
    /// </summary>
    private int _tickRateHz = 1000;          // injection frequency, configurable from UI/Settings
    private Thread? _tickThread;
    /// <summary>
    /// The loop's exit flag. It is cleared by RestartTickThread, by Dispose and by the driver
    /// fail-safe.
    /// </summary>
    private volatile bool _running;

    // One action per PadButton, indexed by the enum → tick loop is a plain array walk (no
    // dictionary, no per-tick allocs): `_controller.SetButton(PadToVigem[i], down)`.
    private static readonly Xbox360Button[] PadToVigem = BuildPadToVigem();

    /// <summary>
    /// The table is sized to every PadButton value and indexed by its int value. Only entries for
    /// BindableButtons.All are filled, and the tick loop indexes it only with those buttons.
    /// </summary>
    private static Xbox360Button[] BuildPadToVigem()
    {
        var arr = new Xbox360Button[Enum.GetValues<PadButton>().Length];
        foreach (PadButton b in BindableButtons.All)
            arr[(int)b] = BindableButtons.ToVigem(b);
        return arr;
    }

    /// <summary>
    /// Written by SetEnabled and by the tick loop's fail-safe. The tick loop reads it on every
    /// iteration.
    /// </summary>
    private bool _enabled;
    public MouseHook Mouse => _mouse;
    public KeyboardHook Keyboard => _keyboard;

    /// <summary>
    /// Assigning a profile rebuilds the lookup tables at once. The binding, combo and macro lists
    /// are copied when the snapshot is built, so later edits to those lists are picked up only when
    /// a profile is assigned again.
    /// </summary>
    public BindingProfile Profile { get => _snapshot.Profile; set => _snapshot = new ProfileSnapshot(value ?? throw new ArgumentNullException(nameof(value))); }
    public bool Enabled => _enabled;
    public float StickX => _stick.X;
    public float StickY => _stick.Y;
    public bool HidHideAvailable => _hidHide.IsAvailable;
    public LicenseTier Tier { get; set; } // current entitlement (safe to flip live); drives gating in the tick loop

    // Mouse smoothing — exposed for the live Controls-page sliders. Setters write straight into
    // the profile (the tick loop reads it each tick); we don't persist here, the UI does.
    public float Sensitivity { get => _snapshot.Profile.Sensitivity; set => _snapshot.Profile.Sensitivity = value; }
    public float Decay { get => _snapshot.Profile.Decay; set => _snapshot.Profile.Decay = value; }
    /// <summary>
    /// Clamped here to 0..0.5. The tuning-hotkey path clamps the same value to 0..0.3.
    /// </summary>
    public float AntiDeadzone
    {
        get => _snapshot.Profile.AntiDeadzone;
        set => _snapshot.Profile.AntiDeadzone = Math.Clamp(value, 0f, 0.5f);
    }

    /// <summary>
    /// These events are raised on whichever thread triggers them: the keyboard hook's thread for
    /// hotkeys, or the tick thread for Log, DriverLost and the fail-safe's EnabledChanged. UI
    /// handlers must therefore dispatch to the UI thread.
    /// </summary>
    public event Action<bool>? EnabledChanged;
    public event Action? TuningChanged;
    public event Action<string>? Log;
    public event Action<Exception>? DriverLost;

    /// <summary>
    /// Suspend the single-key global hotkeys while the user is remapping combos —
    /// otherwise recording a key that's already a hotkey would toggle/tune mid-capture.
    /// </summary>
    public bool HotkeysSuspended { get; set; }

    /// <summary>Single-key tuning shortcuts; engine consults each tick when Enabled.</summary>
    public TuningHotkey[] TuningHotkeys { get; set; } = Array.Empty<TuningHotkey>();
    /// <summary>
    /// Gates the whole TuningHotkeys list. The toggle key works regardless of this setting.
    /// </summary>
    public bool TuningHotkeysEnabled { get; set; }

    /// <summary>VK of the single-key toggle binding (configurable; default 0x77 = F8), 0 = disabled.</summary>
    public uint ToggleKey { get; set; } = 0x77;
    /// <summary>
    /// Used only on the tick thread, both for per-step macro timing jitter and for per-sample stick
    /// jitter.
    /// </summary>
    private readonly Random _jitterRng = new();
    /// <summary>
    /// Per-tick scratch state for every PadButton. Bindable entries are overwritten from the
    /// bindings at the start of each enabled tick, then combos and macros can set more of them to
    /// true before they are sent.
    /// </summary>
    private readonly bool[] _btnState = new bool[Enum.GetValues<PadButton>().Length];

    /// <summary>
    /// Any DualSense entry already in the HidHide block list, whoever added it, is removed before
    /// this engine cloaks anything.
    /// </summary>
    public GamepadEngine()
    {
        _controller = new ControllerEmulator();
        _hidHide.ClearStaleDualSenseCloaks();
    }

    /// <summary>Which real controller to read (Auto/manual — chosen on the Controls tab).</summary>
    public void SetControllerDevice(ControllerDeviceKind kind, string? deviceId)
    {
        // _phys is nulled before the old reader is disposed, so ticks that read it afterwards get
        // a disconnected snapshot until the new reader is assigned.
        var old = _phys;
        _phys = null;
        old?.Dispose();
        _controllerInterfacePath = null;
        // Any kind other than XInput or Hid leaves no reader, so controller profiles then see a
        // disconnected pad.
        switch (kind)
        {
            default:
                break;
            case ControllerDeviceKind.XInput:
            {
                var r = new XInputControllerReader();
                // A null or non-numeric deviceId keeps the reader's default UserIndex.
                if (int.TryParse(deviceId, out var idx)) r.UserIndex = idx;
                r.Start();
                _phys = r;
                break;
            }
            case ControllerDeviceKind.Hid:
            {
                // On the HID path, deviceId doubles as the device-interface path that HidHide
                // later resolves to an instance id.
                _controllerInterfacePath = deviceId;
                var r = new DualSenseUsbReader(deviceId);
                r.Start();
                _phys = r;
                break;
            }
        }
        // When already enabled, the newly chosen device is cloaked immediately. Earlier cloaks
        // stay in place until Uncloak removes everything this process added.
        if (_enabled) ApplyControllerCloak();
    }

    /// <summary>
    /// Cloaks only when the active profile reads a controller and the device was chosen on the HID
    /// path. The bool result from CloakByInterfacePath is not used.
    /// </summary>
    private void ApplyControllerCloak()
    {
        if (_snapshot.IsController && _controllerInterfacePath is not null)
            _hidHide.CloakByInterfacePath(_controllerInterfacePath);
    }

    /// <summary>
    /// The hooks are started before the tick thread begins draining them. The 1 ms timer period
    /// stays raised until Dispose.
    /// </summary>
    public void Start()
    {
        _mouse.Start();
        _keyboard.Start();
        _raw.Start();
        _keyboard.KeyPressed += HandleHotkey;
        if (!_timerBoosted) { timeBeginPeriod(1); _timerBoosted = true; }
        _running = true;
        // A background thread, so it does not keep the process alive. AboveNormal priority helps
        // it hold the tick schedule.
        _tickThread = new Thread(TickLoop) { IsBackground = true, Name = "ControllerTick", Priority = ThreadPriority.AboveNormal };
        _tickThread.Start();
    }

    /// <summary>Change tick rate live — stops and restarts the tick thread with the new interval.</summary>
    public int TickRateHz
    {
        get => _tickRateHz;
        set
        {
            // For example, 2000 is stored as 1000 and 30 as 60. A value that clamps to the current
            // rate returns without restarting the thread.
            int clamped = Math.Clamp(value, 60, 1000);
            if (_tickRateHz == clamped) return;
            _tickRateHz = clamped;
            if (_running) RestartTickThread();
        }
    }

    /// <summary>
    /// Waits up to 500 ms for the old loop to observe _running = false, then sets the flag again
    /// and starts a replacement thread. The new loop computes its interval from _tickRateHz.
    /// </summary>
    private void RestartTickThread()
    {
        _running = false;
        _tickThread?.Join(500);
        _running = true;
        _tickThread = new Thread(TickLoop) { IsBackground = true, Name = "ControllerTick", Priority = ThreadPriority.AboveNormal };
        _tickThread.Start();
    }

    /// <summary>
    /// Repeated calls with the current value return early, so logs and events fire only on real
    /// changes. Enabling cloaks the chosen controller; disabling removes every cloak this process
    /// added.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (_enabled == enabled) return;
        _enabled = enabled;
        _mouse.Suppress = enabled;
        _keyboard.Suppress = enabled;
        if (enabled)
        {
            ApplyControllerCloak();
        }
        else
        {
            _hidHide.Uncloak();
        }
        Log?.Invoke($"[{DateTime.Now:HH:mm:ss}] Toggle {(enabled ? "ON" : "OFF")}");
        EnabledChanged?.Invoke(enabled);
    }

    /// <summary>
    /// Runs for each key press the keyboard hook reports. Checks happen in order: a suspended
    /// capture first, then the toggle key (a ToggleKey of 0 never matches), then the first tuning
    /// hotkey whose Vk matches. Later hotkeys with the same Vk are never reached.
    /// </summary>
    private void HandleHotkey(uint vk)
    {
        if (HotkeysSuspended) return; // mid-rebind: ignore, let the remap capture handle it
        if (vk == ToggleKey && vk != 0) { SetEnabled(!_enabled); return; }
        if (!TuningHotkeysEnabled) return;
        foreach (var th in TuningHotkeys)
        {
            if (th.Vk == 0 || th.Vk != vk) continue;
            ApplyTuningStep(th);
            return;
        }
    }

    /// <summary>
    /// Works on the live profile object, so the tick loop sees the new value on the next tick
    /// without rebuilding the snapshot.
    /// </summary>
    private void ApplyTuningStep(TuningHotkey th)
    {
        ApplyTuningStep(_snapshot.Profile, th);
        int sign = th.Direction == TuningDirection.Increase ? 1 : -1;
        Log?.Invoke($"[Tune] {th.Target} {(sign > 0 ? '+' : '-')}{th.StepUiUnits}");
        TuningChanged?.Invoke();
    }

    /// <summary>
    /// Each step is scaled into the field's own unit and the result is clamped. For example,
    /// Sensitivity 0.010 with StepUiUnits 2 and Increase becomes 0.010 + 2×0.001 = 0.012. Decay
    /// 0.985 plus one step gives 0.995, which clamps to 0.99. Targets not listed leave the profile
    /// unchanged.
    /// </summary>
    internal static void ApplyTuningStep(BindingProfile p, TuningHotkey th)
    {
        int sign = th.Direction == TuningDirection.Increase ? 1 : -1;
        float step = th.StepUiUnits * sign;
        switch (th.Target)
        {
            case TuningTarget.Sensitivity:     p.Sensitivity = Math.Max(0.001f, Math.Min(0.1f, p.Sensitivity + step * 0.001f)); break;
            case TuningTarget.Decay:           p.Decay = Math.Max(0f, Math.Min(0.99f, p.Decay + step * 0.01f)); break;
            case TuningTarget.Smoothing:       p.Smoothing = Math.Max(0f, Math.Min(0.95f, p.Smoothing + step * 0.01f)); break;
            case TuningTarget.AntiDeadzone:    p.AntiDeadzone = Math.Max(0f, Math.Min(0.3f, p.AntiDeadzone + step * 0.01f)); break;
        }
    }

    /// <summary>True for a short hold window after a wheel-up notch, so wheel bindings read as held.</summary>
    public bool IsWheelUpActive => _wheelUpHoldRemaining > 0;
    public bool IsWheelDownActive => _wheelDownHoldRemaining > 0;
    /// <summary>
    /// Seconds left in each wheel hold window. A notch sets the window to 0.05, and each enabled
    /// tick subtracts dt from it.
    /// </summary>
    private double _wheelUpHoldRemaining;
    private double _wheelDownHoldRemaining;

    /// <summary>
    /// Each iteration drains the hook events, takes the raw mouse and wheel deltas, builds the pad
    /// state (or zeroes it when disabled), calls Submit, and then waits for the next scheduled
    /// tick. Deltas are consumed even while disabled, so movement made while off is discarded
    /// rather than applied when the engine is enabled.
    /// </summary>
    private void TickLoop()
    {
        var sw = Stopwatch.StartNew();
        var lastElapsed = sw.Elapsed;

        // Precise sleep: OS timer can't hit 1000Hz (minimum ~1-2ms), so we sleep up to
        // ~1.2ms short and SpinWait the remainder to keep next tick scheduled on target.
        TimeSpan tick = TimeSpan.FromSeconds(1.0 / _tickRateHz);
        TimeSpan nextTick = sw.Elapsed + tick;

        while (_running)
        {
            // Re-read each iteration so the user can hot-swap tick rate via the slider.
            tick = TimeSpan.FromSeconds(1.0 / _tickRateHz);
            // dt is the real time since the last iteration, not the nominal tick length, so hold
            // windows and macro timing follow wall-clock time even when ticks run late.
            TimeSpan now = sw.Elapsed;
            float dt = (float)(now - lastElapsed).TotalSeconds;
            lastElapsed = now;

            // Drained before any IsDown or button-state reads in this iteration.
            _keyboard.DrainEvents();
            _mouse.DrainEvents();

            var (dx, dyUp) = _raw.ConsumeDeltas();
            // Only the wheel part of the hook's deltas is used here; stick motion comes from raw
            // input.
            int wheelDelta = _mouse.ConsumeDeltas().Dw;

            if (_enabled)
            {
                ProfileSnapshot ps = _snapshot;
                BindingProfile profile = ps.Profile;
                // Non-controller profiles, and a missing reader, get a disconnected snapshot, so
                // Controller-kind bindings read as up.
                _physTick = ps.IsController ? (_phys?.Current ?? PhysControllerSnapshot.Disconnected) : PhysControllerSnapshot.Disconnected;

                // ADS / firing dual-feel: swap in the click tuning while the left button is held.
                bool adsOrFiring = profile.FiringAimFeelEnabled && _mouse.LeftDown;
                // Tuning is copied into _stick on every tick, so slider changes and hotkey steps
                // apply on the next tick without a restart.
                _stick.Sensitivity = adsOrFiring ? profile.FiringSensitivity : profile.Sensitivity;
                _stick.Decay = adsOrFiring ? profile.FiringDecay : profile.Decay;
                _stick.Smoothing = adsOrFiring ? profile.FiringSmoothing : profile.Smoothing;
                _stick.ResponseCurve = adsOrFiring ? profile.FiringResponseCurve : profile.ResponseCurve;
                float antiDeadzone = adsOrFiring ? profile.FiringAntiDeadzone : profile.AntiDeadzone;
                _stick.Update(dx, -dyUp, dt);

                // Wheel hold: emit during the tick, then decay.
                if (wheelDelta > 0) _wheelUpHoldRemaining = 0.05;
                else _wheelUpHoldRemaining = Math.Max(0, _wheelUpHoldRemaining - dt);
                // Same rule as wheel-up: each notch restarts its 50 ms window, and without a notch
                // the window shrinks by dt. At 1000 Hz a wheel binding therefore stays held for
                // about 50 ticks.
                if (wheelDelta < 0) _wheelDownHoldRemaining = 0.05;
                else _wheelDownHoldRemaining = Math.Max(0, _wheelDownHoldRemaining - dt);
                float wasdX = 0f, wasdY = 0f;
                // Left-stick source: controller profiles pass the physical left stick through,
                // keyboard profiles use the fixed W/A/S/D keys as a digital -1/0/1 per axis, and
                // mouse-only profiles leave it at zero. Opposite keys cancel, so A and D together
                // give X = 0.
                if (ps.IsController)
                {
                    wasdX = _physTick.Lx;
                    wasdY = _physTick.Ly;
                }
                else if (!ps.IsMouseOnly)
                {
                    wasdX = (_keyboard.IsDown(VK_D) ? 1f : 0f) - (_keyboard.IsDown(VK_A) ? 1f : 0f);
                    wasdY = (_keyboard.IsDown(VK_W) ? 1f : 0f) - (_keyboard.IsDown(VK_S) ? 1f : 0f);
                }
                // Macro sticks accumulate into the same WASD composite (additive → loop+WASD sum).
                // (Jitter scaling is applied per sample, right where the raw contribution is added.)
                float macroLeftX = 0f, macroLeftY = 0f, macroRightX = 0f, macroRightY = 0f;

                // PadButton state resolved per tick. Source first, then combos,
                // then macro player overrides (Press / Release flags per step).
                float rightX, rightY; // final combined right-stick
                // Keyboard and mouse profiles use the mouse-driven stick with the active
                // anti-deadzone. Controller profiles pass the physical right stick with an
                // anti-deadzone of 0, which only clips its length to 1.
                if (!ps.IsController)
                {
                    (rightX, rightY) = AdzCircular(_stick.X, _stick.Y, antiDeadzone);
                }
                else
                {
                    (rightX, rightY) = AdzCircular(_physTick.Rx, _physTick.Ry, 0);
                }

                // Triggers: left/right mouse held state from MouseHook.
                float rightTrigger = ps.IsController ? _physTick.Rt : (_mouse.LeftDown ? 1f : 0f);
                _controller.SetTrigger(false, rightTrigger);
                // Controller profiles pass the analog trigger values through. Otherwise each
                // trigger is either fully on or fully off, depending on a mouse button.
                _controller.SetTrigger(true, ps.IsController ? _physTick.Lt : (_mouse.RightDown ? 1f : 0f));

                // Anti-recoil (paid tiers): pulls the right stick down by Strength while its trigger
                // is held, or while the right trigger fires when it has none.
                var recoil = profile.AntiRecoil;
                if (recoil.Enabled && TierFeatures.AntiRecoilAllowed(Tier) && (recoil.Trigger is { } t ? IsDown(t) : rightTrigger > 0f))
                    rightY -= recoil.Strength;

                // Source bindings + alternate keys — plain array walk, no dictionary, no allocs.
                var primary = ps.Primary;
                var alts = ps.Alts;
                // A button is down if its primary input or any of its alternates is down. A null
                // Alts entry means the button has no alternates, so the inner loop is skipped.
                foreach (PadButton b in BindableButtons.All)
                {
                    int i = (int)b;
                    bool down = IsDown(primary[i]);
                    if (!down && alts[i] is { } a) foreach (InputCode c in a) { if (IsDown(c)) { down = true; break; } }
                    _btnState[i] = down;
                }
                // Combos can only add presses: each active trigger forces its outputs on and never
                // releases a button that is already down.
                foreach (var combo in ps.Combos)
                    if (combo.Trigger.Kind != InputKind.Disabled && IsDown(combo.Trigger))
                        foreach (var pb in combo.Outputs) _btnState[(int)pb] = true;

                // Macros. While a macro is playing, it overrides the normal combined
                // output. Loop-while-held macros also emit WASD+right-stick contributions
                // additively so the player can walk + macro simultaneously.
                // Per-stick channels stay separate so LoopX and StickX+LoopY can both run
                // in one macro (e.g. constant forward + on/off strafe).
                if (TierFeatures.MacrosAllowed(Tier))
                {
                // Each Macro object carries its own playback state across ticks (IsPlaying,
                // StepIndex, StepElapsedSec, CurStepJitter and PrevTriggerDown). These are the
                // profile's own objects, so the state survives a snapshot rebuild for the same
                // profile.
                foreach (var m in ps.Macros)
                {
                    // A disabled trigger keeps PrevTriggerDown false, so once the trigger is
                    // enabled again playback starts from a released state.
                    if (m.Trigger.Kind == InputKind.Disabled) { m.PrevTriggerDown = false; continue; }
                    bool trigDown = IsDown(m.Trigger);

                    // LoopWhileHeld semantics: stop the moment the trigger is released, even if
                    // the current step's delay would have rolled over. Otherwise a fast-toggling
                    // key leaves Loop still advancing while the trigger is up, and one stale
                    // press re-arms a later step that fires when the trigger comes back.
                    if (m.LoopWhileHeld && !trigDown && m.IsPlaying)
                    {
                        m.IsPlaying = false;
                        m.StepIndex = 0;
                        m.StepElapsedSec = 0;
                        m.PrevTriggerDown = trigDown;
                        continue;
                    }

                    // One-shot macros need a fresh press: the trigger must be down now and up on
                    // the previous tick, so a trigger still held after the macro finishes is
                    // ignored. Loop-while-held macros start whenever the trigger is down. A macro
                    // with no steps never starts.
                    if (trigDown && !m.IsPlaying && m.Steps.Count > 0 && (m.LoopWhileHeld || !m.PrevTriggerDown))
                    {
                        m.IsPlaying = true;
                        m.StepIndex = 0;
                        m.StepElapsedSec = 0;
                        m.CurStepJitter = NextJitter(_jitterRng, m.Jitter);
                    }
                    m.PrevTriggerDown = trigDown;

                    if (m.IsPlaying)
                    {
                        // A step is a press window of PressMs followed by DelayAfterMs, both
                        // scaled by the step's jitter. For example, PressMs 40, DelayAfterMs 60
                        // and a jitter of 1.1 give a 0.044 s press inside a 0.110 s step.
                        var step = m.Steps[m.StepIndex];
                        float stepJitter = m.CurStepJitter; // per-step multiplier (locked at step start)
                        double scaledPress = step.PressMs * 0.001 * stepJitter;
                        double scaledStepLen = scaledPress + step.DelayAfterMs * 0.001 * stepJitter;

                        // While in press window: emit button + stick contributions. Sticks
                        // are scaled per-sample with fresh jitter on top of the step-level
                        // multiplier. All four channels are additive to the
                        // trigger / WSAD composite — Loop never overrides the player.
                        if (m.StepElapsedSec < scaledPress)
                        {
                            // Only ever sets buttons to true, so a step adds to inputs the player
                            // is holding and never releases them.
                            if (step.PressButton) _btnState[(int)step.Button] = true;
                            // Each of the four stick values gets its own factor, drawn from [1 -
                            // Jitter, 1 + Jitter]. The step's timing multiplier is not applied to
                            // stick values, and there is no 0.1 floor here.
                            if (m.Jitter > 0f)
                            {
                                float lxJ = 1f + (float)((_jitterRng.NextDouble() * 2.0 - 1.0) * m.Jitter);
                                float lyJ = 1f + (float)((_jitterRng.NextDouble() * 2.0 - 1.0) * m.Jitter);
                                macroLeftX += step.StickLX * lxJ;
                                macroLeftY += step.StickLY * lyJ;
                                float rxJ = 1f + (float)((_jitterRng.NextDouble() * 2.0 - 1.0) * m.Jitter);
                                float ryJ = 1f + (float)((_jitterRng.NextDouble() * 2.0 - 1.0) * m.Jitter);
                                macroRightX += step.StickRX * rxJ;
                                macroRightY += step.StickRY * ryJ;
                            }
                            else
                            {
                                macroLeftX += step.StickLX;
                                macroLeftY += step.StickLY;
                                macroRightX += step.StickRX;
                                macroRightY += step.StickRY;
                            }
                        }

                        // Elapsed time is checked before it is advanced, so a step's first tick
                        // always emits when scaledPress is positive. At most one step advances per
                        // tick, and any time beyond scaledStepLen is dropped when elapsed resets
                        // to 0.
                        m.StepElapsedSec += dt;
                        if (m.StepElapsedSec >= scaledStepLen)
                        {
                            m.StepIndex++;
                            m.StepElapsedSec = 0;
                            if (m.StepIndex >= m.Steps.Count)
                            {
                                // At the end of the list, a loop macro whose trigger is still held
                                // wraps to step 0. Otherwise playback stops and the index resets.
                                if (m.LoopWhileHeld && trigDown) m.StepIndex = 0;
                                else { m.IsPlaying = false; m.StepIndex = 0; }
                            }
                            // Roll fresh jitter for the step we just advanced into.
                            if (m.IsPlaying) m.CurStepJitter = NextJitter(_jitterRng, m.Jitter);
                        }
                    }
                }
                }

                (float leftX, float leftY) = AdzCircular(wasdX + macroLeftX, wasdY + macroLeftY, antiDeadzone);
                // The player's stick and all macro left-stick contributions are summed before the
                // anti-deadzone, which also clips the length to 1. For example, W plus a macro
                // pushing 1 forward gives Y = 2, which is clipped to 1.
                _controller.SetLeftStick(leftX, leftY);
                // Right-stick macro contributions are added after the anti-deadzone and clamped
                // per axis to -1..1, not by length.
                rightX = Math.Clamp(rightX + macroRightX, -1f, 1f);
                rightY = Math.Clamp(rightY + macroRightY, -1f, 1f);
                _controller.SetRightStick(rightX, rightY);
                // SetButton only stages the state; nothing reaches the pad until Submit.
                foreach (PadButton b in BindableButtons.All) _controller.SetButton(PadToVigem[(int)b], _btnState[(int)b]);
            }
            else
            {
                // A disabled tick resets the smoothing and the wheel windows and sends a neutral
                // pad, so every input reads as released while the engine is off.
                _stick.Reset();
                _wheelUpHoldRemaining = 0;
                _wheelDownHoldRemaining = 0;

                _controller.SetLeftStick(0, 0);
                _controller.SetRightStick(0, 0);
                _controller.SetTrigger(true, 0);
                _controller.SetTrigger(false, 0);
                foreach (PadButton b in BindableButtons.All) _controller.SetButton(PadToVigem[(int)b], false);

                // Macro players only exist while enabled — stop + rearm.
                foreach (var mm in _snapshot.Macros)
                {
                    // PrevTriggerDown is seeded with the trigger's current state. A one-shot macro
                    // whose key is held when the engine is enabled therefore waits for a fresh
                    // press.
                    mm.IsPlaying = false;
                    mm.StepIndex = 0;
                    mm.StepElapsedSec = 0;
                    mm.CurStepJitter = 1f;
                    mm.PrevTriggerDown = mm.Trigger.Kind != InputKind.Disabled && IsDown(mm.Trigger);
                }
            }

            // Failure-safe Submit: single failures reconnect the virtual pad; after
            // MaxSubmitFailures in a row the toggle goes off and the tick loop stops.
            try
            {
                // Pushes the state set above to the driver. A success clears the
                // consecutive-failure count.
                _controller.Submit();
                _submitFailures = 0;
            }
            catch (Exception ex)
            {
                // For example, fail, fail, succeed resets the count to 0. Three failures in a row
                // trip the fail-safe on the third.
                _submitFailures++;
                Log?.Invoke($"[Driver] Submit failed ({_submitFailures}/{MaxSubmitFailures}): {ex.GetType().Name}: {ex.Message}");
                if (_submitFailures >= MaxSubmitFailures)
                {
                    // Driver fail-safe: three consecutive Submit failures → drop back to idle.
                    _enabled = false;
                    // The fail-safe writes these fields and removes the cloak directly instead of
                    // calling SetEnabled, so it raises EnabledChanged(false) and DriverLost but logs
                    // no Toggle line. The loop then exits.
                    _mouse.Suppress = false;
                    _keyboard.Suppress = false;
                    _hidHide.Uncloak();
                    EnabledChanged?.Invoke(false);
                    DriverLost?.Invoke(ex);
                    _running = false;
                    break;
                }
                // Single failures can be transient (a ViGEm device race) — reconnect instead of giving up.
                try
                {
                    // Pauses the tick thread for 250 ms before disposing and recreating the
                    // virtual pad. If recreation throws, the loop carries on and the next Submit's
                    // outcome counts toward the limit.
                    Thread.Sleep(250);
                    _controller.Dispose();
                    _controller = new ControllerEmulator();
                    Log?.Invoke("[Driver] Reconnected after Submit failure");
                }
                catch (Exception re) { Log?.Invoke($"[Driver] Reconnect failed: {re.GetType().Name}: {re.Message}"); }
            }

            // nextTick advances by a fixed interval from the previous target, not from the current
            // time. After a late tick the following ticks run back-to-back until the schedule is
            // met, instead of drifting.
            nextTick += tick;

            // Sleep until (nextTick − 1.2ms) — OS gives us a ballpark, then SpinWait to exact time.
            TimeSpan preciseBudget = TimeSpan.FromMilliseconds(1.2);
            // At 1000 Hz the tick is 1 ms, shorter than the 1.2 ms budget, so sleepUntil is
            // usually negative and the wait is pure spinning. At 60 Hz it sleeps about 15.5 ms and
            // spins for the rest.
            TimeSpan sleepUntil = nextTick - sw.Elapsed - preciseBudget;
            if (sleepUntil > TimeSpan.Zero) Thread.Sleep(sleepUntil);
            var spin = new SpinWait();
            while (sw.Elapsed < nextTick) { spin.SpinOnce(); if (sw.Elapsed - nextTick > tick) { nextTick = sw.Elapsed + tick; break; } }
        }
    }


    /// <summary>
    /// Circular radial Anti-Deadzone.
    /// Operates on the joystick vector as a whole so the response is angle-independent —
    /// no cross-axis bleed on diagonals.
    ///
    ///   |v'|        = min(adz + |v|·(1 − adz),  1)
    ///   v'          = v · |v'| / |v|           (preserving direction)
    ///
    /// Properties:
    ///   - A zero vector stays zero; any non-zero vector leaves with magnitude at least adz.
    ///   - adz = 0   →  identity, only clipped to magnitude 1.
    /// </summary>
    internal static (float, float) AdzCircular(float x, float y, float adz)
    {
        // For example, with adz 0.2 the input (0.3, 0.4) has length 0.5. The output length is 0.2
        // + 0.5×0.8 = 0.6, so the scale is 1.2 and the result is (0.36, 0.48).
        float m = MathF.Sqrt(x * x + y * y);
        // A zero vector returns here, before the division by m.
        if (m <= 0f) return (0f, 0f);

        if (adz > 0f)
        {
            float outMag = MathF.Min(adz + m * (1f - adz), 1f);
            float scale = outMag / m;
            return (x * scale, y * scale);
        }
        else
        {
            // adz = 0: clip m at 1 only.
            if (m <= 1f) return (x, y);
            // For example, (3, 4) has length 5 and becomes (0.6, 0.8).
            float scale = 1f / m;
            return (x * scale, y * scale);
        }
    }

    /// <summary>Roll a per-step jitter multiplier in [1 - fraction, 1 + fraction], floored at 0.1.
    /// Called once per macro step at step start so emission stays deterministic within a step.</summary>
    internal static float NextJitter(Random rng, float jitter)
    {
        // For example, jitter 0.2 gives a value in [0.8, 1.2). Jitter 1.5 could reach -0.5, which
        // is floored to 0.1 so scaled step times stay positive.
        if (jitter <= 0f) return 1f;
        float v = 1f + (float)((rng.NextDouble() * 2.0 - 1.0) * jitter);
        return v < 0.1f ? 0.1f : v;
    }

    /// <summary>
    /// Keyboard bindings read as up for mouse-only profiles. Wheel bindings use the hold windows,
    /// and Controller bindings use this tick's cached physical snapshot. Any other kind, including
    /// Disabled, reads as up.
    /// </summary>
    private bool IsDown(InputCode code) => code.Kind switch
    {
        InputKind.Keyboard => !_snapshot.IsMouseOnly && _keyboard.IsDown(code.Vk),
        InputKind.Mouse => code.Mouse switch { MouseBtn.Left => _mouse.LeftDown, MouseBtn.Right => _mouse.RightDown, MouseBtn.Middle => _mouse.MiddleDown, MouseBtn.X1 => _mouse.X1Down, MouseBtn.X2 => _mouse.X2Down, _ => false },
        InputKind.Wheel => code.Wheel == WheelDir.Up ? _wheelUpHoldRemaining > 0 : _wheelDownHoldRemaining > 0,
        InputKind.Controller => _physTick.IsDown(code.Phys),
        _ => false,
    };

    /// <summary>
    /// Stops the tick thread first, waiting up to 500 ms, so it is not using the hooks, reader or
    /// virtual pad disposed after it. Then the timer period is restored. _hidHide.Dispose runs
    /// Uncloak.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        _tickThread?.Join(500);
        if (_timerBoosted) { timeEndPeriod(1); _timerBoosted = false; }
        _raw.Dispose();
        _keyboard.Dispose();
        _mouse.Dispose();
        _phys?.Dispose();
        _hidHide.Dispose();
        _controller.Dispose();
    }

    /// <summary>Immutable per-profile lookup tables, rebuilt whenever the profile is swapped.</summary>
    private sealed class ProfileSnapshot
    {
        public readonly BindingProfile Profile;
        public readonly InputCode[] Primary;
        /// <summary>
        /// Holds null rather than an empty array for buttons without alternates, so the tick loop
        /// skips them with a single null check.
        /// </summary>
        public readonly InputCode[]?[] Alts;
        public readonly BindingCombo[] Combos;
        public readonly Macro[] Macros;
        public readonly bool IsMouseOnly;
        public readonly bool IsController;

        public ProfileSnapshot(BindingProfile profile)
        {
            Profile = profile;
            // The arrays are sized to every PadButton value but filled only for bindable buttons.
            // The remaining slots keep their defaults, and the tick loop never reads them.
            int count = Enum.GetValues<PadButton>().Length;
            Primary = new InputCode[count];
            Alts = new InputCode[count][];
            foreach (PadButton b in BindableButtons.All)
            {
                int i = (int)b;
                Primary[i] = profile.Get(b);
                var alts = profile.GetAlts(b);
                Alts[i] = alts.Count > 0 ? alts.ToArray() : null;
            }
            Combos = profile.Combos.ToArray();
            Macros = profile.Macros.ToArray();
            // InputSource values other than MouseOnly and Controller leave both flags false, which
            // the tick loop treats as keyboard and mouse.
            IsMouseOnly = profile.InputSource == InputSource.MouseOnly;
            IsController = profile.InputSource == InputSource.Controller;
        }
    }
}
