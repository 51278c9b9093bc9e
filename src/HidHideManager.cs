/*
 * Hides a chosen physical controller from other processes through the HidHide driver, and later
 * removes only the entries this instance added. The control service is created on first use and
 * cached, including a failed attempt, so every method becomes a no-op or returns false when the
 * driver is missing. CloakByInterfacePath resolves a device-interface path to a PnP instance id,
 * allowlists this executable, adds the id to the block list and switches hiding on. Uncloak
 * removes the recorded ids and switches hiding off only when the block list ends up empty.
 */
using System.Collections.Generic;
using System.Linq;
using Nefarius.Drivers.HidHide;
using Nefarius.Utilities.DeviceManagement.PnP;

namespace QuateFen;

/// <summary>
/// Controller cloak around the HidHide driver. Wraps Nefarius' HidHideControlService with:
///
///   • a graceful "is HidHide installed?" check — when the driver isn't there we expose
///     IsAvailable=false and every Cloak call returns silently, so the tool still runs on
///     machines without HidHide (XInput games will simply see the real + virtual controllers);
///
///   • lazy construction — the service is only built on first use instead of at app startup;
///
///   • per-device cloak: CloakByInterfacePath resolves a device-interface path (from a chosen
///     physical-controller entry) to its devnode InstanceId and adds that.</summary>
public sealed class HidHideManager : System.IDisposable
{
    private HidHideControlService? _svcCached;
    /// <summary>
    /// Makes construction a single attempt: after a failure, Svc keeps returning null for the rest
    /// of this object's lifetime.
    /// </summary>
    private bool _svcTried;
    /// <summary>
    /// Every id that CloakByInterfacePath added to the block list in this session.
    /// </summary>
    private readonly List<string> _ourBlocked = new();

    /// <summary>Construct the service once, lazily. Returns null if construction fails.</summary>
    private HidHideControlService? Svc
    {
        get
        {
            if (_svcTried) return _svcCached;
            _svcTried = true;
            try { _svcCached = new HidHideControlService(); }
            catch { _svcCached = null; }
            return _svcCached;
        }
    }

    public bool IsAvailable
    {
        get
        {
            // Any exception from the service is reported as unavailable.
            try { return Svc?.IsInstalled ?? false; }
            catch { return false; }
        }
    }

    public void AllowlistThisApp()
    {
        try
        {
            var svc = Svc;
            var me = System.Environment.ProcessPath;
            if (svc is null || me is null) return;
            // The executable path is added only if it is not already listed, so repeated cloaks do
            // not duplicate it.
            if (!svc.ApplicationPaths.Contains(me))
                svc.AddApplicationPath(me);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Cloak the physical controller, identified by its device-interface path (from
    /// <see cref="PhysicalControllerEnumerator"/>). Best-effort — returns whether it cloaked.</summary>
    public bool CloakByInterfacePath(string interfacePath)
    {
        try
        {
            var svc = Svc;
            if (svc is null) return false;
            var instanceId = PnPDevice.GetInstanceIdFromInterfaceId(interfacePath);
            // A path that resolves to no instance id leaves the block list untouched and returns
            // false.
            if (string.IsNullOrEmpty(instanceId)) return false;

            // The executable is allowlisted before the device is blocked, so this process can keep
            // opening the hidden device.
            AllowlistThisApp();
            // An id that is already blocked (by the user, or by an earlier cloak) is not
            // recorded, so Uncloak leaves it in place.
            if (!svc.BlockedInstanceIds.Contains(instanceId))
            {
                svc.AddBlockedInstanceId(instanceId);
                _ourBlocked.Add(instanceId);
            }
            // Hiding is switched on after the id is added, so the block list takes effect.
            svc.IsActive = true;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Remove all cloaks this process added. We never touch other entries
    /// (e.g. the real Xbox One pad when the user has it cloaked manually) — we only
    /// uncloak what we added this session, so the user's preexisting cloaks survive.</summary>
    public void Uncloak()
    {
        try
        {
            var svc = Svc;
            // Without a service there is nothing to remove, so only the local record is cleared.
            if (svc is null) { _ourBlocked.Clear(); return; }
            foreach (var id in _ourBlocked)
            {
                // Each removal is attempted separately, so one failing id does not stop the
                // others.
                try { svc.RemoveBlockedInstanceId(id); } catch { }
            }
            _ourBlocked.Clear();
            // Don't flip IsActive=false unless the user had no other cloaks — that would
            // silently disable their preexisting block list.
            if (svc.BlockedInstanceIds.Count == 0)
                svc.IsActive = false;
        }
        catch { }
    }

    public void Dispose() => Uncloak();

    /// <summary>Remove any DualSense (054C:0CE6 / 054C:0DF2) cloaks left in the block list.</summary>
    public void ClearStaleDualSenseCloaks()
    {
        try
        {
            var svc = Svc;
            if (svc is null) return;
            // Iterates over a copy, because entries are removed from the live list inside the
            // loop.
            foreach (var id in svc.BlockedInstanceIds.ToList())
            {
                if (!IsDualSense(id)) continue;
                try { svc.RemoveBlockedInstanceId(id); } catch { }
            }
            if (svc.BlockedInstanceIds.Count == 0)
                try { svc.IsActive = false; } catch { }
        }
        catch { }
    }

    private static bool IsDualSense(string instanceId)
    {
        // Matching runs on the uppercased id, so case differences in the instance-id text do not
        // affect the result.
        var u = instanceId.ToUpperInvariant();
        return u.Contains("VID_054C") && (u.Contains("PID_0CE6") || u.Contains("PID_0DF2"));
    }
}
