/*
 * Holds one named set of input-to-pad mappings with aim tuning, combos and macros, and saves every
 * profile together in a single JSON file. Each pad button has one primary input in Map plus
 * optional extra inputs in MapAlt, and the lookup helpers return unbound or empty values for
 * missing entries instead of failing. Clone deep-copies every collection so a duplicated profile
 * can be edited on its own, and static factories build the presets. BindingProfileStore reads the
 * file at startup, replaces missing or unreadable data with a fresh preset, and writes the whole
 * state through a temporary file.
 */
using Nefarius.ViGEm.Client.Targets.Xbox360;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateFen;

/// Key/mouse/wheel/controller → Xbox button mappings plus aim settings.
/// Saved as JSON under %AppData%\QuateFen\.
public sealed class BindingProfile
{
    public string Name { get; set; } = "Profile";
    /// <summary>
    /// Keyed by output button, so each pad button has at most one primary input, while one input
    /// may appear under several buttons; ConcurrentDictionary allows reads and writes from
    /// different threads without extra locking.
    /// </summary>
    public ConcurrentDictionary<PadButton, InputCode> Map { get; set; } = new();
    public List<BindingCombo> Combos { get; set; } = new();
    public List<Macro> Macros { get; set; } = new();

    /// Aim sensitivity.
    public float Sensitivity { get; set; } = 0.03f;

    /// Decay strength.
    public float Decay { get; set; } = 0.1f;

    /// Response-curve exponent.
    public float ResponseCurve { get; set; } = 1.0f;

    /// Optional "firing aim feel" overrides, used in place of the base aim values when
    /// <see cref="FiringAimFeelEnabled"/> is true. Off by default.
    public bool FiringAimFeelEnabled { get; set; }
    public float FiringSensitivity { get; set; } = 0.03f;
    public float FiringDecay { get; set; } = 0.1f;
    public float FiringAntiDeadzone { get; set; }
    public float FiringSmoothing { get; set; }
    public float FiringResponseCurve { get; set; } = 1.0f;

    /// Anti-deadzone floor applied to the stick magnitude. Default 0.
    public float AntiDeadzone { get; set; } = 0f;

    /// Smoothing factor on stick output. 0 disables smoothing.
    public float Smoothing { get; set; } = 0f;

    /// Where input events come from for this profile.
    public InputSource InputSource { get; set; }

    /// Anti-recoil pull on the right stick; off by default.
    public AntiRecoil AntiRecoil { get; set; } = new();

    /// <summary>
    /// A button missing from Map reads as InputCode.Unbound and never as null, so callers can
    /// compare against Unbound directly.
    /// </summary>
    public InputCode Get(PadButton b) => Map.TryGetValue(b, out var c) ? c : InputCode.Unbound;
    /// <summary>
    /// Replaces any earlier primary binding for the button and leaves its alt bindings in MapAlt
    /// untouched.
    /// </summary>
    public void Set(PadButton b, InputCode code) => Map[b] = code;

    /// <summary>
    /// Alt bindings in addition to the primary binding in <see cref="Map"/>.
    /// Empty by default.
    /// </summary>
    public Dictionary<PadButton, List<InputCode>> MapAlt { get; set; } = new();

    /// <summary>
    /// Returns the stored list itself, so its contents follow later AddAlt/SetAlt/RemoveAlt calls;
    /// buttons with no alts get a shared empty array.
    /// </summary>
    public IReadOnlyList<InputCode> GetAlts(PadButton b) =>
        MapAlt.TryGetValue(b, out var l) ? l : Array.Empty<InputCode>();

    /// <summary>Add an alt binding for <paramref name="b"/>; primary stays unchanged.</summary>
    public int AddAlt(PadButton b, InputCode code)
    {
        // The list is created on the first alt, so MapAlt holds only buttons that have alts;
        // duplicate codes are not filtered.
        if (!MapAlt.TryGetValue(b, out var list)) MapAlt[b] = list = new();
        list.Add(code);
        // Returns the new entry's index, for example 0 for the first alt and 1 for the second, for
        // later use with SetAlt or RemoveAlt.
        return list.Count - 1;
    }

    public void SetAlt(PadButton b, int index, InputCode code)
    {
        // Unknown buttons and out-of-range indexes are ignored without throwing, and SetAlt never
        // adds an entry.
        if (!MapAlt.TryGetValue(b, out var list)) return;
        if (index < 0 || index >= list.Count) return;
        list[index] = code;
    }

    public void RemoveAlt(PadButton b, int index)
    {
        if (!MapAlt.TryGetValue(b, out var list)) return;
        if (index < 0 || index >= list.Count) return;
        list.RemoveAt(index);
        // Dropping the key once its last alt is gone keeps MapAlt free of empty lists; removal
        // shifts later indexes down by one, so an index saved from AddAlt can point at a different
        // entry afterwards.
        if (list.Count == 0) MapAlt.Remove(b);
    }

    /// <summary>
    /// New Map and MapAlt collections and cloned combos and macros keep edits to the copy away from
    /// the original; InputCode values are shared because they are immutable records.
    /// </summary>
    public BindingProfile Clone(string newName) => new()
    {
        Name = newName,
        Map = new ConcurrentDictionary<PadButton, InputCode>(Map),
        MapAlt = MapAlt.ToDictionary(kv => kv.Key, kv => new List<InputCode>(kv.Value)),
        Combos = Combos.Select(c => c.Clone()).ToList(),
        Macros = Macros.Select(m => m.Clone()).ToList(),
        Sensitivity = Sensitivity,
        Decay = Decay,
        AntiDeadzone = AntiDeadzone,
        Smoothing = Smoothing,
        ResponseCurve = ResponseCurve,
        FiringAimFeelEnabled = FiringAimFeelEnabled,
        FiringSensitivity = FiringSensitivity,
        FiringDecay = FiringDecay,
        FiringAntiDeadzone = FiringAntiDeadzone,
        FiringSmoothing = FiringSmoothing,
        FiringResponseCurve = FiringResponseCurve,
        InputSource = InputSource,
        AntiRecoil = AntiRecoil.Clone(),
    };

    /// <summary>
    /// Keyboard-and-mouse preset with keyboard inputs stored as Windows virtual-key codes;
    /// InputSource keeps its default enum value.
    /// </summary>
    public static BindingProfile DefaultApex()
    {
        var p = new BindingProfile { Name = "Apex" };

        p.Set(PadButton.A, InputCode.Key(0x20));              // Space          → A
        p.Set(PadButton.B, InputCode.Key(0x43));              // C              → B
        p.Set(PadButton.X, InputCode.Key(0x45));              // E              → X
        p.Set(PadButton.Y, InputCode.Scroll(WheelDir.Up));    // Mouse wheel up → Y
        p.Set(PadButton.LB, InputCode.Key(0x51));             // Q              → LB
        p.Set(PadButton.RB, InputCode.Btn(MouseBtn.Middle));  // Mouse 3 (MMB)  → RB
        p.Set(PadButton.LStickClick, InputCode.Key(0xA0));    // Left Shift     → LS click
        p.Set(PadButton.RStickClick, InputCode.Key(0x56));    // V              → RS click
        p.Set(PadButton.DLeft, InputCode.Key(0x34));          // 4              → D-Left
        p.Set(PadButton.DUp, InputCode.Key(0x42));            // B              → D-Up
        p.Set(PadButton.DRight, InputCode.Key(0x47));         // G              → D-Right
        p.Set(PadButton.DDown, InputCode.Key(0x54));          // T              → D-Down
        p.Set(PadButton.Start, InputCode.Key(0x1B));          // Esc            → Start
        p.Set(PadButton.Back, InputCode.Key(0x09));           // Tab            → Back

        return p;
    }

    /// <summary>
    /// "Apex Aggressive" preset. Same button layout as <see cref="DefaultApex"/>, with the
    /// <see cref="FiringAimFeelEnabled"/> overlay switched on, tighter firing aim values and
    /// a stick-pulse macro on RMB.
    /// </summary>
    public static BindingProfile AggressiveApex()
    {
        // Starting from the base preset keeps the button bindings and base aim values identical,
        // so only the firing overlay and the macro differ.
        var p = DefaultApex();
        p.Name = "Apex Aggressive";
        p.FiringAimFeelEnabled = true;
        p.FiringSensitivity = 0.022f;
        p.FiringDecay = 0.35f;
        p.FiringAntiDeadzone = 0.1f;
        p.FiringSmoothing = 0.3f;
        p.FiringResponseCurve = 1.6f;
        // The template is built on each call and only then given a right-mouse trigger, so every
        // returned profile owns its own macro instance.
        var burst = MacroTemplates.StickPulse();
        burst.Trigger = InputCode.Btn(MouseBtn.Right);
        p.Macros.Add(burst);
        return p;
    }

    /// <summary>
    /// Passthrough profile for controller users. Every <see cref="PadButton"/> maps to the
    /// <see cref="PhysInput"/> that physically fires the matching Xbox button — no remap,
    /// no chord, no macro.
    /// </summary>
    public static BindingProfile DefaultControllerPassthrough()
    {
        // The enum is named with its namespace because inside this class the bare name InputSource
        // refers to the property of the same name.
        var p = new BindingProfile { Name = "Controller", InputSource = QuateFen.InputSource.Controller };

        // 1:1 button mapping.
        p.Set(PadButton.A,            InputCode.Pad(PhysInput.A));
        p.Set(PadButton.B,            InputCode.Pad(PhysInput.B));
        p.Set(PadButton.X,            InputCode.Pad(PhysInput.X));
        p.Set(PadButton.Y,            InputCode.Pad(PhysInput.Y));
        p.Set(PadButton.LB,           InputCode.Pad(PhysInput.LB));
        p.Set(PadButton.RB,           InputCode.Pad(PhysInput.RB));
        p.Set(PadButton.LStickClick,  InputCode.Pad(PhysInput.LStickClick));
        p.Set(PadButton.RStickClick,  InputCode.Pad(PhysInput.RStickClick));
        p.Set(PadButton.DUp,          InputCode.Pad(PhysInput.DUp));
        p.Set(PadButton.DDown,        InputCode.Pad(PhysInput.DDown));
        p.Set(PadButton.DLeft,        InputCode.Pad(PhysInput.DLeft));
        p.Set(PadButton.DRight,       InputCode.Pad(PhysInput.DRight));
        p.Set(PadButton.Start,        InputCode.Pad(PhysInput.Start));
        p.Set(PadButton.Back,         InputCode.Pad(PhysInput.Back));

        return p;
    }
}

/// Persists profiles to %AppData%\QuateFen\profiles.json.
/// First run creates the Apex profile.
public sealed class BindingProfileStore
{
    /// <summary>
    /// Per-user roaming application-data folder, used only when the constructor receives no
    /// directory.
    /// </summary>
    private static readonly string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuateFen");
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = true };

    private readonly string _dir;
    private readonly string _filePath;
    private readonly string _tempPath;

    /// <summary>
    /// Passing a directory keeps the file somewhere else; no folder is created until Save runs.
    /// </summary>
    public BindingProfileStore(string? dir = null)
    {
        _dir = dir ?? DefaultDir;
        _filePath = Path.Combine(_dir, "profiles.json");
        // The temp file sits next to the target, so the final move stays within one folder.
        _tempPath = _filePath + ".tmp";
    }

    /// <summary>
    /// Returns the stored state when the file parses and holds at least one profile; otherwise it
    /// builds a state with only the Apex preset, marks it active and writes it at once, replacing
    /// whatever file was there.
    /// </summary>
    public State Load()
    {
        if (File.Exists(_filePath))
        {
            // Any read or parse exception, including malformed JSON, is swallowed and handled like
            // a missing file.
            try
            {
                var loaded = JsonSerializer.Deserialize<State>(File.ReadAllText(_filePath));
                // A null result, such as a file holding only the JSON literal null, or an empty
                // Profiles list fails this pattern and also falls through; ActiveName is returned
                // as stored.
                if (loaded is { Profiles.Count: > 0 }) return loaded;
            }
            catch { /* fall through to fresh state */ }
        }
        var s = new State { Profiles = { BindingProfile.DefaultApex() } };
        // ActiveName is matched against profile names, so it is copied from the preset's Name
        // rather than typed again.
        s.ActiveName = s.Profiles[0].Name;
        // Saving right away means the next start finds a valid file; an exception from writing is
        // not caught here and leaves Load.
        Save(s);
        return s;
    }

    // Atomic write: write to a sibling .tmp then File.Move(overwrite:true) so a reader
    // never sees a half-written file.
    public void Save(State state)
    {
        // CreateDirectory does nothing when the folder already exists, so first and later saves
        // take the same path.
        Directory.CreateDirectory(_dir);
        // Save writes indented JSON while Load reads with default options; property names still
        // match because neither sets a naming policy.
        File.WriteAllText(_tempPath, JsonSerializer.Serialize(state, Options));
        // If serialization or the write throws, profiles.json keeps its previous contents, and a
        // leftover .tmp is overwritten on the next save.
        File.Move(_tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Root JSON object holding every profile plus the Name of the active one; ActiveName is an
    /// empty string until set.
    /// </summary>
    public sealed class State
    {
        public string ActiveName { get; set; } = "";
        public List<BindingProfile> Profiles { get; set; } = new();
    }
}
