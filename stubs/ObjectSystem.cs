// Stand-in for the host game's API: TaleWorlds.ObjectSystem and TaleWorlds.SaveSystem.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        public string StringId { get; set; }
    }

    /// <summary>One per game: every registered object of a type, in the order it was registered.</summary>
    public class MBObjectManager
    {
        private readonly Dictionary<Type, List<MBObjectBase>> _objects = new Dictionary<Type, List<MBObjectBase>>();

        public static MBObjectManager Instance { get; internal set; }

        internal T RegisterObject<T>(T obj) where T : MBObjectBase
        {
            if (!_objects.TryGetValue(typeof(T), out var list))
            {
                _objects[typeof(T)] = list = new List<MBObjectBase>();
            }
            list.RemoveAll(x => x.StringId == obj.StringId);
            list.Add(obj);
            return obj;
        }

        public T CreateObject<T>(string stringId) where T : MBObjectBase, new() => RegisterObject(new T { StringId = stringId });

        public T GetObject<T>(string stringId) where T : MBObjectBase => (T)GetObject(typeof(T), stringId);

        public MBObjectBase GetObject(Type type, string stringId) =>
            _objects.TryGetValue(type, out var list) ? list.FirstOrDefault(x => x.StringId == stringId) : null;

        public List<T> GetObjectTypeList<T>() where T : MBObjectBase =>
            _objects.TryGetValue(typeof(T), out var list) ? list.Cast<T>().ToList() : new List<T>();
    }
}

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SaveablePropertyAttribute : Attribute
    {
        public SaveablePropertyAttribute(int localSaveId)
        {
            LocalSaveId = localSaveId;
        }

        public int LocalSaveId { get; }
    }

    /// <summary>A module's definer: the types it adds get save ids of base id plus local id.</summary>
    public abstract class SaveableTypeDefiner
    {
        internal static readonly Dictionary<Type, int> ClassTypes = new Dictionary<Type, int>();

        private readonly int _saveBaseId;

        protected SaveableTypeDefiner(int saveBaseId)
        {
            _saveBaseId = saveBaseId;
        }

        protected internal virtual void DefineClassTypes()
        {
        }

        protected internal virtual void DefineContainerDefinitions()
        {
        }

        protected void AddClassDefinition(Type type, int saveId)
        {
            ClassTypes[type] = _saveBaseId + saveId;
        }

        public static bool IsDefined(Type type) => ClassTypes.ContainsKey(type);
    }
}
