/*
 * Harmony patches that let the player, as ruler of a kingdom, act directly in the kingdom
 * management screens: making peace, annexing fiefs, expelling clans and winning settlement claims.
 * Each prefix checks that the main hero leads their kingdom, then either does the action itself
 * and returns false to skip the game's method, or returns true to leave the game's behaviour in
 * place. Holding Shift while annexing one of the player's own fiefs instead founds a whole new
 * vassal clan, with family heroes, parties, a rename inquiry and a banner editor screen. The expel
 * patch reads the clan that a postfix recorded from the clan list, so a clan must be selected
 * before it is expelled.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Barterables;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomClan;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomDiplomacy;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomSettlement;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine;
using TaleWorlds.Engine.Screens;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.View.Screen;

namespace BetterPlayerKingdom
{
    /// <summary>
    /// When the player rules the kingdom, this replaces the peace action, skipping any vote, and
    /// settles the tribute from the barter value of the peace.
    /// </summary>
    [HarmonyPatch(typeof(KingdomDiplomacyVM), "OnDeclarePeace")]
    class AlwaysPlayerPeacePatch
    {
        static bool Prefix(KingdomWarItemVM item, KingdomDiplomacyVM __instance)
        {
            if (Hero.MainHero.Clan.Kingdom.Leader == Hero.MainHero)
            {
                var peaceBarterable = new PeaceBarterable(item.Faction1.Leader, item.Faction1, item.Faction2, CampaignTime.Years(1f));
                // The value of the peace to Faction2 is negated here, before the dead zone below
                // is applied.
                int valueForFaction = -peaceBarterable.GetValueForFaction(item.Faction2);
                // Values strictly between -10000 and 10000 count as zero, so a near-even peace
                // pays no tribute: -9999 and 9999 both give 0, while 10000 is kept as it is.
                if (valueForFaction > -10000 && valueForFaction < 10000) valueForFaction = 0;
                // The daily tribute is whatever the campaign's diplomacy model gives for that
                // value, and it is applied together with the peace.
                var dailyTributeForValue = Campaign.Current.Models.DiplomacyModel.GetDailyTributeForValue(valueForFaction);
                MakePeaceAction.Apply(item.Faction1, item.Faction2, dailyTributeForValue);
                // Influence is charged here at the screen's action cost because the game's method
                // is skipped; both refreshes then let the screen show the ended war.
                Hero.MainHero.Clan.Influence -= __instance.ActionInfluenceCost;
                __instance.RefreshDiplomacyList();
                __instance.RefreshValues();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// When the player rules the kingdom, this takes a vassal's fief without a vote; on a fief the
    /// player owns, holding Shift offers to found a new vassal clan for it.
    /// </summary>
    [HarmonyPatch(typeof(KingdomSettlementVM), "ExecuteAnnex")]
    class AnnexFiefPatch
    {
        static bool Prefix(KingdomSettlementVM __instance)
        {
            var settlementVMType = __instance.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            // The selected fief can only be reached through a private field of the view model,
            // which is read by reflection.
            var selectedSettlement = settlementVMType.GetField("_currentSelectedSettlement", flags).GetValue(__instance) as KingdomSettlementItemVM;

            // This branch covers only fiefs owned by another clan; the player's own fiefs fall
            // through to the Shift check below.
            if (Hero.MainHero.Clan.Kingdom.Leader == Hero.MainHero && selectedSettlement.Settlement.OwnerClan != Hero.MainHero.Clan)
            {
                // Annex automatically if I'm king and want a vassal territory
                ChangeOwnerOfSettlementAction.ApplyByKingDecision(Hero.MainHero, selectedSettlement.Settlement);
                // The annex cost is charged here by hand, since returning false skips the game's
                // method.
                Hero.MainHero.Clan.Influence -= __instance.AnnexCost;
                __instance.RefreshSettlementList();
                __instance.RefreshValues();
                return false;
            }

            // if you own the settlement and are holding down a shift key, create a new vassal for the territory
            if (selectedSettlement.Settlement.OwnerClan == Hero.MainHero.Clan)
            {
                // If Shift is not held, the method returns true and the game's own annex handling
                // runs for the player's fief.
                if (Input.IsDown(InputKey.LeftShift) || Input.IsDown(InputKey.RightShift))
                {
                    // The inquiry only asks. The vassal is made in the Yes callback, after the
                    // dialog is answered, and No does nothing.
                    InformationManager.ShowInquiry(new InquiryData("Create a new vassal", "They will be given " + selectedSettlement.Settlement.Name, true, true, "Yes", "No", () =>
                    {
                        createNewVassal(selectedSettlement.Settlement);
                        __instance.RefreshSettlementList();
                        __instance.RefreshValues();
                    }, () =>
                    {
                    }, ""), true);
                    // These refreshes run at once, before any answer, so the Yes callback
                    // refreshes again after the fief changes hands.
                    __instance.RefreshSettlementList();
                    __instance.RefreshValues();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one noble hero of the given culture. A random lord template of that culture
        /// supplies the character, and the armour worn by a random lord of the same culture and sex
        /// from outside the player's clan supplies the equipment. The age is drawn from ageMin to
        /// ageMax - 1, because Random.Next excludes its upper bound: 30 and 35 give 30 to 34, and
        /// age, age + 1 give exactly that age.
        /// </summary>
        public static Hero createVassalHero(CultureObject culture, Settlement homeSettlement, Clan clan, bool isFemale, int ageMin, int ageMax, bool isLeader = false)
        {
            // Get templates for the given settlements culture
            List<CharacterObject> lordTemplates = new List<CharacterObject>();
            // Templates are filtered to lords here and to the culture just below; the random pick
            // further down needs at least one match.
            foreach (CharacterObject template in CharacterObject.Templates.Where(x => x.Occupation == Occupation.Lord).ToList())
            {
                if (template.Culture == culture)
                {
                    lordTemplates.Add(template);
                }
            }

            // Make Hero from this template and stats
            CharacterObject characterObject = lordTemplates[new Random().Next(0, lordTemplates.Count)];
            // The shared template takes the chosen sex only while the hero is created from it.
            var templateIsFemale = characterObject.IsFemale;
            characterObject.IsFemale = isFemale;
            // The hero is created with the player's clan as its clan argument and is moved to the
            // target clan only further down.
            var vassalHero = HeroCreator.CreateSpecialHero(characterObject, homeSettlement, null, Hero.MainHero.Clan, new Random().Next(ageMin, ageMax));
            characterObject.IsFemale = templateIsFemale;
            vassalHero.ChangeState(Hero.CharacterStates.Active);

            // Apply traits
            var campaignCreationBehavior = new HeroCreationCampaignBehavior();
            // A fresh behaviour instance is made just to call its DeriveSkillsFromTraits on the
            // new hero, with the template passed alongside.
            campaignCreationBehavior.DeriveSkillsFromTraits(vassalHero, characterObject);

            // Get and apply template equipment
            var equipment = new List<Equipment>();
            foreach (Hero hero in Campaign.Current.AliveHeroes)
            {
                if (hero.IsNoble && !hero.IsMinorFactionHero && hero.Clan != Hero.MainHero.Clan && hero.Culture == culture && hero.IsFemale == isFemale)
                {
                    // Only outfits whose five armour sums total at least 100 are kept, so lightly
                    // armoured lords are passed over.
                    if (GetEquipmentTotalArmourValue(hero.CharacterObject.Equipment) >= 100) equipment.Add(hero.CharacterObject.Equipment);
                }
            }
            // The clan is set only after the equipment scan, which skips the player's clan. The
            // new hero still has the clan it was created with during that scan, so it never draws
            // from its own outfit.
            vassalHero.Clan = clan;
            // The chosen outfit is filled into the hero's equipment; this pick needs at least one
            // lord to have passed the filter above.
            vassalHero.CharacterObject.Equipment.FillFrom(equipment[new Random().Next(0, equipment.Count)]);

            // Finalize
            vassalHero.IsNoble = true;
            if (isLeader)
            {
                clan.SetLeader(vassalHero);
                // The leader gets 25000 gold per clan tier, with the tier already set by the
                // caller, on top of the 5000 every hero gets below. A tier 5 leader therefore
                // gains 130000 in all.
                clan.Leader.Gold += 25000 * clan.Tier;
            }
            vassalHero.Gold += 5000;
            return vassalHero;
        }

        /// <summary>
        /// Adds the five armour sums, each truncated to an int before it is added, so 20.9 and 30.9
        /// count as 20 and 30.
        /// </summary>
        public static int GetEquipmentTotalArmourValue(Equipment equipment)
        {
            var total = 0;
            total += (int)equipment.GetHeadArmorSum();
            total += (int)equipment.GetHumanBodyArmorSum();
            total += (int)equipment.GetHorseArmorSum();
            total += (int)equipment.GetLegArmorSum();
            total += (int)equipment.GetArmArmorSum();
            return total;
        }

        /// <summary>
        /// Gives a couple up to three children, each with an age no other child of the mother has.
        /// The age cap is the younger parent's whole age minus 18, floored at 0 and capped at 16.
        /// Parents of 40 and 36 allow ages 0 to 16. A mother of 20 allows ages 0 to 2 and at most
        /// two children, because the count is also capped by that age limit. A parent younger than
        /// 19 allows none.
        /// </summary>
        public static void AddChildren(Hero father, Hero mother)
        {
            var maxAge = Math.Max(Math.Min((int)father.Age, (int)mother.Age) - 18, 0);
            var maxAge16 = Math.Min(maxAge, 16);

            var numChildren = Math.Min(maxAge16, new Random().Next(0, 4));
            while (numChildren > 0)
            {
                var age = new Random().Next(0, maxAge16 + 1);
                // An age already held by one of the mother's children is drawn again, so each new
                // child takes a free age.
                if (!HasChildAtAge(mother, age))
                {
                    // Next(0, 100) gives 0 to 99, so a female probability of 0.5 makes 50 of the
                    // 100 values a daughter.
                    bool isFemale = new Random().Next(0, 100) < 100f * Campaign.Current.Models.PregnancyModel.DeliveringFemaleOffspringProbability;
                    // Make Child Hero
                    Hero child = createVassalHero(mother.Culture, mother.HomeSettlement, mother.Clan, isFemale, age, age + 1);
                    // A child wears the same-sex parent's equipment instead of the lord outfit
                    // picked at creation.
                    child.CharacterObject.Equipment.FillFrom(isFemale ? mother.CharacterObject.Equipment : father.CharacterObject.Equipment);
                    // The parent links set here are what HasChildAtAge checks through the mother's
                    // children on later passes.
                    child.Mother = mother;
                    child.Father = father;

                    numChildren--;
                }
            }
        }

        /// <summary>
        /// Compares whole-year ages, so a child aged 3.7 counts as age 3.
        /// </summary>
        private static bool HasChildAtAge(Hero parent, int age)
        {
            foreach (Hero child in parent.Children)
            {
                if ((int)child.Age == age)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Founds a vassal clan for one of the player's fiefs. It names the clan from the culture
        /// (Vlandian clans after a place), sets a tier from prosperity and creates a leader couple
        /// with children; for towns it also adds dead grandparents and more relatives. Then it
        /// hands over the fief, joins the clan to the player's kingdom, spawns parties and opens
        /// the rename and banner dialogs.
        /// </summary>
        private static void createNewVassal(Settlement settlement)
        {
            var culture = settlement.Culture;

            // Create Clan
            var clan = Clan.CreateClan(new Random().Next(0, Int32.MaxValue).ToString());
            // The player banner's colours are swapped: its first icon colour becomes this banner's
            // primary colour, and its primary colour becomes the icon colour.
            var banner = Banner.CreateOneColoredBannerWithOneIcon(Clan.PlayerClan.Banner.GetFirstIconColor(), Clan.PlayerClan.Banner.GetPrimaryColor(), -1);

            // Vlandia Vassal Naming
            var name = culture.ClanNameList[new Random().Next(0, culture.ClanNameList.Count)];
            // A Vlandian clan is named "dey" plus a place picked at random: the fief's first word
            // if its name has several words, otherwise the whole name, or one of its bound
            // villages.
            if (settlement.Culture.StringId == "vlandia")
            {
                List<string> villages = new List<string> { };
                if (settlement.Name.ToString().Split(' ').Length > 1)
                {
                    villages.Add(settlement.Name.ToString().Split(' ')[0]);
                }
                else
                {
                    villages.Add(settlement.Name.ToString());
                }

                foreach (Village village in settlement.BoundVillages)
                {
                    villages.Add(village.Name.ToString());
                }

                name = new TextObject("dey " + villages[new Random().Next(0, villages.Count)]);
            }

            clan.InitializeClan(name, name, culture, banner, new Vec2(), false);
            // The tier field is private, so it is set by reflection; if the field cannot be found,
            // the tier stays 0.
            var tierField = clan.GetType().GetField("_tier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var tier = 0;
            if (null != tierField) // game version proofing
            {
                // A town gets tier 3 plus one per 3000 prosperity, up to 6. For example, 7500
                // gives 3 + 2 = 5, and 12000 gives 7, which is capped to 6. Any other settlement
                // gets 3.
                tier = settlement.IsTown ? (int)Math.Min(3 + Math.Floor(settlement.Town.Prosperity / 3000d), 6) : 3;
                tierField.SetValue(clan, tier);
            }

            // Create Vassal Lord
            var vassal = createVassalHero(culture, settlement, clan, new Random().Next(0, 2) == 0, 30, 35, true);
            var vassalSpouse = createVassalHero(culture, settlement, clan, !vassal.IsFemale, (int)vassal.Age - 2, (int)vassal.Age + 2);
            MarriageAction.Apply(vassal, vassalSpouse, true);
            AddChildren(vassal, vassalSpouse);

            // Create non lord children for settlements larger than towns
            // This is way more Children than needed.
            var children = (int)Math.Floor(settlement.Town.Prosperity / 1500);

            if (settlement.IsTown && children > 0)
            {
                // For towns, a grandparent couple aged 55 to 59 is made, married, marked dead 420
                // to 839 days ago and set as the leader's parents, so the relatives below become
                // the leader's siblings.
                var grandFather = createVassalHero(culture, settlement, clan, false, 55, 60);
                var grandMother = createVassalHero(culture, settlement, clan, true, 55, 60);
                MarriageAction.Apply(grandFather, grandMother, true);
                grandFather.ChangeState(Hero.CharacterStates.Dead);
                grandMother.ChangeState(Hero.CharacterStates.Dead);
                grandFather.DeathDay = CampaignTime.DaysFromNow(new Random().Next(-840, -420));
                grandMother.DeathDay = CampaignTime.DaysFromNow(new Random().Next(-840, -420));
                clan.Leader.Father = grandFather;
                clan.Leader.Mother = grandMother;

                // Each pass spends 2 on a married couple or 1 on a single sibling. A couple needs
                // at least 2 left, so the count ends at exactly 0; for example, 3 can go 2 + 1 or
                // 1 + 1 + 1.
                while (children > 0)
                {
                    // grandkids
                    if (children > 1 && new Random().Next(0, 2) == 0)
                    {
                        var husband = createVassalHero(culture, settlement, clan, false, 20, 30);
                        var spouse = createVassalHero(culture, settlement, clan, true, (int)husband.Age - 2, (int)husband.Age + 2);
                        MarriageAction.Apply(husband, spouse, true);
                        AddChildren(husband, spouse);

                        // One of the pair, picked at random, becomes the grandparents' child; the
                        // other is an in-law who is still created in this clan.
                        var notLord = new Random().Next(0, 2) == 0 ? husband : spouse;
                        notLord.Father = grandFather;
                        notLord.Mother = grandMother;
                        children -= 2;
                    }

                    // child
                    else
                    {
                        var child = createVassalHero(culture, settlement, clan, new Random().Next(0, 2) == 0, 20, 30);
                        child.Father = grandFather;
                        child.Mother = grandMother;
                        children--;
                    }
                }
            }

            // Transfer Settlement Ownership
            ChangeOwnerOfSettlementAction.ApplyByKingDecision(vassal, settlement);
            clan.UpdateHomeSettlement(settlement);
            ChangeRelationAction.ApplyPlayerRelation(vassal, 40, true, true);
            ChangeKingdomAction.ApplyByJoinToKingdom(clan, Hero.MainHero.Clan.Kingdom, false);

            // Create Parties
            createParties(clan, tier);

            // The rename inquiry is prefilled with the generated name. Confirming renames the
            // clan, and cancelling keeps the generated name.
            nameClan(clan);

            // Edit Banner
            BannerEditor.EditBanner(clan, vassal);
        }

        public static void nameClan(Clan clan)
        {
            InformationManager.ShowTextInquiry(new TextInquiryData("Set Clan Name", "", true, true, "Continue", "Cancel", s => clan.ChangeClanName(new TextObject(s)), null, false, null, "", clan.Name.ToString()), false);
        }

        /// <summary>
        /// Spawns a party for each of the first four heroes of the clan who are active, adults and
        /// noble, so the dead grandparents and children under 18 get none. A party appears at the
        /// gate of the current settlement when it is a town, otherwise at the main hero's position.
        /// Each gets 20 basic and 10 elite troops of the clan's culture, 10 grain and 5 meat.
        /// </summary>
        public static void createParties(Clan clan, int clanTier)
        {
            var i = 0;
            foreach (Hero hero in clan.Heroes)
            {
                if (hero.IsActive && !hero.IsChild && hero.IsNoble && i < 4)
                {
                    MobileParty mobileParty;
                    if (Settlement.CurrentSettlement != null && Settlement.CurrentSettlement.IsTown)
                    {
                        mobileParty = clan.CreateNewMobilePartyAtPosition(hero, Settlement.CurrentSettlement.GatePosition);
                    }
                    else
                    {
                        mobileParty = clan.CreateNewMobilePartyAtPosition(hero, Hero.MainHero.GetPosition().AsVec2);
                    }
                    mobileParty.MemberRoster.AddToCounts(clan.Culture.BasicTroop, 20, false, 0, 0, true, -1);
                    mobileParty.MemberRoster.AddToCounts(clan.Culture.EliteBasicTroop, 10, false, 0, 0, true, -1);
                    mobileParty.ItemRoster.AddToCounts(DefaultItems.Grain, 10);
                    mobileParty.ItemRoster.AddToCounts(DefaultItems.Meat, 5);
                    // The counter rises only for heroes who got a party, so skipped heroes don't
                    // use up one of the four places.
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// When the player rules the kingdom, expelling a clan asks whether it keeps its fiefs, and the
    /// relation with its leader rises or falls with how many fiefs it holds.
    /// </summary>
    [HarmonyPatch(typeof(KingdomClanVM), "ExecuteExpelCurrentClan")]
    class AlwaysExpelPatch
    {
        static bool Prefix(KingdomClanVM __instance)
        {
            if (Hero.MainHero.Clan.Kingdom.Leader == Hero.MainHero)
            {
                // Pull Settlement Count from a static postfix when the clan is selected.
                var selectedClan = AlwaysExpelPatch2.SelectedClan;
                var settlementValue = 0;
                // Towns count 2 and castles 1. A clan with one town and two castles scores 4,
                // giving +40 relation if it keeps them and -40 if it has to give them back.
                foreach (Settlement settlement in selectedClan.Settlements)
                {
                    if (settlement.IsTown)
                    {
                        settlementValue += 2;
                    }
                    else if (settlement.IsCastle)
                    {
                        settlementValue += 1;
                    }
                }

                // Yes lets the clan leave with its fiefs, and No makes it give them back. Both
                // answers charge the expel cost and refresh the list.
                InformationManager.ShowInquiry(new InquiryData("Expel Clan", "Should the " + selectedClan.Name + " be allowed to keep their fiefs", true, true, "Yes", "No", () =>
                {
                    selectedClan.ClanLeaveKingdom(false);
                    Hero.MainHero.Clan.Influence -= __instance.ExpelCost;
                    ChangeRelationAction.ApplyPlayerRelation(selectedClan.Leader, (10 * settlementValue), true, true);
                    __instance.RefreshClan();
                    __instance.RefreshValues();
                }, () =>
                {
                    selectedClan.ClanLeaveKingdom(true);
                    Hero.MainHero.Clan.Influence -= __instance.ExpelCost;
                    ChangeRelationAction.ApplyPlayerRelation(selectedClan.Leader, (-10 * settlementValue), true, true);
                    __instance.RefreshClan();
                    __instance.RefreshValues();
                }, ""), true);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(KingdomClanVM), "SetCurrentSelectedClan")]
    class AlwaysExpelPatch2
    {
        /// <summary>
        /// Set by the postfix below on each clan selection and read by the expel prefix. It keeps
        /// the last clan picked and is null before any pick.
        /// </summary>
        public static Clan SelectedClan;

        /// <summary>
        /// Runs after the game's SetCurrentSelectedClan and stores the clan of the item passed to
        /// it.
        /// </summary>
        private static void Postfix(KingdomClanItemVM clan)
        {
            SelectedClan = clan.Clan;
        }
    }


    // Allow player to include themselves as a clan elegible to own a settlement in conquest resolution election
    [HarmonyPatch(typeof(SettlementClaimantDecision), "CalculateMeritOfOutcome")]
    class AlwaysIncludePlayerInSettlementOwnerPatch
    {
        /// <summary>
        /// Looks up a field named Clan on the outcome's runtime type by reflection, because here
        /// the outcome is only typed as a DecisionOutcome.
        /// </summary>
        static bool Prefix(DecisionOutcome candidateOutcome, ref float __result)
        {
            var outcomeType = candidateOutcome.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            var clanField = outcomeType.GetField("Clan", flags);
            var clan = (Clan)clanField.GetValue(candidateOutcome);

            // if outcome includes the player and the kingdom is owned by the player
            if (clan == Hero.MainHero.Clan && Hero.MainHero.Clan.Kingdom != null && Hero.MainHero.Clan.Kingdom.Leader == Hero.MainHero)
            {
                // A merit of float.MaxValue puts the player's clan above every candidate with a
                // finite merit; for any other clan the game's own calculation runs.
                __result = float.MaxValue;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Screen for editing a clan's banner. The attribute binds it to ClanBannerEditorState, so
    /// pushing that state opens this screen. It wraps the sandbox banner editor view, adds that
    /// view's layers when activated, and sets the game state manager's ActiveStateDisabledByUser
    /// flag while open, restoring the previous value on finalize.
    /// </summary>
    [GameStateScreen(typeof(BannerEditor.ClanBannerEditorState))]
    internal class BannerEditor : ScreenBase, IGameStateListener
    {
        private const int ViewOrderPriority = 16;
        private readonly SandBox.GauntletUI.BannerEditorView _bannerEditorLayer;
        private readonly Clan _clan;
        private bool _oldGameStateManagerDisabledStatus;

        public BannerEditor(ClanBannerEditorState bannerEditorState)
        {
            // The global loading window is turned on here and turned off in OnFinalize if it is
            // still shown.
            LoadingWindow.EnableGlobalLoadingWindow();
            _clan = bannerEditorState.Clan;
            _bannerEditorLayer = new SandBox.GauntletUI.BannerEditorView(bannerEditorState.Character, bannerEditorState.Clan.Banner, new ControlCharacterCreationStage(OnDone), new TextObject("{=WiNRdfsm}Done"), new ControlCharacterCreationStage(OnCancel), new TextObject("{=3CpNUnVl}Cancel"), null, null, null, null, null);
            // The flag passed is true only for a clan that belongs to no kingdom.
            _bannerEditorLayer.DataSource.SetClanRelatedRules(bannerEditorState.Clan.Kingdom == null);
        }

        protected override void OnFrameTick(float dt)
        {
            base.OnFrameTick(dt);
            _bannerEditorLayer.OnTick(dt);
            // Releasing Escape cancels, the same as the Cancel button.
            if (!Input.IsKeyReleased(InputKey.Escape))
                return;
            OnCancel();
        }

        public void OnDone()
        {
            // Done copies the edited primary and sigil colours into the clan's two colours before
            // closing; Cancel closes without copying them.
            _clan.Color = _bannerEditorLayer.DataSource.BannerVM.GetPrimaryColor();
            _clan.Color2 = _bannerEditorLayer.DataSource.BannerVM.GetSigilColor();
            Game.Current.GameStateManager.PopState();
        }

        public void OnCancel() => Game.Current.GameStateManager.PopState();

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // The previous flag value is kept so that OnFinalize can restore it.
            _oldGameStateManagerDisabledStatus = Game.Current.GameStateManager.ActiveStateDisabledByUser;
            Game.Current.GameStateManager.ActiveStateDisabledByUser = true;
        }

        protected override void OnFinalize()
        {
            base.OnFinalize();
            _bannerEditorLayer.OnFinalize();
            if (LoadingWindow.GetGlobalLoadingWindowState())
            {
                LoadingWindow.DisableGlobalLoadingWindow();
            }
            Game.Current.GameStateManager.ActiveStateDisabledByUser = _oldGameStateManagerDisabledStatus;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            AddLayer(_bannerEditorLayer.GauntletLayer);
            AddLayer(_bannerEditorLayer.SceneLayer);
        }

        protected override void OnDeactivate() => _bannerEditorLayer.OnDeactivate();

        void IGameStateListener.OnActivate()
        {
        }

        void IGameStateListener.OnDeactivate()
        {
        }

        void IGameStateListener.OnInitialize()
        {
        }

        void IGameStateListener.OnFinalize()
        {
        }

        /// <summary>
        /// Opens the banner editor for a clan, showing the given hero's character. The new state is
        /// first announced to the manager's listener, if there is one, and then pushed.
        /// </summary>
        public static void EditBanner(Clan clan, Hero hero)
        {
            BannerEditor.ClanBannerEditorState state = new BannerEditor.ClanBannerEditorState(hero.CharacterObject, clan);
            if (Game.Current.GameStateManager.GameStateManagerListener != null)
                Game.Current.GameStateManager.GameStateManagerListener.OnCreateState(state);
            Game.Current.GameStateManager.PushState(state);
        }

        internal class ClanBannerEditorState : GameState
        {
            private TaleWorlds.CampaignSystem.GameState.IBannerEditorStateHandler _handler;

            public TaleWorlds.CampaignSystem.CharacterObject Character { get; set; }

            public Clan Clan { get; set; }

            public override bool IsMenuState => true;

            public TaleWorlds.CampaignSystem.GameState.IBannerEditorStateHandler Handler
            {
                get => _handler;
                set => _handler = value;
            }

            public ClanBannerEditorState(TaleWorlds.CampaignSystem.CharacterObject character, Clan clan)
            {
                Character = character;
                Clan = clan;
            }
        }
    }
}
