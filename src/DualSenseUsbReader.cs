/*
 * Reads a DualSense controller connected by USB: Start opens its HID device-interface path and a
 * thread of its own reads input reports with ReadFile and parses each into a snapshot. Parse holds
 * the report layout. When the read fails (the pad was unplugged) the reader reports a disconnected
 * pad and stops. Dispose cancels the pending read and closes the device, if Start opened it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace QuateFen;

public sealed class DualSenseUsbReader : IPhysicalControllerReader
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_READ_WRITE = 0x00000003;
    private const uint OPEN_EXISTING = 3;
    /// <summary>The USB input report is 64 bytes, report id first.</summary>
    private const int ReportLength = 64;

    private readonly string? _devicePath;
    private readonly Lock _gate = new();
    private PhysControllerSnapshot _current;
    private SafeFileHandle? _handle;
    private Thread? _thread;

    /// <summary>A null path reads the first DualSense the enumerator finds.</summary>
    public DualSenseUsbReader(string? devicePath) => _devicePath = devicePath;

    public PhysControllerSnapshot Current { get { lock (_gate) return _current; } }

    public void Start()
    {
        string? path = _devicePath ?? PhysicalControllerEnumerator.List().FirstOrDefault(p => p.Kind == ControllerDeviceKind.Hid)?.DeviceId;
        if (path is null) return;
        _handle = CreateFile(path, GENERIC_READ, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (_handle.IsInvalid) return;
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "DualSenseReader" };
        _thread.Start();
    }

    private void ReadLoop()
    {
        var report = new byte[ReportLength];
        while (ReadFile(_handle!, report, ReportLength, out int read, IntPtr.Zero))
        {
            var s = Parse(report.AsSpan(0, read));
            lock (_gate) _current = s;
        }
        lock (_gate) _current = PhysControllerSnapshot.Disconnected;
    }

    /// <summary>The d-pad hat: 0 = up, then clockwise in eighths; 8 = released.</summary>
    private static readonly PhysInput[][] Hat =
    [
        [PhysInput.DUp], [PhysInput.DUp, PhysInput.DRight], [PhysInput.DRight], [PhysInput.DDown, PhysInput.DRight],
        [PhysInput.DDown], [PhysInput.DDown, PhysInput.DLeft], [PhysInput.DLeft], [PhysInput.DUp, PhysInput.DLeft],
    ];

    /// <summary>The button bits of bytes 8..10, each with its Xbox-position input (Cross = A, Circle = B, …).</summary>
    private static readonly (int Byte, int Mask, PhysInput Input)[] ButtonBits =
    [
        (8, 0x10, PhysInput.X), (8, 0x20, PhysInput.A), (8, 0x40, PhysInput.B), (8, 0x80, PhysInput.Y),
        (9, 0x01, PhysInput.LB), (9, 0x02, PhysInput.RB), (9, 0x10, PhysInput.Back), (9, 0x20, PhysInput.Start),
        (9, 0x40, PhysInput.LStickClick), (9, 0x80, PhysInput.RStickClick), (10, 0x01, PhysInput.Guide),
    ];

    /// <summary>
    /// Parses a USB input report (id 0x01): bytes 1..4 are the sticks (0..255, centre 128, Y down),
    /// 5 and 6 the triggers, 8 the hat in its low nibble and the face buttons, 9 the shoulders,
    /// Create, Options and stick clicks, 10 the PS button. Any other report reads as disconnected.
    /// </summary>
    public static PhysControllerSnapshot Parse(ReadOnlySpan<byte> r)
    {
        if (r.Length < 11 || r[0] != 0x01) return PhysControllerSnapshot.Disconnected;
        uint buttons = 0;
        if ((r[8] & 0x0F) < 8) foreach (var d in Hat[r[8] & 0x0F]) buttons |= PhysControllerSnapshot.Bit(d);
        foreach (var (b, mask, input) in ButtonBits) if ((r[b] & mask) != 0) buttons |= PhysControllerSnapshot.Bit(input);
        return new(Axis(r[1]), -Axis(r[2]), Axis(r[3]), -Axis(r[4]), r[5] / 255f, r[6] / 255f, buttons);
    }

    private static float Axis(byte v) => Math.Clamp((v - 128) / 127f, -1f, 1f);

    public void Dispose()
    {
        if (_handle is null) return;
        CancelIoEx(_handle, IntPtr.Zero);
        _thread?.Join(500);
        _handle.Dispose();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle file, byte[] buffer, int toRead, out int read, IntPtr overlapped);
    [DllImport("kernel32.dll")] private static extern bool CancelIoEx(SafeFileHandle file, IntPtr overlapped);
}
