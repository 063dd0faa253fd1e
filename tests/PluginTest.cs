using System;
using System.IO;

// Harmony patches are process-wide, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once, the way the example does, and starts each test from the default settings
/// on the host.
/// </summary>
public abstract class PluginTest
{
    protected PluginTest()
    {
        if (Tumblewing.Instance is null)
            Scene.LoadPlugin();

        Tumblewing.AllowGroundTumbleActivation.Value = true;
        Tumblewing.RequireManualTumble.Value = true;
        Tumblewing.EnableRecharge.Value = true;
        SemiFunc.masterClientOrSingleplayer = true;
    }

    /// <summary>
    /// A scene whose player has started a tumble and taken one step: with wings, it flies.
    /// </summary>
    protected static Scene Tumbling(float upgradeTumbleWings, bool playerInput = true)
    {
        Scene scene = new(upgradeTumbleWings);
        scene.Tumble.TumbleRequest(true, playerInput);
        scene.Step();
        return scene;
    }

    /// <summary>
    /// A scene whose player has used up a whole 2.5 s flight (wing level 0.5) and tumbles on, a few
    /// steps into the red cooldown.
    /// </summary>
    protected static Scene AfterAFullFlight()
    {
        Scene scene = new(0.5f);
        scene.Tumble.TumbleRequest(true, true);
        for (int step = 0; step < 130; step++)
            scene.Step();
        return scene;
    }

    protected static bool Flying(Scene scene) => TumbleWingsFlightPatch.IsFlightActive(scene.Avatar);

    protected static string CaptureLog(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return log.ToString();
    }
}
