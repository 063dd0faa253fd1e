/*
 * Checks which stop requests get through during a flight. A stop by movement is dropped while a
 * local player with wings flies, and stays dropped after a forced tumble's flight has ended. A
 * stop with Jump held goes through, as does one without wings or for a remote player.
 */
using System.Text.RegularExpressions;

public class InputCompatibilityTests : PluginTest
{
    [Fact]
    public void During_a_flight_a_stop_request_by_movement_is_dropped_and_one_with_Jump_goes_through()
    {
        Scene scene = Tumbling(1f);

        string log = CaptureLog(() =>
        {
            scene.Tumble.TumbleRequest(false, true);
            scene.Tumble.TumbleRequest(false, true);
        });
        bool tumblingAfterMovement = scene.Tumble.isTumbling;
        SemiFunc.keysDown.Add(InputKey.Jump);
        try
        {
            scene.Tumble.TumbleRequest(false, true);
        }
        finally
        {
            // keysDown is static, so it is cleared even if the request throws, to keep Jump from
            // staying held in other tests.
            SemiFunc.keysDown.Clear();
        }

        Assert.True(tumblingAfterMovement);
        // Two dropped requests in a row are logged at most once.
        Assert.True(Regex.Matches(log, "blocked movement-based").Count <= 1);
        Assert.False(scene.Tumble.isTumbling);
    }

    [Fact]
    public void Movement_stays_blocked_after_a_forced_tumbles_recovery_and_goes_through_without_protection_or_for_a_remote_player()
    {
        Scene forced = Tumbling(1f, playerInput: false);
        forced.GrabObject.playerGrabbing.Add(forced.Avatar);
        forced.Step();
        Scene withoutWings = Tumbling(0f);
        Scene remote = Tumbling(1f);
        remote.Avatar.isLocal = false;

        forced.Tumble.TumbleRequest(false, true);
        withoutWings.Tumble.TumbleRequest(false, true);
        remote.Tumble.TumbleRequest(false, true);

        Assert.False(Flying(forced));
        Assert.True(forced.Tumble.isTumbling);
        Assert.False(withoutWings.Tumble.isTumbling);
        Assert.False(remote.Tumble.isTumbling);
    }
}
