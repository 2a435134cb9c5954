/*
 * Reports whether the optional Daily Seeds plugin says a seeded run is active, without a
 * compile-time reference to its assembly. Reads of RunActive look the plugin up in BepInEx's
 * loaded plugin table until the lookup is settled. Once the plugin is found, its public static
 * bool property is bound to a delegate by reflection, and later reads just call that delegate. An
 * exception from the delegate discards it, so the property returns false from then on.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace CasPrepared
{
    /// <summary>Optional read-only boundary with Daily Seeds.</summary>
    internal static class DailySeedsLink
    {
        /// <summary>
        /// The plugin GUID looked up in the plugin table, and the full name of the static class and
        /// bool property read from that plugin's assembly.
        /// </summary>
        private const string Guid = "dailyseeds.cu";
        private const string ApiType = "DailySeeds.DailySeedsApi";
        private const string ActiveProperty = "SeededRunActive";

        private static bool _resolved;
        private static Func<bool> _active;

        public static bool RunActive
        {
            get
            {
                if (!_resolved)
                    Resolve();
                if (_active == null)
                    return false;
                try
                {
                    return _active();
                }
                catch (Exception e)
                {
                    // Dropping the delegate while _resolved stays true means later reads return
                    // false without calling into the plugin or resolving again.
                    _active = null;
                    Plugin.Logger.LogWarning("Daily Seeds link lost: " + e.Message);
                    return false;
                }
            }
        }

        private static void Resolve()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info))
            {
                // With the plugin absent, the lookup counts as settled only once a world or
                // pre-run instance exists, so reads made before that repeat the lookup.
                _resolved = WorldGeneration.world != null || PreRunScript.instance != null;
                return;
            }
            // A listed plugin without an instance leaves _resolved false, so the next read tries
            // again.
            if (info?.Instance == null)
                return;
            _resolved = true;
            try
            {
                var api = info.Instance.GetType().Assembly.GetType(ApiType);
                var get = api?.GetProperty(
                    ActiveProperty,
                    BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
                // The getter is bound only if it returns bool, because CreateDelegate to
                // Func<bool> needs a matching signature.
                if (get != null && get.ReturnType == typeof(bool))
                {
                    _active = (Func<bool>)Delegate.CreateDelegate(
                        typeof(Func<bool>), get);
                }
                Plugin.Logger.LogInfo(
                    $"Daily Seeds {info.Metadata.Version} found"
                    + (_active != null ? "." : ", but without the expected API: seeded runs are not detected."));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Daily Seeds link failed: " + e.Message);
            }
        }
    }
}
