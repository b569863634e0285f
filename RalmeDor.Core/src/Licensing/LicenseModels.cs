using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.Licensing
{
    /// <summary>
    /// Each feature is a single bit, so combine them with | and test with HasFlag or &amp;. A new
    /// feature needs the next unused bit, which is 1 &lt;&lt; 10 = 1024.
    /// </summary>
    [Flags]
    public enum LicenseFeatures
    {
        None = 0,
        Render = 1 << 0, // 1
        Export = 1 << 1, // 2
        Tts    = 1 << 2, // 4
        SceneDirector = 1 << 3, // 8
        BaseMotionBuilder = 1 << 4, // 16
        RankingBatch = 1 << 5, // 32
        RenderCard = 1 << 6, // 64
        Upload = 1 << 7, // 128
        YouTubeUpload = 1 << 8, // 256
        PostTiming = 1 << 9 // 512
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
