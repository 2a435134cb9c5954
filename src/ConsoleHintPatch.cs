/*
 * Harmony prefixes on two console methods hand their arguments to LoadoutCommands.PrepareHints
 * first, and any exception it throws is swallowed so the console code still runs.
 */
using HarmonyLib;

namespace CasPrepared;

[HarmonyPatch]
internal static class ConsoleHintPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ConsoleScript), "HandleDescriptionText")]
    static void BeforeDescription(string[] args) => Safe(args);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ConsoleScript), "TryFinishCommandPart")]
    static void BeforeComplete(string[] args) => Safe(args);

    private static void Safe(string[] args)
    {
        try { LoadoutCommands.PrepareHints(args); } catch { }
    }
}
