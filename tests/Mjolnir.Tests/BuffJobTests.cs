/*
 * Builds a Scene in which the player holds the hammer, with enemies at the given positions. It
 * then checks that a swing chains lightning to the nearest other enemies, that the aura and skin
 * are copied onto both the attach-prefab and thrown models, and that hit-effect crackles appear
 * only while the hammer is equipped.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mjolnir.Tests
{
    /// <summary>Jobs 14 to 16: chain lightning, the aura and skin, and the idle crackle.</summary>
    public class BuffJobTests
    {
        [Fact]
        public void SwingHitChainsLightningToTheNearestOtherEnemiesInRange()
        {
            // From the struck enemy at z 1.5, the others lie 3, 4.5 and 13.5 units away; the
            // assertions below treat the first two as in range and the third as out of range.
            using var scene = new Scene(new Vector3(0f, 0f, 1.5f), new Vector3(3f, 0f, 1.5f), new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, 15f));
            MjolnirConfig.ChainChance.Value = 1f;

            scene.Player.StartAttack(null, false);

            Assert.Contains("Chain lightning (swing, quality 1) from Dummy: 2 extra targets, 10 lightning each", World.Log);
            // 125 is 200 less 55 blunt and 20 lightning; each chained enemy loses only the 10
            // lightning the log names.
            Assert.Equal(new[] { 125f, 190f, 190f, 200f }, scene.Enemies.Select(e => e.m_health));
            Assert.Equal(3, World.Count("fx_chainlightning_hit(Clone)"));
            Assert.Equal(3, World.Count("sfx_weapons_lightning_chain(Clone)"));
        }

        [Fact]
        public void AuraAndSkinAreCopiedRecolouredOntoTheHeldAndThrownModels()
        {
            using var scene = new Scene();
            World.Save((MjolnirConfig.ElectricSkin, true));

            foreach (Transform model in new[] { ItemStand.GetAttachPrefab(World.Prefab("TC_Mjolnir")).transform, MjolnirThrow.ProjectileModel })
            {
                Transform aura = model.Find(MjolnirBuffs.AuraName);
                Assert.Equal(new[] { "MaceEldnerLightning_Sparks", "MaceEldnerLightning_Point light" }, Enumerable.Range(0, aura.childCount).Select(i => aura.GetChild(i).name));
                Color.RGBToHSV(aura.GetComponentInChildren<Light>(true).color, out float hue, out _, out _);
                // A hue of 0.583 is about 210 degrees, a blue.
                Assert.Equal(0.583f, hue, 2);
                Material skin = model.GetComponent<MeshRenderer>().sharedMaterials.Last();
                Assert.Equal(MjolnirBuffs.SkinMaterialName, skin.name);
                Assert.Equal("Custom/LightningGlow", skin.shader.name);
            }
            ParticleSystem source = ItemStand.GetAttachPrefab(World.Prefab("MaceEldnerLightning")).GetComponentInChildren<ParticleSystem>(true);
            Assert.Equal(30f, source.emission.rateOverTimeMultiplier);
            Assert.False(source.noise.enabled);
        }

        [Fact]
        public void HeldHammerCracklesAtRandomPointsWhileHeld()
        {
            using var scene = new Scene();
            MjolnirConfig.CrackleInterval.Value = 0.1f;

            World.Step(50);
            int crackles = scene.Player.m_visEquipment.m_rightItemInstance.GetComponentsInChildren<Transform>().Count(t => t.name == "fx_chainlightning_hit(Clone)");
            scene.Player.UnequipItem(scene.Hammer);
            World.Step(50);

            // A range rather than an exact count, since the crackles are timed and placed at
            // random; the zero below also requires the clones made while held to be gone.
            Assert.InRange(crackles, 5, 20);
            Assert.Equal(0, World.Count("fx_chainlightning_hit(Clone)"));
        }
    }
}
