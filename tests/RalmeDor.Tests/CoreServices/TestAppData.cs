using System.Runtime.CompilerServices;

namespace RalmeDor.Tests.CoreServices;

/// <summary>
/// Points the per-user data folder (LocalApplicationData, which is XDG_DATA_HOME on Linux) at a
/// temporary folder before any test touches the settings, caches or stores.
/// </summary>
internal static class TestAppData
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "ralmedor-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // SettingsService fixes its folder once, when the type is first used: fix it here, before
        // a test that points the data folder elsewhere for a while can be the first user.
        RuntimeHelpers.RunClassConstructor(typeof(RalmeDor.Core.Services.SettingsService).TypeHandle);
    }
}
