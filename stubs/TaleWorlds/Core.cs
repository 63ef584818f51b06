// Plain stand-in for the game's TaleWorlds assemblies (not the game): only what src/ calls.
using System;
using System.Collections.Generic;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public class InformationMessage
    {
        public string Information { get; }
        public Color Color { get; }

        public InformationMessage(string information) : this(information, new Color(1f, 1f, 1f, 1f)) { }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public static class InformationManager
    {
        /// <summary>The game's message log is standard output here.</summary>
        public static void DisplayMessage(InformationMessage message)
        {
            Console.WriteLine(message.Information);
        }
    }

    public class ItemObject : MBObjectBase
    {
        public enum ItemTiers { Tier1, Tier2, Tier3, Tier4, Tier5, Tier6 }

        public static IEnumerable<ItemObject> All => MBObjectManager.Instance.GetObjects<ItemObject>();

        public TextObject Name { get; set; }
        public int Value { get; set; }
        public ItemTiers Tier { get; set; }
        public bool IsCraftedByPlayer { get; set; }
        public bool IsUniqueItem { get; private set; }
    }

    public enum BattleSideEnum { None, Defender, Attacker }

    public class SkillObject : MBObjectBase { }

    public static class DefaultSkills
    {
        public static SkillObject Roguery { get; } = new SkillObject { StringId = "Roguery" };
    }
}
