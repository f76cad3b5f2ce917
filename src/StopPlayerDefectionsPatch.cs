/*
 * Harmony prefix that skips DiplomaticBartersBehavior.ConsiderClanLeaveKingdom for a clan whose
 * kingdom is led by the main hero. Returning true lets the original method run for every other
 * clan.
 */
using HarmonyLib;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors.BarterBehaviors;

namespace BetterPlayerKingdom
{
    //stop clans of the player kingdom from considering leaving it
    [HarmonyPatch(typeof(DiplomaticBartersBehavior), "ConsiderClanLeaveKingdom")]
    class StopPlayerDefectionsPatch
    {
        static bool Prefix(Clan clan)
        {
            if (clan.Kingdom.Leader == Hero.MainHero)
            {
                return false;
            }
            else return true;
        }
    }
}
