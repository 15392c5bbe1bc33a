/*
 * Each test rewrites or saves settings, or swings at dummy enemies placed in a Scene, and then
 * reads the hammer's shared item data, the log, effect clones and enemy health. Several tests set
 * ChainChance to 0 first so that chain lightning cannot alter the health and effect counts they
 * check.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Mjolnir.Tests
{
    /// <summary>Jobs 2 to 7: the settings, the item, its stats, its primary attack, swing effects and tiers.</summary>
    public class ItemJobTests
    {
        [Fact]
        public void SavingTheCfgWhileTheGameRunsReloadsItAndReappliesTheItemSettings()
        {
            using var scene = new Scene();
            File.WriteAllText(World.Plugin.Config.ConfigFilePath,
                File.ReadAllText(World.Plugin.Config.ConfigFilePath).Replace("LightningDamage = 20", "LightningDamage = 35"));
            // The file change is picked up on a later step, so the world is stepped until the new
            // value shows before anything is checked.
            World.StepUntil(() => MjolnirConfig.LightningDamage.Value == 35f);

            Assert.Contains("Config reloaded: ", World.Log);
            Assert.Contains("LightningDamage=35", World.Log);
            Assert.Equal(35f, scene.Hammer.GetDamage().m_lightning);
        }

        [Fact]
        public void HammerIsTheSledgeClonedUnderItsOwnNameWithItsEnglishNameAndDescription()
        {
            // No Scene is needed, because only the registered prefab, its shared data and the
            // English translations are read.
            GameObject hammer = ObjectDB.instance.GetItemPrefab("TC_Mjolnir");
            var english = LocalizationManager.Instance.GetLocalization();

            Assert.Same(hammer, ZNetScene.instance.GetPrefab("TC_Mjolnir"));
            Assert.NotSame(World.Prefab("SledgeIron"), hammer);
            Assert.Equal(55f, World.Shared.m_damages.m_blunt);
            Assert.NotNull(ItemStand.GetAttachPrefab(hammer));
            Assert.Equal("Mjölnir", english.Translate(World.Shared.m_name));
            Assert.Equal("Thor's hammer, reforged from iron and the storm-power of Eikthyr.", english.Translate(World.Shared.m_description));
            // The source sledge keeps its own name token, so renaming the clone does not reach it.
            Assert.Equal("$item_sledgeiron", World.Prefab("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        [Fact]
        public void LightningIsAddedToTheSledgesDamageAndTheSlowdownIsGone()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 1.5f));
            MjolnirConfig.ChainChance.Value = 0f;

            scene.Player.StartAttack(null, false);

            Assert.Equal(20f, World.Shared.m_damages.m_lightning);
            Assert.Equal(0f, World.Shared.m_movementModifier);
            // 200 less 55 blunt and 20 lightning leaves 125.
            Assert.Equal(200f - 55f - 20f, scene.Enemies[0].m_health);
            World.Save((MjolnirConfig.NoMovementPenalty, false));
            // Saving with the option off must restore the -0.15 slowdown at once, without another
            // attack.
            Assert.Equal(-0.15f, World.Shared.m_movementModifier);
        }

        [Fact]
        public void PrimaryAttackIsTheBattleaxesFirstHitAtTheConfiguredStamina()
        {
            // The enemy 2.5 units away is inside the 3-unit attack range checked below.
            using var scene = new Scene(new Vector3(2.5f, 0f, 0f));
            World.Save((MjolnirConfig.PrimaryStaminaCost, 12f));

            Assert.True(scene.Player.StartAttack(null, false));

            Attack attack = World.Shared.m_attack;
            Assert.Equal("battleaxe_attack0", attack.m_attackAnimation);
            Assert.Equal(1, attack.m_attackChainLevels);
            Assert.Equal(3f, attack.m_attackRange);
            // 100 less the 12 set, so 88.
            Assert.Equal(100f - 12f, scene.Player.m_stamina);
            Assert.True(scene.Enemies[0].m_health < 200f);
            // Only the clone's attack is cut to the first hit; the Battleaxe prefab keeps its
            // three-hit chain.
            Assert.Equal(3, World.Prefab("Battleaxe").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackChainLevels);
        }

        [Fact]
        public void SwingPlaysTheBorrowedWeaponsEffectsAndTheSwingHitEffectsOnlyDuringTheAttack()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 1f));
            MjolnirConfig.ChainChance.Value = 0f;

            scene.Player.StartAttack(null, false);

            Assert.Equal(1, World.Count("sfx_battleaxe_swing(Clone)"));
            Assert.Equal(1, World.Count("vfx_battleaxe_hit(Clone)"));
            Assert.Equal(1, World.Count("fx_himminafl_aoe(Clone)"));
            Assert.Equal(0, World.Count("sfx_sledge_swing(Clone)"));
            // The item data still lists only the sledge's own effects, so the battleaxe's effects
            // are played in their place without being written into it.
            Assert.Equal("sfx_sledge_swing", World.Shared.m_triggerEffect.m_effectPrefabs.Single().m_prefab.name);
            Assert.Equal("vfx_sledge_hit", World.Shared.m_hitEffect.m_effectPrefabs.Single().m_prefab.name);
        }

        [Fact]
        public void QualitySetsBluntLightningToolTierAndUpgradeMaterials()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 1f));
            MjolnirConfig.ChainChance.Value = 0f;
            scene.Hammer.m_quality = 3;

            scene.Player.StartAttack(null, false);

            HitData.DamageTypes damage = scene.Hammer.GetDamage();
            Assert.Equal(80f, damage.m_blunt);
            // Lightning scales with blunt: 20 times 80 over 55, about 29.09 at quality 3.
            Assert.Equal(20f * 80f / 55f, damage.m_lightning, 3);
            Assert.Equal(3, World.Shared.m_toolTier);
            Assert.Equal(200f - damage.GetTotalDamage(), scene.Enemies[0].m_health, 3);
            Assert.Equal(6, World.Shared.m_maxQuality);
            Piece.Requirement[] resources = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "TC_Mjolnir").m_resources;
            Piece.Requirement iron = resources.Single(r => r.m_resItem.name == "Iron");
            Piece.Requirement silver = resources.Single(r => r.m_resItem.name == "Silver");
            // Iron is asked for at qualities 1 and 2 only, and silver only at 3; silver at 7, past
            // the maximum of 6, gives 0.
            Assert.Equal(new[] { 10, 15, 0 }, new[] { iron.GetAmount(1), iron.GetAmount(2), iron.GetAmount(3) });
            Assert.Equal(new[] { 0, 15, 0 }, new[] { silver.GetAmount(1), silver.GetAmount(3), silver.GetAmount(7) });
        }
    }
}
