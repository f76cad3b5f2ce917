using HarmonyLib;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;

namespace BetterPlayerKingdom
{
    //the pre-reject reaction of the lord defection persuasion never applies
    [HarmonyPatch(typeof(LordDefectionCampaignBehavior), "conversation_lord_persuade_option_reaction_pre_reject_on_condition")]
    class LordPersuadeDefectPatch
    {
        /// <summary>
        /// Forcing false and skipping the original means this reaction is never offered, whatever
        /// the persuasion state.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            __result = false;
            return false;
        }
    }
}
