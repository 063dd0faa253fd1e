/*
 * Checks the plug-in's life cycle. Awake reads its .cfg settings, detaches its host object from
 * the loader and hides it, applies the patches and logs the load. Unpatch and Patch switch the
 * game's own methods back and forth, and PlayerController.Start is logged before and after it
 * runs.
 */
using System.IO;
using UnityEngine;

public class PluginTests : PluginTest
{
    [Fact]
    public void Awake_binds_the_cfg_settings_detaches_the_object_applies_the_patches_and_logs_the_load()
    {
        // Removing the patches first means the zero run count at the end shows that Awake itself
        // applied them again.
        Tumblewing.Instance.Unpatch();
        string configPath = Path.Combine("BepInEx", "config", "ExampleAuthor.Tumblewing.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        // The path matches the stub's config location for the plug-in's GUID. Only Require Manual
        // Tumble is set, so the other settings must keep their defaults.
        File.WriteAllText(configPath, "[Flight]\nRequire Manual Tumble = false\n");
        GameObject host = new("BepInEx_Manager");
        host.transform.parent = new GameObject("Chainloader").transform;

        string log;
        try
        {
            // AddComponent runs Awake at once, so the load log falls inside this capture.
            log = CaptureLog(() => host.AddComponent<Tumblewing>());
        }
        finally
        {
            File.Delete(configPath);
        }

        Assert.Contains("[Info:Tumblewing] ExampleAuthor.Tumblewing v1.0 has loaded!", log);
        Assert.False(Tumblewing.RequireManualTumble.Value);
        Assert.True(Tumblewing.AllowGroundTumbleActivation.Value);
        Assert.True(Tumblewing.EnableRecharge.Value);
        Assert.Null(host.transform.parent);
        Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
        Scene scene = new(1f);
        scene.Step();
        Assert.Equal(0, scene.WingsLogic.fixedUpdateRuns);
    }

    [Fact]
    public void Unpatch_gives_the_game_its_own_methods_back_and_Patch_applies_them_again()
    {
        Scene scene = new(1f);

        Tumblewing.Instance.Unpatch();
        scene.Step();
        Assert.Equal(1, scene.WingsLogic.fixedUpdateRuns);

        Tumblewing.Instance.Patch();
        scene.Step();
        Assert.Equal(1, scene.WingsLogic.fixedUpdateRuns);
    }

    [Fact]
    public void PlayerController_Start_is_logged_before_and_after_it_runs()
    {
        Scene scene = new(1f);

        string log = CaptureLog(scene.Controller.Start);

        // "Player (PlayerController)" is the stub's Object.ToString form, the object's name
        // followed by its type.
        Assert.Contains("[Debug:Tumblewing] Player (PlayerController) Start Prefix", log);
        Assert.Contains("[Debug:Tumblewing] Player (PlayerController) Start Postfix", log);
        Assert.Same(scene.Controller, PlayerController.instance);
    }
}
