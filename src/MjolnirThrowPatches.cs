/*
 * Harmony patches that connect the game's projectile flow to MjolnirThrow's shared state. A Setup
 * postfix starts tracking through MjolnirProjectile.Launch, which records the item in inFlight. A
 * trigger patch hides the weapon's trigger effect while the throw fires, and a DoAOE prefix
 * replaces the area damage for the hammer. A DropItem postfix ends tracking when the item lands
 * and starts the return flight or the recall, and a Logout prefix drops any hammer still in
 * flight. MjolnirProjectile, on each spawned projectile, spins the model, caps the range and
 * reports a projectile that is destroyed while it still carries the item.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Mjolnir
{
    internal static partial class MjolnirThrow
    {
        /// <summary>
        /// Written by AlignThrownModel and read by OnLaunched's log.
        /// </summary>
        private static string thrownVisualInfo = "not aligned yet";
        /// <summary>
        /// An entry lives from Launch until the item is dropped; its presence is what
        /// OnProjectileDestroyed and the DropItem patch test.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, MjolnirProjectile> inFlight = new Dictionary<ItemDrop.ItemData, MjolnirProjectile>();

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class ProjectileSetupPatch
        {
            private static void Postfix(Projectile __instance, ItemDrop.ItemData item)
            {
                MjolnirProjectile hammer = __instance.GetComponent<MjolnirProjectile>();
                // Only projectiles carrying MjolnirProjectile, and only when Setup received an
                // item.
                if (hammer && item != null)
                    hammer.Launch(item);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
        private static class AttackProjectileTriggeredPatch
        {
            private static readonly EffectList NoEffects = new EffectList();

            private static void Prefix(Attack __instance, out EffectList __state)
            {
                __state = null;
                if (projectilePrefab && __instance.m_attackProjectile == projectilePrefab && __instance.m_weapon != null)
                {
                    // While the method runs, the weapon's trigger effect list is empty; Apply has
                    // already added those effects to the projectile's hit effects, so they come at
                    // impact.
                    __state = __instance.m_weapon.m_shared.m_triggerEffect;
                    __instance.m_weapon.m_shared.m_triggerEffect = NoEffects;
                }
            }

            /// <summary>
            /// A finalizer runs even if the method throws, so the weapon always gets its list back;
            /// a null state means nothing was swapped.
            /// </summary>
            private static void Finalizer(Attack __instance, EffectList __state)
            {
                if (__state != null)
                    __instance.m_weapon.m_shared.m_triggerEffect = __state;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.DoAOE))]
        private static class ProjectileDoAoePatch
        {
            private static bool Prefix(Projectile __instance, Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
            {
                MjolnirProjectile hammer = __instance.GetComponent<MjolnirProjectile>();
                if (!hammer || __instance.m_originalHitData == null)
                    return true;

                // The DropItem patch passes ImpactHits on to the return flight only when this was
                // set.
                hammer.HadImpact = true;
                bool damageBuildings = MjolnirConfig.ThrowHitsBuildings.Value;
                var hit = new HashSet<GameObject>();
                int targets = 0;
                Character focalTarget = null;
                float nearest = float.MaxValue;
                // The radius is the m_aoe set by Apply.
                foreach (Collider collider in Physics.OverlapSphere(hitPoint, __instance.m_aoe, Projectile.s_rayMaskSolids, QueryTriggerInteraction.UseGlobal))
                {
                    GameObject hitObject = Projectile.FindHitObject(collider);
                    IDestructible destructible = hitObject ? hitObject.GetComponent<IDestructible>() : null;
                    // The set makes an object with several colliders take damage only once,
                    // because Add returns false the second time.
                    if (destructible == null || !hit.Add(hitObject) || !__instance.IsValidTarget(destructible))
                        continue;
                    if (!damageBuildings && hitObject.GetComponent<WearNTear>())
                        continue;

                    // Cloned per target so changes for one target do not carry over to the next.
                    HitData hitData = __instance.m_originalHitData.Clone();
                    hitData.m_hitCollider = collider;
                    hitData.m_point = collider.ClosestPointOnBounds(hitPoint);
                    Vector3 push = hitData.m_point - hitPoint;
                    push.y = 0f;
                    // Only horizontal: a point at (2, 1, 0) from a hit at the origin pushes along
                    // (1, 0, 0); a point within about 0.03 m falls back to the projectile's
                    // forward.
                    hitData.m_dir = push.sqrMagnitude > 0.001f ? push.normalized : __instance.transform.forward;
                    hitData.m_ranged = true;
                    hitData.SetAttacker(__instance.m_owner);
                    if (destructible is Character struck)
                    {
                        hitCharacter = true;
                        hammer.ImpactHits.Add(struck);
                        float distance = Vector3.Distance(hitPoint, struck.transform.position);
                        // The struck character whose position is closest to the hit point becomes
                        // the one passed to TryChain.
                        if (distance < nearest)
                        {
                            focalTarget = struck;
                            nearest = distance;
                        }
                    }

                    destructible.Damage(hitData);
                    didDamage = true;
                    targets++;
                }

                Log.LogInfo($"[Mjolnir] Impact at {hitPoint}: radius {__instance.m_aoe}, {targets} targets hit, tool tier {__instance.m_originalHitData.m_toolTier}");
                if (focalTarget)
                    MjolnirBuffs.TryChain(focalTarget, __instance.m_owner, "throw", __instance.m_weapon != null ? __instance.m_weapon.m_quality : 1);
                // False skips the game's DoAOE, so targets are not damaged twice.
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        private static class ItemDropDropItemPatch
        {
            private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
            {
                if (item == null || !inFlight.TryGetValue(item, out MjolnirProjectile hammer))
                    return;

                // Removing the entry and calling Landed stops OnDestroy from dropping the item a
                // second time.
                inFlight.Remove(item);
                Character owner = hammer.Owner;
                hammer.Landed();
                if (!__result)
                {
                    Log.LogError("[Mjolnir] Game failed to drop the landed hammer");
                    return;
                }

                Log.LogInfo($"[Mjolnir] Landed at {__result.transform.position}");
                // The return flight needs the setting on, a live local owner and a spin pivot;
                // otherwise RecallNextFrame runs its own owner checks.
                if (MjolnirConfig.ReturnFlight.Value && owner is Player player && player == Player.m_localPlayer
                    && !player.IsDead() && hammer.SpinPivot)
                {
                    Projectile projectile = hammer.GetComponent<Projectile>();
                    MjolnirReturn.Begin(__result, player, hammer.SpinPivot, hammer.transform.position,
                        projectile ? projectile.m_originalHitData : null, hammer.HadImpact ? hammer.ImpactHits : null);
                }
                else
                {
                    Mjolnir.Instance.StartCoroutine(RecallNextFrame(__result, owner));
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        private static class GameLogoutPatch
        {
            private static void Prefix()
            {
                // Return flights are aborted first, then each hammer still flying is dropped.
                MjolnirReturn.AbortAll("logout");
                // Iterates a copy because the loop removes entries.
                foreach (KeyValuePair<ItemDrop.ItemData, MjolnirProjectile> entry in inFlight.ToList())
                {
                    inFlight.Remove(entry.Key);
                    MjolnirProjectile hammer = entry.Value;
                    if (!hammer)
                        continue;
                    // The entry is already gone, so the DropItem patch ignores this drop, and
                    // Landed stops OnDestroy from dropping a second copy.
                    hammer.Landed();
                    ItemDrop.DropItem(entry.Key, 1, hammer.transform.position, Quaternion.identity);
                    Log.LogInfo($"[Mjolnir] Logout during flight: hammer dropped at {hammer.transform.position}");
                    if (ZNetScene.instance)
                        ZNetScene.instance.Destroy(hammer.gameObject);
                }
            }
        }
    }

    internal class MjolnirProjectile : MonoBehaviour
    {
        public Character Owner { get; private set; }
        public Transform SpinPivot { get { return spin; } }
        public bool HadImpact { get; set; }
        /// <summary>
        /// Filled by ProjectileDoAoePatch.
        /// </summary>
        public readonly HashSet<Character> ImpactHits = new HashSet<Character>();
        private Projectile projectile;
        private Transform spin;
        private Vector3 start;
        private ItemDrop.ItemData item;

        private void Awake()
        {
            projectile = GetComponent<Projectile>();
            // Null if the pivot is missing; Update and the return check test for it.
            spin = transform.Find(MjolnirThrow.SpinPivotName);
        }

        public void Launch(ItemDrop.ItemData thrown)
        {
            item = thrown;
            // Taken at launch and kept after Landed, so the DropItem patch can still read it.
            Owner = projectile.m_owner;
            start = transform.position;
            MjolnirThrow.OnLaunched(this, thrown);
        }

        public void Landed()
        {
            item = null;
        }

        private void Update()
        {
            if (spin && MjolnirConfig.ThrowStyleSetting.Value == ThrowStyle.Tumble)
                spin.Rotate(MjolnirConfig.SpinSpeed.Value * Time.deltaTime, 0f, 0f, Space.Self);
        }

        private void FixedUpdate()
        {
            if (item == null || projectile.m_didHit || projectile.m_ttl <= 0f)
                return;
            if (Vector3.Distance(start, transform.position) > MjolnirConfig.MaxRange.Value)
                projectile.m_ttl = 0.0001f;
        }

        private void OnDestroy()
        {
            // An item still set means no drop took place.
            if (item != null)
                MjolnirThrow.OnProjectileDestroyed(this, item);
        }
    }
}
