/*
 * Resolves source references singly or in batches; SourceErrorCode puts None last at 7, so an
 * unset error code reads as InvalidRef (0).
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.Core.Media.Sources;

public enum SourceErrorCode
{
    InvalidRef,
    DownloadFailed,
    CacheCorrupt,
    ProbeFailed,
    UnsupportedFormat,
    Cancelled,
    NotImplemented,
    None
}

public enum SourceRefKind
{
    LocalFile,
    Url
}

public interface ISourceProvider
{
    Task<ResolvedSource> ResolveAsync(SourceRef source, CancellationToken ct);
    Task<IReadOnlyList<ResolvedSource>> ResolveBatchAsync(IEnumerable<SourceRef> sources, CancellationToken ct);
}
