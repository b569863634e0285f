/*
 * Builds a debug folder for one beat render and creates it on disk. The logs root comes from the
 * saved settings if set. Otherwise it is a logs folder inside the nearest ancestor folder named
 * RalmeDor.App, or else a logs folder beside the program. Below that root, the path is
 * beat-render, then the card id, then a cleaned variant, start and duration name.
 */
using System;
using System.IO;
using System.Linq;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.BeatMusic.RenderSafety
{
    internal static class BeatMusicDebugPathResolver
    {
        public static string ResolveDebugFolder(
            Guid cardId,
            string variantName,
            double segmentStartSeconds,
            double durationSeconds)
        {
            string appLogsFolder = ResolveObvovoAppLogsFolder();

            string safeVariant = MakeSafeName(
                string.IsNullOrWhiteSpace(variantName)
                    ? "Variant"
                    : variantName);

            // Worked example: variant "Drop A", start 12.5 and duration 30 give
            // "Drop_A_12.500_30.000". The decimal separator then becomes '_', so the folder is
            // "Drop_A_12_500_30_000".
            string safeSegment = MakeSafeName(
                $"{safeVariant}_{segmentStartSeconds:0.000}_{durationSeconds:0.000}");

            // The "N" format writes the Guid as 32 hex digits with no hyphens.
            string folder = Path.Combine(
                appLogsFolder,
                "beat-render",
                cardId.ToString("N"),
                safeSegment);

            // Creating a folder that already exists does nothing, so the same inputs always return
            // the same existing folder.
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string ResolveDebugFolder(BeatMusicRenderPackage package)
        {
            return ResolveDebugFolder(
                package.CardId,
                package.VariantName,
                package.MusicSegmentStartSeconds,
                package.TargetDurationSeconds);
        }

        private static string ResolveObvovoAppLogsFolder()
        {
            // 1순위: 사용자가 Settings에서 저장해 둔 숏메이커 앱 전용 로그 폴더.
            // 예: D:\...\RalmeDor.App\logs
            string? settingsLogsFolder = SettingsService.Current?.LogsFolder;

            if (!string.IsNullOrWhiteSpace(settingsLogsFolder))
            {
                // A relative settings path is resolved against the current working directory.
                string fullPath = Path.GetFullPath(settingsLogsFolder);
                Directory.CreateDirectory(fullPath);
                return fullPath;
            }

            // 2순위: 개발 실행 중에 위로 올라가며 RalmeDor.App 프로젝트 폴더를 찾는다.
            DirectoryInfo? current = new DirectoryInfo(AppContext.BaseDirectory);

            // This walks up from the program folder. The nearest ancestor named RalmeDor.App,
            // in any letter case, wins.
            while (current != null)
            {
                if (string.Equals(
                    current.Name,
                    "RalmeDor.App",
                    StringComparison.OrdinalIgnoreCase))
                {
                    string fullPath = Path.Combine(current.FullName, "logs");
                    Directory.CreateDirectory(fullPath);
                    return fullPath;
                }

                current = current.Parent;
            }

            // 3순위: 마지막 안전 장치. 현재 앱 실행 폴더 안 logs.
            string fallback = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        private static string MakeSafeName(string value)
        {
            // Every character that is not a letter or digit, including '.', '-' and spaces,
            // becomes '_'. Underscores at either end are then removed.
            string safe = new string(value
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')
                .ToArray())
                .Trim('_');

            // An input made only of symbols ends up empty, so the name "beat" is used instead.
            return string.IsNullOrWhiteSpace(safe)
                ? "beat"
                : safe;
        }
    }
}
