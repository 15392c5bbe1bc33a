/*
 * Checks what the plugin sets up at load: the config file it binds, with its sections and default
 * values, the Harmony patches filed under its id, and the forge recipe for the hammer item.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Mjolnir.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginBindsEverySettingAppliesItsPatchesAndRegistersTheHammerWithItsForgeRecipe()
        {
            Assert.Equal("tc.mjolnir.cfg", Path.GetFileName(World.Plugin.Config.ConfigFilePath));
            string cfg = File.ReadAllText(World.Plugin.Config.ConfigFilePath);
            foreach (string section in new[] { "Primary", "Throw", "Buffs", "Lightning", "Tiers" })
            {
                Assert.Contains($"[{section}]", cfg);
            }
            Assert.Contains("PrimaryAttackFrom = Battleaxe", cfg);
            Assert.Contains("ThrowStyle = Tumble", cfg);
            Assert.Contains("Quality6Upgrade = FlametalNew:15, CharredBone:5", cfg);
            // Counts only methods whose patch owners include the plugin's id, so patches from
            // other loaded plugins leave the expected ten unchanged.
            Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Mjolnir.Guid)));

            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "TC_Mjolnir");
            Assert.Equal(ObjectDB.instance.GetItemPrefab("TC_Mjolnir"), recipe.m_item.gameObject);
            Assert.Equal("$piece_forge", recipe.m_craftingStation.m_name);
            Assert.Equal(2, recipe.m_minStationLevel);
            // GetAmount(1) is the amount a resource costs at quality 1, so dropping zeros leaves
            // only the crafting cost.
            Assert.Equal(new[] { "SledgeIron 1", "Iron 10", "TrophyEikthyr 1" }, recipe.m_resources.Where(r => r.GetAmount(1) > 0).Select(r => $"{r.m_resItem.name} {r.GetAmount(1)}"));
        }
    }
}
