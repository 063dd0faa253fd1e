/// <summary>
/// Checks the log lines written for tumble stops and launches. A stop request logs whether it came
/// from input and whether the player was tumbling, with a caller stack. Only a stop that really
/// ends a tumble adds the TumbleSet line. A launch by input with wings logs its velocity exactly
/// once, on the step after tumbleForceTimer reaches zero.
/// </summary>
public class DiagnosticsTests : PluginTest
{
    [Fact]
    public void A_stop_request_and_a_real_stop_are_logged_with_their_callers()
    {
        Scene scene = new(1f);
        // This is a forced start with no Step run, so no flight has begun and the following stop
        // by movement really ends the tumble.
        scene.Tumble.TumbleRequest(true, false);

        string stop = CaptureLog(() => scene.Tumble.TumbleRequest(false, true));
        string repeat = CaptureLog(() => scene.Tumble.TumbleRequest(false, false));

        Assert.Contains("Tumble stop requested! Player input: True. Was tumbling: True.", stop);
        Assert.Contains("TumbleRequest caller:", stop);
        Assert.Contains("Tumble is actually being stopped! Player input: True.", stop);
        Assert.Contains("TumbleSet caller:", stop);
        // The logged caller stacks reach back to this test method.
        Assert.Contains(nameof(A_stop_request_and_a_real_stop_are_logged_with_their_callers), stop);
        Assert.Contains("Was tumbling: False.", repeat);
        Assert.DoesNotContain("actually being stopped", repeat);
    }

    [Fact]
    public void A_launch_by_input_with_wings_is_measured_one_step_after_its_force_ends()
    {
        Scene scene = new(1f);
        scene.Tumble.TumbleRequest(true, true);

        string duringForce = CaptureLog(() =>
        {
            // Steps until the launch force has run out. The velocity line must not appear in any
            // of these steps.
            while (scene.Tumble.tumbleForceTimer > 0f)
                scene.Step();
        });
        string nextStep = CaptureLog(scene.Step);
        string afterwards = CaptureLog(scene.Step);

        Assert.DoesNotContain("Launch velocity", duringForce);
        Assert.Contains("[Diagnostics] Launch velocity after impulse: ", nextStep);
        Assert.DoesNotContain("Launch velocity", afterwards);
    }

    [Fact]
    public void A_launch_is_not_measured_without_wings_on_a_client_or_once_the_tumble_has_ended()
    {
        Scene withoutWings = new(0f);
        Scene onClient = new(1f);
        Scene endsFirst = new(1f);

        string log = CaptureLog(() =>
        {
            withoutWings.Tumble.TumbleRequest(true, true);
            endsFirst.Tumble.TumbleRequest(true, true);
            // Stopped before any Step, so the launch is never measured.
            endsFirst.Tumble.TumbleRequest(false, false);
            onClient.Tumble.TumbleRequest(true, true);
            for (int step = 0; step < 10; step++)
            {
                withoutWings.Step();
                endsFirst.Step();
            }

            // Only the client scene steps after this, so the other two scenes ran as host.
            SemiFunc.masterClientOrSingleplayer = false;
            for (int step = 0; step < 10; step++)
                onClient.Step();
        });

        Assert.DoesNotContain("Launch velocity", log);
    }
}
