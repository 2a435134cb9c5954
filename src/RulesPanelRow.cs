/*
 * Adds rows to the main menu's rules list through a Harmony postfix on a UIMainMenu render method.
 * The postfix calls RulesPanelRow.Draw with the panel width. Draw always shows the loadout-menu
 * row, and adds the item-provider and Starter Kits physical rows only on the host machine with
 * Starter Kits installed. Each row writes to its ModConfig entry when editing is allowed and
 * otherwise shows a label, and hovering a row sets its tooltip.
 */
using System;
using CUCoreLib.Registries;
using Together;
using UnityEngine;

namespace CasPrepared
{
    // Toggles in the main menu's rules list: CasPrepared's menu on/off and the Starter Kits item
    // provider/physical-traits coupling. Only the host machine can change them; other players see
    // the current values read-only.
    [HarmonyLib.HarmonyPatch]
    internal static class UIMainMenu_RulesList_Patch
    {
        /// <summary>
        /// The target is looked up by its name string. If the game renames the method,
        /// AccessTools.Method finds nothing and the patch cannot apply.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return HarmonyLib.AccessTools.Method(typeof(UIMainMenu),
                "_GUI___ConnectionSecondPanel_ContentRender_RenderRulesList");
        }

        /// <summary>
        /// Harmony binds r2 by name to the patched method's parameter of the same name. Catching
        /// here means a failing row only logs a warning instead of breaking the rest of the menu's
        /// GUI pass.
        /// </summary>
        private static void Postfix(Rect r2)
        {
            try { RulesPanelRow.Draw(r2.width); }
            catch (Exception e) { Plugin.Logger.LogWarning("Rules row failed: " + e.Message); }
        }
    }

    internal static class RulesPanelRow
    {
        // Tooltip keys for the "(Info)" popups of the rows.
        private const string TooltipKey = "casprep_rule_enabled";
        private static GUIStyle _label;
        private static GUIStyle _source;
        private const string SkItemsKey = "casprep_rule_skitems";
        private const string SkPhysicalKey = "casprep_rule_skphysical";

        /// <summary>
        /// This is true when no network session is running (offline) or when this machine is the
        /// server.
        /// </summary>
        private static bool IsHostMachine
        {
            get { return !Net.IsRunning || Net.IsServer; }
        }

        /// <summary>
        /// Even the host becomes read-only whenever ConfigLockReason returns any non-null reason.
        /// </summary>
        private static bool CanEdit
        {
            get { return IsHostMachine && LoadoutCommands.ConfigLockReason() == null; }
        }

        /// <summary>
        /// The style is rebuilt only when GUI.skin.label is a different object from the one it was
        /// copied from. A skin change is picked up, while normal frames reuse one style instead of
        /// allocating one per row.
        /// </summary>
        private static GUIStyle LabelStyle()
        {
            if (_label == null || _source != GUI.skin.label)
            {
                _source = GUI.skin.label;
                _label = new GUIStyle(_source) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            }
            return _label;
        }

        internal static void Draw(float panelWidth)
        {
            // This value is shown only in the read-only branch on non-host machines. It is "?"
            // until LoadoutClient has a status, and after that it is the host's state.
            string remote = !LoadoutClient.HasStatus
                ? "?"
                : LoadoutClient.IsDisabled ? Text.RuleOff : Text.RuleOn;
            ToggleRow(panelWidth, Text.RuleMenu, TooltipKey, Text.RuleMenuTip,
                ModConfig.Enabled.Value,
                v => ModConfig.Enabled.Value = v,
                remote);

            // The Starter Kits rows are shown only on the host machine,
            // and only when Starter Kits is installed.
            if (!IsHostMachine || !Interop.LoadoutInterop.StarterKitsInstalled)
                return;

            // One checkbox stands for two enum values: checked means StarterKits, and unchecked
            // writes CasPrepared. Any value other than StarterKits shows as unchecked. A null
            // remote value makes a locked host show its own config.
            ToggleRow(panelWidth, Text.RuleSkItems, SkItemsKey, Text.RuleSkItemsTip,
                ModConfig.ItemProvider.Value == ItemProviderChoice.StarterKits,
                v => ModConfig.ItemProvider.Value = v ? ItemProviderChoice.StarterKits : ItemProviderChoice.CasPrepared,
                null);
            ToggleRow(panelWidth, Text.RuleSkPhysical, SkPhysicalKey, Text.RuleSkPhysicalTip,
                ModConfig.AllowStarterKitsPhysical.Value,
                v => ModConfig.AllowStarterKitsPhysical.Value = v,
                null);
        }

        private static void ToggleRow(float panelWidth, string name, string tooltipKey, string tooltip,
            bool current, Action<bool> set, string remoteValue)
        {
            GUIStyle style = LabelStyle();
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            bool overlapped;
            if (CanEdit)
            {
                GUILayout.Label(name, style, GUILayout.ExpandWidth(false));
                Rect r = GUIUtility.GUIToScreenRect(GUILayoutUtility.GetLastRect());
                // Both rects are converted to screen space, and overlapped is OR-ed across the
                // label and the toggle, so hovering either one shows the tooltip.
                overlapped = UIBullshit.CheckCursorOverlap(ref r);

                bool v = GUILayout.Toggle(current, "", new[] { GUILayout.ExpandWidth(false) });
                r = GUIUtility.GUIToScreenRect(GUILayoutUtility.GetLastRect());
                overlapped |= UIBullshit.CheckCursorOverlap(ref r);
                GUILayout.Label(v ? Text.RuleOn : Text.RuleOff, style,
                    GUILayout.ExpandWidth(false),
                    GUILayout.Width(Mathf.Max(40f, panelWidth * 0.1f)));

                // Comparing the toggle's return with current detects the click, so set and the
                // sound run only on the frame the value changes.
                if (v != current)
                {
                    set(v);
                    // The sound is best effort. The value has already been set, so an exception
                    // here is swallowed without undoing it.
                    try
                    {
                        CasualtiesTogetherUtils.Util.PlayUISound(
                            PlayerCamera.UISoundType.SWISH_0, 1f, 1f);
                    }
                    catch { }
                }
            }
            else
            {
                // The host, or a row with no remote value, shows the local config. Other players
                // see the host's state passed in as remote.
                string v = IsHostMachine || remoteValue == null ? (current ? Text.RuleOn : Text.RuleOff) : remoteValue;
                GUILayout.Label(name + ": " + v, style, GUILayout.ExpandWidth(false));
                Rect r = GUIUtility.GUIToScreenRect(GUILayoutUtility.GetLastRect());
                overlapped = UIBullshit.CheckCursorOverlap(ref r);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // The tooltip is set once per row, after the horizontal group closes. The key and text
            // are passed by ref, as the call requires.
            if (overlapped)
                UIBullshit._GUI_SetTooltip(ref tooltipKey, ref tooltip);
        }
    }
}
