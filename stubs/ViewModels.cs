// Stand-in for the host game's API: the view models of the kingdom, clan and character screens.
using System;
using System.Linq;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomClan;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomDiplomacy;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomSettlement;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.Core.ViewModelCollection
{
    public class StringItemWithHintVM : ViewModel
    {
        public StringItemWithHintVM(string text, TextObject hint)
        {
            Text = text;
            Hint = hint;
        }

        public string Text { get; }

        public TextObject Hint { get; }
    }

    public class CharacterViewModel : ViewModel
    {
        public enum StanceTypes
        {
            None,
            EmphasizeFace,
            SideView,
            CelebrateVictory,
            OnMount
        }

        public CharacterViewModel(StanceTypes stance)
        {
            Stance = stance;
        }

        public StanceTypes Stance { get; }

        public string CharStringId { get; private set; }

        public bool IsFemale { get; private set; }

        /// <summary>
        /// Copies only StringId and IsFemale and ignores seed. The game also fills in body
        /// properties, equipment and mount data for the character preview.
        /// </summary>
        public void FillFrom(BasicCharacterObject character, int seed = -1)
        {
            CharStringId = character.StringId;
            IsFemale = character.IsFemale;
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection
{
    public class CharacterEquipmentItemVM : ViewModel
    {
        public CharacterEquipmentItemVM(ItemObject item)
        {
            Item = item;
        }

        public ItemObject Item { get; }
    }

    public static class CampaignUIHelper
    {
        /// <summary>
        /// isBig is ignored and Text is the bare tier number. The game puts the sprite path of a
        /// tier icon there instead.
        /// </summary>
        public static StringItemWithHintVM GetCharacterTierData(CharacterObject character, bool isBig = false) =>
            new StringItemWithHintVM(character.Tier.ToString(), new TextObject("Tier"));

        /// <summary>
        /// Text is the formation class name. The game returns the sprite path of a troop type icon
        /// there.
        /// </summary>
        public static StringItemWithHintVM GetCharacterTypeData(CharacterObject character, bool isBig = false) =>
            new StringItemWithHintVM(character.DefaultFormationClass.ToString(), new TextObject("Type"));
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.EncyclopediaItems
{
    public class EncyclopediaSkillVM : ViewModel
    {
        public EncyclopediaSkillVM(SkillObject skill, int skillValue)
        {
            Skill = skill;
            SkillValue = skillValue;
        }

        public SkillObject Skill { get; }

        public int SkillValue { get; }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomDiplomacy
{
    public class KingdomWarItemVM : ViewModel
    {
        private readonly Action<KingdomWarItemVM> _onSelect;

        public KingdomWarItemVM(IFaction faction1, IFaction faction2, Action<KingdomWarItemVM> onSelect)
        {
            Faction1 = faction1;
            Faction2 = faction2;
            _onSelect = onSelect;
        }

        public IFaction Faction1 { get; }

        public IFaction Faction2 { get; }

        public void ExecuteSelect() => _onSelect(this);
    }

    public class KingdomDiplomacyVM : ViewModel
    {
        private KingdomWarItemVM _currentSelectedItem;

        public KingdomDiplomacyVM()
        {
            RefreshDiplomacyList();
        }

        public MBBindingList<KingdomWarItemVM> PlayerWars { get; } = new MBBindingList<KingdomWarItemVM>();

        public int ActionInfluenceCost => 100;

        public void RefreshDiplomacyList()
        {
            var kingdom = Clan.PlayerClan.Kingdom;
            PlayerWars.Clear();
            PlayerWars.AddRange(Campaign.Current.Kingdoms.Where(kingdom.IsAtWarWith).Select(enemy => new KingdomWarItemVM(kingdom, enemy, OnDiplomacyItemSelection)));
        }

        private void OnDiplomacyItemSelection(KingdomWarItemVM item) => _currentSelectedItem = item;

        /// <summary>The action button: on a war, declare peace.</summary>
        public void ExecuteAction() => OnDeclarePeace(_currentSelectedItem);

        /// <summary>Peace is put to the kingdom's vote, and the proposal costs influence.</summary>
        private void OnDeclarePeace(KingdomWarItemVM item)
        {
            // The influence is taken with no check that the clan can pay it. The game does not
            // allow the proposal when the clan's influence falls short of the cost.
            Clan.PlayerClan.Influence -= ActionInfluenceCost;
            Clan.PlayerClan.Kingdom.AddDecision(new KingdomDecision(Clan.PlayerClan.Kingdom, "peace:" + item.Faction2.Name));
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomSettlement
{
    public class KingdomSettlementItemVM : ViewModel
    {
        private readonly Action<KingdomSettlementItemVM> _onSelect;

        public KingdomSettlementItemVM(Settlement settlement, Action<KingdomSettlementItemVM> onSelect)
        {
            Settlement = settlement;
            _onSelect = onSelect;
        }

        public Settlement Settlement { get; }

        public void ExecuteSelect() => _onSelect(this);
    }

    public class KingdomSettlementVM : ViewModel
    {
        private KingdomSettlementItemVM _currentSelectedSettlement;

        public KingdomSettlementVM()
        {
            RefreshSettlementList();
        }

        public MBBindingList<KingdomSettlementItemVM> Settlements { get; } = new MBBindingList<KingdomSettlementItemVM>();

        public int AnnexCost => 200;

        public void RefreshSettlementList()
        {
            Settlements.Clear();
            Settlements.AddRange(Clan.PlayerClan.Kingdom.Settlements.Select(s => new KingdomSettlementItemVM(s, OnSettlementSelection)));
        }

        private void OnSettlementSelection(KingdomSettlementItemVM item) => _currentSelectedSettlement = item;

        /// <summary>Annexing is put to the kingdom's vote, and the proposal costs influence.</summary>
        public void ExecuteAnnex()
        {
            // As with declaring peace, influence is taken without checking that the clan can pay.
            // Nothing guards against no settlement being selected.
            Clan.PlayerClan.Influence -= AnnexCost;
            Clan.PlayerClan.Kingdom.AddDecision(new KingdomDecision(Clan.PlayerClan.Kingdom, "annex:" + _currentSelectedSettlement.Settlement.Name));
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.KingdomClan
{
    public class KingdomClanItemVM : ViewModel
    {
        private readonly Action<KingdomClanItemVM> _onSelect;

        public KingdomClanItemVM(Clan clan, Action<KingdomClanItemVM> onSelect)
        {
            Clan = clan;
            _onSelect = onSelect;
        }

        public Clan Clan { get; }

        public void ExecuteSelect() => _onSelect(this);
    }

    public class KingdomClanVM : ViewModel
    {
        public KingdomClanVM()
        {
            RefreshClan();
        }

        public MBBindingList<KingdomClanItemVM> Clans { get; } = new MBBindingList<KingdomClanItemVM>();

        public KingdomClanItemVM CurrentSelectedClan { get; private set; }

        public int ExpelCost => 300;

        public void RefreshClan()
        {
            Clans.Clear();
            Clans.AddRange(Clan.PlayerClan.Kingdom.Clans.Select(c => new KingdomClanItemVM(c, SetCurrentSelectedClan)));
        }

        private void SetCurrentSelectedClan(KingdomClanItemVM clan) => CurrentSelectedClan = clan;

        /// <summary>Expelling is put to the kingdom's vote, and the proposal costs influence.</summary>
        public void ExecuteExpelCurrentClan()
        {
            // As with declaring peace, influence is taken without checking that the clan can pay.
            // Nothing guards against no clan being selected.
            Clan.PlayerClan.Influence -= ExpelCost;
            Clan.PlayerClan.Kingdom.AddDecision(new KingdomDecision(Clan.PlayerClan.Kingdom, "expel:" + CurrentSelectedClan.Clan.Name));
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories
{
    public class ClanLordItemVM : ViewModel
    {
        private readonly Hero _hero;
        private readonly Action<ClanLordItemVM> _onSelect;

        public ClanLordItemVM(Hero hero, Action<ClanLordItemVM> onSelect)
        {
            _hero = hero;
            _onSelect = onSelect;
        }

        public Hero GetHero() => _hero;

        public void ExecuteSelect() => _onSelect(this);
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement
{
    public class ClanMembersVM : ViewModel
    {
        public ClanMembersVM()
        {
            RefreshMembersList();
        }

        public MBBindingList<ClanLordItemVM> Family { get; } = new MBBindingList<ClanLordItemVM>();

        public MBBindingList<ClanLordItemVM> Companions { get; } = new MBBindingList<ClanLordItemVM>();

        public ClanLordItemVM CurrentSelectedMember { get; private set; }

        public void RefreshMembersList()
        {
            var heroes = Clan.PlayerClan.Heroes.Where(h => h.IsActive).ToList();
            Family.Clear();
            Family.AddRange(heroes.Where(h => !h.IsPlayerCompanion).Select(h => new ClanLordItemVM(h, OnMemberSelection)));
            Companions.Clear();
            Companions.AddRange(heroes.Where(h => h.IsPlayerCompanion).Select(h => new ClanLordItemVM(h, OnMemberSelection)));
        }

        private void OnMemberSelection(ClanLordItemVM member) => CurrentSelectedMember = member;
    }
}
