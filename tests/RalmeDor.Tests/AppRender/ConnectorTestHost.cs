using System.Reflection;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.AppRender;

/// <summary>
/// What the connector tests share: a fresh data folder with its local licence trial, the output
/// folder and fps settings (restored afterwards), and FFmpeg and FFprobe: the installed ones, or
/// for a test that asks for them, one small script that answers the version check and writes the
/// arguments it was started with.
/// </summary>
internal sealed class ConnectorTestHost : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("ralmedor-connector-").FullName;
    public string ArgsFile { get; }
    /// <summary>
    /// Read when the host is built and put back in Dispose; if it was unset this is null, and
    /// setting null removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly (string, string, string, int) _settings;

    public ConnectorTestHost(bool scriptedTools = false)
    {
        // Set before Initialize so the licence trial it sets up is kept under Root, not in the
        // user's real data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        LicenseService.Instance.Initialize();

        var tools = Directory.CreateDirectory(Path.Combine(Root, "tools")).FullName;
        // Set even without scripted tools; only the script writes this file.
        ArgsFile = Path.Combine(tools, "ffmpeg.args");
        if (scriptedTools)
            WriteScriptedTools(tools);

        var settings = SettingsService.Current;
        _settings = (settings.FfmpegPath, settings.FfprobePath, settings.OutputFolder, settings.Fps);
        settings.FfmpegPath = scriptedTools ? Path.Combine(tools, "ffmpeg") : "/usr/bin/ffmpeg";
        settings.FfprobePath = scriptedTools ? Path.Combine(tools, "ffprobe") : "/usr/bin/ffprobe";
        settings.OutputFolder = Path.Combine(Root, "out");
        settings.Fps = 0;
        // Drops any status cached for the previous tool paths, so the next check runs the tools
        // set above. Dispose does the same after restoring them.
        FfmpegHelper.ResetCachedStatus();
    }

    private void WriteScriptedTools(string tools)
    {
        // Only a call whose whole argument list is -version answers as a version check. Any other
        // call writes each argument on its own line and overwrites ArgsFile. Both tools share this
        // script, so the file holds the last call of either.
        var script =
            "#!/bin/sh\n" +
            "case \"$*\" in\n" +
            "  -version) echo 'ffmpeg version test'; exit 0;;\n" +
            "esac\n" +
            $"for a in \"$@\"; do printf '%s\\n' \"$a\"; done > '{ArgsFile}'\n";
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var path = Path.Combine(tools, tool);
            File.WriteAllText(path, script);
            // SetUnixFileMode is Unix only; on Windows it throws, so scripted hosts need a Unix
            // runner.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    public void Dispose()
    {
        var settings = SettingsService.Current;
        (settings.FfmpegPath, settings.FfprobePath, settings.OutputFolder, settings.Fps) = _settings;
        FfmpegHelper.ResetCachedStatus();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // A failed delete is ignored so cleanup never fails the test.
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>Writes a file made by the installed FFmpeg from a lavfi source.</summary>
    public string MakeMedia(string name, string lavfiSource)
    {
        var path = Path.Combine(Root, name);
        using var ffmpeg = System.Diagnostics.Process.Start("/usr/bin/ffmpeg",
            new[] { "-y", "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", lavfiSource, path })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    /// <summary>The installed FFprobe's key=value lines for the entries asked of a file.</summary>
    public static string[] Probe(string path, string entries)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/ffprobe", new[] { "-v", "error", "-show_entries", entries, "-of", "default=noprint_wrappers=1", path })
        {
            RedirectStandardOutput = true
        };
        using var ffprobe = System.Diagnostics.Process.Start(psi)!;
        var output = ffprobe.StandardOutput.ReadToEnd();
        ffprobe.WaitForExit();
        // Blank lines are dropped and each line is trimmed, so a trailing newline or carriage
        // return adds no entry.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public string Touch(string name)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
        return path;
    }

    public static RenderJob BuildJob(ObdemexCardData card)
    {
        // Found by name at run time: renaming BuildJobFromCard gives a null here and a
        // NullReferenceException below, not a build error.
        var method = typeof(AppRenderEngineConnector).GetMethod("BuildJobFromCard", BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            return (RenderJob)method.Invoke(AppRenderEngineConnector.Instance, new object[] { card })!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrown so a test sees the connector's own exception type, not
            // TargetInvocationException.
            throw ex.InnerException;
        }
    }
}
