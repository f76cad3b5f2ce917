using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Barterables;

namespace BetterPlayerKingdom
{
    //makes a clan joining the player's kingdom by barter practically impossible
    [HarmonyPatch(typeof(JoinKingdomAsClanBarterable), "GetUnitValueForFaction")]
    class DefectionCostPatch
    {
        static bool Prefix(IFaction factionForEvaluation, ref int __result, JoinKingdomAsClanBarterable __instance)
        {
            // Only applies when the player leads the kingdom the clan would join; other kingdoms
            // use the normal valuation.
            if (__instance.TargetKingdom != null && __instance.TargetKingdom.Leader != null && __instance.TargetKingdom.Leader == Hero.MainHero)
            {
                //set the value immeasurably low when the target kingdom is led by the player
                __result = (int)(Campaign.Current.Models.DiplomacyModel.GetScoreOfKingdomToGetClan(__instance.TargetKingdom, __instance.OriginalOwner.Clan) - 1000000f);
                // Skipping the original keeps the lowered value from being recalculated.
                return false;
            }
            else return true;
        }
    }
}
