/*
 * Checks the wings bar. In flight it shows the flight time left in white, and after a full flight
 * it shows cooldown progress, red while locked and orange afterwards.
 */
using UnityEngine;

public class WingsBarTests : PluginTest
{
    [Fact]
    public void While_the_player_flies_the_bar_shows_the_flight_progress_in_white()
    {
        Scene scene = Tumbling(1f);

        bool shownInFlight = scene.WingsUI.shown;
        scene.Tumble.TumbleRequest(false, false);
        scene.Step();

        Assert.True(shownInFlight);
        // The value 4.98/5 is the time left after one 0.02 s step of a five-second level-1 flight.
        // The bar keeps that value and its white colour after it is hidden.
        Assert.Equal(4.98f / 5f, scene.WingsUI.imageBar.rectTransform.localScale.x, 3);
        Assert.Equal(Color.white, scene.WingsUI.imageBar.color);
        Assert.False(scene.WingsUI.shown);
    }

    [Fact]
    public void While_recharging_the_bar_shows_the_cooldown_red_while_locked_then_orange()
    {
        Scene scene = AfterAFullFlight();

        Color locked = scene.WingsUI.imageBar.color;
        float lockedProgress = scene.WingsUI.imageBar.rectTransform.localScale.x;
        for (int step = 0; step < 40; step++)
            scene.Step();

        Assert.Equal(Color.red, locked);
        Assert.InRange(lockedProgress, 0.01f, 0.25f);
        Assert.Equal(new Color(1f, 0.5f, 0f), scene.WingsUI.imageBar.color);
    }
}
