/*
 * The plugin's start. BepInEx adds this class to a game object; Awake binds the settings first, then
 * starts each part and applies the Harmony patches of this assembly. Update polls the config file for
 * changes and plays the idle crackle. The return flight and the recall run their coroutines on Instance.
 */
using BepInEx;
using HarmonyLib;

namespace Mjolnir
{
    [BepInPlugin(Guid, "Mjolnir", "1.0.0")]
    internal class Mjolnir : BaseUnityPlugin
    {
        public const string Guid = "tc.mjolnir";

        public static Mjolnir Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            MjolnirConfig.Init(Config, Logger);
            MjolnirTiers.Init(Logger);
            MjolnirThrow.Init(Logger);
            MjolnirBuffs.Init(Logger);
            MjolnirItem.Init(Logger);
            new Harmony(Guid).PatchAll(typeof(Mjolnir).Assembly);
        }

        private void Update()
        {
            MjolnirConfig.CheckForChanges();
            MjolnirBuffs.UpdateCrackle();
        }
    }
}
