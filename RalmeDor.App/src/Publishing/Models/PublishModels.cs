/*
 * Publishing platforms, connection health states and where a recommendation comes from.
 */
using RalmeDor.App.Publishing.Scheduling.Models;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Publishing.Models;

public enum PublishPlatform
{
    YouTube,
    TikTok
}

public enum ConnectionHealthState
{
    Disconnected,
    Connected,
    Expired,
    Invalid,
    Error
}

public enum RecommendationSource
{
    Heuristic,
    ChannelBased
}
