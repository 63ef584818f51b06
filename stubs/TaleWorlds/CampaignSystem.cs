// Plain stand-in for the game's TaleWorlds assemblies (not the game): only what src/ calls.
using System.Collections.Generic;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem
{
    public class Hero
    {
        private readonly Dictionary<SkillObject, int> _skills = new Dictionary<SkillObject, int>();

        public int GetSkillValue(SkillObject skill)
        {
            return _skills.TryGetValue(skill, out int value) ? value : 0;
        }

        public void SetSkillValue(SkillObject skill, int value)
        {
            _skills[skill] = value;
        }
    }

    public class MobileParty
    {
        public static MobileParty MainParty { get; set; }

        public Hero LeaderHero { get; set; }
        public ItemRoster ItemRoster { get; } = new ItemRoster();
        public MapEvent MapEvent { get; set; }

        /// <summary>The main party's leader stands in for every skill; null when it has none.</summary>
        public static Hero GetMainPartySkillCounsellor(SkillObject skill)
        {
            return MainParty.LeaderHero;
        }
    }

    public class ItemRoster
    {
        private readonly Dictionary<ItemObject, int> _counts = new Dictionary<ItemObject, int>();

        public void AddToCounts(ItemObject item, int number, bool removeDepleted)
        {
            int count = GetItemNumber(item) + number;
            if (removeDepleted && count <= 0)
            {
                _counts.Remove(item);
            }
            else
            {
                _counts[item] = count;
            }
        }

        public int GetItemNumber(ItemObject item)
        {
            return _counts.TryGetValue(item, out int count) ? count : 0;
        }
    }

    public class MapEvent
    {
        public BattleSideEnum PlayerSide { get; set; }
        public MapEventSide AttackerSide { get; } = new MapEventSide();
        public MapEventSide DefenderSide { get; } = new MapEventSide();
    }

    public class MapEventSide
    {
        public List<PartyBase> Parties { get; } = new List<PartyBase>();
    }

    public class PartyBase
    {
        public float TotalStrength { get; set; }
    }
}
