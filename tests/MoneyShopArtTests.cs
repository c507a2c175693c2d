using UnityEngine;
using Xunit;

public class MoneyShopArtTests
{
    static UIPanel MakePanel(string name)
    {
        GameObject go = new GameObject(name);
        UIPanel panel = go.AddComponent<UIPanel>();
        // A sprite under the panel, so the panel's fades can be seen on it.
        GameObject art = new GameObject(name + " art");
        art.transform.parent = go.transform;
        art.AddComponent<SimpleSprite>().SetSize(100f, 50f);
        return panel;
    }

    static float Alpha(UIPanel panel)
    {
        return panel.GetComponentInChildren<SimpleSprite>(true).color.a;
    }

    static int FramesUntil(System.Func<bool> done, int max)
    {
        int frames = 0;
        while (!done() && frames < max)
        {
            EngineLoop.Frame();
            frames++;
        }
        Assert.True(done(), "the condition did not come within " + max + " frames");
        return frames;
    }

    [Fact]
    public void ShownItBringsInTheFirstPanelAndAfterItsPeriodSwapsToTheNextOnceTheDismissalEnds()
    {
        EngineLoop.Reset();
        try
        {
            UIPanel first = MakePanel("first"), second = MakePanel("second");
            IgMoneyShopArt art = new GameObject("art").AddComponent<IgMoneyShopArt>();
            art.panel = new[] { first, second };

            art.StandartShow();

            // Start dismissed both panels at once; the first one's bring-in now runs over frame time.
            Assert.True(first.gameObject.activeSelf);
            Assert.True(first.IsTransitioning);
            Assert.Equal(UIPanelManager.SHOW_MODE.BringInForward, first.prevMode);
            Assert.False(second.gameObject.activeSelf);
            Assert.False(second.IsTransitioning);
            Assert.Equal(0f, Alpha(first));

            // 0.5 s of fading in at 1/30 s a frame.
            int fadeIn = FramesUntil(() => !first.IsTransitioning, 30);
            Assert.InRange(fadeIn, 15, 16);
            Assert.Equal(1f, Alpha(first));
            Assert.True(first.gameObject.activeSelf);

            // Shown for its period (4 s): nothing changes before it ends.
            FramesUntil(() => first.IsTransitioning, 200);
            Assert.InRange(Time.time, 4f - 0.001f, 4f + 1f / 30f);
            Assert.Equal(UIPanelManager.SHOW_MODE.DismissForward, first.prevMode);

            // While the first panel is dismissed, the next one waits.
            EngineLoop.Frame();
            Assert.True(first.IsTransitioning);
            Assert.True(Alpha(first) < 1f);
            Assert.False(second.gameObject.activeSelf);

            FramesUntil(() => !first.IsTransitioning, 30);
            // The dismissal ended: the first panel is out and the second one is coming in.
            Assert.False(first.gameObject.activeSelf);
            Assert.Equal(0f, Alpha(first));
            Assert.True(second.gameObject.activeSelf);
            Assert.True(second.IsTransitioning);
            Assert.Equal(UIPanelManager.SHOW_MODE.BringInForward, second.prevMode);

            FramesUntil(() => !second.IsTransitioning, 30);
            Assert.Equal(1f, Alpha(second));
        }
        finally
        {
            EngineLoop.Reset();
        }
    }
}
