using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RalmeDor.Core.Licensing;

/// <summary>
/// Soft machine fingerprint: a SHA-256 hex hash of stable machine traits (name, processor count,
/// architecture, system drive). It changes when the trial state is copied to another machine.
/// </summary>
public static class MachineFingerprint
{
    public static string ComputeHash()
    {
        var raw = string.Join("|",
            Environment.MachineName,
            Environment.ProcessorCount.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
