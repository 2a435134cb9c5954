/*
 * After every world generation Awake, resets server and local loadout state for the new world.
 */
using HarmonyLib;

namespace CasPrepared
{
    [HarmonyPatch(typeof(WorldGeneration), "Awake")]
    static class WorldGeneration_Awake_CampaignPatch
    {
        static void Postfix()
        {
            LoadoutServer.OnNewWorld();
            LoadoutClient.ResetLocal();
        }
    }
}
