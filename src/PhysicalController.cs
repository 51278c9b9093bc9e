/*
 * Reading a physical controller: one immutable snapshot of its sticks, triggers and buttons, the
 * reader interface the engine polls, the XInput reader, and the list of connected pads for the
 * window's picker (XInput slots that answer, and DualSense USB interfaces found through SetupAPI).
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Nefarius.Utilities.DeviceManagement.PnP;

namespace QuateFen;

/// <summary>
/// One sample of a physical controller. Sticks are -1..1 with up positive, triggers 0..1, and
/// Buttons holds one bit per PhysInput (see Bit). The default value is a disconnected pad: centred,
/// released.
/// </summary>
public readonly record struct PhysControllerSnapshot(float Lx, float Ly, float Rx, float Ry, float Lt, float Rt, uint Buttons)
{
    /// <summary>How far a trigger or stick must travel to read as a press.</summary>
    private const float Threshold = 0.5f;

    public static PhysControllerSnapshot Disconnected => default;

    internal static uint Bit(PhysInput p) => 1u << (int)p;

    /// <summary>Buttons read their bit; triggers and stick directions read as down past the threshold.</summary>
    public bool IsDown(PhysInput p) => p switch
    {
        PhysInput.LT => Lt > Threshold,
        PhysInput.RT => Rt > Threshold,
        PhysInput.LStickUp => Ly > Threshold,
        PhysInput.LStickDown => Ly < -Threshold,
        PhysInput.LStickLeft => Lx < -Threshold,
        PhysInput.LStickRight => Lx > Threshold,
        PhysInput.RStickUp => Ry > Threshold,
        PhysInput.RStickDown => Ry < -Threshold,
        PhysInput.RStickLeft => Rx < -Threshold,
        PhysInput.RStickRight => Rx > Threshold,
        _ => (Buttons & Bit(p)) != 0,
    };
}

/// <summary>A source of controller samples: Start begins reading, Current is the latest sample.</summary>
public interface IPhysicalControllerReader : IDisposable
{
    PhysControllerSnapshot Current { get; }
    void Start();
}

/// <summary>Polls one XInput slot about once a millisecond on a thread of its own.</summary>
public sealed class XInputControllerReader : IPhysicalControllerReader
{
    private readonly Lock _gate = new();
    private PhysControllerSnapshot _current;
    private volatile bool _running;
    private Thread? _thread;

    /// <summary>The XInput slot, 0..3.</summary>
    public int UserIndex { get; set; }

    public PhysControllerSnapshot Current { get { lock (_gate) return _current; } }

    public void Start()
    {
        _running = true;
        _thread = new Thread(() =>
        {
            while (_running)
            {
                var s = XInputGetState((uint)UserIndex, out var state) == 0 ? FromGamepad(state) : PhysControllerSnapshot.Disconnected;
                lock (_gate) _current = s;
                Thread.Sleep(1);
            }
        }) { IsBackground = true, Name = "XInputReader" };
        _thread.Start();
    }

    /// <summary>XInput's wButtons bits, in the order of PhysInput's buttons.</summary>
    private static readonly (ushort Mask, PhysInput Input)[] ButtonBits =
    [
        (0x1000, PhysInput.A), (0x2000, PhysInput.B), (0x4000, PhysInput.X), (0x8000, PhysInput.Y),
        (0x0100, PhysInput.LB), (0x0200, PhysInput.RB), (0x0040, PhysInput.LStickClick), (0x0080, PhysInput.RStickClick),
        (0x0001, PhysInput.DUp), (0x0002, PhysInput.DDown), (0x0004, PhysInput.DLeft), (0x0008, PhysInput.DRight),
        (0x0010, PhysInput.Start), (0x0020, PhysInput.Back),
    ];

    private static PhysControllerSnapshot FromGamepad(XINPUT_STATE s)
    {
        uint buttons = 0;
        foreach (var (mask, input) in ButtonBits) if ((s.Buttons & mask) != 0) buttons |= PhysControllerSnapshot.Bit(input);
        return new(Axis(s.ThumbLX), Axis(s.ThumbLY), Axis(s.ThumbRX), Axis(s.ThumbRY), s.LeftTrigger / 255f, s.RightTrigger / 255f, buttons);
    }

    /// <summary>XInput thumbs are -32768..32767 with up positive already.</summary>
    private static float Axis(short v) => Math.Max(-1f, v / 32767f);

    public void Dispose()
    {
        _running = false;
        _thread?.Join(500);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct XINPUT_STATE
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    /// <summary>Returns 0 (ERROR_SUCCESS) when a pad answers on the slot.</summary>
    [DllImport("xinput1_4.dll")] internal static extern uint XInputGetState(uint userIndex, out XINPUT_STATE state);
}

/// <summary>One entry of the controller picker. DeviceId is the XInput slot as text, or the HID device-interface path.</summary>
public sealed record PhysicalControllerInfo(ControllerDeviceKind Kind, string DeviceId, string DisplayName);

/// <summary>Lists the physical controllers the engine can read.</summary>
public static class PhysicalControllerEnumerator
{
    public static IReadOnlyList<PhysicalControllerInfo> List()
    {
        var list = new List<PhysicalControllerInfo>();
        for (uint i = 0; i < 4; i++)
            if (XInputControllerReader.XInputGetState(i, out _) == 0)
                list.Add(new(ControllerDeviceKind.XInput, i.ToString(), $"XInput controller (slot {i + 1})"));
        // Every present HID interface, one by one, keeping the DualSense on USB (054C:0CE6, or 0DF2
        // for the Edge); over Bluetooth the instance id names the vendor differently and the report
        // layout differs.
        for (int n = 0; Devcon.FindByInterfaceGuid(DeviceInterfaceIds.HidDevice, out var path, out var instanceId, n); n++)
        {
            var id = instanceId.ToUpperInvariant();
            if (!id.Contains("VID_054C")) continue;
            if (id.Contains("PID_0CE6")) list.Add(new(ControllerDeviceKind.Hid, path, "DualSense (USB)"));
            else if (id.Contains("PID_0DF2")) list.Add(new(ControllerDeviceKind.Hid, path, "DualSense Edge (USB)"));
        }
        return list;
    }
}
