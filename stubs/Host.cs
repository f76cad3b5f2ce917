// Stand-in for the host game's API: the module base class and the host's part (loading modules, starting games, ticks, days, save and load).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine.Screens;
using TaleWorlds.InputSystem;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }

        protected internal virtual void OnApplicationTick(float dt)
        {
        }
    }

    /// <summary>What the game does around its modules, for the example and the tests to drive.</summary>
    public static class GameHost
    {
        private static readonly List<string> moduleFolders = new List<string>();
        private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(GameHost).Assembly };
        private static readonly List<MBSubModuleBase> subModules = new List<MBSubModuleBase>();
        private static readonly List<string> npcCharacterFiles = new List<string>();

        public static IReadOnlyList<string> ModuleFolders => moduleFolders;

        public static IReadOnlyList<Assembly> Assemblies => assemblies;

        public static IReadOnlyList<MBSubModuleBase> SubModules => subModules;

        /// <summary>The starter the current game was started with, and the behaviours added to it.</summary>
        public static CampaignGameStarter GameStarter { get; private set; }

        /// <summary>
        /// Reads the folder's SubModule.xml, loads each submodule's DLL, creates its class and calls
        /// OnSubModuleLoad. A folder is loaded once per process.
        /// </summary>
        public static void LoadModule(string folder)
        {
            folder = Path.GetFullPath(folder);
            if (moduleFolders.Contains(folder))
            {
                return;
            }
            var module = XElement.Load(Path.Combine(folder, "SubModule.xml"));
            moduleFolders.Add(folder);
            foreach (var xmlName in module.Descendants("XmlName").Where(x => (string)x.Attribute("id") == "NPCCharacters"))
            {
                npcCharacterFiles.Add(Path.Combine(folder, "ModuleData", (string)xmlName.Attribute("path") + ".xml"));
            }
            foreach (var node in module.Element("SubModules").Elements("SubModule"))
            {
                var assembly = Assembly.LoadFrom(Path.Combine(folder, Value(node, "DLLName")));
                if (!assemblies.Contains(assembly))
                {
                    assemblies.Add(assembly);
                    foreach (var definerType in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SaveableTypeDefiner)) && !t.IsAbstract))
                    {
                        var definer = (SaveableTypeDefiner)Activator.CreateInstance(definerType);
                        definer.DefineClassTypes();
                        definer.DefineContainerDefinitions();
                    }
                }
                var subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(Value(node, "SubModuleClassType"), true), true);
                subModules.Add(subModule);
                subModule.OnSubModuleLoad();
                // Each submodule gets OnBeforeInitialModuleScreenSetAsRoot right after its own
                // OnSubModuleLoad, before the next submodule is created. In the game, every
                // module's OnSubModuleLoad runs first, and the initial-screen hook comes later for
                // all of them.
                subModule.OnBeforeInitialModuleScreenSetAsRoot();
            }
        }

        private static string Value(XElement node, string name) => (string)node.Element(name).Attribute("value");

        /// <summary>
        /// Starts a game of the given type on the map screen. A campaign gets a fresh small world
        /// with the modules' characters, then each behaviour's RegisterEvents, the save's data
        /// (when loading) and OnSessionLaunched.
        /// </summary>
        public static Game StartGame(GameType gameType, SaveData save = null)
        {
            CampaignEvents.Clear();
            InformationManager.Clear();
            Input.Reset();
            Settlement.CurrentSettlement = null;
            MBObjectManager.Instance = new MBObjectManager();
            Game.Current = new Game(gameType, MBObjectManager.Instance);
            Campaign.Current = gameType as Campaign;
            ScreenManager.Reset(new MapScreen());
            if (Campaign.Current != null)
            {
                SmallWorld.Build(Campaign.Current);
                npcCharacterFiles.ForEach(LoadNpcCharacters);
            }
            GameStarter = new CampaignGameStarter();
            foreach (var subModule in subModules)
            {
                subModule.OnGameStart(Game.Current, GameStarter);
            }
            if (Campaign.Current != null)
            {
                GameStarter.CampaignBehaviors.ForEach(b => b.RegisterEvents());
                if (save != null)
                {
                    GameStarter.CampaignBehaviors.ForEach(b => b.SyncData(new DataStore(save, false)));
                }
                CampaignEvents.OnSessionLaunchedEvent.Invoke(GameStarter);
            }
            return Game.Current;
        }

        public static Campaign StartCampaign(SaveData save = null) => (Campaign)StartGame(new Campaign(), save).GameType;

        /// <summary>One application tick: each module's, then the top screen's frame.</summary>
        public static void Tick(float dt = 0.016f)
        {
            subModules.ForEach(s => s.OnApplicationTick(dt));
            ScreenManager.TopScreen?.OnFrameTick(dt);
            Input.ClearReleased();
        }

        public static void PassDay()
        {
            Campaign.Current.Days++;
            CampaignEvents.DailyTickEvent.Invoke();
        }

        /// <summary>Keeps what each behaviour's SyncData hands over.</summary>
        public static SaveData Save()
        {
            var save = new SaveData();
            GameStarter.CampaignBehaviors.ForEach(b => b.SyncData(new DataStore(save, true)));
            return save;
        }

        private static void LoadNpcCharacters(string path)
        {
            string Id(XAttribute reference) => ((string)reference)?.Split('.').Last();
            foreach (var node in XElement.Load(path).Elements("NPCCharacter"))
            {
                var character = new CharacterObject
                {
                    StringId = (string)node.Attribute("id"),
                    Name = new TextObject((string)node.Attribute("name")),
                    Level = (int?)node.Attribute("level") ?? 1,
                    IsFemale = (bool?)node.Attribute("is_female") ?? false,
                    Culture = MBObjectManager.Instance.GetObject<CultureObject>(Id(node.Attribute("culture")))
                };
                foreach (var skill in node.Element("skills")?.Elements("skill") ?? Enumerable.Empty<XElement>())
                {
                    character.SetSkillValue(DefaultSkills.All.Single(s => s.StringId == (string)skill.Attribute("id")), (int)skill.Attribute("value"));
                }
                character.SetEquipments((node.Element("Equipments")?.Elements("EquipmentRoster") ?? Enumerable.Empty<XElement>()).Select(roster =>
                {
                    var equipment = new Equipment((bool?)roster.Attribute("civilian") ?? false);
                    foreach (var element in roster.Elements("equipment"))
                    {
                        var slot = ((string)element.Attribute("slot")).Replace("Item", "Weapon");
                        equipment[(EquipmentIndex)Enum.Parse(typeof(EquipmentIndex), slot)] = new EquipmentElement(MBObjectManager.Instance.GetObject<ItemObject>(Id(element.Attribute("id"))));
                    }
                    return equipment;
                }));
                MBObjectManager.Instance.RegisterObject(character);
            }
        }
    }

    /// <summary>A save: each key that a behaviour synced, with its value as kept.</summary>
    public class SaveData
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }

    /// <summary>A value of a type that a module's definer registered: its saveable properties by id.</summary>
    public class SavedObject
    {
        public Type Type { get; set; }

        public Dictionary<int, object> Properties { get; } = new Dictionary<int, object>();
    }

    /// <summary>A game object, kept by its id and found again in the loaded game.</summary>
    internal class SavedReference
    {
        public Type Type;
        public string Id;
    }

    internal class SavedEquipment
    {
        public bool IsCivilian;
        public string[] ItemIds;
    }

    internal class DataStore : IDataStore
    {
        private readonly SaveData _save;
        private readonly bool _isSaving;

        public DataStore(SaveData save, bool isSaving)
        {
            _save = save;
            _isSaving = isSaving;
        }

        public bool SyncData<T>(string key, ref T data)
        {
            if (_isSaving)
            {
                _save.Values[key] = Write(data);
                return true;
            }
            if (!_save.Values.TryGetValue(key, out var value))
            {
                return false;
            }
            data = (T)Read(value);
            return true;
        }

        private static IEnumerable<PropertyInfo> SaveableProperties(Type type) =>
            type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.GetCustomAttribute<SaveablePropertyAttribute>() != null);

        private static object Write(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case MBObjectBase obj:
                    return new SavedReference { Type = obj.GetType(), Id = obj.StringId };
                case Equipment equipment:
                    return new SavedEquipment { IsCivilian = equipment.IsCivilian, ItemIds = Enumerable.Range(0, 12).Select(i => equipment[i].Item?.StringId).ToArray() };
            }
            if (!SaveableTypeDefiner.IsDefined(value.GetType()))
            {
                // Any other value, a list or dictionary included, is kept as the same object
                // rather than written out, so later changes to it show in the save, and game
                // objects inside it are not turned into references. The game's save system writes
                // the data out at save time.
                return value;
            }
            var saved = new SavedObject { Type = value.GetType() };
            foreach (var property in SaveableProperties(value.GetType()))
            {
                saved.Properties[property.GetCustomAttribute<SaveablePropertyAttribute>().LocalSaveId] = Write(property.GetValue(value));
            }
            return saved;
        }

        private static object Read(object value)
        {
            switch (value)
            {
                case SavedReference reference:
                    return Game.Current.ObjectManager.GetObject(reference.Type, reference.Id);
                case SavedEquipment saved:
                    var equipment = new Equipment(saved.IsCivilian);
                    for (var i = 0; i < saved.ItemIds.Length; i++)
                    {
                        equipment[i] = new EquipmentElement(saved.ItemIds[i] == null ? null : Game.Current.ObjectManager.GetObject<ItemObject>(saved.ItemIds[i]));
                    }
                    return equipment;
                case SavedObject savedObject:
                    var obj = FormatterServices.GetUninitializedObject(savedObject.Type);
                    foreach (var property in SaveableProperties(savedObject.Type))
                    {
                        if (savedObject.Properties.TryGetValue(property.GetCustomAttribute<SaveablePropertyAttribute>().LocalSaveId, out var propertyValue))
                        {
                            property.SetValue(obj, Read(propertyValue));
                        }
                    }
                    return obj;
                default:
                    return value;
            }
        }
    }
}
