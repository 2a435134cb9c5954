/*
 * Supply crates get a pulsing 2D point light and, when the mask image is embedded, a tinted
 * overlay, both attached in Start. Each frame Update animates the glow and, on the host or
 * offline, lowers the item's condition linearly over the run's crate lifetime, while networked
 * clients leave condition alone. The owner colour lives as RGB hex in the item's custom data. The
 * host reads it directly; clients send the crate's position on a request channel, and the server
 * answers with the colour of the nearest live crate within three units. Two Harmony prefixes stop
 * crates from being picked up or loaded into containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace CasPrepared
{
    // A dropped supply crate: it glows, wears out over the run's crate
    // lifetime and is tinted with its owner's colour.
    public sealed class SupplyCrateBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Custom-data key holding the owner colour as an RGB hex string without a leading '#',
        /// written by SetOwnerColor and read by TryOwnColor.
        /// </summary>
        internal const string OwnerKey = "casprep.owner";
        /// <summary>
        /// Channel name shared by the client request in ResolveColor and the server handler in
        /// RegisterNetwork.
        /// </summary>
        internal const string ColorChannel = "casprepared.cratecolor";
        /// <summary>
        /// The seventh call to ResolveColor gives up, so at most six real attempts are made.
        /// </summary>
        private const int MaxLookups = 6;

        /// <summary>
        /// Places the light half a unit above the crate's pivot.
        /// </summary>
        private static readonly Vector3 LightOffset = new Vector3(0f, 0.5f, 0f);
        // Crates currently alive, searched when the server answers colour requests.
        private static readonly List<SupplyCrateBehaviour> Live = new List<SupplyCrateBehaviour>();

        private Item _item;
        /// <summary>
        /// Seconds of decay counted so far, seeded in Start from the current condition.
        /// </summary>
        private float _elapsed;
        private Light2D _glow;
        private SpriteRenderer _mask;
        private bool _colorDone;
        /// <summary>
        /// True while a client request is in flight, so Update sends no second request until the
        /// callback clears it.
        /// </summary>
        private bool _asking;
        private int _lookups;
        /// <summary>
        /// Unscaled time of the next allowed lookup: half a second after Start, then two seconds
        /// after each attempt.
        /// </summary>
        private float _nextLookup;

        /// <summary>
        /// Keeping Live in step with enable state means the server never matches a disabled crate.
        /// </summary>
        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        private void Start()
        {
            _item = GetComponent<Item>();
            // Resume the decay from the condition the crate already has.
            if (_item != null)
            {
                // Example: condition 0.25 with a 600-second lifetime gives 450 elapsed, leaving
                // 150 seconds of decay.
                _elapsed = (1f - Mathf.Clamp01(_item.condition)) * Lifetime;
            }

            // Either result may be null; Animate and ApplyColor check for that.
            _glow = CrateGlow.Attach(transform, LightOffset);
            _mask = CrateMask.Attach(this, CrateGlow.GlowColor);

            if (Delivery.TakeDrop(transform.position))
            {
                Delivery.AttachCrateSparks(transform);
            }

            // Unscaled time, so pausing or slowing the game does not delay the lookup.
            _nextLookup = Time.unscaledTime + 0.5f;
        }

        // Lifetime is the shared run rule, never below one second.
        private static float Lifetime
        {
            // A zero or negative rule becomes one second, which keeps the division in Update
            // finite.
            get { return Mathf.Max(1f, RunRules.Get<int>(ModConfig.CrateLifetimeSeconds)); }
        }

        private void Update()
        {
            if (_item == null) return;
            // Runs on every peer, so the flicker follows whatever condition this copy holds.
            CrateGlow.Animate(_glow, _item.condition);

            // Every client resolves its own copy so the glow reads the same
            // owner colour everywhere, host and guests alike.
            if (!_colorDone && !_asking && Time.unscaledTime >= _nextLookup)
            {
                ResolveColor();
            }

            // Clients mirror the host's condition; only the host counts down.
            if (Together.Net.IsRunning && !Together.Net.IsServer) return;

            // Linear decay from full to empty over the lifetime.
            _elapsed += Time.deltaTime;
            // Lifetime is re-read each frame, so a changed rule changes the rate. Example:
            // lifetime 300, elapsed 75 gives 0.75; once elapsed passes 300 the clamp holds it at
            // 0.
            _item.condition = Mathf.Clamp01(1f - _elapsed / Lifetime);
        }

        // The owner's colour is stored in the item's custom data.
        internal static void SetOwnerColor(GameObject crate, Color color)
        {
            // A null crate, or one without an Item, stores nothing.
            Item item = crate != null ? crate.GetComponent<Item>() : null;
            if (item != null) ItemRegistry.SetCustomData(item, OwnerKey, ColorUtility.ToHtmlStringRGB(color));
        }

        /// <summary>
        /// False when the key is missing, the string is empty or it does not parse; '#' is
        /// prepended because the stored hex has none.
        /// </summary>
        private bool TryOwnColor(out Color color)
        {
            color = default(Color);
            string html;
            return ItemRegistry.TryGetCustomData<string>(_item, OwnerKey, out html)
                && !string.IsNullOrEmpty(html)
                && ColorUtility.TryParseHtmlString("#" + html, out color);
        }

        private void ResolveColor()
        {
            // A bounded number of attempts; after that the default glow stays.
            if (++_lookups > MaxLookups) { _colorDone = true; return; }
            // Set before anything is sent, so failed, negative or unanswered attempts all retry at
            // this two-second pace.
            _nextLookup = Time.unscaledTime + 2f;
            if (Together.Net.IsRunning && !Together.Net.IsServer)
            {
                _asking = true;
                // Only the position is sent; the server finds the crate by proximity, not by any
                // identifier.
                JToken request = new JObject { { "x", transform.position.x }, { "y", transform.position.y } };
                // A false return means no callback will come, so _asking is cleared at once and
                // the next lookup retries.
                if (!MultiplayerApi.RequestServer(ColorChannel, request, delegate (JToken response)
                    {
                        _asking = false;
                        // _asking is reset first; the Unity null check then stops a crate
                        // destroyed while waiting from being touched.
                        if (this == null) return;
                        // A negative answer leaves the default glow and the
                        // next lookup retries.
                        string html = response != null ? response.Value<string>("color") : null;
                        Color c;
                        if (!string.IsNullOrEmpty(html) && ColorUtility.TryParseHtmlString("#" + html, out c))
                        {
                            ApplyColor(c);
                        }
                    }, true)) { _asking = false; }
                return;
            }
            // Host or offline path: reads its own custom data, and when no colour is stored yet
            // nothing changes and a later lookup retries.
            Color own;
            if (TryOwnColor(out own)) ApplyColor(own);
        }

        private void ApplyColor(Color color)
        {
            // Setting this ends all further lookups for this crate.
            _colorDone = true;
            if (_glow != null) _glow.color = color;
            if (_mask != null) _mask.color = CrateMask.Tint(color);
        }

        // The server answers colour requests with the colour of the nearest
        // live crate within three units of the asked position.
        internal static void RegisterNetwork()
        {
            // The sender is ignored; the handler's return value is the reply.
            MultiplayerBridge.RegisterServerHandler(ColorChannel, delegate (uint sender, JToken payload)
            {
                return HandleColorRequest(payload);
            });
        }

        private static JToken HandleColorRequest(JToken payload)
        {
            // Only the server answers.
            if (!Together.Net.IsServer || payload == null) return null;
            Vector2 at = new Vector2(payload.Value<float>("x"), payload.Value<float>("y"));
            SupplyCrateBehaviour best = null;
            // Only crates strictly closer than three units qualify. Example: crates at 1.2 and 2.5
            // units, and the 1.2 one wins. Distance is in 2D, so z is ignored.
            float bestDist = 3f;
            foreach (SupplyCrateBehaviour crate in Live)
            {
                if (crate == null || crate._item == null) continue;
                float d = Vector2.Distance(crate.transform.position, at);
                if (d < bestDist) { best = crate; bestDist = d; }
            }
            Color color;
            // An empty object carries no "color", so the client keeps its default glow and
            // retries.
            if (best == null || !best.TryOwnColor(out color))
            {
                return new JObject();
            }
            return new JObject { { "color", ColorUtility.ToHtmlStringRGB(color) } };
        }

    }

    // A tinted overlay drawn over the crate art from an embedded mask image.
    internal static class CrateMask
    {
        private const float Opacity = 0.75f;

        private static Sprite _sprite;
        private static bool _tried;

        private static Sprite Sprite
        {
            get
            {
                // A failed load is cached too, so the resource list is scanned at most once.
                if (_tried) return _sprite;
                _tried = true;
                // Only load the mask when the resource is embedded.
                bool embedded = typeof(CrateMask).Assembly.GetManifestResourceNames()
                    .Any(delegate (string n) { return n.EndsWith("images.supplycrate_mask.png"); });
                if (embedded)
                {
                    _sprite = AssetLoader.LoadEmbeddedSprite("images.supplycrate_mask.png", 8f, typeof(CrateMask).Assembly);
                }
                return _sprite;
            }
        }

        // The drawn tint is the colour at reduced opacity.
        internal static Color Tint(Color color)
        {
            return new Color(color.r, color.g, color.b, Opacity);
        }

        // Null when the mask sprite or the crate's own renderer is missing.
        // The overlay shares the crate art's material and layer, drawn just above it.
        public static SpriteRenderer Attach(SupplyCrateBehaviour crate, Color color)
        {
            // Any failure is logged and yields null, so the crate still works without an overlay.
            try
            {
                Sprite sprite = Sprite;
                SpriteRenderer art = crate.GetComponent<SpriteRenderer>();
                if (sprite == null || art == null) return null;
                GameObject go = new GameObject("CasPrepMask");
                go.transform.SetParent(crate.transform, false);
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = sprite;
                sr.color = Tint(color);
                // Same material and sorting layer, one order higher, so the overlay draws just
                // above the crate art.
                sr.sharedMaterial = art.sharedMaterial;
                sr.sortingLayerID = art.sortingLayerID;
                sr.sortingOrder = art.sortingOrder + 1;
                // Mirroring of the crate art carries over.
                sr.flipX = art.flipX;
                sr.flipY = art.flipY;
                return sr;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Crate colour mask unavailable: " + e.Message);
                return null;
            }
        }
    }

    // A Universal 2D point light attached to the crate.
    internal static class CrateGlow
    {
        private const float BaseIntensity = 0.55f;
        private const float OuterRadius = 2.6f;
        private const float InnerRadius = 0.25f;
        /// <summary>
        /// Private Light2D field read by reflection; if it is not found this is null and the ?.
        /// calls skip it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SortingLayersField =
            typeof(Light2D).GetField("m_ApplyToSortingLayers",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // A cool sky blue, used until the owner's colour is known.
        internal static readonly Color GlowColor = new Color(0.45f, 0.75f, 1.0f);

        private static Light2D _template;

        // Best-effort: returns null when the light cannot be created.
        public static Light2D Attach(Transform parent)
        {
            // Same as the two-argument overload with no offset.
            return Attach(parent, Vector3.zero);
        }

        // localOffset positions the light relative to the parent.
        public static Light2D Attach(Transform parent, Vector3 localOffset)
        {
            try
            {
                GameObject go = new GameObject("CasPrepGlow");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = localOffset;
                Light2D light = go.AddComponent<Light2D>();
                light.lightType = Light2D.LightType.Point;
                // Copy the sorting layers of an existing point light so the
                // glow reaches the world sprites.
                Light2D template = FindTemplate();
                // Reads the template's layer IDs, or null when there is no template or no field.
                int[] layers = template != null ? SortingLayersField?.GetValue(template) as int[] : null;
                if (layers == null || layers.Length == 0)
                {
                    // No template found: light every sorting layer by ID.
                    layers = SortingLayer.layers.Select(l => l.id).ToArray();
                }
                // ToArray gives the new light its own array rather than sharing one.
                SortingLayersField?.SetValue(light, layers.ToArray());
                if (template != null) light.blendStyleIndex = template.blendStyleIndex;
                light.color = GlowColor;
                light.intensity = BaseIntensity;
                light.pointLightOuterRadius = OuterRadius;
                light.pointLightInnerRadius = InnerRadius;
                light.falloffIntensity = 0.7f;
                light.shadowsEnabled = false;
                return light;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Supply crate glow unavailable: " + e.Message);
                return null;
            }
        }

        // Gentle pulse, with flicker when nearly spent.
        public static void Animate(Light2D light, float condition)
        {
            if (light == null) return;
            // Shimmer swings between 0.7 and 1.0 with a period of about 3.14 seconds, so intensity
            // runs from 0.385 to 0.55.
            float shimmer = 0.85f + 0.15f * Mathf.Sin(Time.time * 2f);
            // Below 0.15 condition, noise dips cut the shimmer to 35 percent. Example: 0.85 × 0.35
            // ≈ 0.30, giving intensity near 0.16.
            if (condition < 0.15f && Mathf.PerlinNoise(Time.time * 6f, 0.3f) < 0.35f) shimmer *= 0.35f;
            light.intensity = BaseIntensity * shimmer;
        }

        private static Light2D FindTemplate()
        {
            // Unity's null check makes a destroyed template count as missing, so a new search
            // runs.
            if (_template != null) return _template;
            // Borrow the sorting-layer layout of an existing point light that has one.
            foreach (Light2D l in Resources.FindObjectsOfTypeAll<Light2D>())
            {
                if (l == null || l.lightType != Light2D.LightType.Point) continue;
                // Skips this mod's own glows.
                if (l.gameObject.name == "CasPrepGlow") continue;
                int[] layers = SortingLayersField?.GetValue(l) as int[];
                if (layers == null || layers.Length == 0) continue;
                _template = l;
                break;
            }
            return _template;
        }
    }

    // Crates cannot be picked up; the local player is told why.
    [HarmonyPatch(typeof(Body), "PickUpItem")]
    internal static class Body_PickUpItem_CratePatch
    {
        /// <summary>
        /// Returning false skips the original PickUpItem; the alert is shown only when the blocked
        /// body belongs to the local camera's player.
        /// </summary>
        private static bool Prefix(Body __instance, Item item)
        {
            if (!SupplyCrate.IsCrate(item)) return true;
            if (PlayerCamera.main != null && PlayerCamera.main.body == __instance)
            {
                PlayerCamera.main.DoAlert(Text.CrateTooHeavy, false);
            }
            return false;
        }
    }

    // Crates are never loaded into containers.
    [HarmonyPatch(typeof(Container), "LoadItem")]
    internal static class Container_LoadItem_CratePatch
    {
        /// <summary>
        /// False skips the original LoadItem for crates; other items load as usual.
        /// </summary>
        private static bool Prefix(Item item)
        {
            return !SupplyCrate.IsCrate(item);
        }
    }
}
