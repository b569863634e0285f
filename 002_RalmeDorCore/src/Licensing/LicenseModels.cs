using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Runtime;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.Licensing
{
    /// <summary>
    /// Each feature is a single bit, so combine them with | and test with HasFlag or &amp;. A new
    /// feature needs the next unused bit, which is 1 &lt;&lt; 3 = 8.
    /// </summary>
    [Flags]
    public enum LicenseFeatures
    {
        None = 0,
        Render = 1 << 0, // 1
        Export = 1 << 1, // 2
        Tts    = 1 << 2  // 4
    }

    /// <summary>
    /// None is 0, so an unset status means no license, not a failure.
    /// </summary>
    public enum LicenseStatus
    {
        None,
        Trial,
        Active,
        Grace,
        Expired,
        ClockTamperSuspected,
        InvalidToken,
        StorageError
    }
}
