/*
 * Plugin entry point. At load it binds settings, registers localization and prefabs, adds the
 * map-pin component and applies every Harmony patch in the assembly. Each frame afterwards it
 * ticks bed selection, and it re-checks the localization at most once every two seconds.
 */
using BepInEx;
using UnityEngine;

namespace Hearthfolk
{
    [BepInPlugin("evrorio.hearthfolk", "Hearthfolk", "1.3.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [Jotunn.Utils.NetworkCompatibility(
        Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Minor)]
    internal sealed class HearthfolkPlugin : BaseUnityPlugin
    {
        internal static HearthfolkPlugin Instance { get; private set; }

        private HarmonyLib.Harmony _harmony;
        private const float LanguageCheckInterval = 2.0f;
        private float _nextLanguageCheck;

        private void Awake()
        {
            // Set first so that code run by the registration calls below can already reach the
            // plugin through Instance.
            Instance = this;
            HfConfig.Bind(Config);
            HearthfolkLocalization.Register();
            PrefabRegistry.Register();
            gameObject.AddComponent<MapPins>();
            _harmony = new HarmonyLib.Harmony("evrorio.hearthfolk");
            _harmony.PatchAll();
            Jotunn.Logger.LogInfo("Hearthfolk 1.3.0 loaded. Build the Exiles' Hearth to found a settlement.");
        }

        private void Update()
        {
            SettlementBedSelection.Tick();
            // Throttles the localization check. After a check at Time.time 10.3, the next one runs
            // no earlier than 12.3, while the bed-selection tick above still runs every frame.
            if (Time.time < _nextLanguageCheck) return;
            _nextLanguageCheck = Time.time + LanguageCheckInterval;
            HearthfolkLocalization.EnsureCurrent();
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's Harmony id, leaving other
            // mods' patches in place.
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
