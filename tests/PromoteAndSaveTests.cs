/*
 * These tests cover promoting troops into royal guards and saving the guard. A game is started,
 * the editor is opened, and the "Recurit" widget is clicked, which leaves a PartyState whose
 * PartyScreenLogic is then driven directly. Moving tier-six troops across adds up a gold cost, and
 * DoneLogic either commits the promotion or refuses it. The last two tests edit the guard, save
 * through GameHost, change or strip the save, and reload with Play.Start(save) to check what comes
 * back.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;
using Side = TaleWorlds.CampaignSystem.PartyScreenLogic.PartyRosterSide;

namespace Tests
{
    public class PromoteAndSaveTests
    {
        private static TroopRoster MainRoster => MobileParty.MainParty.MemberRoster;

        private static CharacterObject Cataphract => Play.Get<CharacterObject>("empire_cataphract");

        /// <summary>
        /// Fails through Assert.IsType unless the click leaves a PartyState as the active game
        /// state, so every test built on it first proves that the promotion screen really opened.
        /// </summary>
        private static PartyScreenLogic OpenPromotion()
        {
            Play.Start();
            Play.OpenEditor();
            Play.Click("Recurit");
            return Assert.IsType<PartyState>(Game.Current.GameStateManager.ActiveState).PartyScreenLogic;
        }

        [Fact]
        public void PromotedTroopsBecomeGuardsForTheirGoldAndTheEditorCloses()
        {
            var logic = OpenPromotion();
            Assert.Equal(PartyScreenMode.TroopsManage, PartyScreenManager.Instance.CurrentMode);
            Assert.Same(logic, PartyScreenManager.Instance.PartyScreenLogic);

            // MoveTroop with Side.Right puts men into the left roster, the one being promoted, as
            // the LeftMemberRoster asserts in the other tests show. The gold change is a running
            // total for everyone selected: two men give -2000, and one more gives -3000, not
            // -1000.
            Assert.True(logic.MoveTroop(Cataphract, 2, Side.Right));
            Assert.Equal(-2000, logic.CurrentData.PartyGoldChangeAmount);
            Assert.True(logic.MoveTroop(Cataphract, 1, Side.Right));
            Assert.Equal(-3000, logic.CurrentData.PartyGoldChangeAmount);
            // DoneLogic(false) commits the promotion and returns true.
            Assert.True(logic.DoneLogic(false));

            // These numbers imply the party starts with five cataphracts and 10000 gold: three are
            // promoted and two stay, and 10000 - 3000 = 7000.
            Assert.Equal(3, MainRoster.GetTroopCount(Play.Guard));
            Assert.Equal(2, MainRoster.GetTroopCount(Cataphract));
            Assert.Equal(7000, Hero.MainHero.Gold);
            // Committing closes both the editor and the party state, so nothing is left on top.
            Assert.Null(Play.Editor);
            Assert.Null(Game.Current.GameStateManager.ActiveState);
        }

        [Fact]
        public void HoveringThePromoteButtonShowsThePriceUntilLeft()
        {
            Play.Start();
            Play.OpenEditor();

            // Passing "Command.HoverBegin" fires that command on the widget instead of a click.
            // The hint stays set until HoverEnd clears it, and Close is clicked so the editor does
            // not stay open.
            Play.Click("Recurit", "Command.HoverBegin");
            Assert.Equal("Promote tier 6 troops into royal guards\nCost 1000<img src=\"Icons\\Coin@2x\"> per unit", InformationManager.Hint);
            Play.Click("Recurit", "Command.HoverEnd");
            Assert.Null(InformationManager.Hint);
            Play.Click("Close");
        }

        [Fact]
        public void OnlyTierSixMembersOtherThanHeroesAndGuardsCanBePromoted()
        {
            Play.Start();
            // Guards go into the members and cataphracts into the prisoners before the screen
            // opens, so the screen contains each kind of troop the rule has to reject.
            MainRoster.AddToCounts(Play.Guard, 2);
            MobileParty.MainParty.PrisonRoster.AddToCounts(Cataphract, 2);
            Play.OpenEditor();
            Play.Click("Recurit");
            var logic = ((PartyState)Game.Current.GameStateManager.ActiveState).PartyScreenLogic;

            // Four refusals: the main hero, a legionary that is not tier six, a guard, and a
            // cataphract taken from the prisoner list. None of them may change the gold total or
            // add anyone to the left roster.
            Assert.False(logic.MoveTroop(Hero.MainHero.CharacterObject, 1, Side.Right));
            Assert.False(logic.MoveTroop(Play.Get<CharacterObject>("empire_legionary"), 1, Side.Right));
            Assert.False(logic.MoveTroop(Play.Guard, 1, Side.Right));
            Assert.False(logic.MoveTroop(Cataphract, 1, Side.Right, PartyScreenLogic.TroopType.Prisoner));
            Assert.Equal(0, logic.CurrentData.PartyGoldChangeAmount);
            Assert.Equal(0, logic.LeftMemberRoster.TotalManCount);
        }

        [Fact]
        public void MovingAManBackRefundsHisPrice()
        {
            var logic = OpenPromotion();
            logic.MoveTroop(Cataphract, 3, Side.Right);

            // Moving one man back with Side.Left refunds his 1000 (-3000 + 1000 = -2000) and
            // leaves two men to promote.
            Assert.True(logic.MoveTroop(Cataphract, 1, Side.Left));

            Assert.Equal(-2000, logic.CurrentData.PartyGoldChangeAmount);
            Assert.Equal(2, logic.LeftMemberRoster.TotalManCount);
        }

        [Fact]
        public void DoneIsRefusedWhenTheCostIsMoreThanTheGold()
        {
            var logic = OpenPromotion();
            // Gold is lowered after the screen opens, so only the check in DoneLogic stops the
            // promotion: 2 × 1000 = 2000 is more than 1500.
            Hero.MainHero.Gold = 1500;
            logic.MoveTroop(Cataphract, 2, Side.Right);

            Assert.False(logic.DoneLogic(false));

            Assert.Equal("Not enought gold", InformationManager.Messages.Last());
            Assert.Equal(1500, Hero.MainHero.Gold);
            Assert.Equal(0, MainRoster.GetTroopCount(Play.Guard));
            Assert.NotNull(Play.Editor);
            // Moving one back brings the cost to 1000, which is within 1500, so Done now succeeds
            // and leaves 1500 - 1000 = 500.
            Assert.True(logic.MoveTroop(Cataphract, 1, Side.Left));
            Assert.True(logic.DoneLogic(false));
            Assert.Equal(500, Hero.MainHero.Gold);
        }

        [Fact]
        public void TheGuardIsSavedAndPutBackOntoTheTroopAfterLoading()
        {
            Play.Start();
            Play.OpenEditor();
            // The ChangeGear arguments are the slot widget, the item title, and the indices of the
            // sets to change. The spear goes into all four sets, the horse only into set 0, and
            // the helmet only into set 2.
            Play.ChangeGear("ChangeWep1", "Long Spear", 0, 1, 2, 3);
            Play.ChangeGear("ChangeWep2", "Empty", 0, 1, 2, 3);
            Play.ChangeGear("ChangeWep3", "Empty", 0, 1, 2, 3);
            Play.ChangeGear("ChangeWep4", "Empty", 0, 1, 2, 3);
            Play.ChangeGear("ChangeMount", "Riding Horse", 0);
            Play.ChangeGear("ChangeHelmet", "Nasal Helmet", 2);
            Play.ChangeGear("ChangeChestArmor", "Empty", 0);
            // Lowering Riding by one step means the saved skills include an edited value.
            Play.Click("RidingMinus");
            Play.Click("Rename");
            InformationManager.AnswerText("Saved Guard");
            Play.Click("ChangeGender");
            Play.Click("ChangeCulture");
            Play.Select(e => e.Title == "Vlandia");
            // The culture choice only takes effect on a tick. The culture test shows that it is
            // still unchanged before one.
            GameHost.Tick();
            // Everything compared after loading is captured here, before saving.
            var skills = DefaultSkills.All.Select(Play.Guard.GetSkillValue).ToArray();
            var (level, isFemale) = (Play.Guard.Level, Play.Guard.IsFemale);
            Assert.Null(Play.Guard.AllEquipments[0][EquipmentIndex.Body].Item);
            // For each non-civilian set this builds the item ids of slots 0 to 11, with null for
            // an empty slot.
            var gear = Play.Guard.AllEquipments.Where(e => !e.IsCivilian).Select(e => Enumerable.Range(0, 12).Select(i => e[i].Item?.StringId).ToArray()).ToArray();

            var save = GameHost.Save();
            // Renaming after the save means that "Saved Guard" coming back proves the name was
            // read from the save and not from the live game.
            Play.Click("Rename");
            InformationManager.AnswerText("Changed After Saving");
            Play.Start(save);

            // Play.Guard is read again because the reloaded game has its own guard.
            var guard = Play.Guard;
            var vlandia = Play.Get<CultureObject>("vlandia");
            Assert.Equal("Saved Guard", guard.Name.ToString());
            Assert.Equal(skills, DefaultSkills.All.Select(guard.GetSkillValue));
            Assert.Equal((level, isFemale), (guard.Level, guard.IsFemale));
            Assert.Same(vlandia, guard.Culture);
            Assert.Same((isFemale ? vlandia.Townswoman : vlandia.Townsman).BodyPropertyRange, guard.BodyPropertyRange);
            Assert.Equal(gear, guard.AllEquipments.Where(e => !e.IsCivilian).Select(e => Enumerable.Range(0, 12).Select(i => e[i].Item?.StringId).ToArray()));
            // Set 0 has a horse and no ranged weapon, which gives Cavalry group 2 as in the
            // formation test.
            Assert.Equal((FormationClass.Cavalry, 2), (guard.DefaultFormationClass, guard.DefaultFormationGroup));
        }

        [Fact]
        public void ASaveWithoutTheExtraSetsGivesEverySetTheFirstSetsGear()
        {
            Play.Start();
            Play.OpenEditor();
            Play.ChangeGear("ChangeWep1", "Long Spear", 0);
            Play.ChangeGear("ChangeWep1", "Hunting Bow", 1, 2, 3);
            var save = GameHost.Save();
            // The save must store a SavedObject under "_custom_knight".
            var knight = Assert.IsType<SavedObject>(save.Values["_custom_knight"]);
            // With these three entries removed the load must still give four battle sets. Each of
            // them holds set 0's spear, so the bows put into sets 1 to 3 are not restored.
            knight.Properties.Remove(13);
            knight.Properties.Remove(14);
            knight.Properties.Remove(15);

            Play.Start(save);

            var spear = Play.Get<ItemObject>("long_spear");
            Assert.All(Play.Guard.AllEquipments.Where(e => !e.IsCivilian), e => Assert.Same(spear, e[EquipmentIndex.Weapon0].Item));
            Assert.Equal(4, Play.Guard.AllEquipments.Count(e => !e.IsCivilian));
        }
    }
}
