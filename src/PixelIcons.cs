using System.Collections.Generic;
using UnityEngine;

namespace CasPrepared
{
    // The game ships a pixel-art TrueType font, so OnGUI text comes out chunky and
    // softly scaled. Button icons are tiny SPRITES instead, drawn point-filtered
    // at a whole-number scale - crisp blocks at any size.
    internal static class PixelIcons
    {
        public enum Icon { Load, Save, Delete }

        // '#' = white pixel, anything else clear; rows top to bottom. Tinted at draw time.
        static readonly Dictionary<Icon, string[]> Masks = new Dictionary<Icon, string[]>
        {
            [Icon.Load] = new[]
            {
                "...###...",
                "...###...",
                "...###...",
                ".#######.",
                "..#####..",
                "...###...",
                "....#....",
                "#.......#",
                "#########",
            },
            [Icon.Save] = new[]
            {
                "#######..",
                "#.#####.#",
                "#.#####.#",
                "#.......#",
                "#.......#",
                "#.#####.#",
                "#.#...#.#",
                "#.#####.#",
                "#########",
            },
            [Icon.Delete] = new[]
            {
                "...###...",
                "#########",
                ".........",
                ".#######.",
                ".#.#.#.#.",
                ".#.#.#.#.",
                ".#.#.#.#.",
                ".#.#.#.#.",
                ".#######.",
            },
        };

        static readonly Dictionary<Icon, Texture2D> Textures = new Dictionary<Icon, Texture2D>();

        public static void Draw(Rect rect, Icon icon, Color color)
        {
            // OnGUI also runs for layout and input events; drawing only on Repaint avoids doing
            // the work more than once per frame.
            if (Event.current.type != EventType.Repaint)
                return;
            var tex = Get(icon);
            // Largest whole-number scale that still fits the button.
            var scale = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) * 0.6f / tex.width));
            var w = tex.width * scale;
            var h = tex.height * scale;
            // Rounding the position puts each sprite pixel on whole screen pixels, so the blocks
            // stay sharp.
            var dest = new Rect(Mathf.Round(rect.center.x - w / 2f), Mathf.Round(rect.center.y - h / 2f), w, h);

            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(dest, tex);
            // Restore the tint so controls drawn after this one are not coloured.
            GUI.color = old;
        }

        static Texture2D Get(Icon icon)
        {
            // The null check catches a texture Unity has destroyed and rebuilds it.
            if (Textures.TryGetValue(icon, out var tex) && tex != null) return tex;
            var rows = Masks[icon];
            var h = rows.Length;
            // The first row sets the width. Shorter rows are padded with clear pixels below.
            var w = rows[0].Length;
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var pixels = new Color[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    // Mask rows read top-down; texture row 0 is at the bottom.
                    pixels[(h - 1 - y) * w + x] = x < rows[y].Length && rows[y][x] == '#' ? Color.white : Color.clear;
            tex.SetPixels(pixels);
            tex.Apply();
            Textures[icon] = tex;
            return tex;
        }
    }
}
