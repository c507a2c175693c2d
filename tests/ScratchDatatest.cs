using UnityEngine;
using Xunit;
using Xunit.Abstractions;
public class ScratchDatatest
{
    ITestOutputHelper o; public ScratchDatatest(ITestOutputHelper o){this.o=o;}
    [Fact]
    public void Energy()
    {
        DataWorld.Fresh();
        var em = IgSingletonClassic<IgEnergyManager>.i;
        for (int n = 0; n < 10; n++) Assert.True(em.SpentEnergyToMission("mex_p1"));
        o.WriteLine("timer " + em.RecoveryTime + " " + em.IsRecovering);
        int last = 0;
        for (int f = 0; f < 700; f++) { EngineLoop.Frame(); if (em.GetCurrentEnergy() != last || f < 3) { last = em.GetCurrentEnergy(); o.WriteLine(f + " t=" + Time.time + " e=" + last + " timer=" + em.RecoveryTime); } }
        Assert.True(false);
    }
}
