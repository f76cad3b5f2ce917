// Stand-in for the host game's API: TaleWorlds.Core (game, states, inquiries, items, equipment, skills).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.Engine.Screens;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public abstract class GameType
    {
    }

    public interface IGameStarter
    {
    }

    public sealed class Game
    {
        internal Game(GameType gameType, MBObjectManager objectManager)
        {
            GameType = gameType;
            ObjectManager = objectManager;
        }

        public static Game Current { get; internal set; }

        public GameType GameType { get; }

        public MBObjectManager ObjectManager { get; }

        public GameStateManager GameStateManager { get; } = new GameStateManager();
    }

    public abstract class GameState
    {
        public virtual bool IsMenuState => false;
    }

    public interface IGameStateManagerListener
    {
        void OnCreateState(GameState gameState);
    }

    public interface IGameStateListener
    {
        void OnActivate();

        void OnDeactivate();

        void OnInitialize();

        void OnFinalize();
    }

    /// <summary>
    /// A stack of states. Pushing a state opens the screen whose [GameStateScreen] names the
    /// state's type, if a loaded assembly has one; popping closes it.
    /// </summary>
    public class GameStateManager
    {
        private readonly List<GameState> _states = new List<GameState>();
        private readonly Dictionary<GameState, ScreenBase> _screens = new Dictionary<GameState, ScreenBase>();

        public GameState ActiveState => _states.LastOrDefault();

        public bool ActiveStateDisabledByUser { get; set; }

        public IGameStateManagerListener GameStateManagerListener { get; set; }

        public T CreateState<T>() where T : GameState, new() => new T();

        public void PushState(GameState gameState, int level = 0)
        {
            _states.Add(gameState);
            var screenType = GameHost.Assemblies.SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<TaleWorlds.MountAndBlade.View.Screen.GameStateScreenAttribute>()?.GameStateType == gameState.GetType());
            if (screenType != null)
            {
                var screen = (ScreenBase)Activator.CreateInstance(screenType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { gameState }, null);
                _screens[gameState] = screen;
                ScreenManager.PushScreen(screen);
            }
        }

        public void PopState(int level = 0)
        {
            var state = ActiveState;
            _states.Remove(state);
            if (state != null && _screens.TryGetValue(state, out var screen))
            {
                _screens.Remove(state);
                ScreenManager.PopScreen(screen);
            }
        }
    }

    public delegate void ControlCharacterCreationStage();

    public class InformationMessage
    {
        public InformationMessage(string information)
        {
            Information = information;
        }

        public string Information { get; }
    }

    public class ImageIdentifier
    {
        public ImageIdentifier()
        {
            Id = "";
        }

        public ImageIdentifier(ItemObject item, string bannerCode = "")
        {
            Id = item.StringId;
        }

        public ImageIdentifier(Banner banner)
        {
            Id = banner.GetPrimaryColor().ToString();
        }

        public string Id { get; }
    }

    public class InquiryElement
    {
        /// <summary>
        /// In this stub the imageIdentifier and isEnabled arguments are dropped, while the game's
        /// InquiryElement keeps them as its ImageIdentifier and IsEnabled properties.
        /// </summary>
        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier, bool isEnabled = true, string hint = null)
        {
            Identifier = identifier;
            Title = title;
            Hint = hint;
        }

        public object Identifier { get; }

        public string Title { get; }

        public string Hint { get; }
    }

    public class InquiryData
    {
        /// <summary>
        /// In this stub the button texts and the flags for showing each button are dropped; the
        /// game's InquiryData keeps them for the popup to use.
        /// </summary>
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction, string soundEventPath = "")
        {
            TitleText = titleText;
            Text = text;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }

        public string Text { get; }

        public Action AffirmativeAction { get; }

        public Action NegativeAction { get; }
    }

    public class TextInquiryData
    {
        /// <summary>
        /// This stub also drops the text, the button texts and flags, and the textCondition check,
        /// which the game's TextInquiryData keeps and uses to validate the typed input.
        /// </summary>
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction, bool shouldInputBeObfuscated = false, Func<string, bool> textCondition = null, string soundEventPath = "", string defaultInputText = "")
        {
            TitleText = titleText;
            AffirmativeAction = affirmativeAction;
            DefaultInputText = defaultInputText;
        }

        public string TitleText { get; }

        public Action<string> AffirmativeAction { get; }

        public string DefaultInputText { get; }
    }

    public class MultiSelectionInquiryData
    {
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements, bool isExitShown, int maxSelectableOptionCount, string affirmativeText, string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction, string soundEventPath = "")
        {
            TitleText = titleText;
            InquiryElements = inquiryElements;
            MaxSelectableOptionCount = maxSelectableOptionCount;
            AffirmativeAction = affirmativeAction;
        }

        public string TitleText { get; }

        public List<InquiryElement> InquiryElements { get; }

        public int MaxSelectableOptionCount { get; }

        public Action<List<InquiryElement>> AffirmativeAction { get; }
    }

    /// <summary>
    /// Keeps the inquiry shown until the host answers it or the module hides it, and keeps
    /// messages, quick information and the hint for the host to read.
    /// </summary>
    public static class InformationManager
    {
        public static object CurrentInquiry { get; private set; }

        public static List<string> Messages { get; } = new List<string>();

        public static List<string> QuickInformation { get; } = new List<string>();

        public static string Hint { get; private set; }

        /// <summary>
        /// These stubs only record the inquiry for the host to answer and ignore
        /// pauseGameActiveState; the game opens a popup on screen.
        /// </summary>
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false) => CurrentInquiry = data;

        public static void ShowTextInquiry(TextInquiryData textData, bool pauseGameActiveState = false) => CurrentInquiry = textData;

        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false) => CurrentInquiry = data;

        public static void HideInquiry() => CurrentInquiry = null;

        /// <summary>
        /// In this stub the message is only added to a list as plain text; the game shows it in the
        /// on-screen message log.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => Messages.Add(message.Information);

        public static void AddQuickInformation(TextObject message, int extraTimeInMs = 0, BasicCharacterObject announcerCharacter = null, string soundEventPath = "") => QuickInformation.Add(message.ToString());

        public static void AddHintInformation(string hintText) => Hint = hintText;

        public static void HideInformations() => Hint = null;

        /// <summary>The player presses one of the plain inquiry's buttons; the inquiry closes first.</summary>
        public static void Answer(bool affirmative)
        {
            var data = (InquiryData)CurrentInquiry;
            HideInquiry();
            (affirmative ? data.AffirmativeAction : data.NegativeAction)?.Invoke();
        }

        /// <summary>The player types a text and confirms; the inquiry closes first.</summary>
        public static void AnswerText(string text)
        {
            var data = (TextInquiryData)CurrentInquiry;
            HideInquiry();
            data.AffirmativeAction?.Invoke(text);
        }

        /// <summary>The player confirms a selection; closing the inquiry is left to the callback.</summary>
        public static void AnswerMultiSelection(List<InquiryElement> selected) => ((MultiSelectionInquiryData)CurrentInquiry).AffirmativeAction(selected);

        internal static void Clear()
        {
            CurrentInquiry = null;
            Hint = null;
            Messages.Clear();
            QuickInformation.Clear();
        }
    }

    /// <summary>The game's texts by id; an id with no text gives itself back.</summary>
    public static class GameTexts
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        public static TextObject FindText(string id, string variation = null)
        {
            var key = variation == null ? id : id + "." + variation;
            return new TextObject(texts.TryGetValue(key, out var text) ? text : key);
        }

        internal static void SetText(string id, string text) => texts[id] = text;
    }

    public class Banner
    {
        private uint _primaryColor;
        private uint _iconColor;

        public Banner(uint primaryColor, uint iconColor, int iconMeshId = -1)
        {
            _primaryColor = primaryColor;
            _iconColor = iconColor;
            IconMeshId = iconMeshId;
        }

        public int IconMeshId { get; }

        public static Banner CreateOneColoredBannerWithOneIcon(uint backgroundColor, uint iconColor, int iconMeshId) => new Banner(backgroundColor, iconColor, iconMeshId);

        public uint GetPrimaryColor() => _primaryColor;

        public uint GetFirstIconColor() => _iconColor;
    }

    public enum FormationClass
    {
        Infantry = 0,
        Ranged = 1,
        Cavalry = 2,
        HorseArcher = 3
    }

    public class SkillObject : MBObjectBase
    {
        public SkillObject(string stringId)
        {
            StringId = stringId;
        }
    }

    public static class DefaultSkills
    {
        public static SkillObject OneHanded { get; } = new SkillObject("OneHanded");
        public static SkillObject TwoHanded { get; } = new SkillObject("TwoHanded");
        public static SkillObject Polearm { get; } = new SkillObject("Polearm");
        public static SkillObject Bow { get; } = new SkillObject("Bow");
        public static SkillObject Crossbow { get; } = new SkillObject("Crossbow");
        public static SkillObject Throwing { get; } = new SkillObject("Throwing");
        public static SkillObject Riding { get; } = new SkillObject("Riding");
        public static SkillObject Athletics { get; } = new SkillObject("Athletics");

        public static SkillObject[] All { get; } = { OneHanded, TwoHanded, Polearm, Bow, Crossbow, Throwing, Riding, Athletics };
    }

    public class CharacterSkills
    {
        private readonly Dictionary<SkillObject, int> _values = new Dictionary<SkillObject, int>();

        public int GetPropertyValue(SkillObject skill) => _values.TryGetValue(skill, out var value) ? value : 0;

        public void SetPropertyValue(SkillObject skill, int value) => _values[skill] = value;
    }

    public class MBCharacterSkills : MBObjectBase
    {
        public CharacterSkills Skills { get; } = new CharacterSkills();
    }

    public enum WeaponClass
    {
        Undefined,
        OneHandedSword,
        TwoHandedSword,
        TwoHandedPolearm,
        Arrow,
        Bolt,
        Bow,
        Crossbow,
        Javelin,
        SmallShield
    }

    public enum DamageTypes
    {
        Invalid = -1,
        Cut,
        Pierce
    }

    public class ItemModifier : MBObjectBase
    {
    }

    public class WeaponComponentData
    {
        public WeaponClass WeaponClass { get; set; }
        public int WeaponTier { get; set; }
        public DamageTypes SwingDamageType { get; set; } = DamageTypes.Invalid;
        public DamageTypes ThrustDamageType { get; set; } = DamageTypes.Invalid;
        public int SwingSpeed { get; set; }
        public int SwingDamage { get; set; }
        public int ThrustSpeed { get; set; }
        public int ThrustDamage { get; set; }
        public int WeaponLength { get; set; }
        public int MissileDamage { get; set; }
        public int MissileSpeed { get; set; }
        public int Accuracy { get; set; }
        public short MaxDataValue { get; set; }

        public bool IsAmmo => WeaponClass == WeaponClass.Arrow || WeaponClass == WeaponClass.Bolt;

        /// <summary>
        /// Both methods ignore the modifier here and return MaxDataValue; in the game an
        /// ItemModifier can change the stack count and hit points.
        /// </summary>
        public short GetModifiedStackCount(ItemModifier itemModifier) => MaxDataValue;

        public short GetModifiedMaximumHitPoints(ItemModifier itemModifier) => MaxDataValue;

        public static ItemObject.ItemTypeEnum GetItemTypeFromWeaponClass(WeaponClass weaponClass)
        {
            switch (weaponClass)
            {
                case WeaponClass.OneHandedSword: return ItemObject.ItemTypeEnum.OneHandedWeapon;
                case WeaponClass.TwoHandedSword: return ItemObject.ItemTypeEnum.TwoHandedWeapon;
                case WeaponClass.TwoHandedPolearm: return ItemObject.ItemTypeEnum.Polearm;
                case WeaponClass.Arrow: return ItemObject.ItemTypeEnum.Arrows;
                case WeaponClass.Bolt: return ItemObject.ItemTypeEnum.Bolts;
                case WeaponClass.Bow: return ItemObject.ItemTypeEnum.Bow;
                case WeaponClass.Crossbow: return ItemObject.ItemTypeEnum.Crossbow;
                case WeaponClass.Javelin: return ItemObject.ItemTypeEnum.Thrown;
                case WeaponClass.SmallShield: return ItemObject.ItemTypeEnum.Shield;
                default: return ItemObject.ItemTypeEnum.Invalid;
            }
        }
    }

    public class WeaponComponent
    {
        public List<WeaponComponentData> Weapons { get; } = new List<WeaponComponentData>();
    }

    public class ArmorComponent
    {
        public int HeadArmor { get; set; }
        public int BodyArmor { get; set; }
        public int ArmArmor { get; set; }
        public int LegArmor { get; set; }
    }

    public class HorseComponent
    {
        public bool IsMount { get; set; } = true;
        public int ChargeDamage { get; set; }
        public int Speed { get; set; }
        public int Maneuver { get; set; }
        public int HitPoints { get; set; }
    }

    public class ItemCategory : MBObjectBase
    {
        public TextObject Name { get; set; }

        public TextObject GetName() => Name;
    }

    public class ItemObject : MBObjectBase
    {
        public enum ItemTypeEnum
        {
            Invalid,
            Horse,
            OneHandedWeapon,
            TwoHandedWeapon,
            Polearm,
            Arrows,
            Bolts,
            Shield,
            Bow,
            Crossbow,
            Thrown,
            Goods,
            HeadArmor,
            BodyArmor,
            LegArmor,
            HandArmor,
            Pistol,
            Musket,
            Bullets,
            Cape,
            HorseHarness
        }

        public TextObject Name { get; set; }
        public ItemTypeEnum Type { get; set; }
        public ItemTypeEnum ItemType => Type;
        public float Weight { get; set; }
        public int Tier { get; set; }
        public bool IsCraftedByPlayer { get; set; }
        public ItemCategory ItemCategory { get; set; }
        public ArmorComponent ArmorComponent { get; set; }
        public WeaponComponent WeaponComponent { get; set; }
        public HorseComponent HorseComponent { get; set; }

        public bool HasArmorComponent => ArmorComponent != null;

        public bool HasHorseComponent => HorseComponent != null;

        public List<WeaponComponentData> Weapons => WeaponComponent?.Weapons ?? new List<WeaponComponentData>();
    }

    public static class DefaultItems
    {
        public static ItemObject Grain => MBObjectManager.Instance.GetObject<ItemObject>("grain");

        public static ItemObject Meat => MBObjectManager.Instance.GetObject<ItemObject>("meat");
    }

    public enum EquipmentIndex
    {
        None = -1,
        WeaponItemBeginSlot = 0,
        Weapon0 = 0,
        Weapon1 = 1,
        Weapon2 = 2,
        Weapon3 = 3,
        ExtraWeaponSlot = 4,
        Head = 5,
        Body = 6,
        Leg = 7,
        Gloves = 8,
        Cape = 9,
        Horse = 10,
        HorseHarness = 11
    }

    public struct EquipmentElement
    {
        /// <summary>
        /// In this stub the itemModifier and cosmeticItem arguments are dropped, while the game's
        /// EquipmentElement keeps the modifier as its ItemModifier property.
        /// </summary>
        public EquipmentElement(ItemObject item, ItemModifier itemModifier = null, ItemObject cosmeticItem = null)
        {
            Item = item;
        }

        public ItemObject Item { get; }
    }

    public class Equipment
    {
        private static readonly EquipmentIndex[] HumanArmorSlots = { EquipmentIndex.Head, EquipmentIndex.Body, EquipmentIndex.Leg, EquipmentIndex.Gloves, EquipmentIndex.Cape };

        private readonly EquipmentElement[] _items = new EquipmentElement[12];

        public Equipment(bool isCivilian = false)
        {
            IsCivilian = isCivilian;
        }

        public bool IsCivilian { get; }

        public EquipmentElement this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public EquipmentElement this[EquipmentIndex index]
        {
            get => _items[(int)index];
            set => _items[(int)index] = value;
        }

        public EquipmentElement GetEquipmentFromSlot(EquipmentIndex slot) => this[slot];

        public void FillFrom(Equipment equipment) => Array.Copy(equipment._items, _items, _items.Length);

        public float GetHeadArmorSum() => ArmorSum(a => a.HeadArmor, HumanArmorSlots);

        public float GetHumanBodyArmorSum() => ArmorSum(a => a.BodyArmor, HumanArmorSlots);

        public float GetLegArmorSum() => ArmorSum(a => a.LegArmor, HumanArmorSlots);

        public float GetArmArmorSum() => ArmorSum(a => a.ArmArmor, HumanArmorSlots);

        public float GetHorseArmorSum() => ArmorSum(a => a.BodyArmor, EquipmentIndex.HorseHarness);

        private float ArmorSum(Func<ArmorComponent, int> armor, params EquipmentIndex[] slots) =>
            slots.Select(slot => this[slot].Item?.ArmorComponent).Where(a => a != null).Sum(armor);
    }

    public class MBEquipmentRoster
    {
        private List<Equipment> _equipments = new List<Equipment>();

        public List<Equipment> AllEquipments => _equipments;
    }

    public abstract class BasicCharacterObject : MBObjectBase
    {
        private MBEquipmentRoster _equipmentRoster = new MBEquipmentRoster();
        private List<Equipment> _allEquipments = new List<Equipment>();

        public TextObject Name { get; set; }

        public int Level { get; set; }

        public bool IsFemale { get; set; }

        public int DefaultFormationGroup { get; set; }

        public List<Equipment> AllEquipments => _allEquipments;

        /// <summary>The first battle set.</summary>
        public Equipment Equipment => _allEquipments.FirstOrDefault(e => !e.IsCivilian);

        /// <summary>Takes the equipment sets from the given character's roster.</summary>
        public void InitializeEquipmentsOnLoad(BasicCharacterObject character)
        {
            _allEquipments = character._equipmentRoster.AllEquipments.ToList();
        }

        internal void SetEquipments(IEnumerable<Equipment> equipments)
        {
            _equipmentRoster = new MBEquipmentRoster();
            _equipmentRoster.AllEquipments.AddRange(equipments);
            InitializeEquipmentsOnLoad(this);
        }
    }
}
