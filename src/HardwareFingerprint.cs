/*
 * A stable per-machine string: a SHA-256 hash of the Windows MachineGuid, or of the machine name
 * where the registry can't be read.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuateFen;

public static class HardwareFingerprint
{
    public static string Get()
    {
        string? id = null;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = key?.GetValue("MachineGuid") as string;
        }
        catch { }
        if (string.IsNullOrEmpty(id)) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];
    }
}
