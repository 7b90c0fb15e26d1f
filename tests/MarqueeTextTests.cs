using TMPro;
using UnityEngine;
using Xunit;

// The engine stand-in's frame loop is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>MarqueeText as the example's scene wires it.</summary>
public class MarqueeTextTests
{
    [Fact]
    public void WideLabelMovesLeftAndSnapsBackPastTheEnd()
    {
        // 30 characters are 300 units wide: start at 150, end at -150.
        (MarqueeText marquee, RectTransform label) = Scene.Marquee(new string('x', 30));
        Engine.Frame();
        marquee.UpdateScrollSetup();
        Assert.Equal(150f, label.anchoredPosition.x);

        Engine.Frame();
        Assert.Equal(150f - 50f * Time.deltaTime, label.anchoredPosition.x, 3);

        label.anchoredPosition = new Vector2(-149.9f, 0);
        Engine.Frame();
        Assert.Equal(150f, label.anchoredPosition.x);
    }

    [Fact]
    public void LabelAsWideAsItsParentIsCentred()
    {
        (MarqueeText marquee, RectTransform label) = Scene.Marquee(new string('x', (int)(Scene.parentWidth / TMP_Text.characterAdvance)));
        label.anchoredPosition = new Vector2(30, 5);
        marquee.UpdateScrollSetup();
        Engine.Frame();
        Assert.Equal(new Vector2(0, 0), label.anchoredPosition);
    }
}
