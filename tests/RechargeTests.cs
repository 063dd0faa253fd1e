/// <summary>
/// Checks the cooldown after a flight. A fully used flight locks in red, and no new flight starts
/// until a quarter has recharged. Recharge then goes on in orange at two thirds of the rate. A
/// partly used flight only adds unlocked cooldown, which turning recharge off clears.
/// </summary>
public class RechargeTests : PluginTest
{
    private static float Cooldown(Scene scene, out bool isLocked)
    {
        TumbleWingsFlightPatch.TryGetCooldownProgress(scene.WingsLogic, out float progress, out isLocked);
        return progress;
    }

    /// <summary>
    /// Returns the progress gained over one Step.
    /// </summary>
    private static float StepCooldown(Scene scene)
    {
        float before = Cooldown(scene, out _);
        scene.Step();
        return Cooldown(scene, out _) - before;
    }

    [Fact]
    public void A_fully_used_flight_locks_red_until_a_quarter_has_recharged_then_recharges_slower_in_orange()
    {
        Scene scene = AfterAFullFlight();
        // The spent tumble is ended and a new one requested by input, so a flight is waiting for
        // the lock to lift.
        scene.Tumble.TumbleRequest(false, false);
        scene.Step();
        scene.Tumble.TumbleRequest(true, true);

        float redStep = StepCooldown(scene);
        bool flyingWhileLocked = Flying(scene);
        bool isLocked = true;
        string unlock = CaptureLog(() =>
        {
            // isLocked starts true to enter the loop, and 100 steps bound the loop if the lock
            // never lifts.
            for (int step = 0; isLocked && step < 100; step++)
            {
                scene.Step();
                Cooldown(scene, out isLocked);
            }
        });
        float progressAtUnlock = Cooldown(scene, out _);
        bool flyingAfterUnlock = Flying(scene);
        float orangeStep = StepCooldown(scene);

        Assert.False(flyingWhileLocked);
        Assert.Contains("Cooldown lockout complete.", unlock);
        Assert.InRange(progressAtUnlock, 0.25f, 0.26f);
        Assert.True(flyingAfterUnlock);
        // One orange step gains 2/3 of a red step.
        Assert.Equal(2f / 3f, orangeStep / redStep, 2);
    }

    [Fact]
    public void A_partly_used_flight_adds_orange_cooldown_that_turning_recharge_off_clears()
    {
        Scene scene = new(1f);
        scene.Tumble.TumbleRequest(true, true);
        for (int step = 0; step < 10; step++)
            scene.Step();
        scene.Tumble.TumbleRequest(false, false);
        scene.Step();

        bool coolingDown = TumbleWingsFlightPatch.TryGetCooldownProgress(scene.WingsLogic, out _, out bool isLocked);
        Tumblewing.EnableRecharge.Value = false;
        scene.Step();
        // Recharge is switched back on after one step so the setting does not stay off.
        Tumblewing.EnableRecharge.Value = true;

        Assert.True(coolingDown);
        Assert.False(isLocked);
        Assert.False(TumbleWingsFlightPatch.TryGetCooldownProgress(scene.WingsLogic, out _, out _));
    }
}
