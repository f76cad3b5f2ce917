/*
 * Gives the tests the player's actions: starting a campaign, finding game objects by id, showing
 * and running the royal guard menu option, working its editor movie, holding keys and answering
 * inquiries. These helpers work through static game state such as Campaign.Current, Input and the
 * top screen. Test parallelisation is therefore turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Engine.Screens;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The player's side of the game: what the tests do through the stand-in host.</summary>
    public static class Play
    {
        /// <summary>The module is built into the tests' output folder.</summary>
        public static string ModuleFolder => AppContext.BaseDirectory;

        /// <summary>
        /// After closing any leftover editor, the module is loaded from the output folder and a
        /// fresh campaign is started, from save data when given.
        /// </summary>
        public static Campaign Start(SaveData save = null)
        {
            // The editor is the module's static state: one left open by an earlier game is closed first.
            if (Editor != null)
            {
                Click("Close");
            }
            GameHost.LoadModule(ModuleFolder);
            return GameHost.StartCampaign(save);
        }

        public static T Get<T>(string id) where T : MBObjectBase => MBObjectManager.Instance.GetObject<T>(id);

        public static Clan Clan(string id) => Campaign.Current.Clans.Single(c => c.StringId == id);

        public static Kingdom Kingdom(string id) => Campaign.Current.Kingdoms.Single(k => k.StringId == id);

        public static CharacterObject Guard => Get<CharacterObject>("_knight_placeholder");

        /// <summary>
        /// Single throws unless the menu has exactly one option whose id starts with
        /// change_royal_guard.
        /// </summary>
        public static GameMenuOption Option(string menuId) => Campaign.Current.GetGameMenuOptions(menuId).Single(o => o.OptionId.StartsWith("change_royal_guard"));

        /// <summary>The royal guard option as the menu shows it in the settlement: null when hidden.</summary>
        public static MenuCallbackArgs ShowOption(string settlementId, string menuId = "town_keep")
        {
            // The condition is evaluated for the current settlement, so that is set first. The
            // args are returned only when the condition holds.
            Settlement.CurrentSettlement = Get<Settlement>(settlementId);
            var args = new MenuCallbackArgs();
            return Option(menuId).GetConditionsHold(args) ? args : null;
        }

        public static void OpenEditor(string settlementId = "town_lykos")
        {
            ShowOption(settlementId);
            // The consequence runs through the town_keep menu even when ShowOption found the
            // option hidden.
            Option("town_keep").RunConsequence(new MenuCallbackArgs());
        }

        public static GauntletMovie Editor => ScreenManager.TopScreen?.Layers.OfType<GauntletLayer>()
            .SelectMany(l => l.Movies).OfType<GauntletMovie>().SingleOrDefault(m => m.MovieName == "CustomKnights");

        /// <summary>
        /// Sends a command, by default a click, to the named widget of the open editor movie. It
        /// throws if no editor is open.
        /// </summary>
        public static void Click(string widgetId, string command = "Command.Click") => Editor.RunCommand(widgetId, command);

        /// <summary>
        /// Reads the named property from the editor's data source through reflection.
        /// </summary>
        public static object Shown(string property) => Editor.DataSource.GetType().GetProperty(property).GetValue(Editor.DataSource);

        public static void Held(InputKey key, Action action)
        {
            Input.SetKeyDown(key, true);
            // The key is released in finally, so an assertion that fails inside the action cannot
            // leave it held for the next test.
            try
            {
                action();
            }
            finally
            {
                Input.SetKeyDown(key, false);
            }
        }

        public static T Inquiry<T>() => Assert.IsType<T>(InformationManager.CurrentInquiry);

        public static void Select(params Func<InquiryElement, bool>[] choices)
        {
            var elements = Inquiry<MultiSelectionInquiryData>().InquiryElements;
            // Each predicate picks the first element it matches. A predicate that matches nothing
            // makes First throw.
            InformationManager.AnswerMultiSelection(choices.Select(c => elements.First(c)).ToList());
        }

        /// <summary>Picks the sets, then on the next tick the item, then ticks again for it to go in.</summary>
        public static void ChangeGear(string command, string itemTitle, params int[] sets)
        {
            Click(command);
            // Each set number is compared with the element's Identifier, unboxed to int.
            Select(sets.Select(set => (Func<InquiryElement, bool>)(e => (int)e.Identifier == set)).ToArray());
            GameHost.Tick();
            Select(e => e.Title == itemTitle);
            GameHost.Tick();
        }

        /// <summary>
        /// Finds an instance method by name, public or not. A name with several overloads makes
        /// GetMethod throw, and a missing one leaves null for Invoke.
        /// </summary>
        public static object CallGame(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
    }
}
