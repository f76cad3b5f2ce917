// Stand-in for the host game's API: TaleWorlds.CampaignSystem (campaign, heroes, clans, kingdoms, settlements, parties).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
        private readonly Dictionary<string, List<GameMenuOption>> _gameMenuOptions = new Dictionary<string, List<GameMenuOption>>();

        public static Campaign Current { get; internal set; }

        public GameModels Models { get; } = new GameModels();

        /// <summary>Every hero, the dead ones too.</summary>
        public List<Hero> Heroes { get; } = new List<Hero>();

        public List<Hero> AliveHeroes => Heroes.Where(h => h.HeroState != Hero.CharacterStates.Dead).ToList();

        public List<Clan> Clans { get; } = new List<Clan>();

        public List<Kingdom> Kingdoms { get; } = new List<Kingdom>();

        public List<Settlement> Settlements { get; } = new List<Settlement>();

        public List<MobileParty> MobileParties { get; } = new List<MobileParty>();

        public float Days { get; internal set; }

        internal void AddGameMenuOption(string menuId, GameMenuOption option)
        {
            if (!_gameMenuOptions.TryGetValue(menuId, out var options))
            {
                _gameMenuOptions[menuId] = options = new List<GameMenuOption>();
            }
            options.Add(option);
        }

        public List<GameMenuOption> GetGameMenuOptions(string menuId) =>
            _gameMenuOptions.TryGetValue(menuId, out var options) ? options : new List<GameMenuOption>();
    }

    public class GameModels
    {
        public DiplomacyModel DiplomacyModel { get; } = new DiplomacyModel();

        public PregnancyModel PregnancyModel { get; } = new PregnancyModel();

        public MapDistanceModel MapDistanceModel { get; } = new MapDistanceModel();
    }

    public class DiplomacyModel
    {
        /// <summary>
        /// Here the tribute is a fixed division by 100, whereas the game takes it from the
        /// diplomacy model in use.
        /// </summary>
        public int GetDailyTributeForValue(int value) => value / 100;

        /// <summary>A clan is worth its tier and fiefs, and its leader's relation with the king.</summary>
        public float GetScoreOfKingdomToGetClan(Kingdom kingdom, Clan clan) =>
            1000f * (clan.Tier + clan.Settlements.Count) + 100f * kingdom.Leader.GetRelation(clan.Leader);
    }

    public class PregnancyModel
    {
        /// <summary>
        /// Fixed at one half in this stub, whereas the game reads it from the pregnancy model in
        /// use.
        /// </summary>
        public float DeliveringFemaleOffspringProbability => 0.5f;
    }

    public class MapDistanceModel
    {
        public float GetDistance(Settlement fromSettlement, Settlement toSettlement) => fromSettlement.Position2D.Distance(toSettlement.Position2D);
    }

    public struct CampaignTime
    {
        private readonly double _days;

        private CampaignTime(double days)
        {
            _days = days;
        }

        public double ToDays => _days;

        public static CampaignTime Years(float years) => new CampaignTime(years * 365.0);

        public static CampaignTime DaysFromNow(float days) => new CampaignTime(Campaign.Current.Days + days);
    }

    public enum Occupation
    {
        NotAssigned,
        Wanderer,
        Lord,
        Soldier,
        Townsfolk
    }

    public class MBBodyProperty : MBObjectBase
    {
    }

    public class CultureObject : MBObjectBase
    {
        public TextObject Name { get; set; }

        public List<TextObject> ClanNameList { get; } = new List<TextObject>();

        public CharacterObject Townsman { get; set; }

        public CharacterObject Townswoman { get; set; }

        public CharacterObject BasicTroop { get; set; }

        public CharacterObject EliteBasicTroop { get; set; }
    }

    public class CharacterObject : BasicCharacterObject
    {
        private MBCharacterSkills CharacterSkills = new MBCharacterSkills();
        private CharacterObject _originCharacter;

        public static CharacterObject PlayerCharacter => Hero.MainHero.CharacterObject;

        public static List<CharacterObject> Templates => MBObjectManager.Instance.GetObjectTypeList<CharacterObject>().Where(c => c.IsTemplate).ToList();

        public CultureObject Culture { get; set; }

        public Occupation Occupation { get; set; }

        public bool IsTemplate { get; set; }

        public Hero HeroObject { get; internal set; }

        public bool IsHero => HeroObject != null;

        /// <summary>A troop's tier follows its level: 5 levels a tier, from level 1.</summary>
        public int Tier => Math.Max(0, Math.Min(7, (Level - 1) / 5));

        public FormationClass DefaultFormationClass { get; internal set; }

        public MBBodyProperty BodyPropertyRange { get; internal set; }

        public int GetSkillValue(SkillObject skill) => CharacterSkills.Skills.GetPropertyValue(skill);

        internal void SetSkillValue(SkillObject skill, int value) => CharacterSkills.Skills.SetPropertyValue(skill, value);
    }

    public interface IFaction
    {
        TextObject Name { get; }

        Hero Leader { get; }

        float TotalStrength { get; }
    }

    public class Hero : MBObjectBase
    {
        public enum CharacterStates
        {
            NotSpawned,
            Active,
            Fugitive,
            Prisoner,
            Released,
            Dead,
            Disabled,
            Traveling
        }

        private readonly Dictionary<Hero, int> _relations = new Dictionary<Hero, int>();
        private Settlement _cachedLastSeenPlace;

        public Hero(CharacterObject characterObject)
        {
            CharacterObject = characterObject;
            characterObject.HeroObject = this;
            StringId = characterObject.StringId;
        }

        public static Hero MainHero { get; internal set; }

        public CharacterObject CharacterObject { get; }

        public TextObject Name => CharacterObject.Name;

        public CultureObject Culture => CharacterObject.Culture;

        public bool IsFemale => CharacterObject.IsFemale;

        public Equipment BattleEquipment => CharacterObject.Equipment;

        public Clan Clan { get; set; }

        public Clan CompanionOf { get; set; }

        public bool IsPlayerCompanion => CompanionOf != null && CompanionOf == Clan.PlayerClan;

        public Occupation Occupation { get; internal set; }

        public float Age { get; set; }

        public bool IsChild => Age < 18f;

        public bool IsNoble { get; set; }

        public bool IsMinorFactionHero => Clan != null && Clan.IsMinorFaction;

        public CharacterStates HeroState { get; private set; } = CharacterStates.Active;

        public bool IsActive => HeroState == CharacterStates.Active;

        public int Gold { get; set; }

        public Hero Father { get; set; }

        public Hero Mother { get; set; }

        public Hero Spouse { get; set; }

        public List<Hero> Children => Campaign.Current.Heroes.Where(h => h.Father == this || h.Mother == this).ToList();

        public Settlement HomeSettlement { get; set; }

        public CampaignTime DeathDay { get; set; }

        public Settlement LastSeenPlace { get; private set; }

        public MobileParty PartyBelongedTo { get; internal set; }

        public void ChangeState(CharacterStates newState) => HeroState = newState;

        public void CacheLastSeenInformation(Settlement settlement, bool isActualPlace) => _cachedLastSeenPlace = settlement;

        public void SyncLastSeenInformation() => LastSeenPlace = _cachedLastSeenPlace;

        public Vec3 GetPosition()
        {
            var position = PartyBelongedTo?.Position2D ?? HomeSettlement?.Position2D ?? new Vec2();
            return new Vec3(position.x, position.y);
        }

        public int GetRelation(Hero otherHero) => otherHero != null && _relations.TryGetValue(otherHero, out var relation) ? relation : 0;

        public int GetRelationWithPlayer() => GetRelation(MainHero);

        public void SetPersonalRelation(Hero otherHero, int value)
        {
            _relations[otherHero] = value;
            otherHero._relations[this] = value;
        }
    }

    public class Clan : MBObjectBase, IFaction
    {
        private int _tier;

        public static Clan PlayerClan => Hero.MainHero?.Clan;

        public TextObject Name { get; private set; }

        public TextObject InformalName { get; private set; }

        public CultureObject Culture { get; set; }

        public Banner Banner { get; set; }

        public Kingdom Kingdom { get; set; }

        public Hero Leader { get; private set; }

        public float Influence { get; set; }

        public int Tier => _tier;

        public bool IsEliminated { get; set; }

        public bool IsMinorFaction { get; set; }

        public bool IsClanTypeMercenary { get; set; }

        public uint Color { get; set; }

        public uint Color2 { get; set; }

        public Settlement HomeSettlement { get; private set; }

        public float TotalStrength => Campaign.Current.MobileParties.Where(p => p.ActualClan == this).Sum(p => p.MemberRoster.TotalManCount);

        /// <summary>Every hero of the clan, the dead ones too.</summary>
        public List<Hero> Heroes => Campaign.Current.Heroes.Where(h => h.Clan == this).ToList();

        public List<Settlement> Settlements => Campaign.Current.Settlements.Where(s => s.OwnerClan == this).ToList();

        public static Clan CreateClan(string stringId)
        {
            var clan = new Clan { StringId = stringId };
            Campaign.Current.Clans.Add(clan);
            return clan;
        }

        public void InitializeClan(TextObject name, TextObject informalName, CultureObject culture, Banner banner, Vec2 initialPosition = default, bool isDeserialize = false)
        {
            Name = name;
            InformalName = informalName;
            Culture = culture;
            Banner = banner;
            Color = banner.GetPrimaryColor();
            Color2 = banner.GetFirstIconColor();
        }

        internal void SetTier(int tier) => _tier = tier;

        public void SetLeader(Hero leader) => Leader = leader;

        public void UpdateHomeSettlement(Settlement updatedSettlement) => HomeSettlement = updatedSettlement;

        public void ChangeClanName(TextObject name)
        {
            Name = name;
            InformalName = name;
        }

        /// <summary>The clan leaves its kingdom; giving back its fiefs hands them to the ruling clan.</summary>
        public void ClanLeaveKingdom(bool giveBackFiefs = false)
        {
            if (giveBackFiefs)
            {
                foreach (var settlement in Settlements)
                {
                    settlement.OwnerClan = Kingdom.RulingClan;
                }
            }
            Kingdom = null;
        }

        public MobileParty CreateNewMobilePartyAtPosition(Hero partyLeader, Vec2 spawnPosition)
        {
            var party = new MobileParty { LeaderHero = partyLeader, ActualClan = this, Position2D = spawnPosition };
            partyLeader.PartyBelongedTo = party;
            Campaign.Current.MobileParties.Add(party);
            return party;
        }
    }

    public class PolicyObject : MBObjectBase
    {
    }

    public static class DefaultPolicies
    {
        public static PolicyObject RoyalGuard { get; } = new PolicyObject { StringId = "policy_royal_guard" };
    }

    public class Kingdom : MBObjectBase, IFaction
    {
        private readonly HashSet<IFaction> _atWarWith = new HashSet<IFaction>();
        private readonly Dictionary<IFaction, int> _dailyTributes = new Dictionary<IFaction, int>();

        public TextObject Name { get; set; }

        public CultureObject Culture { get; set; }

        public Banner Banner { get; set; }

        public Clan RulingClan { get; set; }

        public Hero Leader => RulingClan?.Leader;

        public bool IsEliminated { get; set; }

        public float TotalStrength { get; set; }

        public List<PolicyObject> ActivePolicies { get; } = new List<PolicyObject>();

        public List<KingdomDecision> UnresolvedDecisions { get; } = new List<KingdomDecision>();

        public List<Clan> Clans => Campaign.Current.Clans.Where(c => c.Kingdom == this).ToList();

        public List<Settlement> Settlements => Campaign.Current.Settlements.Where(s => s.OwnerClan != null && s.OwnerClan.Kingdom == this).ToList();

        public bool HasPolicy(PolicyObject policy) => ActivePolicies.Contains(policy);

        public void AddDecision(KingdomDecision kingdomDecision) => UnresolvedDecisions.Add(kingdomDecision);

        public bool IsAtWarWith(IFaction other) => _atWarWith.Contains(other);

        /// <summary>The tribute this kingdom pays the other each day.</summary>
        public int GetDailyTributeToPay(IFaction other) => _dailyTributes.TryGetValue(other, out var tribute) ? tribute : 0;

        internal void SetAtWar(IFaction other, bool atWar)
        {
            if (atWar)
            {
                _atWarWith.Add(other);
            }
            else
            {
                _atWarWith.Remove(other);
            }
        }

        internal void SetDailyTribute(IFaction other, int tribute) => _dailyTributes[other] = tribute;
    }

    public class Town
    {
        public float Prosperity { get; set; }

        public bool IsCastle { get; set; }
    }

    public class Village
    {
        public TextObject Name { get; set; }
    }

    public class Settlement : MBObjectBase
    {
        public static Settlement CurrentSettlement { get; set; }

        public TextObject Name { get; set; }

        public CultureObject Culture { get; set; }

        public Clan OwnerClan { get; set; }

        public Town Town { get; set; }

        public bool IsTown => Town != null && !Town.IsCastle;

        public bool IsCastle => Town != null && Town.IsCastle;

        public List<Village> BoundVillages { get; } = new List<Village>();

        public Vec2 Position2D { get; set; }

        /// <summary>
        /// Here the gate position is simply the settlement's own position, whereas the game keeps a
        /// separate gate point for each settlement.
        /// </summary>
        public Vec2 GatePosition => Position2D;
    }

    public class PartyBase
    {
    }

    public class MobileParty
    {
        public static MobileParty MainParty { get; internal set; }

        public TroopRoster MemberRoster { get; } = new TroopRoster();

        public TroopRoster PrisonRoster { get; } = new TroopRoster();

        public ItemRoster ItemRoster { get; } = new ItemRoster();

        public Hero LeaderHero { get; set; }

        public Clan ActualClan { get; set; }

        public Vec2 Position2D { get; set; }
    }

    public class TroopRoster
    {
        private readonly List<CharacterObject> _troops = new List<CharacterObject>();
        private readonly Dictionary<CharacterObject, int> _counts = new Dictionary<CharacterObject, int>();

        public static TroopRoster CreateDummyTroopRoster() => new TroopRoster();

        public int TotalManCount => _counts.Values.Sum();

        public int GetTroopCount(CharacterObject troop) => _counts.TryGetValue(troop, out var count) ? count : 0;

        /// <summary>
        /// This stub ignores woundedCount, xpChange and index, whereas the game's roster also
        /// tracks wounded troops and adds troop experience.
        /// </summary>
        public int AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0, int xpChange = 0, bool removeDepleted = true, int index = -1)
        {
            if (!_counts.ContainsKey(character))
            {
                _troops.Insert(insertAtFront ? 0 : _troops.Count, character);
                _counts[character] = 0;
            }
            _counts[character] += count;
            if (removeDepleted && _counts[character] <= 0)
            {
                _counts.Remove(character);
                _troops.Remove(character);
                return -1;
            }
            return _troops.IndexOf(character);
        }
    }

    public class FlattenedTroopRoster
    {
    }

    public class ItemRoster
    {
        private readonly Dictionary<ItemObject, int> _counts = new Dictionary<ItemObject, int>();

        public int GetItemNumber(ItemObject item) => _counts.TryGetValue(item, out var count) ? count : 0;

        public int AddToCounts(ItemObject item, int number)
        {
            _counts[item] = GetItemNumber(item) + number;
            return _counts[item];
        }
    }

    public static class HeroCreator
    {
        /// <summary>A new hero of the given clan, born in the settlement, from a copy of the template.</summary>
        public static Hero CreateSpecialHero(CharacterObject template, Settlement bornSettlement = null, Clan supporterOfClan = null, Clan faction = null, int age = -1)
        {
            var character = new CharacterObject
            {
                StringId = template.StringId + "_" + Campaign.Current.Heroes.Count,
                Name = template.Name,
                Level = template.Level,
                IsFemale = template.IsFemale,
                Culture = template.Culture,
                Occupation = template.Occupation
            };
            character.SetEquipments(template.AllEquipments.Select(e =>
            {
                var copy = new Equipment(e.IsCivilian);
                copy.FillFrom(e);
                return copy;
            }));
            var hero = new Hero(character) { Clan = faction, Age = age, HomeSettlement = bornSettlement, Occupation = template.Occupation };
            Campaign.Current.Heroes.Add(hero);
            return hero;
        }
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public class MbEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        /// <summary>
        /// The owner argument is ignored here, whereas the game keeps it so that all listeners of
        /// one owner can be cleared together.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action action) => _listeners.Add(action);

        internal void Invoke() => _listeners.ToList().ForEach(listener => listener());

        internal void Clear() => _listeners.Clear();
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();

        /// <summary>
        /// As in the non-generic event, the owner is ignored here, whereas the game records it so
        /// listeners can be cleared per owner.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action<T> action) => _listeners.Add(action);

        internal void Invoke(T arg) => _listeners.ToList().ForEach(listener => listener(arg));

        internal void Clear() => _listeners.Clear();
    }

    public static class CampaignEvents
    {
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent { get; } = new MbEvent<CampaignGameStarter>();

        public static MbEvent DailyTickEvent { get; } = new MbEvent();

        internal static void Clear()
        {
            OnSessionLaunchedEvent.Clear();
            DailyTickEvent.Clear();
        }
    }

    public class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => CampaignBehaviors.Add(campaignBehavior);

        /// <summary>
        /// Only the menu id, option id, text and the two delegates are kept. isLeave, index,
        /// isRepeatable and relatedObject are ignored, whereas the game uses index to place the
        /// option within the menu.
        /// </summary>
        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition, GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1, bool isRepeatable = false, object relatedObject = null) =>
            Campaign.Current.AddGameMenuOption(menuId, new GameMenuOption(optionId, optionText, condition, consequence));
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuCallbackArgs
    {
        public GameMenuOption.LeaveType optionLeaveType;

        public bool IsEnabled { get; set; } = true;

        public TextObject Tooltip { get; set; }
    }

    public class GameMenuOption
    {
        public enum LeaveType
        {
            Default,
            Manage
        }

        public delegate bool OnConditionDelegate(MenuCallbackArgs args);

        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);

        private readonly OnConditionDelegate _condition;
        private readonly OnConsequenceDelegate _consequence;

        public GameMenuOption(string optionId, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence)
        {
            OptionId = optionId;
            Text = text;
            _condition = condition;
            _consequence = consequence;
        }

        public string OptionId { get; }

        public string Text { get; }

        /// <summary>Runs the condition: whether the option is shown, with its state in args.</summary>
        public bool GetConditionsHold(MenuCallbackArgs args) => _condition == null || _condition(args);

        public void RunConsequence(MenuCallbackArgs args) => _consequence?.Invoke(args);
    }
}
