using MelonLoader;

[assembly: MelonInfo(typeof(SupplyRunLogic.SupplyRunMod), "Supply Run", "1.0.0", "obbetia")]

namespace SupplyRunLogic
{
    // The class MelonLoader creates: each lifecycle hook hands on to Core.
    public class SupplyRunMod : MelonMod
    {
        public override void OnInitializeMelon() => Core.Init(LoggerInstance, null);
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) => Core.OnScene(sceneName);
        public override void OnUpdate() => Core.Tick();
        public override void OnDeinitializeMelon() => Core.Shutdown();
    }
}
