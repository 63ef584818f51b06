using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using Xunit;

// The tests share config.json, SubModule.Config and the logic's static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpecialLoot.Tests
{
    public class SpecialLootTests : IDisposable
    {
        static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");
        readonly SubModule _module = new SubModule();
        readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// The real console writer is kept here so Dispose can put it back after the constructor
        /// redirects output.
        /// </summary>
        readonly TextWriter _console = Console.Out;

        public SpecialLootTests()
        {
            // Load runs first in every test, so edits to SubModule.Config made by an earlier test
            // are replaced by the file's values.
            Load();
            // SpecialLootLogic reads the pool flags and the log flag once per process: both pools and
            // the log are on for the whole run; the other keys are varied through SubModule.Config.
            SubModule.Config.CustomItemPool = true;
            // A class constructor runs at most once, so this only takes effect in the first test;
            // there it sees CustomItemPool already set to true.
            RuntimeHelpers.RunClassConstructor(typeof(SpecialLootLogic).TypeHandle);

            // A new manager per test means ItemObject.All and the loot pool only see items the
            // current test registers.
            MBObjectManager.Instance = new MBObjectManager();
            var leader = new Hero();
            leader.SetSkillValue(DefaultSkills.Roguery, 60);
            MobileParty.MainParty = new MobileParty { LeaderHero = leader };
            Meet(BattleSideEnum.Attacker);
            // Output is captured only from here on, so anything printed during setup cannot break
            // the log assertions.
            Console.SetOut(_log);
        }

        public void Dispose() => Console.SetOut(_console);

        void Load() => typeof(MBSubModuleBase).GetMethod("OnSubModuleLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_module, null);

        /// <summary>
        /// The player's party is always 100 strong and the enemy 300, whichever side the player
        /// takes.
        /// </summary>
        static void Meet(BattleSideEnum playerSide)
        {
            var mapEvent = new MapEvent { PlayerSide = playerSide };
            bool attacker = playerSide == BattleSideEnum.Attacker;
            (attacker ? mapEvent.AttackerSide : mapEvent.DefenderSide).Parties.Add(new PartyBase { TotalStrength = 100 });
            (attacker ? mapEvent.DefenderSide : mapEvent.AttackerSide).Parties.Add(new PartyBase { TotalStrength = 300 });
            MobileParty.MainParty.MapEvent = mapEvent;
        }

        static ItemObject Item(string id, ItemObject.ItemTiers tier, int value = 1000, bool crafted = false)
        {
            // The name is the id, so loot messages show the id, as in "You've get a special loot:
            // tier5".
            var item = new ItemObject { StringId = id, Name = new TextObject(id), Tier = tier, Value = value, IsCraftedByPlayer = crafted };
            MBObjectManager.Instance.RegisterObject(item);
            return item;
        }

        /// <summary>
        /// The cast returns the logic's own list, so assertions see whatever the most recent battle
        /// left in it.
        /// </summary>
        static List<ItemObject> Pool() => (List<ItemObject>)typeof(SpecialLootLogic).GetField("_finalItemPool", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        static int Count(ItemObject item) => MobileParty.MainParty.ItemRoster.GetItemNumber(item);

        /// <summary>
        /// Mission.Current is set before the module adds its behaviours; every behaviour gets
        /// AfterStart before any gets the result.
        /// </summary>
        Mission Battle(bool victory = true, string scene = "battle_terrain_a", MissionMode mode = MissionMode.Battle)
        {
            var mission = new Mission { SceneName = scene, Mode = mode };
            Mission.Current = mission;
            _module.OnMissionBehaviourInitialize(mission);
            mission.MissionBehaviours.ForEach(x => x.AfterStart());
            mission.MissionBehaviours.ForEach(x => x.OnMissionResultReady(new MissionResult { PlayerVictory = victory }));
            return mission;
        }

        [Fact]
        public void LoadSettings_ReadsConfigBesideTheDll()
        {
            string shipped = File.ReadAllText(ConfigPath);
            try
            {
                // Every key is written with a value that differs from the defaults checked below.
                File.WriteAllText(ConfigPath, "{\"enableLog\":false,\"skillValuePerPercentage\":7,\"probabilityMultiplier\":3,\"itemPoolCriteria\":\"Value\",\"itemTier\":2,\"itemValue\":900,\"defaultItemPool\":false,\"excludeCraftedItem\":false,\"customItemPool\":true,\"customItemId\":[\"a\",\"b\"]}");
                Load();
                Config config = SubModule.Config;
                Assert.Equal((false, 7, 3, "Value", 2, 900), (config.EnableLog, config.SkillValuePerPercentage, config.ProbabilityMultiplier, config.ItemPoolCriteria, config.ItemTier, config.ItemValue));
                Assert.Equal((false, false, true), (config.DefaultItemPool, config.ExcludeCraftedItem, config.CustomItemPool));
                Assert.Equal(new[] { "a", "b" }, config.CustomItemId);

                File.WriteAllText(ConfigPath, "{\"enableLog\": tru");
                // The loader's exception reaches the test wrapped in TargetInvocationException
                // because OnSubModuleLoad is called through reflection.
                var error = Assert.Throws<TargetInvocationException>(Load);
                Assert.Equal("Config Encounter Errors.", error.InnerException.Message);
            }
            finally
            {
                // The shipped file is restored even on failure, since every later test's
                // constructor reloads it.
                File.WriteAllText(ConfigPath, shipped);
            }
        }

        [Fact]
        public void AttachToMissions_AddsTheLogicToEveryMission()
        {
            var mission = new Mission();
            _module.OnMissionBehaviourInitialize(mission);
            // Only AddMissionBehaviour sets Mission in the stub, so this shows that exactly one
            // logic was added through it.
            Assert.Same(mission, Assert.IsType<SpecialLootLogic>(Assert.Single(mission.MissionBehaviours)).Mission);
        }

        [Fact]
        public void BattleOdds_FromStrengthsAndRoguery()
        {
            Battle();
            // No items are registered, so a victory adds no loot line and exactly these three
            // lines remain.
            Assert.Equal(new[] { "Player Strength: 100", "Enemy Strength: 300", "Special Loot Probability: 12%" }, _log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Theory]
        [InlineData(BattleSideEnum.Defender, true, 2, 12)]
        [InlineData(BattleSideEnum.Attacker, false, 2, 6)]
        [InlineData(BattleSideEnum.Attacker, true, 100, 100)]
        [InlineData(BattleSideEnum.Attacker, true, 0, 1)]
        public void BattleOdds_Branches(BattleSideEnum playerSide, bool hasCounsellor, int multiplier, int expected)
        {
            // Swapping sides keeps 100 against 300, which is why the Defender case expects the
            // same 12% as the attacker default.
            Meet(playerSide);
            if (!hasCounsellor) MobileParty.MainParty.LeaderHero = null;
            SubModule.Config.ProbabilityMultiplier = multiplier;
            // A defeat is used so that only the probability line matters, with no loot roll.
            Battle(victory: false);
            Assert.Contains($"Special Loot Probability: {expected}%", _log.ToString());
        }

        [Fact]
        public void LootPool_TierPoolJoinedWithCustomItems()
        {
            ItemObject tier5 = Item("tier5", ItemObject.ItemTiers.Tier5);
            Item("tier3", ItemObject.ItemTiers.Tier3, 90000);
            ItemObject custom = Item("custom", ItemObject.ItemTiers.Tier1);
            SubModule.Config.CustomItemId = new[] { "custom", "missing" };
            Battle(victory: false);
            // The Tier3 item is left out despite its 90000 value. The unknown id "missing" is
            // skipped, and the custom item follows the tier matches.
            Assert.Equal(new[] { tier5, custom }, Pool());
            Assert.True(custom.IsUniqueItem);
        }

        [Fact]
        public void LootPool_ByValue_LeavesCraftedItemsOutOnlyWhenSet()
        {
            ItemObject dear = Item("dear", ItemObject.ItemTiers.Tier1, 50000);
            ItemObject crafted = Item("crafted", ItemObject.ItemTiers.Tier1, 90000, crafted: true);
            Item("cheap", ItemObject.ItemTiers.Tier5, 49999);
            SubModule.Config.ItemPoolCriteria = "Value";
            Battle(victory: false);
            // With value as the criterion, 50000 gets in and 49999 does not. The crafted item
            // stays out under the shipped exclude setting.
            Assert.Equal(new[] { dear }, Pool());

            SubModule.Config.ExcludeCraftedItem = false;
            Battle(victory: false);
            // The second battle replaces the pool rather than adding to it, so only these two
            // remain.
            Assert.Equal(new[] { dear, crafted }, Pool());
        }

        [Theory]
        [InlineData("town_arena_a", MissionMode.Battle)]
        [InlineData("battle_terrain_a", MissionMode.Conversation)]
        [InlineData("battle_terrain_a", MissionMode.Battle, false)]
        public void ArenaOrNonBattle_LeavesPoolAndProbabilityUnset(string scene, MissionMode mode, bool campaign = true)
        {
            ItemObject tier5 = Item("tier5", ItemObject.ItemTiers.Tier5);
            if (!campaign) MobileParty.MainParty = null;
            Battle(victory: false, scene, mode);
            // The item is new to this test, so leftover pool contents from earlier tests cannot
            // contain it.
            Assert.DoesNotContain(tier5, Pool());
            // Nothing is logged, so neither strengths nor a probability were computed for these
            // missions.
            Assert.Empty(_log.ToString());
        }

        [Fact]
        public void VictoryLoot_GivesOnePoolItemToTheMainParty()
        {
            ItemObject tier5 = Item("tier5", ItemObject.ItemTiers.Tier5);
            // A multiplier of 100 gives a 100% chance (see the Branches theory), so the single
            // pool item is always granted.
            SubModule.Config.ProbabilityMultiplier = 100;
            Battle();
            Assert.Equal(1, Count(tier5));
            Assert.EndsWith("You've get a special loot: tier5" + Environment.NewLine, _log.ToString());
        }

        [Fact]
        public void VictoryLoot_NothingOnDefeatOrFromAnEmptyPool()
        {
            SubModule.Config.ProbabilityMultiplier = 100;
            // With nothing registered the pool is empty, so a certain drop still gives nothing and
            // does not fail.
            Battle();
            Assert.Empty(Pool());

            ItemObject tier5 = Item("tier5", ItemObject.ItemTiers.Tier5);
            // Here the pool holds tier5 but the battle is lost, so no item is added.
            Battle(victory: false);
            Assert.Equal(0, Count(tier5));
        }
    }
}
