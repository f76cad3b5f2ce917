/*
 * Lets a kingdom's ruler hold Shift while selecting a non-noble companion on the clan screen to
 * raise that companion to lord of a new vassal clan for 200 influence. A Harmony prefix intercepts
 * the selection and asks for confirmation. On Yes, createNewVassal builds and names the clan,
 * MakeNoble turns the companion into its leader by reflection on private members, and the clan
 * joins the player's kingdom. Only after that is the influence deducted and the member list
 * refreshed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using static TaleWorlds.CampaignSystem.Hero;

namespace BetterPlayerKingdom
{
    [HarmonyPatch(typeof(ClanMembersVM), "OnMemberSelection")]
    class MakeCompanionLord
    {
        /// <summary>
        /// Returning false skips the game's own OnMemberSelection, while true lets a normal click
        /// through. All five conditions must hold: Shift is down, the hero is a player companion,
        /// the player's clan is in a kingdom, the player leads it and the hero is not noble.
        /// </summary>
        static bool Prefix(ClanLordItemVM member, ClanMembersVM __instance)
        {
            if ((Input.IsDown(InputKey.LeftShift) || Input.IsDown(InputKey.RightShift)) && member.GetHero().IsPlayerCompanion && Hero.MainHero.Clan.Kingdom != null && Hero.MainHero.Clan.Kingdom.Leader == Hero.MainHero && !member.GetHero().IsNoble)
            {
                // Influence is checked when the inquiry opens but only deducted inside the Yes
                // callback, after the vassal exists. The two refresh calls come last, so the
                // screen is rebuilt after every change.
                if (Clan.PlayerClan.Influence >= 200)
                {
                    InformationManager.ShowInquiry(new InquiryData("Make lord", "Grant "+member.GetHero().Name + " a title of nobility?  Costs 200" + GameTexts.FindText("str_html_influence_icon") + " influence", true, true, "Yes", "No", delegate { createNewVassal(member.GetHero()); Clan.PlayerClan.Influence -= 200; __instance.RefreshMembersList(); __instance.RefreshValues(); }, delegate { }, ""), true);
                } else
                {
                    InformationManager.DisplayMessage(new InformationMessage("200"+GameTexts.FindText("str_html_influence_icon") +" influence needed to grant noble titles"));
                }

                // The selection is consumed both when the inquiry opens and when influence is too
                // low.
                return false;
            }
            return true;
        }


        private static void createNewVassal(Hero companion)
        {
            var culture = companion.Culture;
            // The clan's string id is a random non-negative integer written as text.
            var vassalClan = Clan.CreateClan(new Random().Next(0, Int32.MaxValue).ToString());

            Banner banner = Banner.CreateOneColoredBannerWithOneIcon(Clan.PlayerClan.Banner.GetFirstIconColor(), Clan.PlayerClan.Banner.GetPrimaryColor(), -1);

            // The default name is a random entry from the companion culture's clan name list.
            var name = culture.ClanNameList[new Random().Next(0, culture.ClanNameList.Count)];
            // For the culture with StringId vlandia, the name becomes "dey " plus the first word
            // of a random settlement of that culture; a one-word settlement name is used whole.
            if (culture.StringId == "vlandia")
            {
                var townNames = new List<String>();
                foreach (var settlement in Campaign.Current.Settlements)
                {
                    if (settlement.Culture == culture)
                    {
                        if (settlement.Name.ToString().Split(' ').Length > 1)
                        {
                            townNames.Add(settlement.Name.ToString().Split(' ')[0]);
                        } else
                        {
                            townNames.Add(settlement.Name.ToString());
                        }
                    }
                }
                name = new TextObject("dey "+townNames[new Random().Next(0, townNames.Count)]);
            }
            vassalClan.InitializeClan(name, name, culture, banner);

            // The tier is written through reflection on the _tier field. If that field is not
            // found the write is skipped, but tier 1 is still passed to the helper below.
            var tierField = vassalClan.GetType().GetField("_tier", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            var tier = 1;

            if (tierField != null)
                tierField.SetValue(vassalClan, tier);

            // The companion becomes the clan leader and gains 40 relation with the player before
            // the clan joins the player's kingdom.
            var companionLord = MakeNoble(companion, vassalClan);
            ChangeRelationAction.ApplyPlayerRelation(companionLord, 40, true, true);

            ChangeKingdomAction.ApplyByJoinToKingdom(vassalClan, MainHero.Clan.Kingdom, false);

            // The finished clan and its tier go to the AnnexFiefPatch helpers, and then
            // BannerEditor gets the clan together with its new leader.
            AnnexFiefPatch.createParties(vassalClan, tier);
            AnnexFiefPatch.nameClan(vassalClan);
            BannerEditor.EditBanner(vassalClan, companionLord);

        }

        /// <summary>
        /// Gathers every settlement whose culture matches and returns one of them picked by
        /// GetRandomElement.
        /// </summary>
        private static Settlement GetRandomSettlement(CultureObject culture)
        {
            List<Settlement> settlements = new List<Settlement>();
            foreach (Settlement s in Campaign.Current.Settlements)
            {
                if (s.Culture == culture)
                {
                    settlements.Add(s);
                }
            }
            return settlements.GetRandomElement();
            
        }

        private static Hero MakeNoble(Hero hero,Clan clan)
        {
            // The battle equipment is captured before the companion is removed, and it is copied
            // back into the character's equipment at the end.
            var equipment = hero.BattleEquipment;
            // A hero with no last-seen place first gets its home settlement recorded as that
            // place.
            if (hero.LastSeenPlace == null)
            {
                hero.CacheLastSeenInformation(hero.HomeSettlement, true);
                hero.SyncLastSeenInformation();
            }
            RemoveCompanionAction.ApplyByFire(MainHero.Clan, hero);
            // Occupation is set through a property found by reflection. The origin character is
            // pointed at the player character through _originCharacter, or, if that field is
            // absent, through _originCharacterStringId with the player's StringId; if neither
            // field exists, nothing is set.
            var originCharacterField = hero.CharacterObject.GetType().GetField("_originCharacter", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var occupationProperty = hero.GetType().GetProperty("Occupation", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
            
            occupationProperty.SetValue(hero, Occupation.Lord);
            if (null != originCharacterField)
            {
                originCharacterField.SetValue(hero.CharacterObject, CharacterObject.PlayerCharacter);
            } else
            {
                var originCharacterStringIdField = hero.CharacterObject.GetType().GetField("_originCharacterStringId", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (null != originCharacterStringIdField)
                {
                    originCharacterStringIdField.SetValue(hero.CharacterObject, CharacterObject.PlayerCharacter.StringId);
                }
            }
            // After being fired, the hero is moved into the new clan, made its leader, detached
            // from companionship, set active and marked noble.
            hero.Clan = clan;
            clan.SetLeader(hero);
            hero.CompanionOf = null;
            hero.ChangeState(Hero.CharacterStates.Active);
            hero.IsNoble = true;
            hero.CharacterObject.Equipment.FillFrom(equipment);
            // Shows the hero's resulting occupation as an on-screen message.
            InformationManager.DisplayMessage(new InformationMessage(hero.Occupation.ToString()));
            return hero;
        }
    }
}
