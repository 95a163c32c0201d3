using BepInEx;
using HarmonyLib;

namespace GroznyjGrad
{
    // The start: the mod loader creates this plugin; it applies every [HarmonyPatch] class of the map.
    [BepInPlugin("groznyjgrad.map", "Groznyj Grad", "1.0.0")]
    public sealed class GroznyjGradPlugin : BaseUnityPlugin
    {
        private void Awake() { new Harmony("groznyjgrad.map").PatchAll(typeof(GroznyjGradPlugin).Assembly); }
    }
}
