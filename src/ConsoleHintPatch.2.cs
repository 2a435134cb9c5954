using HarmonyLib;

namespace CasPrepared
{
    /// <summary>
    /// Lets LoadoutCommands prepare its hints before the console builds a command description
    /// or completes a command part.
    /// </summary>
    [HarmonyPatch]
    internal static class ConsoleHintPatch
    {
        [HarmonyPatch(typeof(ConsoleScript), "HandleDescriptionText")]
        [HarmonyPrefix]
        private static void BeforeDescription(string[] args)
        {
            Safe(args);
        }

        [HarmonyPatch(typeof(ConsoleScript), "TryFinishCommandPart")]
        [HarmonyPrefix]
        private static void BeforeComplete(string[] args)
        {
            Safe(args);
        }

        /// <summary>
        /// Any exception is swallowed, so a failure while preparing hints never stops the console
        /// from building its own description or completion.
        /// </summary>
        private static void Safe(string[] args)
        {
            try
            {
                LoadoutCommands.PrepareHints(args);
            }
            catch
            {
            }
        }
    }
}
