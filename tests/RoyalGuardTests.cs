/*
 * These tests drive the royal guard editor: the town menu option that opens it, the skill buttons
 * and their point budget, and the level derived from skills. They also cover the two-step gear
 * choice (first the sets, then the item), the formation taken from the first set, rename, culture,
 * gender, and the link between the view prefab and its view model. Every test starts a fresh game
 * with Play.Start and reads the guard through Play.Guard. Most tests click Close at the end so the
 * editor does not stay open. Shift-clicks move a skill five points and plain clicks move it one.
 */
using System;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine.Screens;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Tests
{
    public class RoyalGuardTests
    {
        private static CharacterObject Guard => Play.Guard;

        /// <summary>
        /// OneHand must stay first, because the skill test skips it with Skip(1) after handling it
        /// on its own.
        /// </summary>
        private static readonly string[] SkillButtons = { "OneHand", "TwoHand", "Polearm", "Bow", "Crossbow", "Throwing", "Riding", "Athletics" };

        /// <summary>
        /// Reads the displayed points text and parses it, so a non-numeric display throws.
        /// </summary>
        private static int PointsLeft => int.Parse((string)Play.Shown("PointsLeft"));

        /// <summary>
        /// The loop stops after 400 clicks even while the condition holds. That lets callers pass
        /// () =&gt; true and still end, and 400 shifted clicks of 5 points are more than enough to
        /// take any skill from 0 to 330 or back. Passing shift false makes every click a single
        /// point, so the loop can stop exactly on a threshold.
        /// </summary>
        private static void ClickWhile(string widgetId, Func<bool> condition, bool shift = true)
        {
            for (var i = 0; i < 400 && condition(); i++)
            {
                if (shift)
                {
                    Play.Held(InputKey.LeftShift, () => Play.Click(widgetId));
                }
                else
                {
                    Play.Click(widgetId);
                }
            }
        }

        /// <summary>
        /// Clicks every skill's minus 400 times, which brings all eight skills to zero. After this
        /// the budget shows 1200.
        /// </summary>
        private static void OpenEditorWithNoSkills()
        {
            Play.Start();
            Play.OpenEditor();
            foreach (var skill in SkillButtons)
            {
                ClickWhile(skill + "Minus", () => true);
            }
        }

        /// <summary>
        /// Returns the item in one slot for each non-civilian set, in set order, with null for an
        /// empty slot.
        /// </summary>
        private static ItemObject[] SlotOfSets(EquipmentIndex slot) => Guard.AllEquipments.Where(e => !e.IsCivilian).Select(e => e[slot].Item).ToArray();

        [Fact]
        public void OptionOpensTheEditorOverTheTopScreenOnceAndCloseRemovesIt()
        {
            Play.Start();
            // The option is enabled both in a town and, using the "castle" menu, in a castle. The
            // args from the town are reused below to run the consequence.
            var args = Play.ShowOption("town_lykos");
            Assert.True(args.IsEnabled);
            Assert.True(Play.ShowOption("castle_ereb", "castle").IsEnabled);

            Play.Option("town_keep").RunConsequence(args);
            var editor = Play.Editor;
            // Running the consequence a second time must reuse the same editor and must not add a
            // second layer.
            Play.Option("town_keep").RunConsequence(args);

            Assert.Same(editor, Play.Editor);
            Assert.Single(ScreenManager.TopScreen.Layers);
            Assert.Same(ScreenManager.TopScreen.Layers[0], ScreenManager.FocusedLayer);
            Play.Click("Close");
            Assert.Null(Play.Editor);
            Assert.Empty(ScreenManager.TopScreen.Layers);
        }

        [Fact]
        public void OptionIsHiddenForANonRulerAndDisabledWithoutPolicyOrInAForeignTown()
        {
            Play.Start();
            var empire = Play.Kingdom("empire_kingdom");

            // Pravend is asserted disabled while the player still rules the empire, so the "towns
            // owned by your kingdom" rule is what blocks it.
            Assert.Equal("Only avalible at towns owned by your kingdom", Play.ShowOption("town_pravend").Tooltip.ToString());
            Assert.False(Play.ShowOption("town_pravend").IsEnabled);

            // Without the policy the option is still shown but disabled, with its own tooltip.
            empire.ActivePolicies.Remove(DefaultPolicies.RoyalGuard);
            Assert.False(Play.ShowOption("town_lykos").IsEnabled);
            Assert.Equal("Must pass Royal Guard kingdom policy first", Play.ShowOption("town_lykos").Tooltip.ToString());

            // Once another clan rules the kingdom, the player is no longer ruler and the option is
            // not returned at all.
            empire.RulingClan = Play.Clan("clan_corenid");
            Assert.Null(Play.ShowOption("town_lykos"));
        }

        [Fact]
        public void SkillButtonsChangeTheGuardsSkillAndLevel()
        {
            Play.Start();
            Play.OpenEditor();
            // One-handed is first brought to zero, so the following steps start from a known
            // value.
            ClickWhile("OneHandMinus", () => Guard.GetSkillValue(DefaultSkills.OneHanded) > 0);
            var points = PointsLeft;

            Play.Click("OneHandPlus");
            Assert.Equal(1, Guard.GetSkillValue(DefaultSkills.OneHanded));
            // Starting from 1, a shifted plus adds 5 to make 6, and a plain minus then takes it to
            // 5. Each point costs one from the budget, so the budget drops by 5.
            Play.Held(InputKey.LeftShift, () => Play.Click("OneHandPlus"));
            Assert.Equal(6, Guard.GetSkillValue(DefaultSkills.OneHanded));
            Play.Click("OneHandMinus");
            Assert.Equal(5, Guard.GetSkillValue(DefaultSkills.OneHanded));
            Assert.Equal(points - 5, PointsLeft);

            foreach (var skill in SkillButtons.Skip(1))
            {
                var before = PointsLeft;
                // Minus followed by two pluses nets one point, which costs exactly one from the
                // budget.
                Play.Click(skill + "Minus");
                Play.Click(skill + "Plus");
                Play.Click(skill + "Plus");
                Assert.Equal(before - 1, PointsLeft);
            }
            // The level always has the form 5 × tier + 1.
            Assert.Equal(0, (Guard.Level - 1) % 5);
            Play.Click("Close");
        }

        [Fact]
        public void SkillsStayWithinZeroAndThreeThirtyAndPlusNeverSpendsMoreThanIsLeft()
        {
            OpenEditorWithNoSkills();
            Assert.Equal(1200, PointsLeft);
            Assert.All(DefaultSkills.All, s => Assert.Equal(0, Guard.GetSkillValue(s)));

            // One-handed stops at its cap of 330, which spends 1200 - 330 = 870 left.
            ClickWhile("OneHandPlus", () => true);
            Assert.Equal(330, Guard.GetSkillValue(DefaultSkills.OneHanded));
            Assert.Equal(870, PointsLeft);

            foreach (var skill in new[] { "TwoHand", "Polearm", "Bow" })
            {
                // Two-handed and Polearm each take 330, which leaves 870 - 660 = 210. Bow then
                // takes all of it in steps of 5, leaving 0, and BowMinus refunds 1.
                ClickWhile(skill + "Plus", () => PointsLeft >= 5);
            }
            Play.Click("BowMinus");
            var left = PointsLeft;
            var bow = Guard.GetSkillValue(DefaultSkills.Bow);
            // With only 1 to 4 points left, a shifted plus adds just what is left instead of 5.
            // Another plus at zero points changes nothing.
            Play.Held(InputKey.LeftShift, () => Play.Click("BowPlus"));
            Assert.InRange(left, 1, 4);
            Assert.Equal(bow + left, Guard.GetSkillValue(DefaultSkills.Bow));
            Play.Click("BowPlus");
            Assert.Equal(bow + left, Guard.GetSkillValue(DefaultSkills.Bow));
            Assert.Equal(0, PointsLeft);
            Play.Click("Close");
        }

        [Fact]
        public void LevelIsFiveTimesTheTierOfTheHighestSkillPlusOne()
        {
            OpenEditorWithNoSkills();
            // With every skill at zero the level is still 11.
            Assert.Equal(11, Guard.Level);

            // Shifted steps of 5 from zero land exactly on 200, which gives level 26.
            ClickWhile("RidingPlus", () => Guard.GetSkillValue(DefaultSkills.Riding) < 200);
            Assert.Equal(200, Guard.GetSkillValue(DefaultSkills.Riding));
            Assert.Equal(26, Guard.Level);
            // One point in Athletics does not move the level, because Riding is still the highest
            // skill.
            Play.Click("AthleticsPlus");
            Assert.Equal(26, Guard.Level);
            // Plain clicks stop exactly on 201 and 301. The level steps from 26 to 31 and then to
            // 36 as the highest skill passes 200 and then 300.
            ClickWhile("AthleticsPlus", () => Guard.GetSkillValue(DefaultSkills.Athletics) < 201, false);
            Assert.Equal(31, Guard.Level);
            ClickWhile("CrossbowPlus", () => Guard.GetSkillValue(DefaultSkills.Crossbow) < 301, false);
            Assert.Equal(36, Guard.Level);
            Play.Click("Close");
        }

        [Fact]
        public void ChosenItemGoesIntoTheSlotOfEachChosenSet()
        {
            Play.Start();
            Play.OpenEditor();
            Play.ChangeGear("ChangeHelmet", "Empty", 0, 1, 2, 3);

            Play.Click("ChangeHelmet");
            // The first inquiry lists the sets as "index : current item", numbered from 1, and
            // lets you choose up to all four.
            var sets = Play.Inquiry<MultiSelectionInquiryData>();
            Assert.Equal(new[] { "1 : Empty", "2 : Empty", "3 : Empty", "4 : Empty" }, sets.InquiryElements.Select(e => e.Title));
            Assert.Equal(4, sets.MaxSelectableOptionCount);
            // Choosing sets 0 and 2 closes the set inquiry. The item list opens only after the
            // next tick, and the item is applied only after the tick after that.
            Play.Select(e => (int)e.Identifier == 0, e => (int)e.Identifier == 2);
            Assert.Null(InformationManager.CurrentInquiry);
            GameHost.Tick();
            Play.Select(e => e.Title == "Nasal Helmet");
            GameHost.Tick();

            var helmet = Play.Get<ItemObject>("nasal_helmet");
            // Only the chosen sets get the helmet.
            Assert.Equal(new[] { helmet, null, helmet, null }, SlotOfSets(EquipmentIndex.Head));
            Play.Click("ChangeHelmet");
            // Element 2 is set 2, shown as number 3, and now has the helmet in its title.
            Assert.Equal("3 : Nasal Helmet", Play.Inquiry<MultiSelectionInquiryData>().InquiryElements[2].Title);
            Play.Click("Close");
        }

        [Fact]
        public void ItemListOffersEmptyThenFittingItemsNotCraftedBeforeCraftedByName()
        {
            Play.Start();
            Play.OpenEditor();
            Play.Click("ChangeWep1");
            Play.Select(e => (int)e.Identifier == 0);
            GameHost.Tick();

            var items = Play.Inquiry<MultiSelectionInquiryData>().InquiryElements;
            // "Empty" comes first, then the fitting items in alphabetical order, with "Bright
            // Blade" last after them.
            Assert.Equal(new[] { "Empty", "Arming Sword", "Arrows", "Bolts", "Great Sword", "Hunting Bow", "Javelins", "Light Crossbow", "Long Spear", "Round Shield", "Spatha", "Bright Blade" }, items.Select(e => e.Title));
            // "Empty" carries a null identifier, so choosing it clears the slot.
            Assert.Null(items[0].Identifier);
            // Each hint starts with the item name followed by its stat lines.
            Assert.StartsWith("Arming Sword\n", items[1].Hint);
            Assert.Contains("{=sVZaIPoQ}Swing Speed : 92\n", items[1].Hint);
            Assert.Contains("{=s31DnnAf}Damage : 5\n", items[2].Hint);
            InformationManager.HideInquiry();

            Play.ChangeGear("ChangeMount", "Riding Horse", 0);
            Play.Click("ChangeMount");
            // Set 1 is chosen here, not set 0, and its mount list offers only "Empty" and the
            // riding horse.
            Play.Select(e => (int)e.Identifier == 1);
            GameHost.Tick();
            var horses = Play.Inquiry<MultiSelectionInquiryData>().InquiryElements;
            Assert.Equal(new[] { "Empty", "Riding Horse" }, horses.Select(e => e.Title));
            Assert.Contains("{=ZUgoQ1Ws}Horse Type : Horse\n", horses[1].Hint);
            InformationManager.HideInquiry();
            Play.Click("Close");
        }

        [Fact]
        public void AnEmptySetSelectionLeavesTheInquiryOpen()
        {
            Play.Start();
            Play.OpenEditor();
            Play.Click("ChangeCape");
            var inquiry = InformationManager.CurrentInquiry;

            // Answering with no sets chosen keeps the same inquiry open instead of going on to the
            // item list. HideInquiry is therefore needed before Close.
            InformationManager.AnswerMultiSelection(new System.Collections.Generic.List<InquiryElement>());
            GameHost.Tick();

            Assert.Same(inquiry, InformationManager.CurrentInquiry);
            InformationManager.HideInquiry();
            Play.Click("Close");
        }

        [Fact]
        public void FormationFollowsMountAndRangedWeaponOfTheFirstSet()
        {
            Play.Start();
            Play.OpenEditor();
            foreach (var slot in new[] { "ChangeWep1", "ChangeWep2", "ChangeWep3", "ChangeWep4", "ChangeMount" })
            {
                // With every weapon and the mount removed from set 0, the guard is infantry in
                // group 0.
                Play.ChangeGear(slot, "Empty", 0);
            }
            Assert.Equal((FormationClass.Infantry, 0), (Guard.DefaultFormationClass, Guard.DefaultFormationGroup));

            // A crossbow in set 0 makes the guard ranged. Adding a horse to set 0 then makes it a
            // horse archer.
            Play.ChangeGear("ChangeWep3", "Light Crossbow", 0);
            Assert.Equal((FormationClass.Ranged, 1), (Guard.DefaultFormationClass, Guard.DefaultFormationGroup));
            Play.ChangeGear("ChangeMount", "Riding Horse", 0);
            Assert.Equal((FormationClass.HorseArcher, 3), (Guard.DefaultFormationClass, Guard.DefaultFormationGroup));
            // The bow goes only into set 1. Once set 0's crossbow is removed the result is
            // cavalry, so only set 0 counts.
            Play.ChangeGear("ChangeWep3", "Hunting Bow", 1);
            Play.ChangeGear("ChangeWep3", "Empty", 0);
            Assert.Equal((FormationClass.Cavalry, 2), (Guard.DefaultFormationClass, Guard.DefaultFormationGroup));
            Play.Click("Close");
        }

        [Fact]
        public void RenameGivesTheGuardTheConfirmedName()
        {
            Play.Start();
            Play.OpenEditor();
            Play.Click("Rename");
            // Rename opens a text inquiry titled "Rename". Confirming the text sets the name
            // straight away, with no tick needed.
            Assert.Equal("Rename", Play.Inquiry<TextInquiryData>().TitleText);

            InformationManager.AnswerText("King's Own");

            Assert.Equal("King's Own", Guard.Name.ToString());
            Play.Click("Close");
        }

        [Fact]
        public void CultureChoiceTakesThatCultureAndItsTownsfolksBody()
        {
            Play.Start();
            Play.OpenEditor();
            Play.Click("ChangeCulture");
            // Only Empire and Vlandia are offered.
            Assert.Equal(new[] { "Empire", "Vlandia" }, Play.Inquiry<MultiSelectionInquiryData>().InquiryElements.Select(e => e.Title));

            Play.Select(e => e.Title == "Vlandia");
            // The culture has not changed before the tick, so the choice is applied on the next
            // tick.
            Assert.NotSame(Play.Get<CultureObject>("vlandia"), Guard.Culture);
            GameHost.Tick();

            var vlandia = Play.Get<CultureObject>("vlandia");
            Assert.Same(vlandia, Guard.Culture);
            // The body range is taken from the new culture's townsman or townswoman, whichever
            // matches the guard's gender.
            Assert.Same((Guard.IsFemale ? vlandia.Townswoman : vlandia.Townsman).BodyPropertyRange, Guard.BodyPropertyRange);
            Play.Click("Close");
        }

        [Fact]
        public void CultureWithoutTownsfolkTakesTheEmpiresBody()
        {
            Play.Start();
            var vlandia = Play.Get<CultureObject>("vlandia");
            // With both townsfolk removed, the body has to come from the empire townsfolk instead.
            vlandia.Townsman = vlandia.Townswoman = null;
            Play.OpenEditor();
            Play.Click("ChangeCulture");
            Play.Select(e => e.Title == "Vlandia");
            GameHost.Tick();

            Assert.Same(vlandia, Guard.Culture);
            Assert.Same(Play.Get<CharacterObject>(Guard.IsFemale ? "townswoman_empire" : "townsman_empire").BodyPropertyRange, Guard.BodyPropertyRange);
            // The guard's culture lives on in the module's static template: later games get one with townsfolk.
            Play.Click("ChangeCulture");
            // Switching back to Empire before closing puts the culture back.
            Play.Select(e => e.Title == "Empire");
            GameHost.Tick();
            Play.Click("Close");
        }

        [Fact]
        public void GenderButtonFlipsTheGuardAndItsBody()
        {
            Play.Start();
            Play.OpenEditor();
            var wasFemale = Guard.IsFemale;

            Play.Click("ChangeGender");

            Assert.Equal(!wasFemale, Guard.IsFemale);
            // Flipping gender also swaps the body to the other townsfolk of the same culture.
            Assert.Same((Guard.IsFemale ? Guard.Culture.Townswoman : Guard.Culture.Townsman).BodyPropertyRange, Guard.BodyPropertyRange);
            // The label is the first item of the "GenderString" binding list.
            Assert.Equal("Gender : " + (Guard.IsFemale ? "Female" : "Male"), ((TaleWorlds.Library.MBBindingList<TaleWorlds.Library.BindingListStringItem>)Play.Shown("GenderString"))[0].Item);
            Play.Click("Close");
        }

        [Fact]
        public void EveryCommandAndBindingOfTheViewNamesAMemberOfItsViewModel()
        {
            Play.Start();
            Play.OpenEditor();
            var viewModel = Play.Editor.DataSource.GetType();
            // Gathers the attributes of every element in the prefab.
            var attributes = Play.Editor.Prefab.Descendants().SelectMany(e => e.Attributes()).ToList();

            // Command attributes must name public instance methods, and values starting with "@"
            // or "{" must name properties once those characters are trimmed.
            var commands = attributes.Where(a => a.Name.LocalName.StartsWith("Command.")).Select(a => a.Value).ToList();
            var bindings = attributes.Where(a => a.Value.StartsWith("@") || a.Value.StartsWith("{")).Select(a => a.Value.Trim('@', '{', '}')).ToList();

            // The fixed counts make the test fail if commands or bindings are added or removed
            // without updating it.
            Assert.Equal(34, commands.Count);
            Assert.All(commands, c => Assert.NotNull(viewModel.GetMethod(c, BindingFlags.Instance | BindingFlags.Public)));
            Assert.Equal(29, bindings.Count);
            Assert.All(bindings, b => Assert.NotNull(viewModel.GetProperty(b)));
            Play.Click("Close");
        }
    }
}
