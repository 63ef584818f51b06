/*
 * Loads the mod's settings from a JSON file beside the assembly when the submodule loads, and
 * attaches a new SpecialLootLogic to every mission. Config mirrors the file's camelCase keys.
 * SubModule exposes the parsed result through a static property that SpecialLootLogic reads, so
 * loading must finish before that class is first used.
 */
using System;
using System.IO;
using System.Reflection;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;
using TaleWorlds.Core;
using Newtonsoft.Json;

namespace SpecialLoot
{
    /// <summary>
    /// Shape of config.json, with each property bound to the key named in its JsonProperty
    /// attribute.
    /// </summary>
    class Config
    {
        [JsonProperty("enableLog")]
        public bool EnableLog { get; set; }

        [JsonProperty("skillValuePerPercentage")]
        public int SkillValuePerPercentage { get; set; }

        [JsonProperty("probabilityMultiplier")]
        public int ProbabilityMultiplier { get; set; }

        [JsonProperty("itemPoolCriteria")]
        public string ItemPoolCriteria { get; set; }

        [JsonProperty("itemTier")]
        public int ItemTier { get; set; }

        [JsonProperty("itemValue")]
        public int ItemValue { get; set; }

        [JsonProperty("defaultItemPool")]
        public bool DefaultItemPool { get; set; }

        [JsonProperty("excludeCraftedItem")]
        public bool ExcludeCraftedItem { get; set; }

        [JsonProperty("customItemPool")]
        public bool CustomItemPool { get; set; }

        /// <summary>
        /// Object ids looked up in MBObjectManager and marked unique for the custom pool.
        /// </summary>
        [JsonProperty("customItemId")]
        public string[] CustomItemId { get; set; }

    }
    class SubModule : MBSubModuleBase
    {
        /// <summary>
        /// Resolved next to the running assembly's file, not the game's working directory.
        /// </summary>
        static readonly string ConfigFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.json");

        public static Config Config { get; private set; }

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            LoadConfig();


        }

        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            // Every mission gets a fresh instance, and the logic itself decides whether the
            // mission qualifies.
            mission.AddMissionBehaviour(new SpecialLootLogic());
        }

        private static void LoadConfig()
        {
            // With no file, Config stays null.
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            try
            {
                Config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigFilePath));
            }
            catch
            {
                // Any read or parse failure is replaced by a generic exception, so loading stops
                // with this message rather than going on with defaults.
                throw new Exception("Config Encounter Errors.");
            }

        }
    }
}
