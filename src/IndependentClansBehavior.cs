/*
 * Once per in-game day, each eligible independent clan gets a 1% chance to join the kingdom that
 * scores highest for it. DailyTick filters the clans and rolls the chance, then ClanJoinKingdom
 * scores every kingdom and applies the join. getScoreForKingdom adds up four terms: a distance
 * penalty, a culture bonus or malus, leader relations and kingdom strength. Nothing is saved,
 * because SyncData is empty and the only field is the random generator.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace BetterPlayerKingdom
{
    class IndependentClansBehavior : CampaignBehaviorBase
    {
        private readonly Random random = new Random();

        public override void RegisterEvents()
        {
            // A non-serialized listener is not stored in the save, so it is added again each time
            // RegisterEvents runs.
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, DailyTick);
        }

        private void DailyTick()
        {
            foreach (Clan c in Campaign.Current.Clans)
            {
                // A clan is skipped if it is eliminated, already in a kingdom, a minor faction,
                // the player's clan or leaderless; its leader is needed later for relations and
                // the notice portrait.
                if (!c.IsEliminated && c.Kingdom == null && !c.IsMinorFaction && c != Hero.MainHero.Clan && c.Leader != null)
                {
                    // Next(0, 1000) yields 0 to 999, and only 0 to 9 pass, so each qualifying clan
                    // has a 1% chance per day.
                    if (random.Next(0, 1000) < 10)
                    {
                        ClanJoinKingdom(c);
                    }
                }
            }
            
        }

        private void ClanJoinKingdom(Clan clan)
        {
            // Because the best score starts at zero, only a kingdom scoring above zero can win,
            // and the clan stays independent if none does; on a tie the first kingdom found is
            // kept.
            float bestScore = 0;
            Kingdom bestKingdom = null;
            foreach (Kingdom kingdom in Campaign.Current.Kingdoms)
            {
                var score = getScoreForKingdom(clan, kingdom);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestKingdom = kingdom;
                }
            }

            if (bestKingdom != null)
            {
                ChangeKingdomAction.ApplyByJoinToKingdom(clan, bestKingdom, true);
                InformationManager.AddQuickInformation(new TextObject(clan.Name + " joined " + bestKingdom.Name), 0, clan.Leader.CharacterObject);
            }
        }

        private float getScoreForKingdom(Clan clan, Kingdom kingdom)
        {
            // Single.MinValue can never beat the zero starting score, so eliminated kingdoms and
            // the kingdom the player rules are never chosen.
            if (kingdom.IsEliminated || kingdom.Leader == Hero.MainHero)
            {
                return Single.MinValue;
            }
            float score = 0;

            // Worked example: nearest settlements 100 apart give -2000, the same culture gives
            // +10000, a ruler relation of 10 gives 5*10*5 = +250 and strength 1000 gives +5000,
            // for a total of 13250. With a different culture the same kingdom scores -6750 and
            // cannot be picked.
            score -= 20 * shortestDistanceToKingdom(clan, kingdom);
            score += clan.Culture == kingdom.Culture ? 10000 : -10000;
            score += getRelationshipScore(clan, kingdom);
            score += 5 * kingdom.TotalStrength;
            
            return score;
        }

        private float getRelationshipScore(Clan clan, Kingdom kingdom)
        {
            float total = 0;
            foreach(Clan c in kingdom.Clans)
            {
                if (!c.IsEliminated && !c.IsClanTypeMercenary && c.Leader != null)
                {
                    // Each counted clan adds five times its leader's relation with the joining
                    // clan's leader, and the ruling clan's share is multiplied by 5 again, so it
                    // weighs 25 times. Eliminated, mercenary and leaderless clans add nothing.
                    var relationship = 5 * clan.Leader.GetRelation(c.Leader);
                    if (c == kingdom.RulingClan)
                    {
                        relationship *= 5;
                    }
                    total += relationship;
                }
                

            }
            return total;
        }

        

        private float shortestDistanceToKingdom(Clan clan, Kingdom kingdom)
        {
            // A clan that owns no settlements gets distance 0, so no kingdom carries a distance
            // penalty for it.
            if (clan.Settlements.Count == 0)
            {
                return 0;
            } else if (kingdom.Settlements.Count == 0)
            {
                // A landless kingdom counts as very far away, which the -20 factor turns into a
                // 20,000,000 penalty that outweighs every other term.
                return 1000000;
            } else
            {
                // The result is the minimum over every pair of a kingdom settlement and a clan
                // settlement, as measured by the campaign's map distance model.
                float shortest = Single.MaxValue;
                foreach(Settlement s in kingdom.Settlements)
                {
                    foreach(Settlement c in clan.Settlements)
                    {
                        var distance = Campaign.Current.Models.MapDistanceModel.GetDistance(c, s);
                        if (distance < shortest)
                        {
                            shortest = distance;
                        }
                    }
                }
                return shortest;
            }
        }

        public override void SyncData(IDataStore dataStore)
        {
            
        }
    }
}
