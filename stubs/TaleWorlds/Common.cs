// Plain stand-in for the game's TaleWorlds assemblies (not the game): only what src/ calls.
using System.Text.RegularExpressions;

namespace TaleWorlds.Library
{
    public struct Color
    {
        public float Red, Green, Blue, Alpha;

        public Color(float red, float green, float blue, float alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;

        public TextObject(string value)
        {
            _value = value;
        }

        /// <summary>The text without its leading {=id} tag.</summary>
        public override string ToString()
        {
            return Regex.Replace(_value, @"^\{=[^}]*\}", "");
        }
    }
}

namespace TaleWorlds.ObjectSystem
{
    using System.Collections.Generic;
    using System.Linq;

    public class MBObjectBase
    {
        public string StringId { get; set; }
    }

    public class MBObjectManager
    {
        /// <summary>The host sets a new manager to start an empty world.</summary>
        public static MBObjectManager Instance { get; set; } = new MBObjectManager();

        private readonly List<MBObjectBase> _objects = new List<MBObjectBase>();

        public void RegisterObject(MBObjectBase obj)
        {
            _objects.Add(obj);
        }

        public T GetObject<T>(string id) where T : MBObjectBase
        {
            return GetObjects<T>().FirstOrDefault(x => x.StringId == id);
        }

        public IEnumerable<T> GetObjects<T>() where T : MBObjectBase
        {
            return _objects.OfType<T>();
        }
    }
}
