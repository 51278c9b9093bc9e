/*
 * Reads relative mouse movement through Windows raw input, which still arrives while the mouse hook
 * swallows the input. Start creates a message-only window on a thread of its own and registers it
 * for mouse input even when the program is in the background; the WM_INPUT messages add to running
 * sums that ConsumeDeltas takes. Dispose unregisters and destroys the window only if Start made it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuateFen;

public sealed class RawMouseInput : IDisposable
{
    private const uint WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private static readonly IntPtr HWND_MESSAGE = new(-3);
    /// <summary>RAWINPUTHEADER: two DWORDs and two handles.</summary>
    private static readonly int HeaderSize = 8 + 2 * IntPtr.Size;

    private readonly byte[] _buffer = new byte[64];
    private int _dx, _dyUp;
    private MessageThread? _thread;

    public void Start() => _thread = new MessageThread("RawMouseInput", CreateSink, DestroySink, OnMessage);

    /// <summary>Movement in mouse counts since the last call; dyUp is positive when the mouse moves up.</summary>
    public (int Dx, int DyUp) ConsumeDeltas() => (Interlocked.Exchange(ref _dx, 0), Interlocked.Exchange(ref _dyUp, 0));

    private static IntPtr CreateSink()
    {
        IntPtr hwnd = CreateWindowEx(0, "STATIC", "", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // Usage page 1, usage 2: generic desktop mouse.
        Register(new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x02, Flags = RIDEV_INPUTSINK, Target = hwnd });
        return hwnd;
    }

    private static void DestroySink(IntPtr hwnd)
    {
        Register(new RAWINPUTDEVICE { UsagePage = 0x01, Usage = 0x02, Flags = RIDEV_REMOVE });
        DestroyWindow(hwnd);
    }

    private static void Register(RAWINPUTDEVICE device) =>
        RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());

    private void OnMessage(uint message, IntPtr lParam)
    {
        if (message != WM_INPUT) return;
        uint size = (uint)_buffer.Length;
        if (GetRawInputData(lParam, RID_INPUT, _buffer, ref size, (uint)HeaderSize) == uint.MaxValue) return;
        // RAWMOUSE after the header: usFlags, the button fields, then lLastX and lLastY (Y down).
        // Bit 0 of usFlags marks absolute positions (tablets, remote sessions), which are not movement.
        if ((_buffer[HeaderSize] & 1) != 0) return;
        Interlocked.Add(ref _dx, BitConverter.ToInt32(_buffer, HeaderSize + 12));
        Interlocked.Add(ref _dyUp, -BitConverter.ToInt32(_buffer, HeaderSize + 16));
    }

    public void Dispose() => _thread?.Stop();

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(IntPtr rawInput, uint command, byte[] data, ref uint size, uint headerSize);
}
