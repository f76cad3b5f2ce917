/*
 * Drives the kingdom management screens as a player would: it builds the game's view models,
 * selects an entry and invokes their Execute commands. It then checks the campaign state and the
 * inquiries the module raises. Inquiries are answered through InformationManager in the order they
 * appear, so a yes/no question must be answered before the clan-name text inquiry that follows it.
 * When the player rules Empire, peace, annexing and expelling take effect at once. When another
 * clan rules, each of these only adds a kingdom decision to UnresolvedDecisions.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomClan;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomDiplomacy;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomSettlement;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Engine.Screens;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Tests
{
    public class KingdomTests
    {
        private static Kingdom Empire => Play.Kingdom("empire_kingdom");

        private static Kingdom Vlandia => Play.Kingdom("vlandia_kingdom");

        /// <summary>
        /// Collects the data sources of every movie on the top screen's Gauntlet layers.
        /// SingleOrDefault gives null once the banner editor has closed and throws if two are open.
        /// </summary>
        private static BannerEditorVM BannerEditor => ScreenManager.TopScreen.Layers.OfType<GauntletLayer>()
            .SelectMany(l => l.Movies).Select(m => m.DataSource).OfType<BannerEditorVM>().SingleOrDefault();

        private static void DeclarePeace()
        {
            var diplomacy = new KingdomDiplomacyVM();
            diplomacy.PlayerWars.Single(w => w.Faction2 == Vlandia).ExecuteSelect();
            diplomacy.ExecuteAction();
        }

        /// <summary>
        /// ExecuteAnnex acts on the current selection, so the settlement is selected first. With
        /// shift set, the annex runs while LeftShift is reported as held.
        /// </summary>
        private static void Annex(string settlementId, bool shift = false)
        {
            var settlements = new KingdomSettlementVM();
            settlements.Settlements.Single(s => s.Settlement.StringId == settlementId).ExecuteSelect();
            if (shift)
            {
                Play.Held(InputKey.LeftShift, settlements.ExecuteAnnex);
            }
            else
            {
                settlements.ExecuteAnnex();
            }
        }

        /// <summary>Shift + annex on the fief, Yes, then the clan name.</summary>
        private static Clan CreateVassal(string settlementId, string name = null)
        {
            Annex(settlementId, true);
            InformationManager.Answer(true);
            // The new clan is read as the last in the campaign's list right after Yes and before
            // the name is given. The returned clan is therefore the one the name answer goes to.
            var clan = Campaign.Current.Clans.Last();
            // With no name given, the text inquiry's own default input is accepted.
            InformationManager.AnswerText(name ?? Play.Inquiry<TextInquiryData>().DefaultInputText);
            return clan;
        }

        /// <summary>
        /// Selects the clan in the kingdom clan list, because the expel command acts on the current
        /// selection.
        /// </summary>
        private static void Expel(string clanId)
        {
            var clans = new KingdomClanVM();
            clans.Clans.Single(c => c.Clan.StringId == clanId).ExecuteSelect();
            clans.ExecuteExpelCurrentClan();
        }

        [Fact]
        public void RulerMakesPeaceAtOnceWithTheModelsTribute()
        {
            Play.Start();
            var diplomacy = new KingdomDiplomacyVM();
            diplomacy.PlayerWars.Single().ExecuteSelect();

            diplomacy.ExecuteAction();

            Assert.False(Empire.IsAtWarWith(Vlandia));
            Assert.False(Vlandia.IsAtWarWith(Empire));
            // The test expects the model's tribute, which reads as -300 from Empire's side.
            Assert.Equal(-300, Empire.GetDailyTributeToPay(Vlandia));
            // Peace is paid for from the player clan's influence, which is left at 900.
            Assert.Equal(900, Clan.PlayerClan.Influence);
            Assert.Empty(diplomacy.PlayerWars);
        }

        [Fact]
        public void PeaceValuesInsideTenThousandGiveNoTribute()
        {
            Play.Start();
            // At strength 750 the peace value stays within ten thousand and no tribute is set. At
            // 700 it falls outside, and a tribute of -100 appears.
            Vlandia.TotalStrength = 750;
            DeclarePeace();
            Assert.Equal(0, Empire.GetDailyTributeToPay(Vlandia));

            Play.Start();
            Vlandia.TotalStrength = 700;
            DeclarePeace();
            Assert.Equal(-100, Empire.GetDailyTributeToPay(Vlandia));
        }

        [Fact]
        public void APlayerWhoIsNotTheRulerGetsTheGamesHandling()
        {
            Play.Start();
            // Giving rule to corenid makes the player an ordinary vassal. Each action then only
            // opens a decision, and the assertions read the decisions' subjects back in order.
            Empire.RulingClan = Play.Clan("clan_corenid");

            DeclarePeace();
            Annex("town_varna");
            Expel("clan_maregos");

            Assert.True(Empire.IsAtWarWith(Vlandia));
            Assert.Same(Play.Clan("clan_corenid"), Play.Get<Settlement>("town_varna").OwnerClan);
            Assert.Same(Empire, Play.Clan("clan_maregos").Kingdom);
            Assert.Equal(new[] { "peace:Vlandia", "annex:Varna", "expel:Maregos" }, Empire.UnresolvedDecisions.Select(d => d.Subject));
        }

        [Fact]
        public void RulerAnnexesAVassalsFiefAtOnce()
        {
            Play.Start();

            // Varna belongs to a vassal clan. The ruler takes it at once, and the player clan is
            // left with 800 influence.
            Annex("town_varna");

            Assert.Same(Clan.PlayerClan, Play.Get<Settlement>("town_varna").OwnerClan);
            Assert.Equal(800, Clan.PlayerClan.Influence);
            Assert.Empty(Empire.UnresolvedDecisions);
        }

        [Fact]
        public void AnnexingHisOwnFiefWithoutShiftGetsTheGamesHandling()
        {
            Play.Start();

            // Lykos already belongs to the player. Without Shift, annexing it asks nothing and
            // leaves only the game's annex decision.
            Annex("town_lykos");

            Assert.Null(InformationManager.CurrentInquiry);
            Assert.Equal("annex:Lykos", Empire.UnresolvedDecisions.Single().Subject);
        }

        [Fact]
        public void ShiftAnnexOnHisOwnTownCreatesAVassalClanForIt()
        {
            Play.Start();
            var clansBefore = Campaign.Current.Clans.Count;
            // Shift-annex first asks a yes/no question naming the town. After Yes, a text inquiry
            // asks for the clan's name, and its default is one of two names.
            Annex("town_ostal", true);
            var ask = Play.Inquiry<InquiryData>();
            Assert.Equal(("Create a new vassal", "They will be given Ostal Ford"), (ask.TitleText, ask.Text));
            InformationManager.Answer(true);

            var clan = Campaign.Current.Clans.Last();
            Assert.Equal(clansBefore + 1, Campaign.Current.Clans.Count);
            Assert.Contains(Play.Inquiry<TextInquiryData>().DefaultInputText, new[] { "dey Ostal", "dey Rindel" });
            InformationManager.AnswerText("House of the Ford");

            var leader = clan.Leader;
            Assert.Equal("House of the Ford", clan.Name.ToString());
            Assert.Same(Play.Get<CultureObject>("vlandia"), clan.Culture);
            // The tier and gold go together: gold is 25000 per tier plus 5000, so tier 6 gives
            // 155000. The next test shows tier 3 for a castle and tier 4 for Lykos.
            Assert.Equal(6, clan.Tier);
            Assert.Same(Empire, clan.Kingdom);
            Assert.Equal(new[] { Play.Get<Settlement>("town_ostal") }, clan.Settlements);
            Assert.InRange(leader.Age, 30, 34);
            Assert.Equal(40, leader.GetRelationWithPlayer());
            Assert.Equal(6 * 25000 + 5000, leader.Gold);
            Assert.True(leader.Father.HeroState == Hero.CharacterStates.Dead && leader.Mother.HeroState == Hero.CharacterStates.Dead);
            // DeathDay.ToDays is negative, so the father died more than 420 and at most 840 days
            // before time zero.
            Assert.True(leader.Father.DeathDay.ToDays < -420 && leader.Father.DeathDay.ToDays >= -840);
            Assert.True(clan.Heroes.Count > 6);
            // The banner editor is left open for the new clan. Other tests close it with Done,
            // Cancel or Escape.
            Assert.IsType<BannerEditorVM>(BannerEditor);
        }

        [Fact]
        public void NewClansTierFollowsProsperityAndEmpireClansTakeACultureName()
        {
            Play.Start();
            // A castle clan gets tier 3. Its name, checked just below, is one of two existing
            // Empire clan names, and unlike the Ostal leader its leader has no father.
            var castleClan = CreateVassal("castle_ereb");
            Assert.Equal(3, castleClan.Tier);
            Assert.Contains(castleClan.Name.ToString(), new[] { "Corenid", "Maregos" });
            Assert.Null(castleClan.Leader.Father);

            // The first banner editor is cancelled before the second vassal is created. If both
            // were open, SingleOrDefault in BannerEditor would throw.
            BannerEditor.ExecuteCancel();
            var townClan = CreateVassal("town_lykos");
            Assert.Equal(4, townClan.Tier);
            Assert.Equal(4 * 25000 + 5000, townClan.Leader.Gold);
        }

        [Fact]
        public void NewClanGetsAtMostFourPartiesWithTroopsAndFood()
        {
            Play.Start();
            // The current settlement is Lykos, so the last assertion expects each new party at
            // Lykos' gate rather than at Ostal.
            Settlement.CurrentSettlement = Play.Get<Settlement>("town_lykos");
            var clan = CreateVassal("town_ostal");

            var parties = Campaign.Current.MobileParties.Where(p => p.ActualClan == clan).ToList();
            var leaders = clan.Heroes.Count(h => h.IsActive && !h.IsChild && h.IsNoble);
            // There is one party per active, adult noble hero, capped at four. leaders > 4 makes
            // sure it is the cap being tested.
            Assert.Equal(System.Math.Min(4, leaders), parties.Count);
            Assert.True(leaders > 4);
            var vlandia = Play.Get<CultureObject>("vlandia");
            Assert.All(parties, p =>
            {
                Assert.Equal(20, p.MemberRoster.GetTroopCount(vlandia.BasicTroop));
                Assert.Equal(10, p.MemberRoster.GetTroopCount(vlandia.EliteBasicTroop));
                Assert.Equal(10, p.ItemRoster.GetItemNumber(DefaultItems.Grain));
                Assert.Equal(5, p.ItemRoster.GetItemNumber(DefaultItems.Meat));
                Assert.Equal(Play.Get<Settlement>("town_lykos").GatePosition, p.Position2D);
            });
        }

        [Fact]
        public void TheLeadersSpouseIsOfTheOtherSexAndWithinTwoYears()
        {
            Play.Start();
            var clan = CreateVassal("castle_ereb");

            var leader = clan.Leader;
            Assert.NotNull(leader.Spouse);
            Assert.NotEqual(leader.IsFemale, leader.Spouse.IsFemale);
            // The spouse's age range is not symmetric: at most two years younger or one year older
            // than the leader.
            Assert.InRange(leader.Spouse.Age, leader.Age - 2, leader.Age + 1);
            Assert.Same(clan, leader.Spouse.Clan);
            Assert.True(leader.Spouse.CharacterObject.Equipment.GetHeadArmorSum() > 0);
        }

        [Fact]
        public void BannerEditorDoneGivesTheClanItsColours()
        {
            Play.Start();
            var clan = CreateVassal("castle_ereb");
            // While the editor is open, the active game state is disabled by the user and the
            // global loading window is on. Done turns both back off.
            Assert.True(Game.Current.GameStateManager.ActiveStateDisabledByUser);
            Assert.True(LoadingWindow.GetGlobalLoadingWindowState());

            BannerEditor.BannerVM.SetColors(0xFF0000AA, 0xFF00AA00);
            BannerEditor.ExecuteDone();

            // After Done, both colour values set in the editor are the clan's exact Color and
            // Color2.
            Assert.Equal((0xFF0000AAu, 0xFF00AA00u), (clan.Color, clan.Color2));
            Assert.IsType<MapScreen>(ScreenManager.TopScreen);
            Assert.False(Game.Current.GameStateManager.ActiveStateDisabledByUser);
            Assert.False(LoadingWindow.GetGlobalLoadingWindowState());
        }

        [Fact]
        public void BannerEditorCancelOrEscapeClosesItUnchanged()
        {
            Play.Start();
            var first = CreateVassal("castle_ereb");
            var colors = (first.Color, first.Color2);
            BannerEditor.BannerVM.SetColors(1, 2);
            BannerEditor.ExecuteCancel();
            Assert.Equal(colors, (first.Color, first.Color2));
            Assert.IsType<MapScreen>(ScreenManager.TopScreen);

            var second = CreateVassal("town_lykos");
            BannerEditor.BannerVM.SetColors(1, 2);
            // The editor must still be present after one tick. The Escape press takes effect on
            // the following tick.
            GameHost.Tick();
            Assert.NotNull(BannerEditor);
            Input.Press(InputKey.Escape);
            GameHost.Tick();
            // The second clan is compared with the first clan's colours. This holds only if a new
            // clan starts with the same colours, and shows that Escape dropped the edit.
            Assert.Equal(colors, (second.Color, second.Color2));
            Assert.IsType<MapScreen>(ScreenManager.TopScreen);
            Assert.False(Game.Current.GameStateManager.ActiveStateDisabledByUser);
        }

        [Fact]
        public void RulerExpelsAClanThatKeepsItsFiefsForBetterRelations()
        {
            Play.Start();
            var maregos = Play.Clan("clan_maregos");
            Expel("clan_maregos");
            Assert.Equal("Should the Maregos be allowed to keep their fiefs", Play.Inquiry<InquiryData>().Text);
            InformationManager.Answer(true);

            Assert.Null(maregos.Kingdom);
            Assert.Equal(2, maregos.Settlements.Count);
            // Starting from 30, keeping its fiefs raises the leader's relation to 60. Losing them,
            // as in the next test, lowers it to 10.
            Assert.Equal(30 + 10 * 3, maregos.Leader.GetRelationWithPlayer());
            // Expelling leaves the player clan with 700 influence.
            Assert.Equal(700, Clan.PlayerClan.Influence);
        }

        [Fact]
        public void AClanExpelledWithoutItsFiefsHandsThemToTheRulerAndResentsIt()
        {
            Play.Start();
            var corenid = Play.Clan("clan_corenid");

            Expel("clan_corenid");
            InformationManager.Answer(false);

            Assert.Null(corenid.Kingdom);
            Assert.Empty(corenid.Settlements);
            // Corenid's fief Varna goes to the player's own clan.
            Assert.Same(Clan.PlayerClan, Play.Get<Settlement>("town_varna").OwnerClan);
            Assert.Equal(30 - 10 * 2, corenid.Leader.GetRelationWithPlayer());
        }

        [Fact]
        public void RulersClanHasTheHighestMeritForASettlement()
        {
            Play.Start();
            var decision = new SettlementClaimantDecision(Empire, Play.Get<Settlement>("town_pravend"));
            var player = new SettlementClaimantDecision.ClanAsDecisionOutcome(Clan.PlayerClan);
            var vassal = new SettlementClaimantDecision.ClanAsDecisionOutcome(Play.Clan("clan_corenid"));

            // The ruler's own clan gets float.MaxValue, so no other claimant can outrank it. A
            // vassal gets the finite 10 * 3 - 1.
            Assert.Equal(float.MaxValue, decision.CalculateMeritOfOutcome(player));
            Assert.Equal(10f * 3 - 1, decision.CalculateMeritOfOutcome(vassal));

            Empire.RulingClan = Play.Clan("clan_corenid");
            // Once corenid rules, the player's clan gets an ordinary finite merit.
            Assert.Equal(10f * 4 - 3, decision.CalculateMeritOfOutcome(player));
        }

        [Fact]
        public void ShiftSelectingACompanionMakesHimTheLordOfANewClan()
        {
            Play.Start();
            var members = new ClanMembersVM();
            var companion = members.Companions.Single().GetHero();
            var equipment = companion.BattleEquipment;

            // With Shift held, selecting a companion asks to make him a lord instead of selecting
            // him. Yes and a name then create a tier 1 clan in Empire with one party, and the
            // companion keeps the same equipment object.
            Play.Held(InputKey.LeftShift, members.Companions.Single().ExecuteSelect);
            Assert.Equal("Make lord", Play.Inquiry<InquiryData>().TitleText);
            InformationManager.Answer(true);
            InformationManager.AnswerText("Wanderer's House");

            var clan = companion.Clan;
            Assert.NotSame(Clan.PlayerClan, clan);
            Assert.Equal("Wanderer's House", clan.Name.ToString());
            Assert.Same(companion, clan.Leader);
            Assert.Equal(1, clan.Tier);
            Assert.Same(Empire, clan.Kingdom);
            Assert.True(companion.IsNoble && !companion.IsPlayerCompanion);
            Assert.Equal(Occupation.Lord, companion.Occupation);
            Assert.Same(equipment, companion.BattleEquipment);
            Assert.Equal(40, companion.GetRelationWithPlayer());
            Assert.Single(Campaign.Current.MobileParties, p => p.ActualClan == clan);
            // Making a lord leaves the player clan with 800 influence.
            Assert.Equal(800, Clan.PlayerClan.Influence);
            Assert.Empty(members.Companions);
            Assert.IsType<BannerEditorVM>(BannerEditor);
        }

        [Fact]
        public void ACompanionCannotBeMadeALordWithLessThanTwoHundredInfluence()
        {
            Play.Start();
            // 199 is one below the 200 needed. No inquiry opens and only the message is shown.
            Clan.PlayerClan.Influence = 199;
            var members = new ClanMembersVM();

            Play.Held(InputKey.LeftShift, members.Companions.Single().ExecuteSelect);

            Assert.Null(InformationManager.CurrentInquiry);
            Assert.Equal("200<img src=\"Icons\\Influence\"> influence needed to grant noble titles", InformationManager.Messages.Single());
            Assert.True(members.Companions.Single().GetHero().IsPlayerCompanion);

            // A plain select without Shift still works as the game's normal member selection.
            members.Companions.Single().ExecuteSelect();
            Assert.Same(members.Companions.Single(), members.CurrentSelectedMember);
        }
    }
}
