/*
 * Drives the hammer's secondary attack through a Scene and the shared World clock. It covers the
 * hammer leaving hand and inventory, its flight and spin, impact damage and chain, the return with
 * ricochets and the catch, the drop on logout or a vanished projectile, and the lightning trail.
 * Each test owns its Scene in a using block, so spawned objects and changed settings are reset
 * when it ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mjolnir.Tests
{
    /// <summary>Jobs 8 to 13: the throw, its impact, the return flight, the recall, logout and the trail.</summary>
    public class ThrowJobTests
    {
        [Fact]
        public void SecondaryAttackThrowsTheSpinningHammerOnTheSpearsThrow()
        {
            using var scene = new Scene();
            // Save writes the file and waits for the plugin to log a reload, so the new speed and
            // cost apply before the attack starts.
            World.Save((MjolnirConfig.ThrowSpeed, 25f), (MjolnirConfig.ThrowStaminaCost, 30f));

            Assert.True(scene.Player.StartAttack(null, true));

            MjolnirProjectile thrown = scene.Thrown;
            Projectile projectile = thrown.GetComponent<Projectile>();
            Assert.Null(scene.Player.GetRightItem());
            Assert.DoesNotContain(scene.Hammer, scene.Player.GetInventory().GetAllItems());
            // 70 is what remains after the 30 the throw costs.
            Assert.Equal(70f, scene.Player.m_stamina);
            Assert.Same(scene.Hammer, projectile.m_weapon);
            Assert.False(projectile.m_visual.activeSelf);
            Assert.NotNull(thrown.SpinPivot.Find("TC_Mjolnir_model"));
            Assert.Equal(0, World.Count("sfx_sledge_swing(Clone)"));
            World.Step(10);
            // Ten 0.02 s frames are 0.2 s, so starting at z = 1 at 25 m/s the hammer reaches 1 +
            // 25 × 0.2 = 6, and 720 degrees a second turns the pivot 144 degrees about x.
            Assert.Equal(1f + 25f * 0.2f, thrown.transform.position.z, 3);
            Assert.True(Vector3.Distance(Quaternion.Euler(720f * 0.2f, 0f, 0f) * Vector3.up, thrown.SpinPivot.localRotation * Vector3.up) < 1e-3f);
        }

        [Fact]
        public void ImpactHitsEachTargetInTheRadiusOnceAndChainsFromTheNearest()
        {
            // The first enemy stops the throw, the second is within 3 m of it, the third is 7 m to
            // the side and outside the radius, and the fourth lies further on.
            using var scene = new Scene(new Vector3(0f, 0f, 10f), new Vector3(2f, 0f, 11f), new Vector3(7f, 0f, 10f), new Vector3(0f, 0f, 14.5f));
            var wall = World.Spawn<WearNTear>("wood_wall", new Vector3(-2f, 0f, 10f));
            MjolnirConfig.ChainChance.Value = 1f;
            MjolnirConfig.ReturnFlight.Value = false;

            scene.Player.StartAttack(null, true);
            World.StepUntil(() => !scene.Thrown);

            Assert.Contains("radius 3, 3 targets hit, tool tier 2", World.Log);
            // Dummies start at 200. The first two lose 75 each, the second and fourth also lose 10
            // from the chain, and the third is untouched: 125, 115, 200, 190.
            Assert.Equal(new[] { 125f, 115f, 200f, 190f }, scene.Enemies.Select(e => e.m_health));
            Assert.Equal(400f - 75f, wall.m_health);
            // One swing sound and one area effect mean the impact played its effects once, not
            // once per target.
            Assert.Equal(1, World.Count("sfx_sledge_swing(Clone)"));
            Assert.Equal(1, World.Count("fx_himminafl_aoe(Clone)"));
        }

        [Fact]
        public void HammerFliesHomeRicochetingAndHittingOnTheWayThenIsCaughtAndReequipped()
        {
            // The second enemy is about 4.2 m from the impact, outside the 3 m radius, so only a
            // ricochet reaches it. The third sits beside the path home.
            using var scene = new Scene(new Vector3(0f, 0f, 10f), new Vector3(-3f, 0f, 13f), new Vector3(-0.8f, 0f, 3f));
            MjolnirConfig.ChainChance.Value = 0f;

            scene.Player.StartAttack(null, true);
            World.StepUntil(() => scene.Returning);
            ItemDrop drop = scene.Drops.Single();
            // During the flight home the hammer's drop stays in the world, hidden and with
            // auto-pickup off, until the catch.
            Assert.All(drop.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.False(drop.m_autoPickup);
            World.StepUntil(() => scene.Player.GetRightItem() == scene.Hammer);

            // The impact does the full 75, the ricochet 75 × 0.75 = 56.25 and the hit on the way
            // back 75 × 0.5 = 37.5.
            Assert.Equal(new[] { 125f, 200f - 75f * 0.75f, 200f - 75f * 0.5f }, scene.Enemies.Select(e => e.m_health));
            Assert.Contains("Caught after", World.Log);
            Assert.Contains("1 ricochet hits, 1 enemies hit on the way back", World.Log);
            Assert.Empty(scene.Drops);
            Assert.Equal(1, World.Count("fx_lightningweapon_hit(Clone)"));
            Assert.Contains(scene.Hammer, scene.Player.GetInventory().GetAllItems());
        }

        [Fact]
        public void WithoutReturnFlightTheLandedHammerIsPickedUpTheNextFrameAndReequipped()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 6f));
            MjolnirConfig.ReturnFlight.Value = false;

            scene.Player.StartAttack(null, true);
            World.StepUntil(() => scene.Drops.Length == 1);
            // Pickup comes one frame after landing, so one more step must leave no drop.
            World.Step();

            Assert.Empty(scene.Drops);
            Assert.Contains(scene.Hammer, scene.Player.GetInventory().GetAllItems());
            World.StepUntil(() => scene.Player.GetRightItem() == scene.Hammer);
            Assert.Contains("[Mjolnir] Re-equipped after", World.Log);
        }

        [Fact]
        public void LogoutOrAVanishingProjectileDropsTheHammerWhereItIs()
        {
            using var scene = new Scene();
            scene.Player.StartAttack(null, true);
            // Destroying the projectile behind the plugin's back must still leave the hammer
            // dropped at the projectile's last position.
            World.Step(5);
            Vector3 at = scene.Thrown.transform.position;
            ZNetScene.instance.Destroy(scene.Thrown.gameObject);
            World.Step();
            Assert.Contains("Projectile vanished without dropping the hammer", World.Log);
            Assert.Equal(at, scene.Drops.Single().transform.position);
            World.StepUntil(() => scene.Player.GetRightItem() == scene.Hammer);

            scene.Player.StartAttack(null, true);
            World.Step(5);
            at = scene.Thrown.transform.position;
            Game.instance.Logout();
            World.Step();
            Assert.Contains($"[Mjolnir] Logout during flight: hammer dropped at {at}", World.Log);
            ItemDrop drop = scene.Drops.Single();
            Assert.Equal(at, drop.transform.position);
            Assert.True(drop.m_autoPickup);
        }

        [Fact]
        public void ThrownAndReturningHammerCarryATintedCopyOfTheTrailSources()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 8f));

            scene.Player.StartAttack(null, true);
            Transform trail = scene.Thrown.transform.Find(MjolnirTrail.TrailName);
            Assert.Equal(new[] { "projectile_splitner_lightning_sparks", "projectile_splitner_lightning_trail", "projectile_splitner_lightning_light" },
                Enumerable.Range(0, trail.childCount).Select(i => trail.GetChild(i).name));
            Light light = trail.GetComponentInChildren<Light>();
            Color.RGBToHSV(light.color, out float hue, out _, out _);
            // A hue near 0.583 is blue. The copied light is raised to 2 while the source prefab's
            // light stays at 1, so the tint works on a copy.
            Assert.Equal(0.583f, hue, 2);
            Assert.Equal(2f, light.intensity);
            Assert.Empty(trail.GetComponentsInChildren<Projectile>(true));
            Assert.Equal(1f, World.Prefab("projectile_splitner_lightning").GetComponentInChildren<Light>(true).intensity);
            World.StepUntil(() => scene.Returning);
            // The returning hammer carries an instantiated copy of the thrown trail, hence the
            // (Clone) suffix.
            Assert.NotNull(scene.Returning.transform.Find(MjolnirTrail.TrailName + "(Clone)"));
        }
    }
}
