/*
 * Each test changes settings through World.Save or by editing the config file, then checks what
 * the hammer and its recipe end up with. The tests cover bad values being logged and skipped,
 * out-of-range values being clamped, and saving again replacing earlier results rather than adding
 * to them.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mjolnir.Tests
{
    /// <summary>The rules and error paths that the item, tier and buff jobs rest on.</summary>
    public class ItemRuleTests
    {
        [Fact]
        public void ReloadsSetLightningFromTheBaseAndAnUnreadableFileIsLoggedNotThrown()
        {
            using var scene = new Scene();
            // Saving 30 twice must give 30 rather than 60, since lightning is set from the base
            // each time.
            World.Save((MjolnirConfig.LightningDamage, 30f));
            World.Save((MjolnirConfig.LightningDamage, 30f));
            Assert.Equal(30f, World.Shared.m_damages.m_lightning);

            string path = World.Plugin.Config.ConfigFilePath;
            // The value 'lots' cannot be read, so the failure must reach the log without throwing,
            // and the last good lightning value of 30 stays in force.
            File.WriteAllText(path, File.ReadAllText(path).Replace("LightningDamage = 30", "LightningDamage = lots"));
            World.StepUntil(() => World.Log.Contains("Config reload failed"));

            Assert.Contains("[Mjolnir] Config reload failed: ", World.Log);
            Assert.Equal(30f, World.Shared.m_damages.m_lightning);
        }

        [Fact]
        public void AnUnknownDonorKeepsTheSlamAndSingleHitOnlyOffKeepsTheWholeCombo()
        {
            using var scene = new Scene();
            World.Save((MjolnirConfig.PrimaryAttackFrom, "NoSuchWeapon"));
            Assert.Contains("PrimaryAttackFrom 'NoSuchWeapon' is not a weapon with a primary attack; keeping the slam", World.Log);
            Assert.Equal("swing_sledge", World.Shared.m_attack.m_attackAnimation);

            World.Save((MjolnirConfig.PrimaryAttackFrom, "Battleaxe"), (MjolnirConfig.SingleHitOnly, false));
            // With SingleHitOnly off, the attack keeps the battleaxe_attack name and all 3 chain
            // levels, unlike the battleaxe_attack0 and single level of the single-hit test.
            Assert.Equal("battleaxe_attack", World.Shared.m_attack.m_attackAnimation);
            Assert.Equal(3, World.Shared.m_attack.m_attackChainLevels);
        }

        [Fact]
        public void SledgehammerAndNoneSwingEffectsReplaceTheBorrowedOnes()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 1f));
            MjolnirConfig.ChainChance.Value = 0f;
            World.Save((MjolnirConfig.SwingEffects, SwingEffectsMode.Sledgehammer));
            scene.Player.StartAttack(null, false);
            // Sledgehammer mode plays the sledge's own swing and hit in place of the borrowed
            // battleaxe hit.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { "sfx_sledge_swing(Clone)", "vfx_sledge_hit(Clone)", "vfx_battleaxe_hit(Clone)" }.Select(World.Count));

            World.Save((MjolnirConfig.SwingEffects, SwingEffectsMode.None));
            scene.Player.StartAttack(null, false);
            // With None, the sledge counts stay at 1 from the first swing while fx_himminafl_aoe
            // reaches 2, so None leaves the swing hit effect playing.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { "sfx_sledge_swing(Clone)", "vfx_sledge_hit(Clone)", "fx_himminafl_aoe(Clone)" }.Select(World.Count));
            Assert.Equal("sfx_sledge_swing", World.Shared.m_triggerEffect.m_effectPrefabs.Single().m_prefab.name);
        }

        [Fact]
        public void TiersClampMaxQualityAndSkipWhatTheyCannotRead()
        {
            using var scene = new Scene();
            World.Save((MjolnirConfig.MaxQuality, 9), (MjolnirConfig.UpgradeMaterials[0], "Iron:x, Silver:3, NoSuchOre:2, :4"),
                (MjolnirConfig.BluntPerQuality, "55, x, 90"));

            // 9 is clamped to 6; of the materials, 'Iron:x' and ':4' fail to parse and NoSuchOre
            // names no prefab, so only Silver:3 is kept.
            Assert.Contains("MaxQuality 9 is not reachable at the forge; using 6", World.Log);
            Assert.Equal(6, World.Shared.m_maxQuality);
            Assert.Contains("could not read material 'Iron:x' (use Prefab:Amount)", World.Log);
            Assert.Contains("could not read material ':4' (use Prefab:Amount)", World.Log);
            Assert.Contains("material 'NoSuchOre' not found; left out of the recipe", World.Log);
            Piece.Requirement[] resources = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "TC_Mjolnir").m_resources;
            // UpgradeMaterials[0] holds the materials for quality 2: silver 3, and no iron because
            // its entry was dropped.
            Assert.Equal(3, resources.Single(r => r.m_resItem.name == "Silver").GetAmount(2));
            Assert.Equal(0, resources.Single(r => r.m_resItem.name == "Iron").GetAmount(2));
            // The unreadable 'x' is skipped, leaving 55 and 90; quality 1 gives 55, 2 gives 90,
            // and 6, past the end of the list, keeps the last value of 90.
            Assert.Equal(new[] { 55f, 90f, 90f }, new[] { 1, 2, 6 }.Select(MjolnirTiers.Blunt));
        }

        [Fact]
        public void ChainChanceZeroNeverChainsAndChainDamageScalesWithQualityOnlyWhenSet()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 1.5f), new Vector3(3f, 0f, 1.5f));
            MjolnirConfig.ChainChance.Value = 0f;
            scene.Player.StartAttack(null, false);
            Assert.Equal(200f, scene.Enemies[1].m_health);

            MjolnirConfig.ChainChance.Value = 1f;
            scene.Hammer.m_quality = 3;
            // Scaled, chain damage at quality 3 is 10 times 80 over 55, about 14.55; with scaling
            // off, the swing below deals exactly 10, taking 200 to 190.
            Assert.Equal(10f * 80f / 55f, MjolnirTiers.ChainDamage(3), 3);
            MjolnirConfig.ScaleChainDamage.Value = false;
            scene.Player.StartAttack(null, false);
            Assert.Equal(190f, scene.Enemies[1].m_health);
        }

        [Fact]
        public void ReapplyingTheAuraAndSkinReplacesThemAndTurningTheAuraOffRemovesIt()
        {
            using var scene = new Scene();
            World.Save((MjolnirConfig.ElectricSkin, true), (MjolnirConfig.AuraLayers, 2));
            World.Save((MjolnirConfig.AuraIntensity, 1f));

            Transform attach = ItemStand.GetAttachPrefab(World.Prefab("TC_Mjolnir")).transform;
            // Exactly one aura child remains after two saves, so reapplying must replace the
            // earlier aura rather than add one beside it.
            Assert.Single(Enumerable.Range(0, attach.childCount), i => attach.GetChild(i).name == MjolnirBuffs.AuraName);
            Assert.Equal(4, attach.Find(MjolnirBuffs.AuraName).childCount);
            // Two materials, the model's own and one skin; turning the skin off below brings it
            // back to the single own material.
            Assert.Equal(2, attach.GetComponent<MeshRenderer>().sharedMaterials.Length);

            World.Save((MjolnirConfig.LightningAura, false), (MjolnirConfig.ElectricSkin, false));
            Assert.Null(attach.Find(MjolnirBuffs.AuraName));
            Assert.Single(attach.GetComponent<MeshRenderer>().sharedMaterials);
        }

        [Fact]
        public void AnEffectPrefabHoldingAnAoeIsRefused()
        {
            using var scene = new Scene();
            World.Save((MjolnirConfig.ImpactEffects, "lightningAOE, sfx_thunder"));

            Assert.Contains("Effect 'lightningAOE' contains Aoe and could deal damage; skipped", World.Log);
            EffectList hits = World.Prefab(MjolnirThrow.ProjectileName).GetComponent<Projectile>().m_hitEffects;
            // Only the refused prefab is left out; sfx_thunder from the same list is still added
            // to the projectile's hit effects.
            Assert.DoesNotContain(hits.m_effectPrefabs, e => e.m_prefab.name == "lightningAOE");
            Assert.Contains(hits.m_effectPrefabs, e => e.m_prefab.name == "sfx_thunder");
        }
    }
}
