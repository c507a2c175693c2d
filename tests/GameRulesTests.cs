/*
 * Two rule checks that run without a game world: a point's distance to a line segment, and a
 * component that removes its object on the platforms whose flags are set.
 */
using UnityEngine;
using Xunit;

public class GameRulesTests
{
    [Fact]
    public void DistanceToSegmentUsesTheNearestEndOutsideTheSegment()
    {
        Vector2 p1 = new Vector2(0, 0), p2 = new Vector2(4, 0);
        Assert.Equal(3f, IgMath.DistanceToSegment(p1, p2, new Vector2(2, 3)), 4);   // over the middle: the height
        Assert.Equal(5f, IgMath.DistanceToSegment(p1, p2, new Vector2(-3, 4)), 4);  // before p1: 3-4-5 to p1
        Assert.Equal(5f, IgMath.DistanceToSegment(p1, p2, new Vector2(7, 4)), 4);   // past p2: 3-4-5 to p2
    }

    [Fact]
    public void APlatformDestroyerRemovesItsObjectOnlyOnAPlatformWhoseFlagIsSet()
    {
        EngineLoop.Reset();
        // The platform is changed for this test only, so the machine's platform is kept and put
        // back, with the loop reset, at the end.
        RuntimePlatform machine = EngineLoop.Platform;
        EngineLoop.Platform = RuntimePlatform.LinuxPlayer;
        GameObject androidOnly = new GameObject("android only"), linuxToo = new GameObject("linux too");
        androidOnly.AddComponent<IgPlatformGameObjectDestroyer>().destroyOnANDROID = true;
        IgPlatformGameObjectDestroyer both = linuxToo.AddComponent<IgPlatformGameObjectDestroyer>();
        both.destroyOnANDROID = both.destroyOnLINUX = true;
        // One frame lets the components act; on the Linux player only the object with
        // destroyOnLINUX goes, and the engine's equality makes a destroyed object equal null.
        EngineLoop.Frame();
        Assert.True(androidOnly != null);
        Assert.True(linuxToo == null);
        EngineLoop.Platform = machine;
        EngineLoop.Reset();
    }
}
