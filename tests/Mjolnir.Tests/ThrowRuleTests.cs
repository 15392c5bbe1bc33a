/*
 * Checks the edge rules of throw and return: the range limit, sparing buildings, ricochets
 * skipping enemies already hit, a full inventory, the owner dying mid-return, and the trail
 * switched off. In the two return failures the hammer must end as an ordinary drop that is visible
 * and has auto-pickup on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Mjolnir.Tests
{
    /// <summary>The rules and failures that the throw, return and trail jobs rest on.</summary>
    public class ThrowRuleTests
    {
        [Fact]
        public void MaxRangeEndsAFlightThatHitsNothing()
        {
            using var scene = new Scene();
            MjolnirConfig.MaxRange.Value = 5f;
            MjolnirConfig.ReturnFlight.Value = false;

            scene.Player.StartAttack(null, true);
            World.StepUntil(() => scene.Drops.Length == 1);

            // The throw starts at z = 1, so a 5 m range ends at about z = 6, and the drop may lie
            // up to half a metre past that.
            Assert.InRange(scene.Drops.Single().transform.position.z, 6f, 6.5f);
        }

        [Fact]
        public void ThrowHitsBuildingsFalseSparesABuilding()
        {
            using var scene = new Scene();
            var wall = World.Spawn<WearNTear>("wood_wall", new Vector3(0f, 0f, 8f));
            MjolnirConfig.ThrowHitsBuildings.Value = false;

            scene.Player.StartAttack(null, true);
            World.StepUntil(() => scene.Drops.Length == 1);

            Assert.Contains("radius 3, 0 targets hit", World.Log);
            Assert.Equal(400f, wall.m_health);
        }

        [Fact]
        public void RicochetNeverPicksAnEnemyTheImpactOrAnEarlierBounceHit()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 10f), new Vector3(1.5f, 0f, 10.5f), new Vector3(0f, 0f, 18f));
            MjolnirConfig.ChainChance.Value = 0f;
            MjolnirConfig.RicochetBounces.Value = 3;
            MjolnirConfig.ReturnHitsEnemies.Value = false;
            // World.Log keeps output from every earlier test, so ricochet lines are counted before
            // and after instead of just searched for.
            int before = Regex.Matches(World.Log, "Ricochet hit Dummy").Count;

            scene.Player.StartAttack(null, true);
            World.StepUntil(() => scene.Player.GetRightItem() == scene.Hammer);

            // Both near enemies are inside the 3 m impact radius and lose 75 each. Only the one at
            // z = 18 is left for a ricochet, worth 75 × 0.75. With ReturnHitsEnemies off, nothing
            // else adds damage.
            Assert.Equal(new[] { 125f, 125f, 200f - 75f * 0.75f }, scene.Enemies.Select(e => e.m_health));
            Assert.Equal(before + 1, Regex.Matches(World.Log, "Ricochet hit Dummy").Count);
            // One of the three bounces was used, leaving two.
            Assert.Contains("2 bounces left", World.Log);
        }

        [Fact]
        public void AFullInventoryLeavesTheHammerVisibleAndPickableWhereItLanded()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 6f));
            scene.Player.StartAttack(null, true);
            // Iron is added until AddItem returns null, which fills the inventory while the hammer
            // is still in flight.
            while (scene.Player.GetInventory().AddItem(World.Prefab("Iron")) != null)
            {
            }

            World.StepUntil(() => World.Log.Contains("Could not return (inventory full?)"));

            Assert.Null(scene.Returning);
            ItemDrop drop = scene.Drops.Single();
            Assert.All(drop.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.True(drop.m_autoPickup);
            Assert.Contains("[Message Center] Mjölnir could not return and lies where it landed", World.Log);
        }

        [Fact]
        public void TheOwnerDyingStopsTheReturnFlight()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 6f));
            scene.Player.StartAttack(null, true);
            World.StepUntil(() => scene.Returning);

            // Zero health counts as the owner dying, and one frame is enough for the return to
            // stop.
            scene.Player.m_health = 0f;
            World.Step();

            Assert.Contains("Return flight stopped (owner gone or dead)", World.Log);
            Assert.Null(scene.Returning);
            ItemDrop drop = scene.Drops.Single();
            Assert.All(drop.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.True(drop.m_autoPickup);
        }

        [Fact]
        public void WithTrailOffNoTrailRidesTheThrow()
        {
            using var scene = new Scene(new Vector3(0f, 0f, 6f));
            World.Save((MjolnirConfig.Trail, false));

            scene.Player.StartAttack(null, true);
            Assert.Null(scene.Thrown.transform.Find(MjolnirTrail.TrailName));
            World.StepUntil(() => scene.Returning);
            // The returning object has a single child, so no trail copy was attached.
            Assert.Equal(1, scene.Returning.transform.childCount);
        }
    }
}
