/*
 * Checks when a wing flight starts, what ends it and how it moves the player. A flight starts only
 * on a Step after a tumble requested by input, with wings, on the host. While it lasts it replaces
 * the game's wings FixedUpdate, turns toward the camera, pushes along the input and caps speed
 * from the launch level. A grab or zero gravity ends it for the rest of that tumble, and the
 * flight time runs out at five seconds per wing level.
 */
using UnityEngine;

public class FlightTests : PluginTest
{
    [Fact]
    public void A_tumble_by_input_with_wings_flies_for_its_wing_level_in_place_of_the_game_logic()
    {
        Scene scene = new(3f);
        scene.Tumble.TumbleRequest(true, true);

        string log = CaptureLog(scene.Step);

        // 15.0 seconds for wing level 3 is five seconds per level. The same rate gives level 0.5
        // its 125 steps of 0.02 s in the expiry test.
        Assert.Contains("Flight started: 15.0 seconds.", log);
        Assert.True(Flying(scene));
        // A count of 0 shows that the game's wings FixedUpdate did not run on this step while the
        // flight did.
        Assert.Equal(0, scene.WingsLogic.fixedUpdateRuns);
        Assert.Equal((1f, 1.5f, 0.1f), (scene.GrabObject.dragOverride, scene.GrabObject.angularDragOverride, scene.GrabObject.zeroGravityOverrideTimer));
        Assert.Equal((false, 0.2f), (scene.Avatar.tumbleWingsOverride, scene.Avatar.tumbleWingsOverrideTimer));
    }

    [Fact]
    public void A_tumble_by_input_with_wings_counts_as_manual_and_launches_as_if_tumbleLaunch_were_0()
    {
        Scene withoutWings = new(0f);
        Scene withWings = new(1f);
        withoutWings.Tumble.tumbleLaunch = withWings.Tumble.tumbleLaunch = 3;

        withoutWings.Tumble.TumbleRequest(true, true);
        withWings.Tumble.TumbleRequest(true, true);
        // Read before any Step, so this is the launch impulse alone. With wings it is 10, as with
        // tumbleLaunch 0, against 16 without wings at tumbleLaunch 3, and tumbleLaunch itself
        // stays 3.
        float launchWithWings = withWings.Tumble.rb.velocity.magnitude;
        string log = CaptureLog(withWings.Step);

        Assert.Equal(16f, withoutWings.Tumble.rb.velocity.magnitude, 3);
        Assert.Equal(10f, launchWithWings, 3);
        Assert.Equal(3, withWings.Tumble.tumbleLaunch);
        Assert.Contains("Manual tumble: True.", log);
        Assert.DoesNotContain("Forced tumble detected.", log);
    }

    [Fact]
    public void No_flight_starts_without_wings_or_on_a_client()
    {
        Scene withoutWings = new(0f);
        Scene onClient = new(1f);
        withoutWings.Tumble.TumbleRequest(true, true);
        onClient.Tumble.TumbleRequest(true, true);

        withoutWings.Step();
        // Set only after the host scene has stepped, so it affects just the client scene.
        SemiFunc.masterClientOrSingleplayer = false;
        onClient.Step();

        Assert.False(Flying(withoutWings));
        Assert.False(Flying(onClient));
        Assert.Equal(0, onClient.WingsLogic.fixedUpdateRuns);
    }

    [Fact]
    public void A_grab_ends_the_flight_and_the_tumble_gets_no_second_one_until_it_ends()
    {
        Scene scene = Tumbling(1f);

        // The grab ends the flight, and releasing does not bring it back. Only after the tumble
        // stops and a new one is requested by input does a flight start again.
        scene.GrabObject.playerGrabbing.Add(scene.Avatar);
        scene.Step();
        bool flyingWhileGrabbed = Flying(scene);
        scene.GrabObject.playerGrabbing.Clear();
        scene.Step();
        bool flyingAfterTheGrab = Flying(scene);
        scene.Tumble.TumbleRequest(false, false);
        scene.Step();
        scene.Tumble.TumbleRequest(true, true);
        scene.Step();

        Assert.False(flyingWhileGrabbed);
        Assert.False(flyingAfterTheGrab);
        Assert.True(Flying(scene));
    }

    [Fact]
    public void Zero_gravity_ends_the_flight_and_uses_up_the_tumble()
    {
        Scene scene = Tumbling(1f);

        // Any non-null object counts as zero gravity. Once it is cleared, the same tumble still
        // does not fly.
        scene.Avatar.activeZeroGravityAffect = new object();
        scene.Step();
        bool flyingInZeroGravity = Flying(scene);
        scene.Avatar.activeZeroGravityAffect = null;
        scene.Step();

        Assert.False(flyingInZeroGravity);
        Assert.False(Flying(scene));
    }

    [Fact]
    public void Require_Manual_Tumble_makes_a_forced_tumble_wait_for_recovery()
    {
        Scene scene = new(1f);
        // A forced tumble (playerInput false) under stun and tumbleOverride. The flight waits
        // until both the stun timer and the override have cleared.
        scene.Tumble.tumbleStunTimer = 1f;
        scene.Tumble.tumbleOverride = true;

        string waiting = CaptureLog(() =>
        {
            scene.Tumble.TumbleRequest(true, false);
            scene.Step();
        });
        scene.Tumble.tumbleStunTimer = 0f;
        scene.Step();
        bool flyingWhileOverridden = Flying(scene);
        scene.Tumble.tumbleOverride = false;
        string recovered = CaptureLog(scene.Step);

        Assert.Contains("Tumble origin recorded. Player input: False.", waiting);
        Assert.Contains("Forced tumble detected.", waiting);
        Assert.False(flyingWhileOverridden);
        Assert.Contains("Forced tumble recovery complete.", recovered);
        Assert.True(Flying(scene));

        // With the setting off, the same forced, stunned tumble flies on its first step.
        Tumblewing.RequireManualTumble.Value = false;
        Scene unrestricted = new(1f);
        unrestricted.Tumble.tumbleStunTimer = 1f;
        unrestricted.Tumble.TumbleRequest(true, false);
        unrestricted.Step();
        Assert.True(Flying(unrestricted));
    }

    [Fact]
    public void Ground_activation_follows_its_setting_and_crouching_on_the_ground_blocks_it()
    {
        Tumblewing.AllowGroundTumbleActivation.Value = false;
        Scene scene = new(1f);
        // Position zero puts the tumble on the ground, where the ground activation setting and
        // crouching apply.
        scene.Tumble.transform.position = Vector3.zero;
        scene.Tumble.TumbleRequest(true, true);

        scene.Step();
        bool flyingWhereNotAllowed = Flying(scene);
        Tumblewing.AllowGroundTumbleActivation.Value = true;
        scene.Avatar.isCrouching = true;
        scene.Step();
        bool flyingWhileCrouching = Flying(scene);
        scene.Avatar.isCrouching = false;
        scene.Step();

        Assert.False(flyingWhereNotAllowed);
        Assert.False(flyingWhileCrouching);
        Assert.True(Flying(scene));
    }

    [Fact]
    public void The_flight_turns_toward_the_camera_and_pushes_along_the_input()
    {
        Scene scene = new(1f);
        scene.Avatar.localCamera.transform.forward = new Vector3(1f, 0f, 0f);
        scene.Avatar.InputDirectionRaw = Vector3.forward;
        scene.Tumble.TumbleRequest(true, true);

        // With the camera facing +x and input straight ahead, the push goes along the camera. A
        // push of 6 over one 0.02 s step gives 0.12 on x, and the turn toward the camera shows as
        // angular velocity 20 about y.
        scene.Step();

        Assert.Equal(20f, scene.Tumble.rb.angularVelocity.y, 3);
        Assert.Equal(6f * Time.fixedDeltaTime, scene.Tumble.rb.velocity.x, 3);
    }

    [Fact]
    public void The_speed_cap_follows_the_launch_level_in_StatsManager_else_tumbleLaunch()
    {
        Scene scene = new(1f);
        StatsManager.instance.playerUpgradeLaunch[scene.Avatar.steamID] = 3;
        scene.Tumble.TumbleRequest(true, true);

        // 50 is above any cap, so the speed after one step is the cap itself. It is 13 from
        // StatsManager's level 3, then 12 from tumbleLaunch 2 once that entry is cleared.
        scene.Tumble.rb.velocity = new Vector3(0f, 0f, 50f);
        scene.Step();
        float statsManagerCap = scene.Tumble.rb.velocity.magnitude;
        StatsManager.instance.playerUpgradeLaunch.Clear();
        scene.Tumble.tumbleLaunch = 2;
        scene.Tumble.rb.velocity = new Vector3(0f, 0f, 50f);
        scene.Step();

        Assert.Equal(13f, statsManagerCap, 3);
        Assert.Equal(12f, scene.Tumble.rb.velocity.magnitude, 3);
    }

    [Fact]
    public void The_flight_expires_when_its_time_runs_out()
    {
        Scene scene = new(0.5f);
        scene.Tumble.TumbleRequest(true, true);

        // These 124 steps still fly. Level 0.5 lasts 2.5 s, or 125 steps of 0.02 s, so the timer
        // runs out within the next two steps.
        for (int step = 0; step < 124; step++)
            scene.Step();
        bool flyingBeforeTheEnd = Flying(scene);
        string log = CaptureLog(() =>
        {
            scene.Step();
            scene.Step();
        });

        Assert.True(flyingBeforeTheEnd);
        Assert.Contains("Flight timer expired.", log);
        Assert.False(Flying(scene));
    }
}
