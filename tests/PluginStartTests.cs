/*
 * Checks that starting the host records the lobby enforcer's version requirement and that newly
 * created holders and player lift visuals get the raised stack height and lift tuning.
 */
using Aggro.Core;
using CrashoutCrew_LobbyEnforcer;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void StartRecordsTheRequirementAndPatchesTheGame()
    {
        Host.Start();

        Assert.Equal(("1.0.0", EnforcementDirection.Both), Enforcer.requirements["crashout_crew_skys_the_limit"]);
        var holder = Host.Spawn<GrabbableHolder>("holder");
        holder.OnEntityCreated();
        Assert.Equal(32, holder.maximumStackHeight);
        var visual = Host.Spawn<PlayerLiftVisual>("player");
        visual.OnEntityCreated();
        Assert.Equal((1.03f, 0.9f), (visual.stackPower, visual.velRotOffset));
    }
}
