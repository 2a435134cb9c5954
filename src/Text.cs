/*
 * Supplies every player-visible string of the add-on through static properties, each of which
 * looks up a prefixed key in CUCoreLib's LocaleRegistry with its English text as the fallback.
 * RegisterAll reads those properties once by reflection inside an owner-registration scope, so
 * their keys are recorded under the add-on's id. After that, callers read the properties directly.
 * Templates with {n} holes are filled by F, which uses the invariant culture and returns the raw
 * template if formatting throws. Group and Reason map fixed English identifiers onto translated
 * text and pass unknown values through unchanged.
 */
using System;
using System.Globalization;
using System.Reflection;
using CUCoreLib.Registries;

namespace CasPrepared
{
    // All text the player can see in English. Translation happens through
    // CUCoreLib's LocaleRegistry, so a language pack only needs CUCoreLib.
    //
    // Every string is a property so the first access (when the language is
    // applied) defaults it into the registry and the translation file.
    internal static class Text
    {
        /// <summary>
        /// Every key is namespaced with this prefix, so "ui.title" is looked up as
        /// "casprepared.ui.title". Changing it changes every key a translation must use.
        /// </summary>
        private const string Prefix = "casprepared.";
        /// <summary>
        /// Looks up Prefix + key in the registry's "other" category, with the English text as the
        /// default. Every property calls this on each read and nothing here caches the result, so
        /// the text is whatever the registry returns at that moment.
        /// </summary>
        private static string T(string key, string english)
        {
            return LocaleRegistry.Get("other", Prefix + key, english);
        }

        // Format an already translated template.
        public static string F(string format, params object[] args)
        {
            // The invariant culture formats numbers the same in every language, so 1234.5 stays
            // "1234.5" rather than "1234,5". A translated template with a broken placeholder such
            // as "{1" throws FormatException, and so does one whose index goes past args. The
            // template is then returned unfilled, so the player sees raw text instead of the
            // caller failing. Extra args that the template never uses are ignored by
            // string.Format.
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Reads every public static string property once, so each key goes through T while the
        /// owner scope is open. Any exception from reflection or the registry is logged as a
        /// warning and swallowed, so start-up goes on with whatever keys were already registered.
        /// </summary>
        public static void RegisterAll()
        {
            try
            {
                // The using block disposes the scope before the catch runs, so owner registration
                // ends even if a getter throws partway through the loop.
                using (LocaleRegistry.BeginOwnerRegistration("com.casprepared.loadout"))
                {
                    // Only properties are found here. The Group and Reason methods are never
                    // called by this loop, which is why every group and every reason also has a
                    // wrapper property below.
                    PropertyInfo[] props = typeof(Text).GetProperties(
                        BindingFlags.Static | BindingFlags.Public);
                    for (int i = 0; i < props.Length; i++)
                    {
                        PropertyInfo p = props[i];
                        // This skips string[] properties such as DeliveryFirstLines. Each of their
                        // elements is already a separate string property, so it is registered on
                        // its own.
                        if (p.PropertyType != typeof(string)) continue;
                        // A getter with index parameters cannot be invoked with a null index
                        // array, so such properties are passed over instead of throwing.
                        if (p.GetIndexParameters().Length != 0) continue;
                        // The returned text is discarded. Only the T lookup inside the getter
                        // matters here.
                        p.GetValue(null, null);
                    }
                }
            }
            catch (Exception e) { Plugin.Logger.LogWarning("Texts could not be registered for translation: " + e.Message); }
        }

        // === Menu ===
        public static string TitleSupplyDrop { get { return T("ui.title", "SUPPLY DROP"); } }
        /// <summary>
        /// Keys do not follow the property names: this property uses "ui.title.editor". Translation
        /// files match the key string, so a key must stay stable and unique, while a property name
        /// can be renamed freely. A reused key would make two properties share one translation.
        /// </summary>
        public static string TitleItemList { get { return T("ui.title.editor", "ITEM LIST"); } }
        public static string TagRepeat { get { return T("ui.repeat", "REPEAT"); } }

        /// <summary>
        /// Strings with {n} holes are templates and must be filled through F, with arguments in
        /// placeholder order. A translation may move the placeholders around, but it must keep the
        /// same indexes. A template given fewer arguments than its highest index needs comes back
        /// unformatted.
        /// </summary>
        public static string ToggleHint { get { return T("ui.togglehint", "[{0}] toggle menu"); } }
        public static string EditOpen { get { return T("ui.edit.open", "EDIT >"); } }
        public static string EditClose { get { return T("ui.edit.close", "EDIT <"); } }
        public static string PresetsOpen { get { return T("ui.presets.open", "PRESETS >"); } }
        public static string PresetsClose { get { return T("ui.presets.close", "PRESETS <"); } }
        public static string Prices { get { return T("ui.prices", "PRICES"); } }
        public static string Time { get { return T("ui.time", "TIME"); } }
        public static string NoLimit { get { return T("ui.nolimit", "NO LIMIT"); } }
        public static string Range { get { return T("ui.range", "RANGE"); } }
        public static string RangeWarning { get { return T("ui.rangewarning", "STAY NEAR YOUR SPAWN"); } }
        public static string RangeAlert { get { return T("ui.rangealert", "Stay near your spawn: the loadout menu closes {0} tiles away."); } }
        public static string Search { get { return T("ui.search", "SEARCH"); } }

        public static string Loading { get { return T("ui.loading", "Item list is still loading..."); } }
        public static string NothingToChoose { get { return T("ui.empty", "Nothing to choose from here... yet."); } }
        public static string NoItemsFound { get { return T("ui.notfound", "No items found."); } }
        public static string BuyHint { get { return T("ui.buyhint", "click: +1   shift+click: +5"); } }
        public static string EditHint { get { return T("ui.edithint", "click: select   eye: hide / show   +: add to the list"); } }
        public static string SelectedHeader { get { return T("ui.selected", "SELECTED"); } }
        public static string Clear { get { return T("ui.clear", "CLEAR"); } }
        public static string NothingSelected { get { return T("ui.nothingselected", "Nothing selected yet."); } }
        public static string PickHint { get { return T("ui.pickhint", "Pick items on the left. They arrive in a supply crate at your feet."); } }
        public static string Budget { get { return T("ui.budget", "BUDGET"); } }
        public static string Cost { get { return T("ui.cost", "COST"); } }
        public static string Left { get { return T("ui.left", "LEFT"); } }
        public static string OverBudget { get { return T("ui.overbudget", "OVER BUDGET"); } }
        public static string Spawn { get { return T("ui.spawn", "SPAWN"); } }
        public static string Spawning { get { return T("ui.spawning", "SPAWNING..."); } }

        // === Item groups (the chips above the item list) ===
        public static string GroupAll { get { return T("group.all", "All"); } }
        /// <summary>
        /// This is not a catalog group, so it has no case in Group and gets its own key directly.
        /// </summary>
        public static string GroupNotSold { get { return T("group.notsold", "Not sold"); } }
        // Group name as the catalog writes it. Unknown groups are shown as they are.
        public static string Group(string group)
        {
            // Matching is exact and case-sensitive. "weapons" falls through to default and is
            // shown as "weapons", untranslated.
            switch (group)
            {
                case "Weapons": return T("group.weapons", "Weapons");
                case "Ammo": return T("group.ammo", "Ammo");
                case "Gear": return T("group.gear", "Gear");
                case "Medical": return T("group.medical", "Medical");
                case "Drug": return T("group.drug", "Drug");
                case "Food": return T("group.food", "Food");
                case "Water": return T("group.water", "Water");
                case "Tool": return T("group.tool", "Tool");
                case "Utility": return T("group.utility", "Utility");
                case "Container": return T("group.container", "Container");
                case "Other": return T("group.other", "Other");
                // A null group also lands here and comes back as null.
                default: return group;
            }
        }
        /// <summary>
        /// These wrappers exist so that RegisterAll, which sees only properties, registers every
        /// group key. A new case in Group needs a matching property here; otherwise its key is
        /// first registered only when that group is drawn.
        /// </summary>
        public static string GroupWeapons { get { return Group("Weapons"); } }
        public static string GroupAmmo { get { return Group("Ammo"); } }
        public static string GroupGear { get { return Group("Gear"); } }
        public static string GroupMedical { get { return Group("Medical"); } }
        public static string GroupDrug { get { return Group("Drug"); } }
        public static string GroupFood { get { return Group("Food"); } }
        public static string GroupWater { get { return Group("Water"); } }
        public static string GroupTool { get { return Group("Tool"); } }
        public static string GroupUtility { get { return Group("Utility"); } }
        public static string GroupContainer { get { return Group("Container"); } }
        public static string GroupOther { get { return Group("Other"); } }

        // === Presets ===
        public static string PresetsTitle { get { return T("presets.title", "PRESETS"); } }
        public static string NoPresets { get { return T("presets.none", "No presets yet."); } }
        public static string NoPresetsHint { get { return T("presets.nonehint", "Pick items, type a name above and press save."); } }
        /// <summary>
        /// The placeholders are, in order, the name, the item count, the cost and the budget. For
        /// example, F(PresetInfo, "Raid", 5, 120, 300) gives "Raid: 5 items, cost 120 / 300".
        /// </summary>
        public static string PresetInfo { get { return T("presets.info", "{0}: {1} items, cost {2} / {3}"); } }
        public static string PresetMissing { get { return T("presets.missing", "* {0} item type(s) not available here, skipped on load"); } }
        public static string PresetSelectLocal { get { return T("presets.select.local", "Select a preset. Costs use the current prices."); } }
        public static string PresetSelectHost { get { return T("presets.select.host", "Select a preset. Costs use this host's prices."); } }
        public static string PresetOverwrite { get { return T("presets.overwrite", "Click again to overwrite '{0}'."); } }
        public static string PresetSaved { get { return T("presets.saved", "Saved '{0}'."); } }
        public static string PresetDelete { get { return T("presets.delete", "Click again to delete '{0}'."); } }
        public static string PresetDeleted { get { return T("presets.deleted", "Deleted '{0}'."); } }
        public static string PresetLoaded { get { return T("presets.loaded", "Loaded '{0}'."); } }
        /// <summary>
        /// F(PresetLoadedSkipped, "Raid", 2) gives "Loaded 'Raid', 2 item(s) skipped.". Omitting
        /// the count leaves the template unformatted.
        /// </summary>
        public static string PresetLoadedSkipped { get { return T("presets.loadedskipped", "Loaded '{0}', {1} item(s) skipped."); } }
        public static string PresetNeedName { get { return T("presets.needname", "Type a name for the preset."); } }
        public static string PresetNothing { get { return T("presets.nothing", "Nothing selected to save."); } }
        /// <summary>
        /// The maximum count is passed in as {0} and is not fixed in the text, so a translation
        /// does not need to change if the limit changes.
        /// </summary>
        public static string PresetTooMany { get { return T("presets.toomany", "Too many presets (max {0}). Delete one first."); } }
        public static string PresetWriteError { get { return T("presets.writeerror", "Could not save presets (see BepInEx log)."); } }

        // === Item list editor ===
        public static string EditorLockedSolo { get { return T("editor.locked.solo", "Item list editor: in the sandbox, or in a run after using cheats."); } }
        public static string EditorLockedClient { get { return T("editor.locked.client", "Item list editor: host only."); } }
        public static string EditorLockedHost { get { return T("editor.locked.host", "Item list editor: host with sv_cheats on, or the sandbox."); } }
        public static string RulesHeader { get { return T("editor.header", "ITEM RULES"); } }
        public static string ShownCount { get { return T("editor.shown", "{0} / {1} shown"); } }
        public static string HideAllMode { get { return T("editor.hideallmode", "Hide-all mode: only shown and added items are offered."); } }
        public static string ClickToPrice { get { return T("editor.clickhint", "Click an item to change its price."); } }
        /// <summary>
        /// The \" pairs are C# escapes, so the shown text puts the {0} value in quotation marks.
        /// </summary>
        public static string EyeHint { get { return T("editor.eyehint", "The eye hides or shows it. In \"{0}\", + adds an item traders do not sell."); } }
        public static string HideAll { get { return T("editor.hideall", "HIDE ALL"); } }
        public static string ShowAll { get { return T("editor.showall", "SHOW ALL"); } }
        public static string ImportExportOpen { get { return T("editor.importexport.open", "IMPORT / EXPORT >"); } }
        public static string ImportExportClose { get { return T("editor.importexport.close", "IMPORT / EXPORT <"); } }
        public static string StateNotListed { get { return T("editor.state.notlisted", "Not on the list."); } }
        public static string StateHidden { get { return T("editor.state.hidden", "Hidden from the list."); } }
        public static string StateAdded { get { return T("editor.state.added", "Added by you, on the list."); } }
        public static string StateListed { get { return T("editor.state.listed", "On the list."); } }
        public static string TraderPrice { get { return T("editor.traderprice", "Trader price: {0}"); } }
        public static string NotSoldByTraders { get { return T("editor.notsold", "Traders do not sell it."); } }
        public static string Price { get { return T("editor.price", "PRICE"); } }
        public static string Set { get { return T("editor.set", "SET"); } }
        public static string Reset { get { return T("editor.reset", "RESET"); } }
        /// <summary>
        /// F(PriceNote, 2) gives "Price per unit before the x2 multiplier.".
        /// </summary>
        public static string PriceNote { get { return T("editor.pricenote", "Price per unit before the x{0} multiplier."); } }
        public static string AddToList { get { return T("editor.add", "ADD TO LIST"); } }
        public static string RemoveFromList { get { return T("editor.remove", "REMOVE FROM LIST"); } }
        public static string EditorFooter { get { return T("editor.footer", "ITEM LIST EDITOR"); } }
        public static string SavedRightAway { get { return T("editor.saved.solo", "Changes are saved right away."); } }
        public static string SavedRightAwayHost { get { return T("editor.saved.host", "Changes are saved right away. Players get the new list within seconds."); } }
        public static string Done { get { return T("editor.done", "DONE"); } }

        public static string MsgHidden { get { return T("editor.msg.hidden", "{0}: hidden."); } }
        public static string MsgShown { get { return T("editor.msg.shown", "{0}: shown."); } }
        public static string MsgAdded { get { return T("editor.msg.added", "{0} added to the list."); } }
        public static string MsgPrice { get { return T("editor.msg.price", "{0}: price {1}."); } }
        public static string MsgPriceReset { get { return T("editor.msg.pricereset", "{0}: back to the trader price."); } }
        public static string MsgRemoveConfirm { get { return T("editor.msg.removeconfirm", "Click again to remove."); } }
        public static string MsgRemoved { get { return T("editor.msg.removed", "{0} removed from the list."); } }
        public static string MsgHideAllConfirm { get { return T("editor.msg.hideallconfirm", "Click again to hide everything."); } }
        public static string MsgHiddenAll { get { return T("editor.msg.hiddenall", "Everything hidden. Use the eye to show items."); } }
        public static string MsgShowAllConfirm { get { return T("editor.msg.showallconfirm", "Click again to show everything."); } }
        public static string MsgShownAll { get { return T("editor.msg.shownall", "Everything shown."); } }
        public static string MsgTypePrice { get { return T("editor.msg.typeprice", "Type a price first."); } }
        /// <summary>
        /// Only the upper bound is a placeholder. The lower bound 0 is literal text in every
        /// translation.
        /// </summary>
        public static string MsgPriceRange { get { return T("editor.msg.pricerange", "Price: 0 to {0}."); } }

        // === Item list import/export ===
        public static string ListsTitle { get { return T("lists.title", "ITEM LISTS"); } }
        public static string ExportAs { get { return T("lists.exportas", "EXPORT CURRENT RULES AS"); } }
        public static string SavedLists { get { return T("lists.saved", "SAVED LISTS"); } }
        public static string NoLists { get { return T("lists.none", "No saved lists yet."); } }
        public static string NoListsHint { get { return T("lists.nonehint", "Type a name above and press save."); } }
        /// <summary>
        /// The folder path is literal text inside a translatable string. A translation that alters
        /// it changes only what is displayed, not where lists are read or written.
        /// </summary>
        public static string ListsNote { get { return T("lists.note", "Import replaces the current item rules. Folder: config/CasPrepared/ItemLists"); } }
        /// <summary>
        /// The four summary pieces each take one count and are separate keys, so they can be
        /// translated and combined independently.
        /// </summary>
        public static string ListSummaryHideAll { get { return T("lists.summary.hideall", "everything hidden, {0} shown"); } }
        public static string ListSummaryHidden { get { return T("lists.summary.hidden", "{0} hidden"); } }
        public static string ListSummaryAdded { get { return T("lists.summary.added", "{0} added"); } }
        public static string ListSummaryPrices { get { return T("lists.summary.prices", "{0} prices"); } }
        public static string ListNeedName { get { return T("lists.needname", "Type a name for the list."); } }
        public static string ListOverwrite { get { return T("lists.overwrite", "Click again to overwrite '{0}'."); } }
        public static string ListExported { get { return T("lists.exported", "Exported '{0}'."); } }
        public static string ListWriteError { get { return T("lists.writeerror", "Could not save the list (see BepInEx log)."); } }
        public static string ListImportConfirm { get { return T("lists.importconfirm", "Click again to replace the current rules with '{0}'."); } }
        public static string ListImported { get { return T("lists.imported", "Imported '{0}'."); } }
        public static string ListRulesReplaced { get { return T("lists.replaced", "Item rules replaced with '{0}'."); } }
        public static string ListReadError { get { return T("lists.readerror", "Could not read the list (see BepInEx log)."); } }
        public static string ListDeleteConfirm { get { return T("lists.deleteconfirm", "Click again to delete '{0}'."); } }
        public static string ListDeleted { get { return T("lists.deleted", "Deleted '{0}'."); } }
        public static string ListDeleteError { get { return T("lists.deleteerror", "Could not delete the list (see BepInEx log)."); } }

        // === Status messages ===
        public static string MenuAvailable { get { return T("msg.available", "Loadout menu available ({0})."); } }
        public static string MenuAvailableSolo { get { return T("msg.available.solo", "Loadout menu available ({0}). It closes if you move {1} tiles away."); } }
        /// <summary>
        /// The arguments go in order: layer, key, budget. The Solo variant below adds a fourth, the
        /// tile distance. Passing it only three arguments makes string.Format throw, so F returns
        /// the raw template.
        /// </summary>
        public static string RepeatAvailable { get { return T("msg.repeat", "Supply drop available again on layer {0}: press {1}. Budget {2}."); } }
        public static string RepeatAvailableSolo { get { return T("msg.repeat.solo", "Supply drop available again on layer {0}: press {1}. Budget {2}. It closes if you move {3} tiles away."); } }
        public static string QuickstartCrate { get { return T("msg.quickstart", "Quickstart: a supply crate with random items is at your feet."); } }

        public static string DeliveryFirst1 { get { return T("delivery.first1", "Request received. Package sent."); } }
        /// <summary>
        /// Only some lines in the same array carry {0}. Formatting every line with the same
        /// argument is harmless, because templates without a placeholder ignore extra arguments.
        /// </summary>
        public static string DeliveryFirst2 { get { return T("delivery.first2", "Subject {0} is calling and requested stuff. Send it to them"); } }
        public static string DeliveryFirst3 { get { return T("delivery.first3", "Triangulating your position..."); } }
        public static string DeliveryFirst4 { get { return T("delivery.first4", "Testing teleporter... sending their garbage."); } }
        /// <summary>
        /// This line takes {0} like DeliveryFirst2; the other two repeat lines have no placeholder.
        /// </summary>
        public static string DeliveryRepeat1 { get { return T("delivery.repeat1", "Subject {0} is alive. Accept their request."); } }
        public static string DeliveryRepeat2 { get { return T("delivery.repeat2", "They're still breathing? Send them a motivational gift."); } }
        public static string DeliveryRepeat3 { get { return T("delivery.repeat3", "Promising results. Let's give them a reward."); } }

        /// <summary>
        /// A new array is built on every read, so a caller may modify it without affecting later
        /// reads. Each element reflects the translations current at that read. Elements appear in
        /// the order listed, four here against three for the repeat lines.
        /// </summary>
        public static string[] DeliveryFirstLines
        {
            get
            {
                return new[]
                {
                    DeliveryFirst1,
                    DeliveryFirst2,
                    DeliveryFirst3,
                    DeliveryFirst4,
                };
            }
        }
        /// <summary>
        /// As above: a fresh three-element array on every read.
        /// </summary>
        public static string[] DeliveryRepeatLines
        {
            get
            {
                return new[]
                {
                    DeliveryRepeat1,
                    DeliveryRepeat2,
                    DeliveryRepeat3,
                };
            }
        }
        public static string Delivered { get { return T("msg.delivered", "Supply crate delivered at your feet."); } }
        public static string WindowClosed { get { return T("msg.closed", "Loadout window closed."); } }
        /// <summary>
        /// Pair this with Reason: F(WindowClosedReason, Reason("died")) gives "Loadout window
        /// closed: died." in English.
        /// </summary>
        public static string WindowClosedReason { get { return T("msg.closedreason", "Loadout window closed: {0}."); } }
        public static string WindowHasClosed { get { return T("msg.hasclosed", "Loadout window has closed."); } }
        public static string AlreadyTaken { get { return T("msg.taken", "Loadout already taken."); } }
        public static string AlreadyTakenCampaign { get { return T("msg.taken.campaign", "Loadout already taken this campaign."); } }
        public static string AlreadyTakenRun { get { return T("msg.taken.run", "Loadout already taken this run."); } }
        public static string NextPurchase { get { return T("msg.next", "Next purchase on layer {0}."); } }
        public static string NotAvailableYet { get { return T("msg.notyet", "Loadout is not available yet."); } }
        public static string NotAvailable { get { return T("msg.notavailable", "Loadout is not available."); } }
        public static string HostNoMod { get { return T("msg.hostnomod", "The host does not have CasPrepared {0} installed."); } }
        public static string HostNoModLong { get { return T("msg.hostnomod.long", "The host does not have CasPrepared {0} (missing or another version). Loadout menu is unavailable."); } }
        public static string HostStarterKits { get { return T("msg.hostsk", "The host gives starting kits with Starter Kits."); } }
        public static string HostTurnedOff { get { return T("msg.hostoff", "The host has turned the loadout menu off."); } }
        public static string HostNoAnswer { get { return T("msg.noanswer", "Host did not answer. Try again."); } }
        public static string HostUnreachable { get { return T("msg.unreachable", "Could not reach the host."); } }
        public static string PurchaseFailed { get { return T("msg.purchasefailed", "Purchase failed."); } }
        public static string MenuTurnedOff { get { return T("msg.off", "The loadout menu is turned off."); } }
        public static string StarterKitsThisRun { get { return T("msg.skrun", "Starter Kits gives the starting items this run."); } }
        public static string StandaloneInMultiplayer { get { return T("msg.standalonemp", "The standalone build does not work in multiplayer."); } }
        public static string NotInWorld { get { return T("msg.notinworld", "Your character is not in the world."); } }
        public static string SpawnError { get { return T("msg.spawnerror", "Error while spawning the loadout."); } }
        public static string CrateTooHeavy { get { return T("msg.tooheavy", "The supply crate is far too heavy to lift."); } }
        public static string SettingsLockedRun { get { return T("msg.locked.run", "Settings are locked during a run. Change them in the main menu."); } }
        public static string SettingsLockedRules { get { return T("msg.locked.rules", "Settings are locked: the rules of this run are set by the leaderboard."); } }
        public static string SettingsLockedCampaign { get { return T("msg.locked.campaign", "Settings are locked during a running campaign. Change them in the main menu or enable sv_cheats."); } }

        // Why the menu closed, as shown in the closed message.
        public static string Reason(string reason)
        {
            // Callers pass the fixed English reason. The same strings serve as the cases and as
            // the English defaults, so the result matches the input until a translation exists.
            // Unknown reasons, and null, come back unchanged.
            switch (reason)
            {
                case "time ran out": return T("reason.time", "time ran out");
                case "died": return T("reason.died", "died");
                case "moved too far from spawn": return T("reason.far", "moved too far from spawn");
                case "went to another layer": return T("reason.layer", "went to another layer");
                case "left the game": return T("reason.left", "left the game");
                default: return reason;
            }
        }
        /// <summary>
        /// These wrappers let RegisterAll register every reason key, just as the group wrappers do
        /// for Group.
        /// </summary>
        public static string ReasonTime { get { return Reason("time ran out"); } }
        public static string ReasonDied { get { return Reason("died"); } }
        public static string ReasonFar { get { return Reason("moved too far from spawn"); } }
        public static string ReasonLayer { get { return Reason("went to another layer"); } }
        public static string ReasonLeft { get { return Reason("left the game"); } }

        // === Party rules line ===
        public static string SoloMenuOn { get { return T("solo.on", "LOADOUT MENU: ON"); } }
        public static string SoloMenuOff { get { return T("solo.off", "LOADOUT MENU: OFF"); } }
        public static string SoloItemsCasPrepared { get { return T("solo.items.cp", "ITEMS: CASPREPARED"); } }
        public static string SoloItemsStarterKits { get { return T("solo.items.sk", "ITEMS: STARTER KITS"); } }
        public static string SoloNoteOn { get { return T("solo.note.on", "Loadout menu opens after you spawn."); } }
        public static string SoloNoteSk { get { return T("solo.note.sk", "Starter Kits gives the full kit."); } }
        public static string SoloNoteSkUsual { get { return T("solo.note.skusual", "Starter Kits works as usual."); } }
        public static string SoloNoteOff { get { return T("solo.note.off", "No loadout menu this run."); } }
        /// <summary>
        /// F(SoloSkPhysical, On) gives "SK TRAITS &amp; BODY: ON".
        /// </summary>
        public static string SoloSkPhysical { get { return T("solo.skphysical", "SK TRAITS & BODY: {0}"); } }
        /// <summary>
        /// The upper-case On/Off are separate keys from the lower-case RuleOn/RuleOff below, so
        /// each can be translated differently.
        /// </summary>
        public static string On { get { return T("on", "ON"); } }
        public static string Off { get { return T("off", "OFF"); } }

        // === Main menu (Rules panel) toggles ===
        public static string RuleMenu { get { return T("rule.menu", "CasPrepared: Loadout menu"); } }
        public static string RuleMenuTip { get { return T("rule.menu.tip", "Enables the loadout menu on spawn. Budget, range and other settings: the CasPrepared tab in Settings."); } }
        public static string RuleSkItems { get { return T("rule.skitems", "CasPrepared: Starter Kits gives items"); } }
        public static string RuleSkItemsTip { get { return T("rule.skitems.tip", "On: players get Starter Kits' full kit and the CasPrepared menu stays off. Off: the CasPrepared menu gives the items."); } }
        public static string RuleSkPhysical { get { return T("rule.skphysical", "CasPrepared: Starter Kits traits and body"); } }
        public static string RuleSkPhysicalTip { get { return T("rule.skphysical.tip", "While CasPrepared gives the items, Starter Kits may still apply traits, ailments, amputations, prostheses, vitals and skills."); } }
        /// <summary>
        /// RulesPanelRow shows these next to an editable toggle, inside a read-only "name: value"
        /// label, and as the host's remote state, so they should stay short.
        /// </summary>
        public static string RuleOn { get { return T("rule.on", "on"); } }
        public static string RuleOff { get { return T("rule.off", "off"); } }

        // === Auto-updater panel ===
        public static string UpdateTitle { get { return T("update.title", "CASPREPARED UPDATE"); } }
        public static string UpdateButton { get { return T("update.button", "UPDATE"); } }
        public static string UpdateLater { get { return T("update.later", "LATER"); } }
        public static string UpdateOk { get { return T("update.ok", "OK"); } }
        public static string UpdateChecking { get { return T("update.checking", "Checking for updates..."); } }
        public static string UpdateModManager { get { return T("update.modmanager", "CasPrepared was installed by a mod manager: update it there."); } }
        public static string UpdateDownloading { get { return T("update.downloading", "Downloading CasPrepared {0}..."); } }
        /// <summary>
        /// {1} is a number, and the % sign is literal text: 45 is shown as "45%".
        /// </summary>
        public static string UpdateProgress { get { return T("update.progress", "Downloading {0}... {1}%"); } }
        public static string UpdateNoGitHub { get { return T("update.nogithub", "Could not reach GitHub ({0})."); } }
        public static string UpdateFailed { get { return T("update.failed", "Update failed: {0}"); } }
        public static string UpdateUpToDate { get { return T("update.uptodate", "CasPrepared {0} is up to date."); } }
        public static string UpdateMissing { get { return T("update.missing", "CasPrepared {0} is out, but its download is missing. Get it from {1}"); } }
        public static string UpdateOutModManager { get { return T("update.out.modmanager", "CasPrepared {0} is out. Update it in your mod manager."); } }
        /// <summary>
        /// {0} and {1} are filled in that order, so a translation that swaps their positions must
        /// keep the indexes.
        /// </summary>
        public static string UpdateOut { get { return T("update.out", "CasPrepared {0} is out (you have {1})."); } }
        public static string UpdateReady { get { return T("update.ready", "CasPrepared {0} is ready: restart the game to finish the update."); } }
    }
}
