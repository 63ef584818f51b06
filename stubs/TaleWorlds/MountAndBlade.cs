// Plain stand-in for the game's TaleWorlds assemblies (not the game): only what src/ calls.
using System.Collections.Generic;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }

        public virtual void OnMissionBehaviourInitialize(Mission mission) { }
    }

    public enum MissionMode { Conversation, Battle, Deployment }

    public class Mission
    {
        public static Mission Current { get; set; }

        public string SceneName { get; set; }
        public MissionMode Mode { get; set; }
        public List<MissionBehaviour> MissionBehaviours { get; } = new List<MissionBehaviour>();

        public void AddMissionBehaviour(MissionBehaviour missionBehaviour)
        {
            missionBehaviour.Mission = this;
            MissionBehaviours.Add(missionBehaviour);
        }
    }

    public abstract class MissionBehaviour
    {
        public Mission Mission { get; internal set; }

        public virtual void AfterStart() { }

        public virtual void OnMissionResultReady(MissionResult missionResult) { }
    }

    public abstract class MissionLogic : MissionBehaviour { }

    public class MissionResult
    {
        public bool PlayerVictory { get; set; }
    }
}
