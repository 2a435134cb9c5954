/*
 * Builds a themed IMGUI skin once and rebuilds it only when the UI scale, the game font, whether
 * the host's frame sprites exist, or the screen size changes. Ensure is the entry point; it calls
 * Build, which turns either the host sprites or generated pixel frames into point-filtered
 * textures and derives every public style from them. Build also destroys the textures and the skin
 * it made on the previous run, so a style from an older build must not be kept. The drawing
 * helpers read those styles and FontSize, so Ensure has to run before them. Fit keeps a cache of
 * resized style copies, and Build empties it.
 */
using System;
using System.Collections.Generic;
using Together;
using UnityEngine;

namespace CasPrepared
{
    internal static class PixelSkin
    {
        public static GUIStyle Window, Panel, Inset, Title, Label, Muted, Small, Right, RightMuted;
        public static GUIStyle Accent, Success, Warning, Danger;
        public static GUIStyle Button, BigButton, SmallButton, Row, Field, Tab, TabActive, TabFiller;
        public static GUIStyle BarBack, BarFill, BarFillDanger, Banner, ItemName, ItemNameAccent, ItemPrice;
        public static GUISkin Skin { get; private set; }
        /// <summary>
        /// Font size in pixels, used as the length unit for marquee speed and bar insets.
        /// </summary>
        public static float Unit => FontSize;

        // Size every text element in themed GUI code uses; recomputed with the theme so it tracks the
        // game's UI scale.
        public static int FontSize { get; private set; } = 20;

        /// <summary>
        /// Values from the last Build, compared by Ensure to decide whether the skin is stale.
        /// </summary>
        private static Font _builtFont;
        private static bool _builtWithTogether;
        private static int _builtW, _builtH;
        private static float _builtScale = -1f;
        /// <summary>
        /// Every texture made through Frame2D since the last Build; the next Build destroys them
        /// all before making new ones.
        /// </summary>
        private static readonly List<Texture2D> OwnedTextures = new List<Texture2D>();

        public static readonly Color TextColor = Hex(0xE6E6E6);
        public static readonly Color MutedColor = Hex(0xA3A3A3);
        public static readonly Color AccentColor = Hex(0x91D1FF);
        public static readonly Color SuccessColor = Hex(0xA2E8AF);
        public static readonly Color WarningColor = Hex(0xFFC814);
        public static readonly Color DangerColor = Hex(0xFF8787);

        /// <summary>
        /// Thin accessors over the host mod's values, read fresh on each call so a change there
        /// shows up at the next Ensure.
        /// </summary>
        private static Sprite TogetherSmall => UIManager.uiBlockSmall;
        private static Sprite TogetherNano => UIManager.uiBlockNano;
        private static Font GameFont => CoopModAssets.gamefont;
        private static float UiScale => UIBullshit.uiScale;
        private static float BaseFontSize => UIBullshit.DEFAULT_RETROGAME_FONTSIZE;

        /// <summary>
        /// Call once per GUI pass before using any style; it costs only comparisons when nothing
        /// has changed.
        /// </summary>
        public static void Ensure()
        {
            float scale = CurrentScale();
            // Both host sprites are needed; if either is missing, Build uses generated frames.
            bool withTogether = TogetherSmall != null && TogetherNano != null;
            if (Skin != null && Mathf.Approximately(scale, _builtScale)
                && _builtFont == GameFont && withTogether == _builtWithTogether
                && _builtW == Screen.width && _builtH == Screen.height) return;
            _builtW = Screen.width;
            _builtH = Screen.height;
            Build(scale, withTogether);
        }

        // Together's uiScale is the anchor; the Screen height ratio is what we fall back to if it
        // ever reads as nonsense.
        private static float CurrentScale()
        {
            // Example: a uiScale of 0 on a 720-pixel-high screen gives 720/1080 ≈ 0.67; the clamp
            // then keeps any result between 0.4 and 6.
            float ui = UiScale;
            if (ui <= 0.01f || float.IsNaN(ui)) ui = Screen.height / 1080f;
            return Mathf.Clamp(ui, 0.4f, 6f);
        }

        private static void Build(float scale, bool withTogether)
        {
            // Records the inputs first, so Ensure sees this build as current even if a later step
            // falls back.
            _builtScale = scale;
            _builtFont = GameFont;
            _builtWithTogether = withTogether;
            // The floor of 10 keeps text readable at the smallest clamped scale.
            FontSize = Mathf.Max(10, Mathf.RoundToInt(BaseFontSize * scale));
            if (Skin != null) UnityEngine.Object.Destroy(Skin);
            // Starts from a copy of whatever GUI.skin is current, so styles that are not
            // overridden below keep that skin's look.
            Skin = UnityEngine.Object.Instantiate(GUI.skin);
            Skin.hideFlags = HideFlags.HideAndDontSave;
            if (GameFont != null) Skin.font = GameFont;

            // Earlier styles still point at these textures, so after this line only the styles
            // made by this Build are usable.
            foreach (Texture2D t in OwnedTextures) if (t != null) UnityEngine.Object.Destroy(t);
            OwnedTextures.Clear();

            // Size of one art pixel on screen: scale 1 gives 3, scale 2 gives 6, and scale 0.4
            // rounds to 1.
            int pixel = Mathf.Max(1, Mathf.RoundToInt(3 * scale));
            Frame window = null;
            Frame snug = null;
            Texture2D track = null;
            if (withTogether)
            {
                try
                {
                    // The tuples are (brightness, alpha) for the Normal, Dim, Hover and Active
                    // states, so each state is a darker or more transparent copy of the same
                    // sprite.
                    window = FromSprite(TogetherSmall, pixel, 4, (1f, 0.97f), (1f, 0.85f), (0.65f, 0.75f), (0.4f, 0.75f));
                    snug = FromSprite(TogetherNano, pixel, 2, (1f, 0.9f), (1f, 0.8f), (0.65f, 0.7f), (0.4f, 0.7f));
                    track = Tinted(TogetherNano, pixel, 0.45f, 0.6f);
                }
                catch (Exception e)
                {
                    // Any exception while reading the sprites is logged, and the generated frames
                    // are used instead.
                    Plugin.Logger.LogWarning("Together UI sprites unusable, using generated frames: " + e.Message);
                    snug = null;
                    window = null;
                }
            }
            // One check covers a failed try and the case with no host sprites, so all three
            // textures are replaced together.
            if (window == null || snug == null || track == null)
            {
                window = Frame.Generated(pixel, 2);
                // The snug frame uses half the art-pixel size, at least 1, so small panels get
                // thinner edges.
                snug = Frame.Generated(Mathf.Max(1, pixel / 2), 2);
                track = Generated(pixel, new Color(0.35f, 0.35f, 0.35f), new Color(0.05f, 0.05f, 0.05f, 0.7f));
            }
            Texture2D accentTex = Solid(AccentColor);
            Texture2D dangerTex = Solid(DangerColor);

            // Body text is slightly smaller than FontSize: FontSize 20 at scale 1 gives 19, and
            // the result is never below 9.
            int textSize = Mathf.Max(9, FontSize - Mathf.Max(1, Mathf.RoundToInt(scale)));
            // FontSize 20 gives 7 pixels of padding; the minimum is 2.
            int pad = Mathf.Max(2, Mathf.RoundToInt(FontSize * 0.35f));

            // Cached sized copies belong to the old styles, which are replaced below.
            _fitCache.Clear();
            Label = Text(Skin.label, TextColor, textSize);
            Label.wordWrap = false;
            Label.alignment = TextAnchor.MiddleLeft;
            Label.padding = new RectOffset(pad / 2, pad / 2, 0, 0);
            Label.margin = new RectOffset(2, 2, 2, 2);
            // Most text styles are copies of Label, so Label must be configured first to pass its
            // padding, margin and alignment on to them.
            Muted = Text(Label, MutedColor, textSize);
            Small = Text(Label, MutedColor, Mathf.RoundToInt(textSize * 0.8f));
            Small.wordWrap = true;
            Small.alignment = TextAnchor.UpperLeft;
            Right = Text(Label, TextColor, textSize);
            Right.alignment = TextAnchor.MiddleRight;
            RightMuted = Text(Right, MutedColor, textSize);
            Accent = Text(Label, AccentColor, textSize);
            Success = Text(Label, SuccessColor, textSize);
            Warning = Text(Label, WarningColor, textSize);
            Danger = Text(Label, DangerColor, textSize);
            Title = Text(Label, TextColor, Mathf.RoundToInt(textSize * 1.25f));
            int itemSize = Mathf.RoundToInt(textSize * 0.8f);
            ItemName = Text(Label, TextColor, itemSize);
            ItemName.clipping = TextClipping.Clip;
            ItemNameAccent = Text(ItemName, AccentColor, itemSize);
            ItemPrice = Text(Right, TextColor, itemSize);

            Window = new GUIStyle(Skin.window)
            {
                border = Offset(window.Border),
                padding = new RectOffset(window.Border + pad, window.Border + pad, window.Border + pad, window.Border + pad),
                overflow = new RectOffset(0, 0, 0, 0),
                contentOffset = Vector2.zero
            };
            // The window uses one texture for every state, so it does not flash on hover or focus.
            Window.normal.background = Window.onNormal.background = window.Normal;
            Window.hover.background = Window.onHover.background = window.Normal;
            Window.focused.background = Window.onFocused.background = window.Normal;
            Window.active.background = Window.onActive.background = window.Normal;
            Panel = Box(snug.Normal, snug.Border, pad);
            // Inset and BarBack use the darker track texture but take the snug frame's border
            // width for nine-slicing.
            Inset = Box(track, snug.Border, pad / 2);
            Banner = Box(window.Normal, window.Border, pad);
            Banner.font = GameFont;
            Banner.fontSize = textSize;
            Banner.alignment = TextAnchor.MiddleCenter;
            SetTextColor(Banner, WarningColor);

            BarBack = Box(track, snug.Border, 0);
            // Solid 1x1 textures with no border just stretch to fill whatever rect DrawBar gives
            // them.
            BarFill = Box(accentTex, 0, 0);
            BarFillDanger = Box(dangerTex, 0, 0);

            Button = ButtonStyle(Skin.button, window, textSize, pad);
            BigButton = ButtonStyle(Skin.button, window, Mathf.RoundToInt(textSize * 1.15f), pad);
            SmallButton = ButtonStyle(Skin.button, snug, textSize, Mathf.Max(1, pad / 3));
            // ButtonStyle sets padding from the frame border; it is cleared here so small buttons
            // can hold a glyph in a tight rect.
            SmallButton.padding = new RectOffset(0, 0, 0, 0);

            // Rows show no frame at rest and the snug frame on hover and press.
            Row = new GUIStyle(Skin.button)
            {
                font = GameFont, fontSize = textSize, alignment = TextAnchor.MiddleLeft,
                border = Offset(snug.Border), padding = new RectOffset(pad, pad, 0, 0),
                margin = new RectOffset(0, 0, 0, 0), overflow = new RectOffset(0, 0, 0, 0)
            };
            Row.normal.background = null;
            Row.hover.background = Row.onHover.background = snug.Hover;
            Row.active.background = Row.onActive.background = snug.Active;
            Row.focused.background = null;
            SetTextColor(Row, TextColor);

            Tab = ButtonStyle(Skin.button, snug, Mathf.RoundToInt(textSize * 0.7f), Mathf.Max(1, pad / 2));
            // Inactive tabs rest on the track texture. They keep ButtonStyle's hover and press
            // frames, and their text gets brighter on hover.
            Tab.normal.background = track;
            SetTextColor(Tab, MutedColor);
            Tab.hover.textColor = TextColor;
            TabActive = new GUIStyle(Tab);
            TabActive.normal.background = TabActive.hover.background = snug.Normal;
            SetTextColor(TabActive, AccentColor);
            TabFiller = new GUIStyle(Tab);
            // The filler tab keeps Tab's font and padding but draws no background, so it pads out
            // the empty part of a tab strip.
            TabFiller.normal.background = TabFiller.hover.background = TabFiller.active.background = null;

            Field = new GUIStyle(Skin.textField)
            {
                font = GameFont, fontSize = textSize, alignment = TextAnchor.MiddleLeft,
                border = Offset(snug.Border), padding = new RectOffset(snug.Border + pad, snug.Border + pad, snug.Border, snug.Border),
                margin = new RectOffset(2, 2, 2, 2), wordWrap = false, clipping = TextClipping.Clip
            };
            // A field rests on the track, shows the dim frame on hover, and shows the full frame
            // while focused for typing.
            Field.normal.background = Field.onNormal.background = track;
            Field.hover.background = Field.onHover.background = snug.Dim;
            Field.focused.background = Field.onFocused.background = snug.Normal;
            SetTextColor(Field, TextColor);
            Skin.settings.cursorColor = TextColor;
            Skin.settings.selectionColor = new Color(AccentColor.r, AccentColor.g, AccentColor.b, 0.4f);

            // Scrollbar thickness follows text size, with a minimum of 8 pixels.
            float barWidth = Mathf.Max(8f, Mathf.Round(textSize * 0.8f));
            ScrollBar(Skin.verticalScrollbar, Skin.verticalScrollbarThumb, track, snug, barWidth, true);
            ScrollBar(Skin.horizontalScrollbar, Skin.horizontalScrollbarThumb, track, snug, barWidth, false);
            Skin.scrollView.normal.background = null;
            Skin.scrollView.padding = new RectOffset(0, 0, 0, 0);

            // These built-in slots are swapped last, so calls that use default styles, such as
            // GUI.Label without a style, get the themed look once Skin is active.
            Skin.label = Label;
            Skin.button = Button;
            Skin.textField = Field;
            Skin.box = Panel;
            Skin.window = Window;
        }

        // ----- drawing helpers -----

        public static void DrawSprite(Rect rect, Sprite sprite)
        {
            // Draws only on Repaint, because layout and input events do not draw textures.
            if (sprite == null || sprite.texture == null || Event.current.type != EventType.Repaint) return;
            Texture2D tex = sprite.texture;
            Rect r = sprite.textureRect;
            // Turns the sprite's pixel rect inside its atlas into 0–1 texture coordinates.
            var uv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);

            // Aspect-fit into the slot so tiny icon sprites never stretch.
            float aspect = r.width / Mathf.Max(1f, r.height);
            Rect dest = rect;
            // Example: a 32x16 sprite in a 40x40 rect has aspect 2, so it draws 40x20 with 10
            // pixels above it. A sprite wider than the rect fits its width, others its height.
            if (aspect > rect.width / Mathf.Max(1f, rect.height)) { dest.height = rect.width / aspect; dest.y += (rect.height - dest.height) / 2f; }
            else { dest.width = rect.height * aspect; dest.x += (rect.width - dest.width) / 2f; }

            GUI.DrawTextureWithTexCoords(dest, tex, uv);
        }

        /// <summary>
        /// Timing for MarqueeLabel; the speed is scaled by Unit, so the scroll keeps its apparent
        /// speed at any UI scale.
        /// </summary>
        private const float MarqueeDelay = 0.5f;     // idle at the left edge before the scroll starts
        private const float MarqueeEdgePause = 1f;   // idle at either end of each pass
        private const float MarqueeSpeedUnits = 3f;  // font units per second

        /// <summary>
        /// Only one marquee runs at a time; this shared state belongs to whichever label is
        /// hovered.
        /// </summary>
        private static string _marqueeKey;           // label identity; a new key restarts the scroll
        private static float _marqueeSince;          // unscaled time the current label first showed
        private static int _marqueeFrame = -10;      // last frame a marquee label drew

        // Scrolls the full label back and forth while it is hovered and too long for its rect,
        // otherwise draws the plain fitted label. A new key or a lapse of more than one frame
        // restarts the timer.
        public static void MarqueeLabel(Rect rect, string text, GUIStyle style, string key, bool hovered)
        {
            var content = new GUIContent(text);
            float width = style.CalcSize(content).x;
            if (!hovered || width <= rect.width || rect.width <= 0f)
            {
                FitLabel(rect, text, style);
                return;
            }

            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            // A gap of more than one frame means the label stopped being drawn or hovered, so its
            // scroll restarts from the left.
            if (_marqueeKey != key || frame - _marqueeFrame > 1)
            {
                _marqueeKey = key;
                _marqueeSince = now;
            }
            _marqueeFrame = frame;

            float t = (now - _marqueeSince) - MarqueeDelay;
            if (t < 0f)
            {
                // During the first delay the text is drawn exactly as when not hovered, so the
                // switch to scrolling starts at offset 0.
                FitLabel(rect, text, style); // no jump when the delay ends
                return;
            }
            float overflow = width - rect.width;
            float travel = Mathf.Max(1f, Unit * MarqueeSpeedUnits);
            float pass = overflow / travel;
            // One cycle is pause, scroll out, pause, scroll back. Example: overflow 60, Unit 20
            // gives travel 60 px/s and pass 1 s, so a 4 s cycle holds at 0, moves to 60, holds,
            // then returns.
            float c = t % (2f * (MarqueeEdgePause + pass));
            float x = c < MarqueeEdgePause ? 0f
                : c < MarqueeEdgePause + pass ? (c - MarqueeEdgePause) * travel
                : c < 2f * MarqueeEdgePause + pass ? overflow
                : overflow - (c - 2f * MarqueeEdgePause - pass) * travel;

            GUI.BeginClip(rect);
            // Shifting the label left inside a clip shows the hidden part. The extra pixel of
            // width keeps the last glyph from clipping, and rounding keeps glyphs on whole pixels.
            UnityEngine.GUI.Label(new Rect(-Mathf.Round(Mathf.Clamp(x, 0f, overflow)), 0f, width + 1f, rect.height), content, style);
            GUI.EndClip();
        }

        public static void FitLabel(Rect rect, string text, GUIStyle style)
        {
            // Binary search for the longest prefix that still fits with a trailing "..".
            var content = new GUIContent(text);
            // Widths are compared without the style's padding, so the padding is removed from the
            // rect as well.
            float drawable = rect.width - style.padding.horizontal;
            if (drawable > 0f && style.CalcSize(content).x - style.padding.horizontal > drawable)
            {
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    // Rounds mid up so that lo = mid always moves forward. The search keeps lo as
                    // the longest prefix known to fit, and 0 when nothing fits, which draws just
                    // "..".
                    int mid = (lo + hi + 1) / 2;
                    // Trailing spaces are trimmed before the dots are added.
                    content.text = text.Substring(0, mid).TrimEnd() + "..";
                    if (style.CalcSize(content).x - style.padding.horizontal <= drawable) lo = mid;
                    else hi = mid - 1;
                }
                content.text = text.Substring(0, lo).TrimEnd() + "..";
            }
            GUI.Label(rect, content, style);
        }

        public static void DrawBar(Rect rect, float fraction, bool danger)
        {
            GUI.Box(rect, GUIContent.none, BarBack);
            // Inset of the fill inside the track border: Unit 20 gives 3 pixels, and it is at
            // least 2.
            float inner = Mathf.Max(2f, Mathf.Round(Unit * 0.15f));
            var fill = new Rect(rect.x + inner, rect.y + inner, (rect.width - inner * 2f) * Mathf.Clamp01(fraction), rect.height - inner * 2f);
            // Fractions are clamped to 0–1. A fill narrower than one pixel is skipped, so an empty
            // bar shows only the track.
            if (fill.width >= 1f) GUI.Box(fill, GUIContent.none, danger ? BarFillDanger : BarFill);
        }

        /// <summary>
        /// One nine-slice frame in four brightness states; Border is its border in screen pixels,
        /// matching the upscaled texture.
        /// </summary>
        private sealed class Frame
        {
            public readonly int Border;
            public readonly Texture2D Normal, Dim, Hover, Active;

            public Frame(int border, Texture2D normal, Texture2D dim, Texture2D hover, Texture2D active)
            {
                Border = Mathf.Max(1, border);
                Normal = normal; Dim = dim; Hover = hover; Active = active;
            }

            // Fallback frames: a light border darkened per state around a dark fill.
            public static Frame Generated(int pixel, int borderPixels)
            {
                // Each state darkens the border and changes the fill's shade and opacity.
                Color main = new Color(0.95f, 0.95f, 0.95f);
                return new Frame(
                    pixel * borderPixels,
                    PixelSkin.Generated(pixel, main, new Color(0.055f, 0.055f, 0.055f, 0.97f)),
                    PixelSkin.Generated(pixel, main * 0.85f, new Color(0.06f, 0.06f, 0.06f, 0.85f)),
                    PixelSkin.Generated(pixel, main * 0.65f, new Color(0.12f, 0.12f, 0.12f, 0.9f)),
                    PixelSkin.Generated(pixel, main * 0.45f, new Color(0.2f, 0.2f, 0.2f, 0.9f)));
            }
        }

        private static Frame FromSprite(Sprite sprite, int pixel, int defaultBorder,
            (float, float) normal, (float, float) dim, (float, float) hover, (float, float) active)
        {
            Rect r = sprite.textureRect;
            int iw = Mathf.RoundToInt(r.width), ih = Mathf.RoundToInt(r.height);
            // The sprite's own border, else the default, clamped so it fits inside the sprite.
            int border = Mathf.RoundToInt(sprite.border.x);
            if (border <= 0) border = defaultBorder;
            border = Mathf.Clamp(border, 1, Mathf.Max(1, (Mathf.Min(iw, ih) - 1) / 2));
            return new Frame(border * pixel,
                Tinted(sprite, pixel, normal.Item1, normal.Item2),
                Tinted(sprite, pixel, dim.Item1, dim.Item2),
                Tinted(sprite, pixel, hover.Item1, hover.Item2),
                Tinted(sprite, pixel, active.Item1, active.Item2));
        }

        // Nearest-upscale a sprite rect, scale its colour by brightness and its alpha by alpha.
        private static Texture2D Tinted(Sprite sprite, int pixel, float brightness, float alpha)
        {
            Texture2D atlas = sprite.texture;
            Rect r = sprite.textureRect;
            int x = Mathf.RoundToInt(r.x), y = Mathf.RoundToInt(r.y);
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            Color[] src = atlas.GetPixels(x, y, w, h);
            int nw = w * pixel, nh = h * pixel;
            var tex = Frame2D(nw, nh);
            Color[] dst = new Color[nw * nh];
            for (int dy = 0; dy < nh; dy++)
            {
                for (int dx = 0; dx < nw; dx++)
                {
                    // GetPixels returns rows in order, so integer division by pixel maps each
                    // output pixel back to its source texel.
                    Color c = src[(dy / pixel) * w + dx / pixel];
                    float keep = c.a;
                    // Multiplying the whole Color also scales alpha, so the original alpha is
                    // saved first and then multiplied only by the alpha factor.
                    c *= brightness;
                    c.a = keep * alpha;
                    dst[dy * nw + dx] = c;
                }
            }
            tex.SetPixels(dst);
            tex.Apply();
            return tex;
        }
        // A frame five cells wide: a one-cell border with cleared corners around the fill.
        private static Texture2D Generated(int pixel, Color border, Color fill)
        {
            // Example: pixel 3 gives a 15x15 texture with a 3-pixel border and 3x3 transparent
            // corners.
            int size = pixel * 5;
            var tex = Frame2D(size, size);
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A pixel in both an edge column and an edge row is a corner, and corners are
                    // cleared to round the frame off.
                    bool edgeBand = x < pixel || y < pixel || x >= size - pixel || y >= size - pixel;
                    bool clearBand = (x < pixel || x >= size - pixel) && (y < pixel || y >= size - pixel);
                    px[y * size + x] = clearBand ? Color.clear : (edgeBand ? border : fill);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
        /// <summary>
        /// A 1x1 texture; styles stretch it to any size.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            var tex = Frame2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        // Point-filtered, clamped texture, destroyed on the next build.
        private static Texture2D Frame2D(int w, int h)
        {
            // Point filtering keeps the art pixels sharp when scaled, and Clamp stops edges from
            // bleeding across nine-slice seams.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            OwnedTextures.Add(tex);
            return tex;
        }

        // Shrink a style's font until the string fits the width, down to MinFitScale of its size,
        // caching the sized copies. Wrapping styles are returned unchanged.
        private static readonly Dictionary<GUIStyle, Dictionary<int, GUIStyle>> _fitCache = new Dictionary<GUIStyle, Dictionary<int, GUIStyle>>();
        /// <summary>
        /// Shared scratch content for measuring. It is overwritten on every call, so callers must
        /// not hold on to it.
        /// </summary>
        private static readonly GUIContent _fitContent = new GUIContent();
        /// <summary>
        /// Example: a 20-pixel style shrinks no lower than 11; any result is at least 6.
        /// </summary>
        private const float MinFitScale = 0.55f;

        public static GUIStyle Fit(GUIStyle style, string text, float width)
        {
            // Wrapping styles are returned unchanged because their height grows instead of their
            // width.
            if (style == null || string.IsNullOrEmpty(text) || width <= 1f || style.wordWrap) return style;
            _fitContent.text = text;
            if (style.CalcSize(_fitContent).x <= width) return style;
            // A fontSize of 0 means the style uses its font's own size, so FontSize is used as the
            // starting point.
            int from = style.fontSize > 0 ? style.fontSize : FontSize;
            int min = Mathf.Max(6, Mathf.RoundToInt(from * MinFitScale));
            GUIStyle fit = style;
            for (int size = from - 1; size >= min; size--)
            {
                fit = Sized(style, size);
                // If no size fits, the loop ends at min and the smallest copy is returned even
                // though the text overflows. If from-1 is already below min, the style itself is
                // returned.
                if (fit.CalcSize(_fitContent).x <= width) break;
            }
            return fit;
        }

        private static GUIStyle Sized(GUIStyle style, int size)
        {
            // Keyed by style instance, so the copies made for one style never mix with another's.
            if (!_fitCache.TryGetValue(style, out Dictionary<int, GUIStyle> bySize))
            {
                // Once there are more than 256 source styles, the whole cache is dropped rather
                // than trimmed.
                if (_fitCache.Count > 256) _fitCache.Clear();
                _fitCache[style] = bySize = new Dictionary<int, GUIStyle>();
            }
            if (!bySize.TryGetValue(size, out GUIStyle sized))
                bySize[size] = sized = new GUIStyle(style) { fontSize = size };
            return sized;
        }

        // Width a string wants at this style, for sizing elastic columns by their longest value.
        public static float TextWidth(GUIStyle style, string text)
        {
            _fitContent.text = text ?? string.Empty;
            return style.CalcSize(_fitContent).x;
        }

        public static bool FitButton(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // Reserves a layout rect first, so the font is chosen from the real width the layout
            // gives.
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, style, options);
            return GUI.Button(r, text, Fit(style, text, r.width));
        }

        // Layout label whose font shrinks to fit its rect.
        public static void FitLabel(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, style, options);
            GUI.Label(r, text, Fit(style, text, r.width));
        }

        // Layout label hugging its text, capped at maxWidth and fitted only when the cap bites.
        public static float FitLabel(string text, GUIStyle style, float maxWidth, params GUILayoutOption[] options)
        {
            // Takes the text's natural width, capped at maxWidth and at least 1, so Fit shrinks
            // the font only when the cap is smaller than the natural width.
            float width = Mathf.Max(1f, Mathf.Min(TextWidth(style, text), maxWidth));
            var all = new GUILayoutOption[options.Length + 1];
            options.CopyTo(all, 0);
            all[options.Length] = GUILayout.Width(width);
            GUILayout.Label(text, Fit(style, text, width), all);
            // Includes the margins, so a caller can add up returned widths across a row.
            return width + style.margin.horizontal;
        }

        private static GUIStyle Text(GUIStyle from, Color color, int size)
        {
            var s = new GUIStyle(from) { font = GameFont, fontSize = size, richText = false };
            // Copies made from button or label styles would otherwise keep their source
            // backgrounds.
            s.normal.background = s.hover.background = s.active.background = s.focused.background = null;
            SetTextColor(s, color);
            return s;
        }

        private static GUIStyle Box(Texture2D tex, int border, int pad)
        {
            // Starts from an empty style rather than a skin style, so only the properties set here
            // apply.
            var s = new GUIStyle
            {
                border = Offset(border),
                padding = new RectOffset(border + pad, border + pad, border + pad, border + pad),
                margin = new RectOffset(2, 2, 2, 2),
                font = GameFont
            };
            s.normal.background = tex;
            SetTextColor(s, TextColor);
            return s;
        }

        private static GUIStyle ButtonStyle(GUIStyle from, Frame frame, int fontSize, int pad)
        {
            var s = new GUIStyle(from)
            {
                font = GameFont, fontSize = fontSize, alignment = TextAnchor.MiddleCenter,
                border = Offset(frame.Border), padding = new RectOffset(frame.Border + pad, frame.Border + pad, frame.Border, frame.Border),
                margin = new RectOffset(2, 2, 2, 2), overflow = new RectOffset(0, 0, 0, 0), wordWrap = false
            };
            // Buttons rest on the dim frame and show Normal only as a thumb or focus state
            // elsewhere; hover and press use progressively darker frames.
            s.normal.background = s.onNormal.background = frame.Dim;
            s.hover.background = s.onHover.background = frame.Hover;
            s.active.background = s.onActive.background = frame.Active;
            s.focused.background = s.onFocused.background = frame.Dim;
            SetTextColor(s, TextColor);
            return s;
        }

        /// <summary>
        /// Changes the skin's own scrollbar styles in place; the fixed size applies on the bar's
        /// cross axis only.
        /// </summary>
        private static void ScrollBar(GUIStyle track, GUIStyle thumb, Texture2D trackTex, Frame frame, float width, bool vertical)
        {
            track.normal.background = trackTex;
            track.border = Offset(frame.Border);
            track.padding = new RectOffset(0, 0, 0, 0);
            track.margin = new RectOffset(2, 0, 0, 0);
            track.overflow = new RectOffset(0, 0, 0, 0);
            thumb.normal.background = frame.Normal;
            thumb.hover.background = frame.Dim;
            thumb.active.background = frame.Hover;
            thumb.border = Offset(frame.Border);
            thumb.padding = new RectOffset(0, 0, 0, 0);
            thumb.overflow = new RectOffset(0, 0, 0, 0);
            if (vertical) { track.fixedWidth = width; thumb.fixedWidth = width; }
            else { track.fixedHeight = width; thumb.fixedHeight = width; }
        }

        private static void SetTextColor(GUIStyle s, Color c)
        {
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = c;
            // Sets all eight states, including the on-states used by toggles, so no state falls
            // back to the source style's color.
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = c;
        }

        private static RectOffset Offset(int n) => new RectOffset(n, n, n, n);

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque Color: 0xFF8787 gives red 1 and green and blue 135/255.
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }
}
