/*
 * App-wide settings (not per profile) and their store, %AppData%\QuateFen\settings.json, written
 * through a sibling .tmp file like the profiles. A missing or unreadable file loads as defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace QuateFen;

public sealed record AppSettings
{
    public int TickRateHz { get; init; } = 1000;
    public bool PlayToggleSound { get; init; }
    public bool SendCrashReports { get; init; }
    /// The update version the user chose to skip; null = none.
    public string? SkippedUpdateVersion { get; init; }
    /// VK of the toggle hotkey (0x77 = F8); 0 = none.
    public uint ToggleKey { get; init; } = 0x77;
    public bool TuningHotkeysEnabled { get; init; }
    /// One Increase and one Decrease entry for each aim-feel target, unbound (Vk 0) at first.
    public List<TuningHotkey> TuningHotkeys { get; init; } = DefaultTuningHotkeys();
    public ControllerDeviceKind ControllerDeviceKind { get; init; }
    public string? ControllerDeviceId { get; init; }

    private static List<TuningHotkey> DefaultTuningHotkeys()
    {
        var list = new List<TuningHotkey>();
        foreach (var target in new[] { TuningTarget.Sensitivity, TuningTarget.Decay, TuningTarget.Smoothing, TuningTarget.AntiDeadzone })
        {
            list.Add(new TuningHotkey { Target = target, Direction = TuningDirection.Increase });
            list.Add(new TuningHotkey { Target = target, Direction = TuningDirection.Decrease });
        }
        return list;
    }
}

public sealed class AppSettingsStore
{
    private static readonly string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuateFen");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly string _filePath;
    private readonly string _tempPath;

    public AppSettingsStore(string? dir = null)
    {
        _dir = dir ?? DefaultDir;
        _filePath = Path.Combine(_dir, "settings.json");
        _tempPath = _filePath + ".tmp";
    }

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_filePath) && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath)) is { } s)
                return s;
        }
        catch { /* fall back to defaults */ }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(_tempPath, JsonSerializer.Serialize(settings, Options));
        File.Move(_tempPath, _filePath, overwrite: true);
    }
}
