using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class SceneDirectorClipboardTests
{
    [Fact]
    public void PastedGroupGetsNewIdsKeepsItsLinksAndStaysInsideTheVideo()
    {
        var target = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.5, YNorm = 0.5, RadiusNorm = 0.1 };
        var first = new SceneDirectorLocalEffectEvent { EffectId = SceneDirectorEffectIds.LocalPowerSurge, StartTimeSeconds = 2, EndTimeSeconds = 5, GroupId = "g", TargetBinding = target.Clone() };
        var second = new SceneDirectorLocalEffectEvent { EffectId = SceneDirectorEffectIds.LocalDustBurst, StartTimeSeconds = 4, EndTimeSeconds = 6, GroupId = "g", TargetBinding = target.Clone() };
        var behavior = new SceneDirectorBehaviorEvent { StartTimeSeconds = 2, EndTimeSeconds = 6, GroupId = "g", TargetBinding = target.Clone() };
        behavior.ConstituentEventIds.Add(first.EventId.ToString("D"));
        behavior.ConstituentEventIds.Add(second.EventId.ToString("D"));

        var clipboard = new SceneDirectorClipboardService();
        // The copy order is shuffled and the second effect is the selected one, so after pasting
        // selectedId must point at the new copy of the DustBurst effect.
        clipboard.CopyEvents(new SceneDirectorEventBase[] { second, behavior, first }, second.EventId, "Group");
        // pasted at 10 s into an 11 s video: the 4 s block is pulled back to end at 11 s
        var pasted = clipboard.CreatePasteEvents(10.0, 11.0, "unit-2", null, out var selectedId);

        Assert.Equal(3, pasted.Count);
        // The copied block spans 2–6 s (4 s long); pasted at 10 s it would end at 14 s, so it is
        // shifted to 7–11 s, keeping its length.
        Assert.Equal(7.0, pasted.Min(x => x.StartTimeSeconds), 3);
        Assert.Equal(11.0, pasted.Max(x => x.EndTimeSeconds), 3);
        // Every pasted event gets a fresh EventId, and the group gets a new GroupId in place of
        // "g".
        Assert.DoesNotContain(pasted, x => x.EventId == first.EventId || x.EventId == second.EventId || x.EventId == behavior.EventId);
        Assert.Single(pasted.Select(x => x.GroupId).Distinct());
        Assert.NotEqual("g", pasted[0].GroupId);

        var pastedBehavior = pasted.OfType<SceneDirectorBehaviorEvent>().Single();
        var locals = pasted.OfType<SceneDirectorLocalEffectEvent>().ToList();
        // The behaviour's constituent ids are rewritten to the new ids of the pasted local
        // effects.
        Assert.Equal(locals.Select(x => x.EventId.ToString("D")).OrderBy(x => x), pastedBehavior.ConstituentEventIds.OrderBy(x => x));
        Assert.Single(pasted.Select(x => x is SceneDirectorLocalEffectEvent l ? l.TargetBinding!.TargetId : ((SceneDirectorBehaviorEvent)x).TargetBinding!.TargetId).Distinct());
        // All pasted events share one target binding, but with a new TargetId rather than the
        // copied one.
        Assert.NotEqual(target.TargetId, pastedBehavior.TargetBinding!.TargetId);
        Assert.Equal(locals.Single(x => x.EffectId == SceneDirectorEffectIds.LocalDustBurst).EventId, selectedId);
        Assert.All(pasted, x => Assert.Equal("unit-2", x.MediaUnitId));
    }
}
