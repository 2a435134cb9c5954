using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CasPrepared
{
    // Reset the shop state on server and client when a new world is generated.
    [HarmonyPatch(typeof(WorldGeneration), "Awake")]
    internal static class WorldGeneration_Awake_CampaignPatch
    {
        /// <summary>
        /// Runs after WorldGeneration.Awake, once per generated world, clearing server state before
        /// local client state.
        /// </summary>
        private static void Postfix()
        {
            LoadoutServer.OnNewWorld();
            LoadoutClient.ResetLocal();
        }
    }
}
