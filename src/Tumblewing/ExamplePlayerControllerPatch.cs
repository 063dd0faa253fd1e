/*
 * Logs a debug line with the PlayerController instance just before and just after its Start method
 * runs, using a Harmony prefix and postfix on Start.
 */
using HarmonyLib;

namespace Tumblewing
{
    [HarmonyPatch(typeof(PlayerController))]
    static class ExamplePlayerControllerPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("Start")]
        static void Start_Prefix(PlayerController __instance)
        {
            Tumblewing.Logger.LogDebug($"{__instance} Start Prefix");
        }

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        static void Start_Postfix(PlayerController __instance)
        {
            Tumblewing.Logger.LogDebug($"{__instance} Start Postfix");
        }
    }
}
