using System;

namespace RalmeDor.Core.Licensing;

/// <summary>
/// Payload of a signed license token. Member names match the token's JSON fields. A null
/// validUntilUtc is a lifetime license; graceMinutes of zero or less means the default grace.
/// features holds LicenseFeatures bits.
/// </summary>
public sealed class LicenseToken
{
    public DateTime validFromUtc { get; set; }
    public DateTime? validUntilUtc { get; set; }
    public int graceMinutes { get; set; }
    public int features { get; set; }
}
