using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

public sealed partial class PublishPackExportService
{
    /// <summary>
    /// Exports the Post Kit and copies the thumbnail finisher's cover variants into its
    /// thumbnail_finisher folder; variants no longer on disk are skipped.
    /// </summary>
    public async Task<PublishPack> ExportWithThumbnailFinisherAsync(PublishDraft draft, IReadOnlyList<string> variantPaths, CancellationToken ct)
    {
        var pack = await ExportAsync(draft, ct).ConfigureAwait(false);
        var folder = Path.Combine(pack.RootPath, "thumbnail_finisher");
        foreach (var path in variantPaths)
        {
            if (File.Exists(path))
                await CopyAsync(path, Path.Combine(folder, Path.GetFileName(path)), ct).ConfigureAwait(false);
        }

        return pack;
    }
}
