/*
 * Logs a debug line before and after each PlayerController.Start call, showing the controller's
 * string form, as a minimal example of paired prefix and postfix patches.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(PlayerController))]
static class ExamplePlayerControllerPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("Start")]
    static void Start_Prefix(PlayerController __instance)
    {
        Tumblewing.PluginLogger.LogDebug($"{__instance} Start Prefix");
    }

    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    static void Start_Postfix(PlayerController __instance)
    {
        Tumblewing.PluginLogger.LogDebug($"{__instance} Start Postfix");
    }
}
