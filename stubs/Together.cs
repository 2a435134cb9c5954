/*
 * Stand-in for Together, the game's multiplayer layer: whether a session runs and this machine
 * hosts it, the session's cheat rules, and the players with their network ids. A host sets these
 * to play a session; nothing here talks to a network. Its UI parts hold the menu sprites, font,
 * scale and tooltip that its screens share.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Together
{
    public static class Net
    {
        public static bool IsRunning { get; set; }
        public static bool IsServer { get; set; }
    }

    public class MultiplayerRules
    {
        public bool sv_cheats;
        public bool AllowClientCheatCommands;
    }

    public static class Multiplayer
    {
        public static MultiplayerRules rules = new MultiplayerRules();
    }

    public struct knetid
    {
        public ushort id;
        public knetid(ushort id) { this.id = id; }
    }

    public class ScavPlayer
    {
        public static ScavPlayer LocalPlayer;
        public static readonly List<ScavPlayer> AllPlayers = new List<ScavPlayer>();
        public static readonly Dictionary<knetid, ScavPlayer> ClientIdToPlayerDict = new Dictionary<knetid, ScavPlayer>();

        public knetid playerId;
        public string playerName;
        public ulong SteamId;
        public Color32 playerColor = new Color32(255, 255, 255, 255);
        public Body body;
        public bool IsLocal => this == LocalPlayer;

        /// <summary>Joins a player to the session's tables, as the layer does when one connects.</summary>
        public static ScavPlayer Join(ushort id, string name, ulong steamId, Body body)
        {
            var p = new ScavPlayer { playerId = new knetid(id), playerName = name, SteamId = steamId, body = body };
            AllPlayers.Add(p);
            ClientIdToPlayerDict[p.playerId] = p;
            return p;
        }
    }

    public static class UIManager
    {
        public static Sprite uiBlockSmall, uiBlockNano;
    }

    public static class CoopModAssets
    {
        public static Font gamefont;
    }

    public static class UIBullshit
    {
        public const float DEFAULT_RETROGAME_FONTSIZE = 16f;
        public static float uiScale = 1f;
        public static string tooltipKey, tooltip;

        /// <summary>Whether the mouse is over the screen rect r.</summary>
        public static bool CheckCursorOverlap(ref Rect r) =>
            r.Contains(Event.current.mousePosition);

        public static void _GUI_SetTooltip(ref string key, ref string text)
        {
            tooltipKey = key;
            tooltip = text;
        }
    }

    public class UIMainMenu : MonoBehaviour
    {
        /// <summary>The rules list of the connection panel; mods add their rows after it.</summary>
        private void _GUI___ConnectionSecondPanel_ContentRender_RenderRulesList(Rect r2) =>
            GUILayout.Label("Rules");
    }
}
