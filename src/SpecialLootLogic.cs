/*
 * Rolls a chance for one bonus item after a won campaign battle and adds it to the main party's
 * inventory. When a battle or deployment mission starts outside an arena while the main party is
 * in a map event, AfterStart computes a percentage. That percentage comes from the enemy-to-player
 * strength ratio, the Roguery counsellor's skill and a configured multiplier. AfterStart also
 * builds the candidate pool from a tier- or value-filtered default pool and a pool of unique
 * items. On a player victory, OnMissionResultReady rolls against the percentage and picks one item
 * from the pool. Probability and pools are static, so they carry over between missions and are
 * rebuilt for each qualifying battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem;

namespace SpecialLoot
{
    class SpecialLootLogic : MissionLogic
    {
        /// <summary>
        /// Copied from the loaded configuration when the type is first initialized, as are the two
        /// pool switches below.
        /// </summary>
        public static bool _enableLog = SubModule.Config.EnableLog;
        /// <summary>
        /// Percentage chance, kept between 1 and 100 by CalculateProbability.
        /// </summary>
        private static int _probability = 1;
        private static List<ItemObject> _defaultItemPool = new List<ItemObject>();
        private static List<ItemObject> _customItemPool = new List<ItemObject>();
        /// <summary>
        /// Concatenation of the default and custom pools that GetSpecialLoot picks from; rebuilt by
        /// JoinSpecialLootPool.
        /// </summary>
        private static List<ItemObject> _finalItemPool = new List<ItemObject>();
        private static bool _defaultItemPoolEnable = SubModule.Config.DefaultItemPool;
        private static bool _customItemPoolEnable = SubModule.Config.CustomItemPool;
        /// <summary>
        /// Per-instance, since each mission gets its own SpecialLootLogic; it blocks a roll in
        /// missions where this battle's pool and probability were not set.
        /// </summary>
        private bool _isSpecialLootSet;

        public override void AfterStart()
        {
            // The pool and probability are set only for campaign battle or deployment missions;
            // other missions keep the values from the last battle but roll no loot.
            if (!IsInBattle()) return;

            // The strength sums read the main party's MapEvent sides, so the pool is built only
            // while the party is in a map event and the scene is not an arena.
            if (!IsInArena() && MobileParty.MainParty?.MapEvent != null)
            {
                SetSpecialLoot();
                _isSpecialLootSet = true;
            }
        }

        public override void OnMissionResultReady(MissionResult missionResult)
        {
            // Only a player victory in a battle prepared by AfterStart triggers the roll.
            if (missionResult.PlayerVictory && _isSpecialLootSet)
            {
                GetSpecialLoot();
            }
        }

        private static bool IsInArena()
        {
            // Case-sensitive substring test, so any scene whose name contains lowercase "arena"
            // counts.
            if (Mission.Current.SceneName.Contains("arena"))
            {
                return true;
            }

            return false;
        }

        private void SetSpecialLoot()
        {
            CalculateProbability();

            if (_defaultItemPoolEnable)
            {
                SetDefaultSpecialLootPool();
            }

            if (_customItemPoolEnable)
            {
                SetCustomSpecialLootPool();
            }

            // Runs after both pool builders so the final pool reflects this battle's lists.
            JoinSpecialLootPool();
        }

        private void GetSpecialLoot()
        {
            Random rand = new Random();
            // Next(1, 101) yields 1 to 100 inclusive, so a probability of 16 succeeds on rolls 1
            // through 16, exactly 16 percent.
            int roll = rand.Next(1, 101);

            if (roll <= _probability)
            {
                // An empty pool, for example with both pools disabled or no item matching the
                // filters, gives nothing even on a winning roll.
                if (_finalItemPool.Count == 0)
                {
                    return;
                }

                // A uniform pick by index; an item listed in both pools occupies two slots and is
                // twice as likely.
                int pickIndex = rand.Next(_finalItemPool.Count);

                ItemObject pickItem = _finalItemPool[pickIndex];

                TextObject specialLootText = new TextObject("{=special_loot_get_item}You've get a special loot: " + pickItem.Name?.ToString());

                if (_enableLog)
                {
                    InformationManager.DisplayMessage(new InformationMessage(specialLootText.ToString(), new Color(1.00f, 0.00f, 0.00f, 1.00f)));
                }
                // One copy of the chosen item goes into the main party's roster whether or not the
                // message was shown.
                MobileParty.MainParty.ItemRoster.AddToCounts(pickItem, 1, true);

            }
        }
        private void CalculateProbability()
        {
            float playerTotalStrength = SelfTotalStrength();
            float enemyTotalStrength = EnemyTotalStrength();
            int skillValue = GetPartyRoguerySkill() / SubModule.Config.SkillValuePerPercentage;
            int multiplier = SubModule.Config.ProbabilityMultiplier;
            TextObject playerStrengthLog = new TextObject($"{{=special_loot_player_strength}}Player Strength: {playerTotalStrength}");
            TextObject enemyStrengthLog = new TextObject($"{{=special_loot_enemy_strength}}Enemy Strength: {enemyTotalStrength}");

            // Example: enemy 300 and player 100 give a ratio term of 3; Roguery 150 with 30 per
            // percent gives 5; with multiplier 2 the result is (3 + 5) * 2 = 16.
            _probability = (GetStrengthDifferenceProbability(enemyTotalStrength, playerTotalStrength) + skillValue) * multiplier;

            // Clamped so the roll in GetSpecialLoot always has at least a 1 percent chance and
            // never more than certainty.
            if (_probability > 100)
            {
                _probability = 100;
            }
            else if (_probability < 1)
            {
                _probability = 1;
            }

            TextObject probabilityLog = new TextObject($"{{=special_loot_probability}}Special Loot Probability: {_probability}%");

            if (_enableLog)
            {
                InformationManager.DisplayMessage(new InformationMessage(playerStrengthLog.ToString()));
                InformationManager.DisplayMessage(new InformationMessage(enemyStrengthLog.ToString()));
                InformationManager.DisplayMessage(new InformationMessage(probabilityLog.ToString()));
            }
        }

        private int GetStrengthDifferenceProbability(float enemy, float player)
        {
            // The cast truncates toward zero, so an enemy weaker than the player (ratio below 1)
            // adds 0, and a ratio of 2.9 adds 2.
            float strengthRatio = enemy / player;
            int result = 1;
            if (strengthRatio >= 100)
            {
                result = 100;
            }

            else { result = (int)strengthRatio; }
            return result;
        }

        private int GetPartyRoguerySkill()
        {
            // With no counsellor for Roguery, the skill term is 0.
            Hero counsellor = MobileParty.GetMainPartySkillCounsellor(DefaultSkills.Roguery);
            int value = 0;
            if (counsellor != null)
            {
                value = counsellor.GetSkillValue(DefaultSkills.Roguery);
            }

            return value;
        }

        private float EnemyTotalStrength()
        {
            float enemyTotalStrength = 0f;
            MobileParty mobileParty = MobileParty.MainParty;

            // If the player side is neither attacker nor defender, the sum stays 0.
            if (mobileParty.MapEvent.PlayerSide == BattleSideEnum.Attacker)
            {
                MapEventSide mapEventSide = mobileParty.MapEvent.DefenderSide;

                foreach (PartyBase partyBase in mapEventSide.Parties)
                {
                    enemyTotalStrength += partyBase.TotalStrength;
                }
            }
            else if (mobileParty.MapEvent.PlayerSide == BattleSideEnum.Defender)
            {
                MapEventSide mapEventSide = mobileParty.MapEvent.AttackerSide;

                foreach (PartyBase partyBase in mapEventSide.Parties)
                {
                    enemyTotalStrength += partyBase.TotalStrength;
                }
            }

            return enemyTotalStrength;
        }

        private float SelfTotalStrength()
        {
            float playerTotalStrength = 0f;
            MobileParty mobileParty = MobileParty.MainParty;

            // Mirror of EnemyTotalStrength, summing TotalStrength over the parties on the player's
            // own side.
            if (mobileParty.MapEvent.PlayerSide == BattleSideEnum.Attacker)
            {
                MapEventSide mapEventSide = mobileParty.MapEvent.AttackerSide;

                foreach (PartyBase partyBase in mapEventSide.Parties)
                {
                    playerTotalStrength += partyBase.TotalStrength;
                }
            }
            else if (mobileParty.MapEvent.PlayerSide == BattleSideEnum.Defender)
            {
                MapEventSide mapEventSide = mobileParty.MapEvent.DefenderSide;

                foreach (PartyBase partyBase in mapEventSide.Parties)
                {
                    playerTotalStrength += partyBase.TotalStrength;
                }
            }

            return playerTotalStrength;
        }

        private void SetDefaultSpecialLootPool()
        {
            var itemPoolCriteria = SubModule.Config.ItemPoolCriteria;
            int itemTier = SubModule.Config.ItemTier;
            int itemValue = SubModule.Config.ItemValue;

            // Any criteria other than exactly "Value" falls through to tier filtering.
            switch (itemPoolCriteria)
            {
                case "Value":
                    if (SubModule.Config.ExcludeCraftedItem)
                    {
                        // Keeps every item at or above the configured value, leaving out items the
                        // player crafted.
                        _defaultItemPool = ItemObject.All.Where(x => x.Value >= itemValue && !x.IsCraftedByPlayer).ToList();
                    }
                    else
                    {
                        _defaultItemPool = ItemObject.All.Where(x => x.Value >= itemValue).ToList();
                    }
                    break;
                default:
                    // Keeps only items of exactly one tier; GetItemTier maps the configured
                    // number.
                    _defaultItemPool = ItemObject.All.Where(x => x.Tier == GetItemTier(itemTier)).ToList();
                    break;
            }
        }

        private void SetCustomItemAsUnique()
        {
            var customItemIds = SubModule.Config.CustomItemId;
            foreach (string id in customItemIds)
            {
                // Ids not registered with the object manager yield null and are skipped.
                var item = MBObjectManager.Instance.GetObject<ItemObject>(id);

                if (item != null)
                {
                    // Sets the flag through reflection on the shared ItemObject, so the item stays
                    // marked unique for the rest of the session.
                    PropertyInfo property = GetInstanceProperty(item, "IsUniqueItem");
                    property.SetValue(item, true);
                }

            }
        }

        private void SetCustomSpecialLootPool()
        {
            SetCustomItemAsUnique();
            // Takes every item flagged unique, so the pool holds the configured ids plus any item
            // already unique.
            _customItemPool = ItemObject.All.Where(x => x.IsUniqueItem).ToList();
        }

        private void JoinSpecialLootPool()
        {
            // Cleared first because the list is static and would otherwise keep items from earlier
            // battles.
            _finalItemPool.Clear();

            if (_defaultItemPool.Count > 0)
            {
                _finalItemPool.AddRange(_defaultItemPool);
            }

            if (_customItemPool.Count > 0)
            {
                _finalItemPool.AddRange(_customItemPool);
            }
        }

        private ItemObject.ItemTiers GetItemTier(int tier)
        {
            switch (tier)
            {
                case 1:
                    return ItemObject.ItemTiers.Tier1;
                case 2:
                    return ItemObject.ItemTiers.Tier2;
                case 3:
                    return ItemObject.ItemTiers.Tier3;
                case 4:
                    return ItemObject.ItemTiers.Tier4;
                case 5:
                    return ItemObject.ItemTiers.Tier5;
                // Values 1 to 5 map to the matching tier; anything else, including 0, negatives or
                // 6 and above, maps to Tier6.
                default:
                    return ItemObject.ItemTiers.Tier6;
            }
        }

        static PropertyInfo GetInstanceProperty<T>(T instance, string propertyName)
        {
            // NonPublic and Static widen the lookup beyond public instance properties; the type
            // searched is the compile-time T, here ItemObject.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            return typeof(T).GetProperty(propertyName, flags);
        }

        public bool IsInBattle()
        {
            // Any mode other than battle or deployment makes AfterStart return early.
            return Mission.Mode == MissionMode.Battle || Mission.Mode == MissionMode.Deployment;
        }

    }
}
