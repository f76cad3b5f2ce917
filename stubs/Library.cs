// Stand-in for the host game's API: TaleWorlds.Library, TaleWorlds.Localization and TaleWorlds.InputSystem.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x;
        public float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float Distance(Vec2 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (y - other.y) * (y - other.y));
    }

    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vec2 AsVec2 => new Vec2(x, y);
    }

    public enum InputUsageMask
    {
        Invalid = 0,
        Mouse = 1,
        Keyboard = 2,
        All = 3
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class DataSourceProperty : Attribute
    {
    }

    /// <summary>
    /// Here this is a plain List&lt;T&gt;, so adding or removing raises no change notice. The
    /// game's binding list reports each change to the widgets bound to it.
    /// </summary>
    public class MBBindingList<T> : List<T>
    {
    }

    public class BindingListStringItem
    {
        public BindingListStringItem(string value)
        {
            Item = value;
        }

        public string Item { get; set; }
    }

    public abstract class ViewModel
    {
        public virtual void RefreshValues()
        {
        }

        // No widget listens in the stand-in, so a change notice goes nowhere.
        public void OnPropertyChanged(string propertyName)
        {
        }

        public void OnPropertyChangedWithValue(object value, string propertyName)
        {
        }
    }

    public static class Extensions
    {
        private static readonly Random random = new Random();

        public static T GetRandomElement<T>(this List<T> list) => list.Count == 0 ? default : list[random.Next(list.Count)];
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;

        /// <summary>
        /// Attributes are ignored, and ToString returns the text as given, with any {=id} tag or
        /// {NAME} field left in. The game's TextObject resolves both.
        /// </summary>
        public TextObject(string value = "", Dictionary<string, object> attributes = null)
        {
            _value = value ?? "";
        }

        public override string ToString() => _value;
    }
}

namespace TaleWorlds.InputSystem
{
    public enum InputKey
    {
        Invalid = -1,
        Escape = 1,
        LeftShift = 42,
        RightShift = 54
    }

    /// <summary>Keys are held and released by the host; a release lasts until the end of the tick.</summary>
    public static class Input
    {
        private static readonly HashSet<InputKey> down = new HashSet<InputKey>();
        private static readonly HashSet<InputKey> released = new HashSet<InputKey>();

        public static bool IsDown(InputKey key) => down.Contains(key);

        public static bool IsKeyDown(InputKey key) => down.Contains(key);

        public static bool IsKeyReleased(InputKey key) => released.Contains(key);

        public static void SetKeyDown(InputKey key, bool isDown)
        {
            if (isDown)
            {
                down.Add(key);
            }
            else if (down.Remove(key))
            {
                released.Add(key);
            }
        }

        public static void Press(InputKey key)
        {
            released.Add(key);
        }

        internal static void ClearReleased() => released.Clear();

        internal static void Reset()
        {
            down.Clear();
            released.Clear();
        }
    }
}
