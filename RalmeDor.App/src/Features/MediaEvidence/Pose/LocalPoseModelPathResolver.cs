using System.IO;

namespace RalmeDor.App.Features.MediaEvidence.Pose;

internal static class LocalPoseModelPathResolver
{
    public const string ModelRelativePath = @"Resources\Models\Pose\movenet_singlepose_lightning.onnx";

    /// <summary>
    /// Returns the first candidate file that exists, as a full path; when none exists, modelPath is
    /// empty and reason says what was expected.
    /// </summary>
    public static bool TryResolve(out string modelPath, out string reason)
    {
        foreach (string candidate in CandidatePaths())
        {
            if (!File.Exists(candidate))
                continue;

            modelPath = Path.GetFullPath(candidate);
            reason = string.Empty;
            return true;
        }

        modelPath = string.Empty;
        reason = "MoveNet pose model missing. Expected Resources\\Models\\Pose\\movenet_singlepose_lightning.onnx in app output or project resources.";
        return false;
    }

    private static System.Collections.Generic.IEnumerable<string> CandidatePaths()
    {
        string baseDirectory = AppContext.BaseDirectory ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(baseDirectory))
            yield return Path.Combine(baseDirectory, ModelRelativePath);

        // Probing the working directory and up to six of its ancestors (each with a
        // RalmeDor.App subfolder) lets the model be found when run from a project or build
        // folder rather than the app output.
        string current = Directory.GetCurrentDirectory();
        if (!string.IsNullOrWhiteSpace(current))
            yield return Path.Combine(current, ModelRelativePath);

        // The loop stops early once Parent is null at the drive root, so fewer than six candidates
        // may be yielded.
        DirectoryInfo? probe = new(current);
        for (int i = 0; i < 6 && probe is not null; i++)
        {
            yield return Path.Combine(probe.FullName, "RalmeDor.App", ModelRelativePath);
            probe = probe.Parent;
        }
    }
}
