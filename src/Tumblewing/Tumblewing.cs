/*
 * BepInEx plugin entry point. On Awake it stores its instance, binds the two Flight options the
 * flight patch reads, detaches and hides its GameObject, and applies the Harmony patches in the
 * assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace Tumblewing
{
    [BepInPlugin("Talvedex.Tumblewing", "Tumblewing", "1.0")]
    public class Tumblewing : BaseUnityPlugin
    {
        internal static Tumblewing Instance { get; private set; } = null!;
        /// <summary>
        /// Works only after Awake has set Instance.
        /// </summary>
        internal new static ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }

        internal static ConfigEntry<bool> AllowGroundTumbleActivation = null!;
        internal static ConfigEntry<bool> RequireManualTumble = null!;

        private void Awake()
        {
            // Set first, because the static Logger used later in Awake reads it.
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

            // Detached and flagged HideAndDontSave, so the object is hidden, not saved with scenes
            // and not destroyed when a new scene loads.
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
            Logger.LogInfo("Tumblewing configuration loaded.");
        }

        internal void Patch()
        {
            // Created once, with the plugin GUID as its id; PatchAll applies every HarmonyPatch
            // class in this assembly.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            // Removes only the patches made under this id, and does nothing if Patch never ran.
            Harmony?.UnpatchSelf();
        }

        private void Update()
        {
        }
    }
}
