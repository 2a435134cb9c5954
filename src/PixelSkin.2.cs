/*
 * Builds and caches a complete IMGUI skin plus a set of named styles, and provides small drawing
 * helpers that use them. Ensure must run before any style is read; it rebuilds only when the UI
 * scale, font, sprite availability or screen size changed since the last build. Build makes every
 * texture it needs, records each in OwnedTextures, and destroys the previous set first, so styles
 * from an older build must not be kept. The marquee, fit-label, sprite and bar helpers read the
 * current styles and FontSize, and the marquee keeps a single shared clock across calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Together;

namespace CasPrepared
{
    // CasPrepared's own drawing/layout toolkit. It skins UnityEngine.GUI (IMGUI) with the game's own
    // bordered panel sprites (UIManager.uiBlockSmall / uiBlockNano), scaled up by a whole pixel factor
    // so borders stay pixel-sharp, or with generated frames when those sprites are not usable.
    // Text uses the game's bitmap font (CoopModAssets.gamefont).
    internal static class PixelSkin
    {
        /// <summary>
        /// A private copy of GUI.skin whose label, button, textField, box and window slots are
        /// replaced at the end of Build; it is null until the first Ensure.
        /// </summary>
        public static GUISkin Skin { get; private set; }

        /// <summary>
        /// Fixed palette built by Hex from 0xRRGGBB values, with full alpha.
        /// </summary>
        public static readonly Color TextColor = Hex(0xE6E6E6);
        public static readonly Color MutedColor = Hex(0xA3A3A3);
        public static readonly Color AccentColor = Hex(0x91D1FF);
        public static readonly Color SuccessColor = Hex(0xA2E8AF);
        public static readonly Color WarningColor = Hex(0xFFC814);
        public static readonly Color DangerColor = Hex(0xFF8787);

        /// <summary>
        /// These fields are reassigned on every rebuild and are null before the first Ensure call.
        /// </summary>
        public static GUIStyle Window;
        public static GUIStyle Panel;
        public static GUIStyle Inset;
        public static GUIStyle Title;
        public static GUIStyle Label;
        public static GUIStyle Muted;
        public static GUIStyle Small;
        public static GUIStyle Right;
        public static GUIStyle RightMuted;
        public static GUIStyle Accent;
        public static GUIStyle Success;
        public static GUIStyle Warning;
        public static GUIStyle Danger;
        public static GUIStyle Button;
        public static GUIStyle BigButton;
        public static GUIStyle SmallButton;
        public static GUIStyle Row;
        public static GUIStyle Field;
        public static GUIStyle Tab;
        public static GUIStyle TabActive;
        public static GUIStyle TabFiller;
        public static GUIStyle BarBack;
        public static GUIStyle BarFill;
        public static GUIStyle BarFillDanger;
        public static GUIStyle Banner;
        public static GUIStyle ItemName;
        public static GUIStyle ItemNameAccent;
        public static GUIStyle ItemPrice;

        /// <summary>
        /// Rounded from the base font size times the UI scale, never below 10; it starts at 20
        /// until the first build.
        /// </summary>
        public static int FontSize { get; private set; } = 20;
        /// <summary>
        /// The layout unit that other sizes scale from, so spacing grows with the text.
        /// </summary>
        public static float Unit { get { return FontSize; } }
        /// <summary>
        /// Starts at -1 so the first Ensure never matches a real scale, which is clamped to at
        /// least 0.4.
        /// </summary>
        private static float _builtScale = -1f;

        private static Sprite TogetherSmall { get { return UIManager.uiBlockSmall; } }
        private static Sprite TogetherNano { get { return UIManager.uiBlockNano; } }
        private static Font GameFont { get { return CoopModAssets.gamefont; } }
        private static float UiScale { get { return UIBullshit.uiScale; } }
        private static float BaseFontSize { get { return UIBullshit.DEFAULT_RETROGAME_FONTSIZE; } }

        /// <summary>
        /// Cheap to call every frame: the cache check below returns early unless something that
        /// shapes the styles has changed.
        /// </summary>
        public static void Ensure()
        {
            float scale = CurrentScale();
            // Both sprites are needed, because the panel frame and the well frame come from
            // different sprites.
            bool withTogether = TogetherSmall != null && TogetherNano != null;
            if (Skin != null && Mathf.Approximately(scale, _builtScale) && _builtFont == GameFont && _builtWithTogether == withTogether
                && _builtW == Screen.width && _builtH == Screen.height)
            {
                return;
            }
            // Screen dimensions are part of the cache key: the UI scale alone doesn't change when the
            // game window resizes.
            _builtW = Screen.width;
            _builtH = Screen.height;
            Build(scale, withTogether);
        }

        // Together's UI scale, falling back to screen height against 1080p.
        private static float CurrentScale()
        {
            float scale = UiScale;
            // A scale of 0.01 or less, or NaN, counts as unset; for example, a 720-pixel-high
            // screen gives 720 / 1080 ≈ 0.667 before clamping.
            if (scale <= 0.01f || float.IsNaN(scale)) { scale = Screen.height / 1080f; }
            // The clamp keeps pixel factors and font sizes sensible at extremes: a 4320-pixel-high
            // fallback gives 4, and 0.2 is raised to 0.4.
            return Mathf.Clamp(scale, 0.4f, 6f);
        }

        private static void Build(float scale, bool withTogether)
        {
            _builtScale = scale;
            _builtFont = GameFont;
            _builtWithTogether = withTogether;

            // For example, a base of 16 at scale 1.5 gives 24; very small scales are held at 10.
            FontSize = Mathf.Max(10, Mathf.RoundToInt(BaseFontSize * scale));
            // The old skin and the textures below are destroyed before they are replaced, so
            // styles from the previous build point at destroyed objects.
            if (Skin != null) { UnityEngine.Object.Destroy(Skin); }
            Skin = UnityEngine.Object.Instantiate(GUI.skin);
            // HideAndDontSave keeps these objects out of the scene and out of automatic unloading,
            // which is why they are destroyed here by hand.
            Skin.hideFlags = HideFlags.HideAndDontSave;
            if (GameFont != null) { Skin.font = GameFont; }

            foreach (Texture2D old in OwnedTextures)
            {
                if (old != null) { UnityEngine.Object.Destroy(old); }
            }
            OwnedTextures.Clear();

            // Chrome source: Together's actual 9-slice sprites, upscaled by this frame's integer pixel
            // factor so borders stay pixel-sharp, or generated frames in their place.
            int pixel = Mathf.Max(1, Mathf.RoundToInt(3f * scale));
            Frame panelFrame = null;   // window / standard button
            Frame wellFrame = null;    // info panel / row / field / groove
            Texture2D tabTex = null;   // translucent tab body
            if (withTogether)
            {
                // Tinted reads sprite pixels with GetPixels, which throws when the texture is not
                // CPU-readable; in that case the generated frames below are used instead.
                try
                {
                    // Each pair is (brightness, alpha) for the normal, dim, hover and active
                    // states, in that order.
                    panelFrame = FromSprite(TogetherSmall, pixel, 4,
                        (1.00f, 0.97f), (1.00f, 0.85f), (0.65f, 0.75f), (0.40f, 0.75f));
                    wellFrame = FromSprite(TogetherNano, pixel, 2,
                        (1.00f, 0.90f), (1.00f, 0.80f), (0.65f, 0.70f), (0.40f, 0.70f));
                    tabTex = Tinted(TogetherNano, pixel, 0.45f, 0.60f);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning("Together UI sprites unusable, using generated frames: " + ex.Message);
                    panelFrame = null;
                    wellFrame = null;
                }
            }
            // This covers both cases, a missing sprite and a failed read, so every later line can
            // use the three values without checking for null.
            if (panelFrame == null || wellFrame == null || tabTex == null)
            {
                panelFrame = Frame.Generated(pixel, 2);
                // The well frame is drawn at half the pixel factor, but never below 1, so that it
                // looks thinner than the panel.
                wellFrame = Frame.Generated(Mathf.Max(1, pixel / 2), 2);
                tabTex = Generated(pixel, new Color(0.35f, 0.35f, 0.35f), new Color(0.05f, 0.05f, 0.05f, 0.70f));
            }
            Texture2D selTex = Solid(AccentColor);
            Texture2D dangerTex = Solid(DangerColor);

            int fs = FontSize;
            // 35% of the font size with a floor of 2; for example, fs 20 gives 7.
            int pad = Mathf.Max(2, Mathf.RoundToInt(fs * 0.35f));

            // Text styles.
            Label = Text(Skin.label, TextColor, fs);
            // Most later text styles are cloned from Label and so inherit its no-wrap, middle-left
            // alignment, padding and margin unless they change them.
            Label.wordWrap = false;
            Label.alignment = TextAnchor.MiddleLeft;
            Label.padding = new RectOffset(pad / 2, pad / 2, 0, 0);
            Label.margin = new RectOffset(2, 2, 2, 2);
            Muted = Text(Label, MutedColor, fs);
            Small = Text(Label, MutedColor, Mathf.RoundToInt(fs * 0.8f));
            Small.wordWrap = true;
            Small.alignment = TextAnchor.UpperLeft;
            Right = Text(Label, TextColor, fs);
            Right.alignment = TextAnchor.MiddleRight;
            RightMuted = Text(Right, MutedColor, fs);
            Accent = Text(Label, AccentColor, fs);
            Success = Text(Label, SuccessColor, fs);
            Warning = Text(Label, WarningColor, fs);
            Danger = Text(Label, DangerColor, fs);
            Title = Text(Label, TextColor, Mathf.RoundToInt(fs * 1.25f));
            int itemFs = Mathf.RoundToInt(fs * 0.8f);
            ItemName = Text(Label, TextColor, itemFs);
            // Clipping cuts long item names at the rect edge instead of letting them overflow.
            ItemName.clipping = TextClipping.Clip;
            ItemNameAccent = Text(ItemName, AccentColor, itemFs);
            ItemPrice = Text(Right, TextColor, itemFs);

            // Surfaces.
            Window = new GUIStyle(Skin.window)
            {
                border = Offset(panelFrame.Border),
                padding = new RectOffset(panelFrame.Border + pad, panelFrame.Border + pad, panelFrame.Border + pad, panelFrame.Border + pad),
                overflow = new RectOffset(0, 0, 0, 0),
                contentOffset = Vector2.zero
            };
            // Every state, on or off, shows the same texture, so a window does not change look
            // when it gains focus or is clicked.
            Window.normal.background = Window.onNormal.background = panelFrame.Normal;
            Window.hover.background = Window.onHover.background = panelFrame.Normal;
            Window.focused.background = Window.onFocused.background = panelFrame.Normal;
            Window.active.background = Window.onActive.background = panelFrame.Normal;
            Panel = Box(wellFrame.Normal, wellFrame.Border, pad);
            // Half padding with the translucent tab texture gives a lighter inner panel.
            Inset = Box(tabTex, wellFrame.Border, pad / 2);
            Banner = Box(panelFrame.Normal, panelFrame.Border, pad);
            Banner.font = GameFont;
            Banner.fontSize = fs;
            Banner.alignment = TextAnchor.MiddleCenter;
            SetTextColor(Banner, WarningColor);

            // Bars & fill button.
            BarBack = Box(tabTex, wellFrame.Border, 0);
            // Border 0 stretches the 1×1 solid texture across the whole fill rect.
            BarFill = Box(selTex, 0, 0);
            BarFillDanger = Box(dangerTex, 0, 0);

            // Buttons.
            Button = ButtonStyle(Skin.button, panelFrame, fs, pad);
            BigButton = ButtonStyle(Skin.button, panelFrame, Mathf.RoundToInt(fs * 1.15f), pad);
            // The smaller pad is replaced by zero padding on the next line; the pad still only fed
            // the padding.
            SmallButton = ButtonStyle(Skin.button, wellFrame, fs, Mathf.Max(1, pad / 3));
            SmallButton.padding = new RectOffset(0, 0, 0, 0);

            Row = new GUIStyle(Skin.button)
            {
                font = GameFont,
                fontSize = fs,
                alignment = TextAnchor.MiddleLeft,
                border = Offset(wellFrame.Border),
                padding = new RectOffset(pad, pad, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            // With no normal background, rows are transparent until hovered or pressed.
            Row.normal.background = null;
            Row.hover.background = Row.onHover.background = wellFrame.Hover;
            Row.active.background = Row.onActive.background = wellFrame.Active;
            Row.focused.background = null;
            SetTextColor(Row, TextColor);

            // Tabs: the inactive ones are see-through tinted panels, the active one is the real panel.
            Tab = ButtonStyle(Skin.button, wellFrame, Mathf.RoundToInt(fs * 0.7f), Mathf.Max(1, pad / 2));
            Tab.normal.background = tabTex;
            SetTextColor(Tab, MutedColor);
            Tab.hover.textColor = TextColor;
            // Active and filler tabs copy Tab, so they share its font size and padding, and only
            // backgrounds and colours differ.
            TabActive = new GUIStyle(Tab);
            TabActive.normal.background = TabActive.hover.background = wellFrame.Normal;
            SetTextColor(TabActive, AccentColor);
            TabFiller = new GUIStyle(Tab);
            // The filler keeps Tab's text metrics but draws no background in the normal, hover and
            // active states, so it only takes up space.
            GUIStyleState fillerNormal = TabFiller.normal, fillerHover = TabFiller.hover, fillerActive = TabFiller.active;
            fillerNormal.background = fillerHover.background = null;
            fillerActive.background = null;

            // Text field.
            Field = new GUIStyle(Skin.textField)
            {
                font = GameFont,
                fontSize = fs,
                alignment = TextAnchor.MiddleLeft,
                border = Offset(wellFrame.Border),
                padding = new RectOffset(wellFrame.Border + pad, wellFrame.Border + pad, wellFrame.Border, wellFrame.Border),
                margin = new RectOffset(2, 2, 2, 2),
                wordWrap = false,
                clipping = TextClipping.Clip
            };
            // Idle fields show the translucent texture, hovered fields the dim frame, and the
            // focused field the full panel frame.
            Field.normal.background = Field.onNormal.background = tabTex;
            Field.hover.background = Field.onHover.background = wellFrame.Dim;
            Field.focused.background = Field.onFocused.background = wellFrame.Normal;
            SetTextColor(Field, TextColor);
            Skin.settings.cursorColor = TextColor;
            // The accent colour at 40% alpha lets the selected text show through the highlight.
            Skin.settings.selectionColor = new Color(AccentColor.r, AccentColor.g, AccentColor.b, 0.4f);

            // Scroll bars: recessed track, framed thumb.
            float barWidth = Mathf.Max(8f, Mathf.Round(fs * 0.8f));
            ScrollBar(Skin.verticalScrollbar, Skin.verticalScrollbarThumb, tabTex, wellFrame, barWidth, true);
            ScrollBar(Skin.horizontalScrollbar, Skin.horizontalScrollbarThumb, tabTex, wellFrame, barWidth, false);
            Skin.scrollView.normal.background = null;
            Skin.scrollView.padding = new RectOffset(0, 0, 0, 0);

            // Swapping these slots makes default GUI and GUILayout calls pick up the pixel styles
            // whenever Skin is the active skin.
            Skin.label = Label;
            Skin.button = Button;
            Skin.textField = Field;
            Skin.box = Panel;
            Skin.window = Window;
        }

        // One of Together's bordered panel sprites (e.g. uiBlockSmall), upscaled by `pixel` in four
        // brightness/alpha variants. The sprite's own border width decides the frame's border, with
        // `defaultBorder` when the sprite has none.
        private static Frame FromSprite(Sprite sprite, int pixel, int defaultBorder,
            (float, float) normal, (float, float) dim, (float, float) hover, (float, float) active)
        {
            // textureRect locates the sprite inside a possibly shared atlas texture.
            Rect r = sprite.textureRect;
            int w = Mathf.RoundToInt(r.width);
            int h = Mathf.RoundToInt(r.height);
            // Only the left border value is read and is used for all four sides.
            int border = Mathf.RoundToInt(sprite.border.x);
            if (border <= 0) { border = defaultBorder; }
            // The limit leaves at least one centre pixel for 9-slice stretching; for example, a
            // 16×12 sprite allows at most (12-1)/2 = 5.
            border = Mathf.Clamp(border, 1, Mathf.Max(1, (Mathf.Min(w, h) - 1) / 2));
            // The border is multiplied by pixel so it matches the upscaled art; for example, 4
            // source pixels at a factor of 3 give 12.
            return new Frame(
                border * pixel,
                Tinted(sprite, pixel, normal.Item1, normal.Item2),
                Tinted(sprite, pixel, dim.Item1, dim.Item2),
                Tinted(sprite, pixel, hover.Item1, hover.Item2),
                Tinted(sprite, pixel, active.Item1, active.Item2));
        }

        // Sprite art scaled by the integer `pixel` factor with nearest-neighbour pixels. `brightness`
        // multiplies the colour and `alpha` multiplies the sprite's own opacity.
        private static Texture2D Tinted(Sprite sprite, int pixel, float brightness, float alpha)
        {
            Texture2D tex = sprite.texture;
            Rect r = sprite.textureRect;
            int sx = Mathf.RoundToInt(r.x);
            int sy = Mathf.RoundToInt(r.y);
            int sw = Mathf.RoundToInt(r.width);
            int sh = Mathf.RoundToInt(r.height);
            Color[] src = tex.GetPixels(sx, sy, sw, sh);
            int w = sw * pixel;
            int h = sh * pixel;
            Texture2D output = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Integer division maps each output pixel back to its source pixel, so each
                    // source pixel becomes a pixel × pixel block with no blending.
                    Color c = src[(y / pixel) * sw + (x / pixel)];
                    // Alpha is saved first because multiplying the Color scales alpha too; for
                    // example, white at (0.65, 0.75) becomes (0.65, 0.65, 0.65, 0.75).
                    float srcAlpha = c.a;
                    c *= brightness;
                    c.a = srcAlpha * alpha;
                    pixels[y * w + x] = c;
                }
            }
            output.SetPixels(pixels);
            output.Apply();
            // Registered so the next Build destroys it.
            OwnedTextures.Add(output);
            return output;
        }

        // Generated square frame: a one-cell border with cut corners around a fill, used when the
        // game's sprites can't be read.
        private static Texture2D Generated(int pixel, Color border, Color fill)
        {
            // Five cells per side: one border cell on each side around a three-cell fill, each
            // cell being pixel × pixel.
            const int cells = 5;
            int size = pixel * cells;
            Texture2D output = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool onBorder = x < pixel || y < pixel || x >= size - pixel || y >= size - pixel;
                    // Corner cells are made transparent, which gives the cut-corner look; for
                    // example, at pixel 3 the 15×15 texture has a clear 3×3 block in each corner.
                    bool corner = (x < pixel || x >= size - pixel) && (y < pixel || y >= size - pixel);
                    pixels[y * size + x] = corner ? Color.clear : (onBorder ? border : fill);
                }
            }
            output.SetPixels(pixels);
            output.Apply();
            OwnedTextures.Add(output);
            return output;
        }

        private static Texture2D Solid(Color color)
        {
            // A single pixel that styles with zero border stretch into a flat colour.
            Texture2D output = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave
            };
            output.SetPixel(0, 0, color);
            output.Apply();
            OwnedTextures.Add(output);
            return output;
        }

        // A text style with every background slot cleared (IMGUI backgrounds otherwise fall back to
        // the default skin and paint a grey rectangle behind every label).
        private static GUIStyle Text(GUIStyle from, Color color, int size)
        {
            // The object-initializer form of normal and the other states edits the copied style's
            // state objects in place instead of replacing them.
            GUIStyle style = new GUIStyle(from)
            {
                font = GameFont,
                fontSize = size,
                richText = false,
                normal = { background = null },
                hover = { background = null },
                active = { background = null },
                focused = { background = null }
            };
            SetTextColor(style, color);
            return style;
        }

        private static GUIStyle Box(Texture2D tex, int border, int pad)
        {
            // Built from an empty GUIStyle rather than a skin style, so nothing from the default
            // skin carries over apart from what is set here.
            GUIStyle style = new GUIStyle
            {
                border = Offset(border),
                padding = new RectOffset(border + pad, border + pad, border + pad, border + pad),
                margin = new RectOffset(2, 2, 2, 2),
                font = GameFont,
                normal = { background = tex }
            };
            SetTextColor(style, TextColor);
            return style;
        }

        /// <summary>
        /// Padding adds pad only on the sides; the top and bottom use just the frame border so that
        /// button height follows the font.
        /// </summary>
        private static GUIStyle ButtonStyle(GUIStyle from, Frame frame, int fontSize, int pad)
        {
            GUIStyle style = new GUIStyle(from)
            {
                font = GameFont,
                fontSize = fontSize,
                alignment = TextAnchor.MiddleCenter,
                border = Offset(frame.Border),
                padding = new RectOffset(frame.Border + pad, frame.Border + pad, frame.Border, frame.Border),
                margin = new RectOffset(2, 2, 2, 2),
                overflow = new RectOffset(0, 0, 0, 0),
                wordWrap = false
            };
            // Resting buttons use the dim variant, so hover and press read as brighter or darker
            // changes from it.
            style.normal.background = style.onNormal.background = frame.Dim;
            style.hover.background = style.onHover.background = frame.Hover;
            style.active.background = style.onActive.background = frame.Active;
            style.focused.background = style.onFocused.background = frame.Dim;
            SetTextColor(style, TextColor);
            return style;
        }

        /// <summary>
        /// Edits the skin's own scrollbar styles in place and does not create new ones.
        /// </summary>
        private static void ScrollBar(GUIStyle track, GUIStyle thumb, Texture2D trackTex, Frame frame, float width, bool vertical)
        {
            track.normal.background = trackTex;
            track.border = Offset(frame.Border);
            track.padding = new RectOffset(0, 0, 0, 0);
            // A 2-pixel left margin only, which separates the track from the scrolled content.
            track.margin = new RectOffset(2, 0, 0, 0);
            track.overflow = new RectOffset(0, 0, 0, 0);
            thumb.normal.background = frame.Normal;
            thumb.hover.background = frame.Dim;
            // A pressed thumb shows the hover variant.
            thumb.active.background = frame.Hover;
            thumb.border = Offset(frame.Border);
            thumb.padding = new RectOffset(0, 0, 0, 0);
            thumb.overflow = new RectOffset(0, 0, 0, 0);
            // The thickness is fixed on the cross axis only, leaving the length free for IMGUI to
            // size.
            if (vertical) { track.fixedWidth = width; thumb.fixedWidth = width; }
            else { track.fixedHeight = width; thumb.fixedHeight = width; }
        }

        /// <summary>
        /// All eight states are set, so a style never falls back to a default colour in a toggled
        /// or focused state.
        /// </summary>
        private static void SetTextColor(GUIStyle s, Color c)
        {
            s.normal.textColor = c;
            s.hover.textColor = c;
            s.focused.textColor = c;
            s.active.textColor = c;
            s.onNormal.textColor = c;
            s.onHover.textColor = c;
            s.onFocused.textColor = c;
            s.onActive.textColor = c;
        }

        // A 9-slice chrome frame: its border width and four state textures.
        private sealed class Frame
        {
            public readonly int Border;
            public readonly Texture2D Normal, Dim, Hover, Active;
            public Frame(int border, Texture2D normal, Texture2D dim, Texture2D hover, Texture2D active)
            {
                // The border is held at 1 or more, so 9-slice styles always have something to
                // slice.
                Border = Mathf.Max(1, border);
                Normal = normal;
                Dim = dim;
                Hover = hover;
                Active = active;
            }

            /// <summary>
            /// borderPixels counts cells of the five-cell texture; at 2, the slice covers the
            /// outline plus one fill cell per side, leaving the middle cell to stretch.
            /// </summary>
            public static Frame Generated(int pixel, int borderPixels)
            {
                Color line = new Color(0.95f, 0.95f, 0.95f);
                return new Frame(
                    pixel * borderPixels,
                    PixelSkin.Generated(pixel, line, new Color(0.055f, 0.055f, 0.055f, 0.97f)),
                    PixelSkin.Generated(pixel, line * 0.85f, new Color(0.06f, 0.06f, 0.06f, 0.85f)),
                    PixelSkin.Generated(pixel, line * 0.65f, new Color(0.12f, 0.12f, 0.12f, 0.90f)),
                    PixelSkin.Generated(pixel, line * 0.45f, new Color(0.20f, 0.20f, 0.20f, 0.90f)));
            }
        }
        /// <summary>
        /// Holds every texture made by Tinted, Generated and Solid since the last Build, which then
        /// destroys and clears it.
        /// </summary>
        private static readonly List<Texture2D> OwnedTextures = new List<Texture2D>();
        /// <summary>
        /// Together with _builtScale and the screen size, these form the cache key that Ensure
        /// compares.
        /// </summary>
        private static Font _builtFont;
        private static bool _builtWithTogether;
        private static int _builtW, _builtH;
        private static RectOffset Offset(int n)
        {
            return new RectOffset(n, n, n, n);
        }

        private static Color Hex(int rgb)
        {
            // Takes 8 bits per channel; for example, 0xFF8000 gives (1, 128/255 ≈ 0.502, 0, 1).
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        // Back-and-forth marquee for a single-line caption: nothing moves until the pointer has rested
        // on it for a moment, then the caption glides to its far end, waits, and glides back. One
        // shared clock rather than per-row state; it restarts when the key changes.
        private const float MarqueeDelay = 0.5f; // resting time before it glides, unscaled seconds
        private const float MarqueeEdgePause = 1f; // how long it waits at each end, unscaled seconds
        private const float MarqueeSpeedUnits = 3f; // how fast it glides, in font-size units per second
        private static string _marqueeKey;
        private static float _marqueeSince;
        /// <summary>
        /// Starting at -10 makes the first call look like a gap, so the clock starts fresh.
        /// </summary>
        private static int _marqueeFrame = -10;

        // Draws a label that scrolls out its text when `hovered` and the text does not fit, otherwise
        // fits it with FitLabel.
        public static void MarqueeLabel(Rect rect, string text, GUIStyle style, string key, bool hovered)
        {
            GUIContent content = new GUIContent(text);
            float w = style.CalcSize(content).x;
            // Falls back to FitLabel when the caption is not hovered, already fits, or has no
            // width to scroll within.
            if (!hovered || w <= rect.width || rect.width <= 0f) { FitLabel(rect, text, style); return; }
            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            // One frame apart is this caption continuing; a different key or a longer gap starts over.
            if (_marqueeKey != key || frame - _marqueeFrame > 1) { _marqueeKey = key; _marqueeSince = now; }
            _marqueeFrame = frame;
            float t = now - _marqueeSince - MarqueeDelay;
            if (t < 0f) { FitLabel(rect, text, style); return; }
            // Worked example: w 200, rect 140, Unit 20 gives over 60 and travel 60 px/s, so slide
            // 1 s and period 4 s. The offset is 0 for 0–1 s, rises to 60 at 2 s, holds until 3 s,
            // and returns to 0 at 4 s.
            float over = w - rect.width;
            // Speed is in font units, so it scales with the UI, with a floor of 1 px/s that also
            // prevents dividing by zero.
            float travel = Mathf.Max(1f, Unit * MarqueeSpeedUnits);
            float slide = over / travel;
            float period = 2f * (MarqueeEdgePause + slide);
            float s = t % period;
            float offset;
            if (s < MarqueeEdgePause) { offset = 0f; }
            else if (s < MarqueeEdgePause + slide) { offset = (s - MarqueeEdgePause) * travel; }
            else if (s < 2f * MarqueeEdgePause + slide) { offset = over; }
            else { offset = over - (s - 2f * MarqueeEdgePause - slide) * travel; }
            // Clipped to the caption's own rect so the wider label never spills past it.
            GUI.BeginClip(rect);
            // Inside the clip, x is relative to rect, so a negative x slides the text left;
            // rounding keeps the bitmap font on whole pixels.
            GUI.Label(new Rect(-Mathf.Round(Mathf.Clamp(offset, 0f, over)), 0f, w + 1f, rect.height), content, style);
            GUI.EndClip();
        }

        // Fits text to a fixed rect: the widest prefix that fits, marked with "..", or the whole string.
        public static void FitLabel(Rect rect, string text, GUIStyle style)
        {
            GUIContent content = new GUIContent(text);
            // Widths are compared without padding, because CalcSize includes the style's padding.
            float available = rect.width - style.padding.horizontal;
            // A rect with no space left for text skips trimming and draws the full string.
            if (available > 0f && style.CalcSize(content).x - style.padding.horizontal > available)
            {
                // Binary search over prefix length: lo always fits, and rounding mid up ensures
                // progress. It ends on the longest prefix whose trimmed text plus ".." fits, which
                // may be empty, giving "..".
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    content.text = text.Substring(0, mid).TrimEnd() + "..";
                    if (style.CalcSize(content).x - style.padding.horizontal <= available) { lo = mid; }
                    else { hi = mid - 1; }
                }
                content.text = text.Substring(0, lo).TrimEnd() + "..";
            }
            GUI.Label(rect, content, style);
        }

        // Draws a whole sprite scaled to fit the rect while keeping its aspect ratio, centred in
        // whichever axis is left over. Only on repaint.
        public static void DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) { return; }
            // Drawing calls only have an effect during repaint, so other event passes return
            // early.
            if (Event.current.type != EventType.Repaint) { return; }
            Texture2D tex = sprite.texture;
            Rect r = sprite.textureRect;
            // The UV rect selects the sprite's region of the texture in 0–1 coordinates.
            Rect uv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
            float sAspect = r.width / Mathf.Max(1f, r.height);
            Rect draw = rect;
            // For example, a 64×32 sprite in a 100×100 rect has aspect 2, so it draws 100×50 at y
            // + 25.
            if (sAspect > 1f)
            {
                draw.height = rect.width / sAspect;
                draw.y += (rect.height - draw.height) / 2f;
            }
            else
            {
                draw.width = rect.height * sAspect;
                draw.x += (rect.width - draw.width) / 2f;
            }
            GUI.DrawTextureWithTexCoords(draw, tex, uv, true);
        }

        // Horizontal bar: recessed groove with a filled portion. `fraction` 0..1.
        public static void DrawBar(Rect rect, float fraction, bool danger)
        {
            GUI.Box(rect, GUIContent.none, BarBack);
            // The fill sits inside the groove with an inset of at least 2; for example, Unit 20
            // gives round(3) = 3.
            float inset = Mathf.Max(2f, Mathf.Round(Unit * 0.15f));
            Rect fill = new Rect(rect.x + inset, rect.y + inset,
                (rect.width - inset * 2f) * Mathf.Clamp01(fraction), rect.height - inset * 2f);
            // Fills under one pixel wide are skipped, so an empty bar shows only the groove.
            if (fill.width >= 1f) { GUI.Box(fill, GUIContent.none, danger ? BarFillDanger : BarFill); }
        }
    }
}
