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
/// What the connector tests share: a fresh data folder with its local licence trial, FFmpeg and
/// FFprobe as one small script that answers the version check and the probes and writes the
/// arguments it was started with, and the output folder and fps settings (restored afterwards).
/// </summary>
internal sealed class ConnectorTestHost : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("ralmedor-connector-").FullName;
    public string ArgsFile { get; }
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly (string, string, string, int) _settings;

    public ConnectorTestHost()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        LicenseService.Instance.Initialize();

        var tools = Directory.CreateDirectory(Path.Combine(Root, "tools")).FullName;
        ArgsFile = Path.Combine(tools, "ffmpeg.args");
        var script =
            "#!/bin/sh\n" +
            "case \"$*\" in\n" +
            "  -version) echo 'ffmpeg version test'; exit 0;;\n" +
            "  *'-select_streams v:0'*) printf '1080\\n1920\\n30/1\\n4.0\\n'; exit 0;;\n" +
            "  *'-select_streams a:0'*) printf '11.5\\n2\\n48000\\n'; exit 0;;\n" +
            "esac\n" +
            $"for a in \"$@\"; do printf '%s\\n' \"$a\"; done > '{ArgsFile}'\n";
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var path = Path.Combine(tools, tool);
            File.WriteAllText(path, script);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var settings = SettingsService.Current;
        _settings = (settings.FfmpegPath, settings.FfprobePath, settings.OutputFolder, settings.Fps);
        settings.FfmpegPath = Path.Combine(tools, "ffmpeg");
        settings.FfprobePath = Path.Combine(tools, "ffprobe");
        settings.OutputFolder = Path.Combine(Root, "out");
        settings.Fps = 0;
        FfmpegHelper.ResetCachedStatus();
    }

    public void Dispose()
    {
        var settings = SettingsService.Current;
        (settings.FfmpegPath, settings.FfprobePath, settings.OutputFolder, settings.Fps) = _settings;
        FfmpegHelper.ResetCachedStatus();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        try { Directory.Delete(Root, true); } catch { }
    }

    public string Touch(string name)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
        return path;
    }

    public static RenderJob BuildJob(ObdemexCardData card)
    {
        var method = typeof(AppRenderEngineConnector).GetMethod("BuildJobFromCard", BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            return (RenderJob)method.Invoke(AppRenderEngineConnector.Instance, new object[] { card })!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }
}
