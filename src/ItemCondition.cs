/*
 * Applies rolled starting values to a freshly spawned object, reading every bound through
 * RunRules. Water is drained down to a rolled fill, while other items get a rolled condition.
 * Magazine and gun round counts are then scaled by separate rolls. Wetness is only queued in
 * PendingWet, and Tick applies it at least two frames later. Tick needs to run once per frame for
 * that queue to drain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CasPrepared
{
    // Rolls the state of a fresh spawn: items get a condition in the configured range, water
    // containers fill to a rolled level, magazines and guns load to a rolled fraction, and some
    // items start wet. The two config bounds are each clamped to 0-100 and swapped if reversed.
    internal static class ItemCondition
    {
        /// <summary>
        /// Each entry pairs an item with the frame it was queued on.
        /// </summary>
        private static readonly List<(Item item, int frame)> PendingWet = new List<(Item item, int frame)>();

        public static void Apply(GameObject go)
        {
            if (go == null) return;
            var item = go.GetComponent<Item>();
            var water = go.GetComponent<WaterContainerItem>();
            if (water != null && water.stack != null && water.stack.Count > 0)
            {
                float frac = Roll(RunRules.Get(ModConfig.FillMinPercent),
                    RunRules.Get(ModConfig.FillMaxPercent));
                // Only the part above the rolled fraction is drained: with CurrentTotal 2 and frac
                // 0.25, drain is 1.5.
                float drain = water.CurrentTotal * (1f - frac);
                if (drain > 0f) water.Drain(water.CalculateDrain(drain));
            }
            else if (item != null && water == null)
            {
                // The 0.01 floor keeps a zero roll from spawning an item at zero condition.
                item.condition = Mathf.Max(0.01f, Roll(RunRules.Get(ModConfig.ConditionMinPercent),
                    RunRules.Get(ModConfig.ConditionMaxPercent)));
            }

            var ammo = go.GetComponent<AmmoScript>();
            if (ammo != null && ammo.itemType == AmmoScript.AmmoItemType.Magazine && ammo.maxRounds > 0)
                ammo.rounds = Mathf.RoundToInt(ammo.maxRounds * Roll(RunRules.Get(ModConfig.FillMinPercent),
                    RunRules.Get(ModConfig.FillMaxPercent)));

            var gun = go.GetComponent<GunScript>();
            // This scales the rounds already loaded rather than the capacity, so an empty gun
            // stays empty.
            if (gun != null && gun.roundsInMag > 0)
                gun.roundsInMag = Mathf.RoundToInt(gun.roundsInMag * Roll(RunRules.Get(ModConfig.FillMinPercent),
                    RunRules.Get(ModConfig.FillMaxPercent)));

            // A chance of 0 never passes, because Random.value * 100 is never below 0.
            if (item != null && UnityEngine.Random.value * 100f < RunRules.Get(ModConfig.WetChancePercent))
                PendingWet.Add((item, Time.frameCount));
        }

        // The wet state waits a frame: some items reset wetTime when they wake.
        public static void Tick()
        {
            if (PendingWet.Count == 0) return;
            // The loop walks backwards so RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = PendingWet.Count - 1; i >= 0; i--)
            {
                var (item, frame) = PendingWet[i];
                // Destroyed Unity objects compare equal to null, so their entries are dropped.
                if (item == null) { PendingWet.RemoveAt(i); continue; }
                // The entry waits until frameCount exceeds frame + 1: an item queued on frame 10
                // is handled on frame 12 or later.
                if (Time.frameCount <= frame + 1) continue;
                if (item.canGetWet) item.wetTime = Time.time;
                PendingWet.RemoveAt(i);
            }
        }

        private static float Roll(int a, int b)
        {
            float lo = Mathf.Clamp(Mathf.Min(a, b), 0, 100) / 100f;
            // Reversed or out-of-range bounds are normalised: a = 120 and b = 40 give lo 0.4 and
            // hi 1.0.
            float hi = Mathf.Clamp(Mathf.Max(a, b), 0, 100) / 100f;
            return UnityEngine.Random.Range(lo, hi);
        }
    }
}
