using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.SandBox.GameComponents;

namespace BetterPlayerKingdom
{
    //reduce the influence the ruling player clan needs to override a kingdom decision
    [HarmonyPatch(typeof(DefaultClanPoliticsModel), "GetInfluenceRequiredToOverrideKingdomDecision")]
    class OverrideDecisionPatch
    {
        static void Postfix(DecisionOutcome popularOption, DecisionOutcome overridingOption, KingdomDecision decision, ref int __result)
        {
            // Only kingdoms ruled by the player clan get the discount.
            if (decision.Kingdom.RulingClan == Clan.PlayerClan)
            {
                // Cuts the cost to a tenth, rounded down: 250 influence becomes 25.
                __result = (int)(0.1f * __result);
            }
        }
    }
}
