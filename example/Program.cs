// Does the game's part against the stand-in in stubs/TaleWorlds (not the game): fills a small world,
// loads the module as SubModule.xml names it, runs one field battle that the player wins and prints
// the main party's roster. Settings come from the config.json beside SpecialLoot.dll.
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

// Two Tier5 items, a crafted Tier6 item and a cheap Tier2 coat are registered in the global object
// manager before any mission starts. ItemObject.All, read at the end, lists exactly these four.
var items = new[]
{
    ("noble_sword", "Noble Sword", 60000, ItemObject.ItemTiers.Tier5, false),
    ("lordly_helmet", "Lordly Helmet", 45000, ItemObject.ItemTiers.Tier5, false),
    ("smithed_blade", "Smithed Blade", 90000, ItemObject.ItemTiers.Tier6, true),
    ("padded_coat", "Padded Coat", 800, ItemObject.ItemTiers.Tier2, false),
};
foreach (var (id, name, value, tier, crafted) in items)
{
    MBObjectManager.Instance.RegisterObject(new ItemObject { StringId = id, Name = new TextObject(name), Value = value, Tier = tier, IsCraftedByPlayer = crafted });
}

// Roguery 60 with 100 strength against 300 matches the tests' setup, where the shipped config
// gives a 12% special loot chance.
var leader = new Hero();
leader.SetSkillValue(DefaultSkills.Roguery, 60);
// The player is the attacker, so the player's party is the 100-strength one.
var mapEvent = new MapEvent { PlayerSide = BattleSideEnum.Attacker };
mapEvent.AttackerSide.Parties.Add(new PartyBase { TotalStrength = 100 });
mapEvent.DefenderSide.Parties.Add(new PartyBase { TotalStrength = 300 });
MobileParty.MainParty = new MobileParty { LeaderHero = leader, MapEvent = mapEvent };

string folder = AppContext.BaseDirectory;
// Only the first SubModule entry is read; its DLLName and SubModuleClassType values choose the
// assembly file and the type to create.
XElement subModule = XDocument.Load(Path.Combine(folder, "SubModule.xml")).Root.Element("SubModules").Element("SubModule");
Assembly dll = Assembly.LoadFrom(Path.Combine(folder, subModule.Element("DLLName").Attribute("value").Value));
var module = (MBSubModuleBase)Activator.CreateInstance(dll.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value));
// OnSubModuleLoad is protected, so it is looked up with NonPublic binding on the base type; Invoke
// still runs the module's override.
typeof(MBSubModuleBase).GetMethod("OnSubModuleLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(module, null);

var mission = new Mission { SceneName = "battle_terrain_a", Mode = MissionMode.Battle };
Mission.Current = mission;
module.OnMissionBehaviourInitialize(mission);
// Every behaviour gets AfterStart before any of them receives the victory result.
mission.MissionBehaviours.ForEach(behaviour => behaviour.AfterStart());
mission.MissionBehaviours.ForEach(behaviour => behaviour.OnMissionResultReady(new MissionResult { PlayerVictory = true }));

Console.WriteLine("Main party roster:");
// Only registered items are checked, and those the party holds none of are skipped.
foreach (ItemObject item in ItemObject.All)
{
    int count = MobileParty.MainParty.ItemRoster.GetItemNumber(item);
    if (count > 0) Console.WriteLine($"  {count} x {item.Name}");
}
