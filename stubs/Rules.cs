// Stand-in for the host game's API: campaign actions, barterables, kingdom decisions, and the game's own behaviours and models.
using System;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class ChangeKingdomAction
    {
        /// <summary>
        /// Only the clan's kingdom changes here. The game's action also raises the campaign event
        /// for a clan changing kingdom.
        /// </summary>
        public static void ApplyByJoinToKingdom(Clan clan, Kingdom newKingdom, bool showNotification = true) => clan.Kingdom = newKingdom;
    }

    public static class ChangeOwnerOfSettlementAction
    {
        /// <summary>
        /// Only the owner clan changes here. The game's action also sets the owner hero and raises
        /// the settlement-owner-changed event.
        /// </summary>
        public static void ApplyByKingDecision(Hero hero, Settlement settlement) => settlement.OwnerClan = hero.Clan;
    }

    public static class ChangeRelationAction
    {
        public static void ApplyPlayerRelation(Hero gainedRelationWith, int relation, bool affectRelatives = true, bool showQuickNotification = true) =>
            gainedRelationWith.SetPersonalRelation(Hero.MainHero, gainedRelationWith.GetRelationWithPlayer() + relation);
    }

    public static class MakePeaceAction
    {
        /// <summary>
        /// Only kingdoms are touched here, and no event fires. The game's action also raises the
        /// make-peace event.
        /// </summary>
        public static void Apply(IFaction faction1, IFaction faction2, int dailyTributeFrom1To2 = 0)
        {
            (faction1 as Kingdom)?.SetAtWar(faction2, false);
            (faction2 as Kingdom)?.SetAtWar(faction1, false);
            (faction1 as Kingdom)?.SetDailyTribute(faction2, dailyTributeFrom1To2);
        }
    }

    public static class MarriageAction
    {
        /// <summary>
        /// Only the spouse links are set here. The game's action also settles which clan the pair
        /// belongs to and raises the heroes-married event.
        /// </summary>
        public static void Apply(Hero firstHero, Hero secondHero, bool showNotification = true)
        {
            firstHero.Spouse = secondHero;
            secondHero.Spouse = firstHero;
        }
    }

    public static class RemoveCompanionAction
    {
        public static void ApplyByFire(Clan clan, Hero companion)
        {
            companion.Clan = null;
            companion.CompanionOf = null;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Barterables
{
    public class PeaceBarterable
    {
        public PeaceBarterable(Hero owner, IFaction peaceBreaker, IFaction otherFaction, CampaignTime duration)
        {
            PeaceBreaker = peaceBreaker;
            OtherFaction = otherFaction;
        }

        public IFaction PeaceBreaker { get; }

        public IFaction OtherFaction { get; }

        /// <summary>Peace is worth to a faction what the other side's strength exceeds its own, 100 a man.</summary>
        public int GetValueForFaction(IFaction faction)
        {
            var other = faction == PeaceBreaker ? OtherFaction : PeaceBreaker;
            return (int)(100f * (other.TotalStrength - faction.TotalStrength));
        }
    }

    public class JoinKingdomAsClanBarterable
    {
        public JoinKingdomAsClanBarterable(Hero owner, Kingdom targetKingdom)
        {
            OriginalOwner = owner;
            TargetKingdom = targetKingdom;
        }

        public Hero OriginalOwner { get; }

        public Kingdom TargetKingdom { get; }

        /// <summary>The kingdom gains the clan's worth to it; the clan's side gives it up.</summary>
        public int GetUnitValueForFaction(IFaction factionForEvaluation)
        {
            var score = (int)Campaign.Current.Models.DiplomacyModel.GetScoreOfKingdomToGetClan(TargetKingdom, OriginalOwner.Clan);
            return factionForEvaluation == TargetKingdom ? score : -score;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Election
{
    public abstract class DecisionOutcome
    {
        public float TotalSupportPoints { get; set; }
    }

    /// <summary>A matter put to the kingdom's vote.</summary>
    public class KingdomDecision
    {
        public KingdomDecision(Kingdom kingdom, string subject)
        {
            Kingdom = kingdom;
            Subject = subject;
        }

        public Kingdom Kingdom { get; }

        public string Subject { get; }
    }

    public class SettlementClaimantDecision : KingdomDecision
    {
        public SettlementClaimantDecision(Kingdom kingdom, Settlement settlement) : base(kingdom, "claimant:" + settlement.StringId)
        {
            Settlement = settlement;
        }

        public Settlement Settlement { get; }

        public class ClanAsDecisionOutcome : DecisionOutcome
        {
            public Clan Clan;

            public ClanAsDecisionOutcome(Clan clan)
            {
                Clan = clan;
            }
        }

        /// <summary>Higher tier clans with fewer fiefs deserve the settlement more.</summary>
        public float CalculateMeritOfOutcome(DecisionOutcome candidateOutcome)
        {
            var clan = ((ClanAsDecisionOutcome)candidateOutcome).Clan;
            return 10f * clan.Tier - clan.Settlements.Count;
        }
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.GameComponents
{
    public class DefaultClanPoliticsModel
    {
        /// <summary>Ten influence for each support point the popular option leads by.</summary>
        public int GetInfluenceRequiredToOverrideKingdomDecision(DecisionOutcome popularOption, DecisionOutcome overridingOption, KingdomDecision decision) =>
            (int)(10f * Math.Max(0f, popularOption.TotalSupportPoints - overridingOption.TotalSupportPoints));
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors
{
    public class HeroCreationCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>The hero takes the template's skills.</summary>
        public void DeriveSkillsFromTraits(Hero hero, CharacterObject templateCharacter)
        {
            foreach (var skill in DefaultSkills.All)
            {
                hero.CharacterObject.SetSkillValue(skill, templateCharacter.GetSkillValue(skill));
            }
        }
    }

    public class LordDefectionCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>How far the persuasion has come: below zero the lord is turning it down.</summary>
        public float PersuasionProgress { get; set; }

        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        private bool conversation_lord_persuade_option_reaction_pre_reject_on_condition() => PersuasionProgress < 0f;
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.BarterBehaviors
{
    public class DiplomaticBartersBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>A clan whose leader is on bad terms with the ruler leaves the kingdom.</summary>
        private void ConsiderClanLeaveKingdom(Clan clan)
        {
            if (clan.Leader.GetRelation(clan.Kingdom.Leader) < 0)
            {
                clan.ClanLeaveKingdom(false);
            }
        }

        /// <summary>A clan whose leader likes the other king better than his own goes over to him.</summary>
        private void ConsiderDefection(Clan clan1, Kingdom kingdom)
        {
            if (clan1.Leader.GetRelation(kingdom.Leader) > clan1.Leader.GetRelation(clan1.Kingdom.Leader))
            {
                ChangeKingdomAction.ApplyByJoinToKingdom(clan1, kingdom);
            }
        }
    }
}
