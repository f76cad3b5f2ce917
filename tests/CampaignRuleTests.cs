/*
 * Checks the campaign rules the module changes for the player's kingdom by driving the game's own
 * models and behaviours after Play.Start builds a fresh campaign. Empire is the player's kingdom
 * and Vlandia is the comparison in most tests, so each assertion pairs the changed outcome with
 * the game's unchanged one. Some private game methods are reached by name through Play.CallGame,
 * so a renamed game method fails when the test runs, not when it compiles.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Barterables;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.BarterBehaviors;
using TaleWorlds.CampaignSystem.SandBox.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Tests
{
    public class CampaignRuleTests
    {
        private static Kingdom Empire => Play.Kingdom("empire_kingdom");

        private static Kingdom Vlandia => Play.Kingdom("vlandia_kingdom");

        /// <summary>
        /// The leading outcome has 32.5 support and the runner-up 5. For Vlandia the game's cost
        /// comes out at 275. In the player's Empire the test expects a tenth of that, 27.5, rounded
        /// down to 27.
        /// </summary>
        private static int OverrideCost(Kingdom kingdom) => new DefaultClanPoliticsModel().GetInfluenceRequiredToOverrideKingdomDecision(
            new SettlementClaimantDecision.ClanAsDecisionOutcome(null) { TotalSupportPoints = 32.5f },
            new SettlementClaimantDecision.ClanAsDecisionOutcome(null) { TotalSupportPoints = 5f },
            new KingdomDecision(kingdom, "claimant"));

        /// <summary>
        /// Calls the behaviour's non-public method by name on a new instance, so one defection
        /// check runs at once and its result can be read from the clan's Kingdom right after.
        /// </summary>
        private static void ConsiderDefection(Clan clan, Kingdom kingdom) => Play.CallGame(new DiplomaticBartersBehavior(), "ConsiderDefection", clan, kingdom);

        private static void ConsiderLeaving(Clan clan) => Play.CallGame(new DiplomaticBartersBehavior(), "ConsiderClanLeaveKingdom", clan);

        [Fact]
        public void OverridingInThePlayersKingdomCostsATenthRoundedDown()
        {
            Play.Start();

            Assert.Equal(27, OverrideCost(Empire));
            Assert.Equal(275, OverrideCost(Vlandia));
        }

        [Fact]
        public void AClanJoiningThePlayersKingdomByBarterIsValuedAMillionBelowTheScore()
        {
            Play.Start();
            var sorn = Play.Clan("clan_sorn");
            var score = Campaign.Current.Models.DiplomacyModel.GetScoreOfKingdomToGetClan(Empire, sorn);

            // Empire's value is the diplomacy model's score minus one million, cast to int after
            // the subtraction. Vlandia keeps the game's value, 3000 here.
            Assert.Equal((int)(score - 1000000f), new JoinKingdomAsClanBarterable(sorn.Leader, Empire).GetUnitValueForFaction(Empire));
            Assert.Equal(3000, new JoinKingdomAsClanBarterable(sorn.Leader, Vlandia).GetUnitValueForFaction(Vlandia));
        }

        [Fact]
        public void TheLordDefectionPreRejectReactionNeverApplies()
        {
            Play.Start();
            var persuasion = new LordDefectionCampaignBehavior { PersuasionProgress = -1f };

            // Even with PersuasionProgress at -1 the condition returns false. The boxed bool from
            // CallGame is unboxed for the assertion.
            Assert.False((bool)Play.CallGame(persuasion, "conversation_lord_persuade_option_reaction_pre_reject_on_condition"));
        }

        [Fact]
        public void ClansOfThePlayersKingdomNeverLeaveButOthersStillDo()
        {
            Play.Start();
            var corenid = Play.Clan("clan_corenid");
            var valand = Play.Clan("clan_valand");
            // Each leader gets -50 with his own ruler. For the Empire clan that ruler is the
            // player. After one leave check each, only the Vlandian clan has no kingdom.
            corenid.Leader.SetPersonalRelation(Hero.MainHero, -50);
            valand.Leader.SetPersonalRelation(Vlandia.Leader, -50);

            ConsiderLeaving(corenid);
            ConsiderLeaving(valand);

            Assert.Same(Empire, corenid.Kingdom);
            Assert.Null(valand.Kingdom);
        }

        [Fact]
        public void LoyalLandedVassalsNeverDefect()
        {
            Play.Start();
            var corenid = Play.Clan("clan_corenid");
            // Relation 80 with Vlandia's ruler is the lure. Corenid still stays because it holds
            // fiefs and its leader's relation with the player is at least twenty.
            corenid.Leader.SetPersonalRelation(Vlandia.Leader, 80);

            ConsiderDefection(corenid, Vlandia);

            Assert.Same(Empire, corenid.Kingdom);
        }

        [Fact]
        public void VassalsBelowTwentyRelationOrWithoutFiefsStillDefect()
        {
            Play.Start();
            var corenid = Play.Clan("clan_corenid");
            var maregos = Play.Clan("clan_maregos");
            corenid.Leader.SetPersonalRelation(Vlandia.Leader, 80);
            // 19 is one below the threshold. Maregos instead loses all its fiefs to the player
            // clan. Either condition alone is enough for the defection to go through.
            corenid.Leader.SetPersonalRelation(Hero.MainHero, 19);
            maregos.Leader.SetPersonalRelation(Vlandia.Leader, 80);
            maregos.Settlements.ForEach(s => s.OwnerClan = Clan.PlayerClan);

            ConsiderDefection(corenid, Vlandia);
            ConsiderDefection(maregos, Vlandia);

            Assert.Same(Vlandia, corenid.Kingdom);
            Assert.Same(Vlandia, maregos.Kingdom);
        }

        [Fact]
        public void IndependentClansNowAndThenJoinTheBestScoringKingdom()
        {
            Play.Start();
            var haen = Play.Clan("clan_haen");

            // Days pass until haen joins or 3000 days are used up, so a join that never happens
            // fails on the assertion instead of looping forever.
            for (var day = 0; day < 3000 && haen.Kingdom == null; day++)
            {
                GameHost.PassDay();
            }

            Assert.Same(Vlandia, haen.Kingdom);
            Assert.Contains("Haen joined Vlandia", InformationManager.QuickInformation);
            // By the time haen joins, sorn and forest are still without a kingdom.
            Assert.Null(Play.Clan("clan_sorn").Kingdom);
            Assert.Null(Play.Clan("clan_forest").Kingdom);
        }

        [Fact]
        public void ThePlayersKingdomAndAnEliminatedOrLandlessKingdomAreNeverChosen()
        {
            // Both scenarios share this check: a thousand days with no join by either clan and no
            // quick information message at all.
            void NoClanJoinsInAThousandDays()
            {
                for (var day = 0; day < 1000; day++)
                {
                    GameHost.PassDay();
                }

                Assert.Null(Play.Clan("clan_haen").Kingdom);
                Assert.Null(Play.Clan("clan_sorn").Kingdom);
                Assert.Empty(InformationManager.QuickInformation);
            }

            Play.Start();
            // With Vlandia eliminated, the only other kingdom left is the player's Empire, which
            // may not be chosen either.
            Vlandia.IsEliminated = true;
            NoClanJoinsInAThousandDays();

            // A second Play.Start resets the campaign. Vlandia is then made landless by giving all
            // its settlements to the player clan.
            Play.Start();
            Vlandia.Settlements.ForEach(s => s.OwnerClan = Play.Clan("player_clan"));
            NoClanJoinsInAThousandDays();
        }
    }
}
