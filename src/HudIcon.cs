/*
 * Draws a pulsing corner icon with the menu key under it, only on repaint events and only while a
 * loadout can be opened. Draw lazily loads the sprite through Icon and the key label style through
 * EnsureKeyStyle. It derives every size from PixelSkin.Unit and switches speed and colour when
 * Urgent holds. GUI.color is saved before any drawing and restored in a finally block, so an early
 * return or an exception leaves later GUI code untinted.
 */
using UnityEngine;

namespace CasPrepared
{
    // A small pulsing button in a screen corner while the loadout can be opened, with the menu key
    // printed under it. It pulses faster and turns red when time or distance runs short.
    internal static class HudIcon
    {
        private const float UrgentSeconds = 30f;
        private const float UrgentRange = 0.75f;
        private const int SpriteSize = 32;

        private static readonly Color UrgentColor = new Color(1f, 0.25f, 0.2f);

        private static Sprite _sprite;
        private static bool _tried;
        private static GUIStyle _keyStyle;
        private static GUIStyle _keySource;

        private static Sprite Icon
        {
            get
            {
                // The load is attempted once: _tried stays set even when the sprite comes back
                // null, so a missing asset is not retried every frame.
                if (_tried) return _sprite;
                _tried = true;
                _sprite = CUCoreLib.Helpers.AssetLoader.LoadEmbeddedSprite("images.button.png", 32f,
                    typeof(HudIcon).Assembly);
                if (_sprite != null && _sprite.texture != null)
                    _sprite.texture.filterMode = FilterMode.Point;
                return _sprite;
            }
        }

        private static bool Visible
        {
            get
            {
                if (!ModConfig.HudIconEnabled.Value || LoadoutUI.IsOpen || !LoadoutClient.IsAvailable)
                    return false;
                var world = WorldGeneration.world;
                return world != null && !world.generatingWorld && PlayerCamera.main != null
                    && !PauseHandler.paused;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (a time limit exists and at most 30 s
        /// remain) or the distance exceeds 75% of the maximum.
        /// </summary>
        private static bool Urgent
            => LoadoutClient.HasTimeLimit && LoadoutClient.RemainingSeconds <= UrgentSeconds
                || LoadoutClient.Distance > LoadoutClient.MaxDistance * UrgentRange;

        public static void Draw()
        {
            // Layout, Repaint and input events all reach OnGUI-style code, and drawing only on
            // Repaint avoids doing the work several times per frame.
            if (Event.current.type != EventType.Repaint || !Visible) return;

            PixelSkin.Ensure();
            float unit = PixelSkin.Unit;
            // The scale is a whole number of at least 1, so the 32 px sprite stays pixel-aligned:
            // unit 16 gives 16*2.4/32 = 1.2, which rounds to 1 for a size of 48, and unit 30 gives
            // 2.25, which rounds to 2 for a size of 96.
            float size = Mathf.Max(1, Mathf.RoundToInt(unit * 2.4f / SpriteSize)) * SpriteSize * 1.5f;
            float keyHeight = Mathf.Round(unit * 1.2f);
            float margin = Mathf.Round(unit * 0.8f);

            HudCorner corner = ModConfig.HudIconCorner.Value;
            bool left = corner == HudCorner.TopLeft || corner == HudCorner.BottomLeft;
            bool top = corner == HudCorner.TopLeft || corner == HudCorner.TopRight;
            var rect = new Rect(left ? margin : Screen.width - margin - size,
                top ? margin : Screen.height - margin - size - keyHeight, size, size);

            bool urgent = Urgent;
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (urgent ? 7f : 2.5f));
            Color tint = urgent ? UrgentColor : Color.white;
            // The sine maps pulse into 0..1, so alpha swings between 0.5 and 1, at 7 rad/s when
            // urgent and 2.5 rad/s otherwise.
            tint.a = Mathf.Lerp(0.5f, 1f, pulse);

            Color oldColor = GUI.color;
            try
            {
                float px = size / SpriteSize;
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                // A translucent dark backing is inset by one sprite pixel (size/32) on each side.
                GUI.DrawTexture(new Rect(rect.x + px, rect.y + px, size - 2f * px, size - 2f * px),
                    Texture2D.whiteTexture);
                GUI.color = tint;
                PixelSkin.DrawSprite(rect, Icon);

                // Returning here still passes through the finally block, which restores the
                // colour.
                if (ModConfig.MenuKey.Value == KeyCode.None) return;

                EnsureKeyStyle();
                string key = ModConfig.MenuKey.Value.ToString();
                GUIStyle style = PixelSkin.Fit(_keyStyle, key, size);
                var keyRect = new Rect(rect.x, rect.yMax, size, keyHeight);
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // The label is drawn twice: a dark copy offset by one pixel as a drop shadow, then
                // the tint at full opacity.
                GUI.Label(new Rect(keyRect.x + 1f, keyRect.y + 1f, keyRect.width, keyRect.height), key, style);
                GUI.color = new Color(tint.r, tint.g, tint.b, 1f);
                GUI.Label(keyRect, key, style);
            }
            finally
            {
                GUI.color = oldColor;
            }
        }

        private static void EnsureKeyStyle()
        {
            // The style is rebuilt whenever PixelSkin.Small becomes a different object, so it
            // follows skin changes.
            if (_keyStyle != null && _keySource == PixelSkin.Small) return;
            _keySource = PixelSkin.Small;
            _keyStyle = new GUIStyle(_keySource) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            _keyStyle.normal.textColor = Color.white;
        }
    }
}
