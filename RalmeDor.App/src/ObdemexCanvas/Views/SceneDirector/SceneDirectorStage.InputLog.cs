using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage
{
    private string StageLogCardId => _sessionController?.SessionState.ActiveCardId ?? "<none>";

    private void LogStageInputDebug(string tag, string key, string template, params object?[] values)
    {
        SceneDirectorLogGate.Debug(Log, tag, key, StageInputLogWindow, template, values);
    }

    private void LogStageInputInfo(string tag, string key, string template, params object?[] values)
    {
        SceneDirectorLogGate.Information(Log, tag, key, StageInputLogWindow, template, values);
    }

    private void LogStageInputWarning(string tag, string key, string template, params object?[] values)
    {
        // Warnings pass StageInputBlockLogWindow, while debug and information messages pass
        // StageInputLogWindow.
        SceneDirectorLogGate.Warning(Log, tag, key, StageInputBlockLogWindow, template, values);
    }
}
