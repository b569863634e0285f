using System.Text;
using RalmeDor.Core.Licensing;
using Xunit;

namespace RalmeDor.Tests.Licensing;

/// <summary>
/// Parallelization is off because the tests change the process-wide XDG_DATA_HOME; tests running in
/// parallel would read each other's folders.
/// </summary>
[CollectionDefinition("LocalAppData", DisableParallelization = true)]
public class LocalAppDataCollection { }

/// <summary>
/// Each test points the settings folder (LocalApplicationData, XDG_DATA_HOME on Linux) at a
/// temporary folder and starts a fresh service, as a new program start would.
/// </summary>
[Collection("LocalAppData")]
public class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so no licence state carries over between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous value is captured so Dispose can restore it for later tests.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly LicenseStore _store;

    public LicenseServiceTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        // The store is created only after the variable points at the temporary folder.
        _store = new LicenseStore();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Cleanup failures are ignored so a leftover file cannot fail a passing test.
        try { Directory.Delete(_root, true); } catch { }
    }

    private static LicenseService Start()
    {
        // nonPublic allows a non-public constructor. Each call yields a new instance, as a fresh
        // program start would.
        var service = (LicenseService)Activator.CreateInstance(typeof(LicenseService), nonPublic: true)!;
        service.Initialize();
        return service;
    }

    /// <summary>
    /// The trial starts 24 h before its end, and grace runs 5 minutes past it.
    /// </summary>
    private void SeedTrial(DateTime endsAtUtc, string fingerprint = "")
    {
        Assert.True(_store.TrySaveLocalTrial(new LicenseLocalTrialState
        {
            MachineFingerprintHash = fingerprint,
            StartedAtUtc = endsAtUtc.AddHours(-24),
            EndsAtUtc = endsAtUtc,
            GraceEndsAtUtc = endsAtUtc.AddMinutes(5)
        }));
    }

    [Fact]
    public void First_launch_starts_a_24h_trial_that_the_next_start_continues()
    {
        var first = Start();

        Assert.Equal(LicenseStatus.Trial, first.CurrentStatus);
        Assert.InRange(first.RemainingTime!.Value, TimeSpan.FromHours(23.9), TimeSpan.FromHours(24));
        // Just under 24 h remain, so the status line reads 23h 59m.
        Assert.StartsWith("Status: Trial (23h 59m", first.BuildStatusLine());
        Assert.True(_store.TryLoadLocalTrial(out var anchor));
        Assert.Equal(TimeSpan.FromHours(24), anchor!.EndsAtUtc - anchor.StartedAtUtc);
        Assert.Equal(TimeSpan.FromMinutes(5), anchor.GraceEndsAtUtc - anchor.EndsAtUtc);

        Start();
        Assert.True(_store.TryLoadLocalTrial(out var again));
        Assert.Equal(anchor.InstallId, again!.InstallId);
        Assert.Equal(anchor.EndsAtUtc, again.EndsAtUtc);
    }

    [Fact]
    public void After_the_trial_grace_serves_the_first_card_only_and_no_new_or_batch_work()
    {
        // The trial ended 1 minute ago and grace ends 4 minutes from now.
        SeedTrial(DateTime.UtcNow.AddMinutes(-1));
        var service = Start();
        Guid cardA = Guid.NewGuid(), cardB = Guid.NewGuid();

        Assert.Equal(LicenseStatus.Grace, service.CurrentStatus);
        Assert.False(service.CanCreateNewCard(out _));
        // cardA is the first card checked during grace, so it becomes the active card and cardB is
        // refused.
        Assert.True(service.CanEditCard(cardA, out _));
        Assert.True(service.IsCardFeatureAllowed(LicenseFeatures.Render, cardA, "test", out _));
        Assert.False(service.IsCardFeatureAllowed(LicenseFeatures.Render, cardB, "test", out var reason));
        Assert.Contains("locked to the active card", reason);
        Assert.False(service.IsBatchFeatureAllowed(LicenseFeatures.RankingBatch, "test", out _));
        Assert.True(service.TryGetGraceCountdown(cardB, out _, out var bAllowed, out _));
        Assert.False(bAllowed);

        // The binding survives a restart.
        var restarted = Start();
        Assert.False(restarted.CanEditCard(cardB, out _));
        Assert.True(restarted.CanEditCard(cardA, out _));
    }

    [Fact]
    public void Past_grace_or_on_another_machine_the_trial_is_expired()
    {
        // The trial ended 6 minutes ago, past the 5-minute grace.
        SeedTrial(DateTime.UtcNow.AddMinutes(-6));
        var service = Start();

        Assert.Equal(LicenseStatus.Expired, service.CurrentStatus);
        Assert.False(service.CanEditCard(Guid.NewGuid(), out _));
        Assert.False(service.IsFeatureAllowed(LicenseFeatures.Render, out var reason));
        Assert.StartsWith("Rendering is locked", reason);

        // A trial anchored with another fingerprint reads as expired, even with 10 hours left.
        SeedTrial(DateTime.UtcNow.AddHours(10), fingerprint: "0000");
        Assert.Equal(LicenseStatus.Expired, Start().CurrentStatus);
    }

    [Fact]
    public void A_clock_set_back_blocks_and_stays_blocked_after_start()
    {
        // The last-seen time is a day ahead of now, so the clock looks set back.
        Assert.True(_store.TrySaveLastSeenUtc(DateTime.UtcNow.AddDays(1)));
        var service = Start();

        Assert.Equal(LicenseStatus.ClockTamperSuspected, service.CurrentStatus);
        Assert.Equal("Status: Clock check required", service.BuildStatusLine());
        Assert.False(service.IsFeatureAllowed(LicenseFeatures.Export, out var reason));
        Assert.Contains("system clock", reason);
        Assert.False(service.CanCreateNewCard(out _));
    }

    [Fact]
    public void A_clock_up_to_two_minutes_behind_is_accepted()
    {
        // One minute ahead stays inside the two-minute tolerance.
        Assert.True(_store.TrySaveLastSeenUtc(DateTime.UtcNow.AddMinutes(1)));

        Assert.Equal(LicenseStatus.Trial, Start().CurrentStatus);
    }

    [Fact]
    public void A_token_is_refused_with_the_reason_and_not_stored()
    {
        var service = Start();
        // The padding is trimmed from the payload. With no verification key the token is refused
        // before its contents matter.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"validFromUtc\":\"2020-01-01T00:00:00Z\",\"validUntilUtc\":null,\"features\":1023}"));
        var token = payload.TrimEnd('=') + ".c2lnbmF0dXJl";

        Assert.False(service.ApplyToken(token, out var message));
        Assert.Equal(LicenseStatus.InvalidToken, service.CurrentStatus);
        Assert.StartsWith("Invalid token: No license verification key", message);
        // A refused token is never persisted.
        Assert.False(_store.TryLoadToken(out _));

        Assert.False(service.ApplyToken("not a token", out message));
        Assert.Equal("Invalid token: Token format is not recognised.", message);
        Assert.False(service.ApplyToken("   ", out message));
        Assert.Equal("Token is empty.", message);
    }

    [Fact]
    public void A_stored_token_that_fails_verification_falls_back_to_the_trial_then_reads_invalid()
    {
        // While the trial runs, a stored token that fails verification leaves the trial in force.
        // Once the trial has ended, the status reads InvalidToken.
        Assert.True(_store.TrySaveToken("abc.def"));

        Assert.Equal(LicenseStatus.Trial, Start().CurrentStatus);

        SeedTrial(DateTime.UtcNow.AddMinutes(-6));
        Assert.Equal(LicenseStatus.InvalidToken, Start().CurrentStatus);
    }

    [Fact]
    public void Clearing_the_licence_returns_to_the_same_local_trial()
    {
        // 14 h remain, and clearing must return to this same anchor rather than start a new 24 h
        // trial.
        SeedTrial(DateTime.UtcNow.AddHours(14));
        Assert.True(_store.TrySaveToken("abc.def"));
        var service = Start();
        service.ApplyToken("abc.def", out _);
        Assert.Equal(LicenseStatus.InvalidToken, service.CurrentStatus);

        service.ClearLocalLicense();

        Assert.Equal(LicenseStatus.Trial, service.CurrentStatus);
        Assert.InRange(service.RemainingTime!.Value, TimeSpan.FromHours(13.9), TimeSpan.FromHours(14));
        Assert.False(_store.TryLoadToken(out _));
    }
}
