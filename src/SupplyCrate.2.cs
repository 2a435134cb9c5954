using System.Linq;
using System.Reflection;
using Together;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;

namespace CasPrepared
{
    /// <summary>
    /// A huge, worthless crate that holds the loadout. It rots away over a configured
    /// lifetime (see <see cref="SupplyCrateBehaviour"/>) and cannot be lifted or
    /// stowed into another container.
    /// </summary>
    internal static class SupplyCrate
    {
        public const string ItemId = "casprep_supplycrate";

        /// <summary>"Vast" in the box arithmetic, far above any single crate category.</summary>
        private const float HugeCapacity = 1_000_000f;

        public static void Register()
        {
            var crate = new CustomItemInfo
            {
                fullName = "Supply Crate",
                description = "A very heavy crate made of quickly disposable materials. Contains your belongings",
                category = "container",
                slotRotation = 0f,

                // Far too heavy to carry, and it can never be used.
                usable = false,
                usableOnLimb = false,
                weight = 999f,

                // Worthless, untradeable and never spawned naturally; it goes once its
                // condition reaches zero.
                value = 0,
                untradeable = true,
                destroyAtZeroCondition = true,
                decayMinutes = 0f,
                tags = "noautopickup",
                rec = new Recognition(ID.UNIQUE)
            };
            crate.SpawnFrequency = 0;
            crate.Container = new ContainerProperties
            {
                Capacity = HugeCapacity,
                MaxWeightPerItem = HugeCapacity,
                EncumbranceReduction = 1f,
                ItemsVisible = false
            };

            // Decay and glow come from the behaviour on every spawned crate.
            var info = crate.AddSpawnComponent<SupplyCrateBehaviour>();

            ItemRegistry.Register(ItemId, info, AssetLoader.LoadEmbeddedSprite("images.supplycrate.png", 8f));
        }

        public static bool IsCrate(Item item)
            => item != null && item.GetComponent<SupplyCrateBehaviour>() != null;
    }

    /// <summary>
    /// The crate can never be picked up; the local player gets an alert saying why.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Body), "PickUpItem")]
    internal static class Body_PickUpItem_CratePatch
    {
        private static bool Prefix(Body __instance, Item item)
        {
            if (!SupplyCrate.IsCrate(item)) return true;

            // The alert goes only to the local player's own body.
            if (PlayerCamera.main != null && PlayerCamera.main.body == __instance)
                PlayerCamera.main.DoAlert("The supply crate is far too heavy to lift.", false);

            // Returning false skips the original pickup.
            return false;
        }
    }

    /// <summary>Same as <see cref="Body_PickUpItem_CratePatch"/>, for stowing it away.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Container), "LoadItem")]
    internal static class Container_LoadItem_CratePatch
    {
        /// <summary>
        /// False skips LoadItem for crates; everything else passes through.
        /// </summary>
        private static bool Prefix(Item item) => !SupplyCrate.IsCrate(item);
    }

    /// <summary>
    /// Rots the crate away over the configured lifetime, driving its condition to zero
    /// so the engine removes it. Only the server, or a game without a network session,
    /// advances the decay; clients just animate the glow.
    /// </summary>
    public sealed class SupplyCrateBehaviour : MonoBehaviour
    {
        private Item _item;
        private float _elapsed;
        private Light2D _glow;

        private void Start()
        {
            _item = GetComponent<Item>();

            // A crate spawning already worn resumes its decay where it stands.
            if (_item != null)
                _elapsed = (1f - Mathf.Clamp01(_item.condition)) * Lifetime;

            // A soft light marks the crate in the dark.
            _glow = CrateGlow.Attach(transform);
        }

        /// <summary>
        /// At least one second, so the divisions below never divide by zero or by a negative
        /// lifetime.
        /// </summary>
        private static float Lifetime => Mathf.Max(1, ModConfig.CrateLifetimeSeconds.Value);

        private void Update()
        {
            if (_item == null) return;

            // Animated on every peer, before the server-only check.
            CrateGlow.Animate(_glow, _item.condition);

            // Clients only read the condition; they never advance it.
            if (Net.IsRunning && !Net.IsServer) return;

            _elapsed += Time.deltaTime;
            // For example, a lifetime of 600 s with 150 s elapsed gives 0.75. It reaches 0 when
            // the elapsed time reaches the lifetime.
            _item.condition = Mathf.Clamp01(1f - _elapsed / Lifetime);
        }
    }

    /// <summary>
    /// A point light parented to the crate. A fresh <see cref="Light2D"/> applies to no
    /// sorting layers, so the layers and blend style are copied from an existing point
    /// light, falling back to every sorting layer when none is found.
    /// </summary>
    internal static class CrateGlow
    {
        private static readonly Color GlowColor = new Color(0.45f, 0.75f, 1f);
        private const float BaseIntensity = 0.55f;

        /// <summary>Radii of the glow, in world units.</summary>
        private const float OuterRadius = 2.6f;
        private const float InnerRadius = 0.25f;

        private static Light2D _template;

        /// <summary>
        /// Null if the field is not found; every use goes through ?., and then the layers are left
        /// unset.
        /// </summary>
        private static readonly FieldInfo SortingLayersField = typeof(Light2D)
            .GetField("m_ApplyToSortingLayers", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Null when the light cannot be made; the crate works without it.</summary>
        public static Light2D Attach(Transform parent)
        {
            try
            {
                var glow = new GameObject("CasPrepGlow");
                glow.transform.SetParent(parent, false);
                glow.transform.localPosition = Vector3.zero;

                var light = glow.AddComponent<Light2D>();
                light.lightType = Light2D.LightType.Point;

                var template = FindTemplate();
                var layers = template != null ? SortingLayersField?.GetValue(template) as int[] : null;
                if (layers == null || layers.Length == 0)
                    layers = SortingLayer.layers.Select(l => l.id).ToArray(); // an unrendered glow is worse than a loud one
                // Copied, so the glow never shares the template's array.
                SortingLayersField?.SetValue(light, layers.ToArray());

                // Same blend style as the source, or the glow lands on the wrong pass.
                if (template != null) light.blendStyleIndex = template.blendStyleIndex;

                light.color = GlowColor;
                light.intensity = BaseIntensity;
                light.pointLightOuterRadius = OuterRadius;
                light.pointLightInnerRadius = InnerRadius;
                light.falloffIntensity = 0.7f;

                // No shadows from the glow.
                light.shadowsEnabled = false;

                return light;
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogWarning("Supply crate glow unavailable: " + e.Message);
                return null;
            }
        }

        /// <summary>A slow steady throb, flickered out toward the end of the crate's life.</summary>
        public static void Animate(Light2D light, float condition)
        {
            if (light == null) return;

            // Pulse runs from 0.7 to 1.0 with a period of about 3.14 s, so the intensity runs from
            // 0.385 to 0.55.
            var pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 2f);
            // Below 15% condition, noise under 0.35 cuts the pulse to 35%. For example, 0.85
            // becomes about 0.30, an intensity of about 0.16.
            if (condition < 0.15f && Mathf.PerlinNoise(Time.time * 6f, 0.3f) < 0.35f)
                pulse *= 0.35f;

            light.intensity = BaseIntensity * pulse;
        }

        /// <summary>The first point light, other than a crate glow, that applies to sorting layers; null when none.</summary>
        private static Light2D FindTemplate()
        {
            // Cached once found; until then every crate repeats the search.
            if (_template != null) return _template;

            // FindObjectsOfTypeAll also returns inactive objects and assets.
            foreach (var light in Resources.FindObjectsOfTypeAll<Light2D>())
            {
                if (light == null || light.lightType != Light2D.LightType.Point) continue;
                // Crate glows carry copied or fallback layers, so they are never used as the
                // source.
                if (light.gameObject.name == "CasPrepGlow") continue;

                var layers = SortingLayersField?.GetValue(light) as int[];
                if (layers == null || layers.Length == 0) continue;

                _template = light;
                break;
            }

            return _template;
        }
    }
}
