/*
 * These tests step the game a set number of frames and then check panel state, asserting that the
 * Enter panel opens with changing text alpha and that clicking it leads to the hall panel after a
 * delay.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TitleTests : GameTest
{
    [Fact]
    public void StartOpensTheBlinkingTitle()
    {
        Frames(30);
        Text text = Find<Text>("DontDestroy/Canvas/EnterPanel(Clone)/Text");
        float alpha = text.color.a;
        Frames(30);
        Assert.True(Facade.IsOpen(UIPanelType.Enter));
        Assert.NotEqual(alpha, text.color.a);
    }

    [Fact]
    public void ClickOpensTheLobbyAfterHalfASecond()
    {
        Frames(10);
        Run("click DontDestroy/Canvas/EnterPanel(Clone)");
        Frames(29);
        Assert.Equal(Color.white, Find<Text>("DontDestroy/Canvas/EnterPanel(Clone)/Text").color);
        Assert.False(Facade.IsOpen(UIPanelType.HallPanel));
        // Closed after 29 frames but open after 31 pins the switch between those two frames.
        Frames(2);
        Assert.False(Facade.IsOpen(UIPanelType.Enter));
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));
    }
}
