/*
 * Serves as the plugin entry point. Awake stores the running instance for static access, binds
 * three Flight settings that all default to true, hides its game object and applies every Harmony
 * patch in this assembly.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("ExampleAuthor.Tumblewing", "Tumblewing", "1.0")]

public class Tumblewing : BaseUnityPlugin
{
    /// <summary>
    /// Valid only after Awake has assigned Instance; every patch logs through it.
    /// </summary>
    internal static ManualLogSource PluginLogger => Instance.Logger;

    internal Harmony? Harmony { get; set; }
    internal static Tumblewing Instance { get; private set; } = null!;
    internal static ConfigEntry<bool> AllowGroundTumbleActivation = null!;
    internal static ConfigEntry<bool> RequireManualTumble = null!;
    internal static ConfigEntry<bool> EnableRecharge = null!;

    private void Awake()
    {
        Instance = this;
        AllowGroundTumbleActivation = Config.Bind(
            "Flight",
            "Allow Ground Tumble Activation",
            true,
            "Allows Tumblewing to activate while tumbling on the ground.");
        RequireManualTumble = Config.Bind(
            "Flight",
            "Require Manual Tumble",
            true,
            "Only allows Tumblewing to activate after a manually initiated tumble.");
        EnableRecharge = Config.Bind(
            "Flight",
            "Enable Recharge",
            true,
            "When enabled, using Tumblewing flight adds cooldown time. When disabled, flight has no recharge cooldown.");

        // Detaching the object and setting HideAndDontSave keeps it out of the hierarchy view and
        // out of saved scenes.
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Patch();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        Logger.LogInfo("Tumblewing configuration loaded.");
    }

    internal void Patch()
    {
        // Created once and reused, so UnpatchAll with this instance's ID undoes these patches.
        Harmony ??= new Harmony(Info.Metadata.GUID);

        Harmony.PatchAll();
    }

    internal void Unpatch()
    {
        // Removes only the patches registered under this instance's ID, and does nothing if Patch
        // never ran.
        Harmony?.UnpatchAll(Harmony.Id);
    }

    private void Update()
    {
    }
}
