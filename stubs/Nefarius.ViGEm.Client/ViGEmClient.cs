/*
 * Stand-in for Nefarius.ViGEm.Client's ViGEmClient, the connection to the ViGEmBus driver, which is
 * not served here. It creates in-memory Xbox 360 targets; no device reaches the system.
 */
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client;

public sealed class ViGEmClient : IDisposable
{
    public IXbox360Controller CreateXbox360Controller() => new Xbox360Controller();

    public void Dispose() { }
}
