using HarmonyLib;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.BarterBehaviors;

namespace BetterPlayerKingdom
{
    //prevent player vassals that hold settlements and are on good terms with the player from defecting
    [HarmonyPatch(typeof(DiplomaticBartersBehavior), "ConsiderDefection")]
    class StopPlayerDefectionsPatch2
    {
        static bool Prefix(Clan clan1,Kingdom kingdom)
        {
            // All three are needed: same kingdom as the player, relation of at least 20 with the
            // player, and at least one settlement; any other clan is handled as usual.
            if (clan1.Kingdom == Hero.MainHero.Clan.Kingdom && clan1.Leader.GetRelationWithPlayer() >= 20f && clan1.Settlements.Count > 0)
            {
                return false;
            }
            else return true;
        }
    }
}
