/*
 * Turns the hammer's secondary attack into a throw and brings the hammer back after it lands.
 * CreateProjectile must run first and only once: it clones the flint spear's throw projectile,
 * hides the spear's model, puts the hammer's attach model on a spin pivot and adds
 * MjolnirProjectile. Apply can then run any number of times; each run replaces the hammer's
 * secondary attack with a fresh clone of the spear's attack and rebuilds the impact radius, the
 * model alignment and the effect lists from config. OnLaunched and OnProjectileDestroyed keep the
 * inFlight table, which the Harmony patches in the other part of this class share.
 * RecallNextFrame, TryPickUp and EquipWhenFree then put the dropped hammer back into the local
 * owner's inventory and hands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mjolnir
{
    /// <summary>
    /// The hammer throw: borrows the flint spear's throw projectile and animation and puts the hammer model
    /// on it. The spin lives on a pivot between the Projectile root and the model itself.
    /// </summary>
    internal static partial class MjolnirThrow
    {
        public const string ProjectileName = "TC_Mjolnir_projectile";
        public const string SpinPivotName = "TC_Mjolnir_spin";
        private const string SpearPrefab = "SpearFlint";
        /// <summary>
        /// Seconds EquipWhenFree waits for an attack or dodge to end; once it runs out, the equip
        /// checks run anyway.
        /// </summary>
        private const float RecallEquipTimeout = 3f;

        /// <summary>
        /// Set by Init; every logging path in this class uses it, so Init must run before anything
        /// else here.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The registered clone, or null until CreateProjectile succeeds; Apply and every patch
        /// test it before doing anything.
        /// </summary>
        private static GameObject projectilePrefab;
        /// <summary>
        /// The spear's own secondary attack; each Apply clones it, so this copy is never changed.
        /// </summary>
        private static Attack spearThrow;
        /// <summary>
        /// Taken once, before any Apply overwrites the projectile's hit effects, so repeated Apply
        /// calls rebuild the list from the same start instead of stacking effects.
        /// </summary>
        private static EffectList.EffectData[] spearHitEffects;

        /// <summary>
        /// These three lists stay null until the first Apply.
        /// </summary>
        internal static EffectList CatchEffects { get; private set; }
        internal static EffectList ReturnHitEffects { get; private set; }
        internal static EffectList RicochetHitEffects { get; private set; }

        public static void Init(ManualLogSource log)
        {
            Log = log;
        }

        internal static void LogInfo(string message)
        {
            Log.LogInfo(message);
        }

        internal static void LogWarning(string message)
        {
            Log.LogWarning(message);
        }

        /// <summary>
        /// Clones the spear's throw projectile and puts the hammer's attach model on a spin pivot in place of
        /// the spear's own model.
        /// </summary>
        public static void CreateProjectile(GameObject hammerPrefab)
        {
            GameObject spear = PrefabManager.Instance.GetPrefab(SpearPrefab);
            ItemDrop spearDrop = spear ? spear.GetComponent<ItemDrop>() : null;
            Attack spearAttack = spearDrop ? spearDrop.m_itemData.m_shared.m_secondaryAttack : null;
            // If the prefab, its ItemDrop or its throw projectile is missing, every field stays
            // unset, and later Apply calls return at once.
            if (spearAttack == null || !spearAttack.m_attackProjectile)
            {
                Log.LogError(string.Format("[Mjolnir] {0} or its throw projectile not found; the throw will not work", SpearPrefab));
                return;
            }

            spearThrow = spearAttack;
            // The clone is registered under ProjectileName; the spear's own projectile prefab is
            // not edited.
            projectilePrefab = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, spearAttack.m_attackProjectile);
            Projectile projectile = projectilePrefab.GetComponent<Projectile>();

            // Never stick into a target; drop the item where it lands
            projectile.m_respawnItemOnHit = true;
            projectile.m_spawnOnTtl = true;
            projectile.m_spawnOnTerrain = true;
            projectile.m_spawnOnCharacters = true;
            projectile.m_spawnOnWearNTear = true;
            projectile.m_groundHitOnly = false;
            projectile.m_staticHitOnly = false;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            // Only raises the lifetime: a spear ttl of 4 becomes 10, one of 20 stays 20.
            projectile.m_ttl = Mathf.Max(projectile.m_ttl, 10f);

            // The spear's own impact effects, kept aside; Apply puts them before the item's and the configured ones
            spearHitEffects = projectile.m_hitEffects.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>();

            // The spear's own model is hidden; the hammer model goes on the spin pivot instead
            if (projectile.m_visual)
            {
                // Hidden on the prefab itself, so every spawned projectile starts with it hidden.
                projectile.m_visual.SetActive(false);
            }

            GameObject spin = new GameObject(SpinPivotName);
            // With worldPositionStays false the pivot sits at the root's origin with no rotation;
            // MjolnirProjectile finds it by SpinPivotName and spins only it, so the root's
            // forward, which OnLaunched logs as the flight direction, is left alone.
            spin.transform.SetParent(projectilePrefab.transform, false);

            // The hammer's attach model is used as the thrown model, without colliders or rigidbodies
            GameObject mould = ItemStand.GetAttachPrefab(hammerPrefab);
            if (mould)
            {
                // Parented to the pivot; this is the only child the spin turns.
                GameObject model = Object.Instantiate(mould, spin.transform, false);
                // Must match the path ProjectileModel looks up.
                model.name = "TC_Mjolnir_model";
                model.transform.localPosition = Vector3.zero;
                // A neutral start only; AlignThrownModel sets the real rotation and offset on
                // every Apply.
                model.transform.localRotation = Quaternion.identity;

                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
                {
                    // DestroyImmediate takes effect at once, so the components are gone before the
                    // prefab is registered and copied; Destroy would wait until the end of the
                    // frame.
                    Object.DestroyImmediate(collider);
                }

                foreach (Rigidbody rigidbody in model.GetComponentsInChildren<Rigidbody>(true))
                {
                    Object.DestroyImmediate(rigidbody);
                }
            }
            else
            {
                Log.LogError("[Mjolnir] Hammer model ('attach') not found; the thrown hammer will be invisible");
            }

            // The Harmony patches use this component to tell the hammer's projectile from every
            // other projectile.
            projectilePrefab.AddComponent<MjolnirProjectile>();

            PrefabManager.Instance.AddPrefab(projectilePrefab);
            Log.LogInfo(string.Format(
                "[Mjolnir] Throw projectile {0} cloned from {1} (ttl {2}, gravity {3}, spawnOnHit {4}, spear model {5}, hammer model {6})",
                ProjectileName,
                spearAttack.m_attackProjectile.name,
                projectile.m_ttl,
                projectile.m_gravity,
                projectile.m_spawnOnHit ? projectile.m_spawnOnHit.name : "none",
                projectile.m_visual ? projectile.m_visual.name : "none",
                mould ? mould.name : "none"));
        }

        /// <summary>
        /// Applies throw balance (damage, stamina, speed, impact radius), aligns the thrown model and combines
        /// the impact effects: the spear's, the item's trigger effects and the configured ones.
        /// </summary>
        public static void Apply(ItemDrop.ItemData.SharedData shared, float slamRadius)
        {
            // Without a successful CreateProjectile the item keeps its own secondary attack.
            if (!projectilePrefab || spearThrow == null)
            {
                return;
            }

            // A clone keeps the spear's animation and attack settings
            Attack attack = spearThrow.Clone();
            attack.m_attackProjectile = projectilePrefab;
            // The throw takes the hammer item with it; ProjectileSetupPatch receives that item,
            // and it is dropped where the flight ends.
            attack.m_consumeItem = true;
            attack.m_attackStamina = MjolnirConfig.ThrowStaminaCost.Value;
            attack.m_damageMultiplier = MjolnirConfig.ThrowDamageMultiplier.Value;
            attack.m_projectileVel = MjolnirConfig.ThrowSpeed.Value;
            // A new Attack on every call, so values from an earlier config do not linger.
            shared.m_secondaryAttack = attack;

            Projectile projectile = projectilePrefab.GetComponent<Projectile>();
            // A positive ImpactRadius wins; 0 or less falls back to the slam radius, so
            // ImpactRadius 0 with slamRadius 4 gives an area of 4.
            float impactRadius = MjolnirConfig.ImpactRadius.Value > 0f ? MjolnirConfig.ImpactRadius.Value : slamRadius;
            // ProjectileDoAoePatch reads this as the radius of its overlap sphere.
            projectile.m_aoe = impactRadius;
            // Runs on every Apply because it reads the throw style and rotation settings.
            AlignThrownModel();

            EffectList.EffectData[] triggerEffects = shared.m_triggerEffect?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>();
            // Order is spear, then the hammer's trigger effects, then configured ones; a missing
            // trigger list adds nothing.
            projectile.m_hitEffects.m_effectPrefabs = spearHitEffects
                .Concat(triggerEffects)
                .Concat(ConfiguredImpactEffects())
                .ToArray();

            // Each list is parsed again from config; missing or rejected names are logged and left
            // out.
            CatchEffects = new EffectList { m_effectPrefabs = EffectsFromList(MjolnirConfig.CatchEffects.Value, "Catch").ToArray() };
            ReturnHitEffects = new EffectList { m_effectPrefabs = EffectsFromList(MjolnirConfig.ReturnHitEffects.Value, "Return hit").ToArray() };
            RicochetHitEffects = new EffectList { m_effectPrefabs = EffectsFromList(MjolnirConfig.RicochetHitEffects.Value, "Ricochet hit").ToArray() };

            MjolnirTrail.Apply(projectilePrefab);

            Log.LogInfo(string.Format(
                "[Mjolnir] Spear throw borrowed: animation {0}, its damage multiplier {1}, stamina {2}, velocity {3}, consumes item {4}",
                spearThrow.m_attackAnimation, spearThrow.m_damageMultiplier, spearThrow.m_attackStamina,
                spearThrow.m_projectileVel, spearThrow.m_consumeItem));
            Log.LogInfo("[Mjolnir] Hammer item effects: trigger [" + Names(shared.m_triggerEffect) + "], hit [" + Names(shared.m_hitEffect)
                + "], hitTerrain [" + Names(shared.m_hitTerrainEffect) + "], start [" + Names(shared.m_startEffect) + "]");
            Log.LogInfo(string.Format("[Mjolnir] Throw: damage multiplier {0}, stamina {1}, speed {2}, impact radius {3}, "
                + "max range {4}, hits buildings {5}, impact effects [{6}]",
                attack.m_damageMultiplier, attack.m_attackStamina, attack.m_projectileVel,
                impactRadius, MjolnirConfig.MaxRange.Value, MjolnirConfig.ThrowHitsBuildings.Value,
                Names(projectile.m_hitEffects)));
        }

        /// <summary>
        /// Null before CreateProjectile, or when the attach model was not found.
        /// </summary>
        internal static Transform ProjectileModel => projectilePrefab
            ? projectilePrefab.transform.Find(SpinPivotName + "/" + "TC_Mjolnir_model")
            : null;

        /// <summary>
        /// The prefab with the given name, or null (with a warning) when it does not exist or could do damage
        /// (Aoe, Projectile or SpawnAbility on it or in its children).
        /// </summary>
        internal static GameObject FindSafeEffect(string name)
        {
            // The live scene is asked first; Jötunn's PrefabManager is used when there is no scene
            // or it lacks the name.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab)
            {
                prefab = PrefabManager.Instance.GetPrefab(name);
            }

            if (!prefab)
            {
                Log.LogWarning(string.Format("[Mjolnir] Effect '{0}' not found; skipped", name));
                return null;
            }

            // Collects every offending type so one warning names them all; the true argument also
            // searches inactive children.
            var unsafeParts = new List<string>();
            if (prefab.GetComponentInChildren<Aoe>(true))
            {
                unsafeParts.Add("Aoe");
            }

            if (prefab.GetComponentInChildren<Projectile>(true))
            {
                unsafeParts.Add("Projectile");
            }

            if (prefab.GetComponentInChildren<SpawnAbility>(true))
            {
                unsafeParts.Add("SpawnAbility");
            }

            // Any one of the three is enough to reject the prefab.
            if (unsafeParts.Count > 0)
            {
                Log.LogWarning(string.Format("[Mjolnir] Effect '{0}' contains {1} and could deal damage; skipped", name, string.Join(", ", unsafeParts)));
                return null;
            }

            return prefab;
        }

        private static IEnumerable<EffectList.EffectData> ConfiguredImpactEffects()
        {
            // Reads the config value each time it is called.
            return EffectsFromList(MjolnirConfig.ImpactEffects.Value, "Impact");
        }

        /// <summary>The configured effects (comma separated) that exist as safe prefabs; missing or unsafe ones are named and skipped.</summary>
        internal static List<EffectList.EffectData> EffectsFromList(string list, string label)
        {
            var prefabs = new List<EffectList.EffectData>();
            // A null list becomes one empty entry and yields nothing; "a, ,b" yields "a", "" and
            // "b", and the blank middle entry is skipped.
            foreach (string part in (list ?? "").Split(','))
            {
                string entry = part.Trim();
                GameObject effect = entry == "" ? null : FindSafeEffect(entry);
                if (effect)
                {
                    Log.LogInfo(string.Format("[Mjolnir] {0} effect '{1}' added", label, entry));
                    // Names are not deduplicated, so a name given twice is added twice.
                    prefabs.Add(new EffectList.EffectData { m_prefab = effect });
                }
            }

            return prefabs;
        }

        /// <summary>
        /// Turns the thrown model so its long axis (the handle) points along the flight, or up for a tumbling
        /// throw, centres it on the spin pivot and applies the configured rotation adjustment.
        /// </summary>
        private static void AlignThrownModel()
        {
            Transform model = ProjectileModel;
            if (!model)
            {
                // No model leaves thrownVisualInfo unchanged.
                return;
            }

            Bounds bounds = ModelBounds(model, out bool found);
            if (!found)
            {
                thrownVisualInfo = "no mesh found on the thrown hammer model";
                Log.LogWarning("[Mjolnir] " + thrownVisualInfo);
                return;
            }

            Vector3 size = bounds.size;
            // The largest extent wins, with ties going to X and then Y: size (0.3, 1.2, 0.5) picks
            // Y.
            int longAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            // Picks the side of the model's origin the bounds reach further along that axis: min
            // -0.2 and max 1.0 give +1.
            float headSign = bounds.max[longAxis] >= -bounds.min[longAxis] ? 1f : -1f;
            // The larger of the other two axes; for size (0.3, 1.2, 0.5) that is Z.
            int headAxis = Enumerable.Range(0, 3)
                .Where(i => i != longAxis)
                .OrderByDescending(i => size[i])
                .First();

            Vector3 handle = Axis(longAxis) * headSign;
            Vector3 head = Axis(headAxis);
            bool tumble = MjolnirConfig.ThrowStyleSetting.Value == ThrowStyle.Tumble;
            Quaternion rotation = tumble
                ? Quaternion.LookRotation(Vector3.up, Vector3.forward)
                : Quaternion.LookRotation(Vector3.forward, Vector3.up);
            // The inverse of LookRotation(handle, head) turns the handle onto forward and the head
            // axis onto up. The straight target is the identity, so the handle points along the
            // flight. The tumble target swaps forward and up, so the handle stands up and the head
            // faces the flight.
            rotation *= Quaternion.Inverse(Quaternion.LookRotation(handle, head));

            Vector3 adjust = ParseRotation(MjolnirConfig.ThrownModelRotation.Value);
            // Multiplying on the left applies the adjustment about the pivot's axes, after the
            // alignment.
            Quaternion finalRotation = Quaternion.Euler(adjust) * rotation;
            model.localRotation = finalRotation;
            // Puts the centre of the turned bounds on the pivot, so the spin turns about the
            // middle: centre (0, 0.4, 0) with no rotation gives position (0, -0.4, 0).
            model.localPosition = -(finalRotation * bounds.center);

            thrownVisualInfo = string.Format("style {0}, long axis (handle) {1} toward the head, head-length axis {2}, model size {3}, ",
                    MjolnirConfig.ThrowStyleSetting.Value, AxisName(longAxis, headSign), AxisName(headAxis, 1f), size)
                + "spin axis " + (tumble ? string.Format("sideways (projectile local X) at {0} deg/s", MjolnirConfig.SpinSpeed.Value) : "none")
                + string.Format(", adjust {0}, final model rotation {1}", adjust, finalRotation.eulerAngles);
            Log.LogInfo("[Mjolnir] Thrown model aligned: " + thrownVisualInfo);
        }

        /// <summary>Bounds of the model's meshes in the model's own space, leaving out the aura.</summary>
        private static Bounds ModelBounds(Transform model, out bool found)
        {
            found = false;
            Bounds bounds = default(Bounds);
            // Bounds are taken in the model's own space, so they do not depend on the rotation an
            // earlier Apply set, and a second alignment gives the same result.
            Matrix4x4 toModel = model.worldToLocalMatrix;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh || IsInsideAura(filter.transform, model))
                {
                    continue;
                }

                Bounds mesh = filter.sharedMesh.bounds;
                Matrix4x4 meshToModel = toModel * filter.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The bits of corner pick the sign per axis: corner 5 (binary 101) is +X, -Y,
                    // +Z.
                    Vector3 local = mesh.center + Vector3.Scale(mesh.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = meshToModel.MultiplyPoint3x4(local);
                    if (!found)
                    {
                        // The first corner seeds the bounds; growing default(Bounds) would always
                        // take in the origin.
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            return bounds;
        }

        private static bool IsInsideAura(Transform transform, Transform model)
        {
            // Checks the mesh's own transform and its parents, stopping before the model, whose
            // own name is never checked.
            for (Transform current = transform; current && current != model; current = current.parent)
            {
                if (current.name == MjolnirBuffs.AuraName)
                {
                    return true;
                }
            }

            return false;
        }

        private static Vector3 Axis(int index)
        {
            switch (index)
            {
                case 0:
                    return Vector3.right;
                case 1:
                    return Vector3.up;
                default:
                    return Vector3.forward;
            }
        }

        private static string AxisName(int index, float sign)
        {
            // Index 1 with a negative sign gives "-Y".
            return (sign < 0f ? "-" : "+") + "XYZ"[index];
        }

        /// <summary>"x, y, z" in degrees; missing or unreadable parts count as 0.</summary>
        private static Vector3 ParseRotation(string value)
        {
            // The invariant culture reads "1.5" the same in every locale; "0, 90" gives (0, 90,
            // 0), and "a,45" gives (0, 45, 0).
            float[] parts = (value ?? "").Split(',')
                .Select(p => float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float angle) ? angle : 0f)
                .ToArray();
            return new Vector3(
                parts.Length > 0 ? parts[0] : 0f,
                parts.Length > 1 ? parts[1] : 0f,
                parts.Length > 2 ? parts[2] : 0f);
        }

        private static string Names(EffectList list)
        {
            // Entries that are null or have no prefab are left out of the names.
            return list == null || list.m_effectPrefabs == null
                ? ""
                : string.Join(", ", list.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name));
        }

        private static int CountHammers(Player player)
        {
            // Counts items by their shared name; the result only goes into the return log.
            return player.GetInventory().GetAllItems().Count(i => i.m_shared.m_name == MjolnirItem.NameToken);
        }

        internal static void OnLaunched(MjolnirProjectile hammer, ItemDrop.ItemData item)
        {
            // Keyed by the ItemData instance that ItemDropDropItemPatch later looks up; throwing
            // the same item again replaces its entry.
            inFlight[item] = hammer;
            Log.LogInfo(string.Format("[Mjolnir] Thrown from {0}", hammer.transform.position));
            Log.LogInfo(string.Format("[Mjolnir] Throw visual: {0}; flight direction {1}, sideways (spin) axis in world {2}",
                thrownVisualInfo, hammer.transform.forward, hammer.transform.right));
        }

        /// <summary>
        /// Flight ended without the item dropping (the game removed it): drop it where the projectile is,
        /// the drop patch then takes over as for a normal landing.
        /// </summary>
        internal static void OnProjectileDestroyed(MjolnirProjectile hammer, ItemDrop.ItemData item)
        {
            // ItemDropDropItemPatch removes the entry when the item is dropped, so a remaining
            // entry means no drop happened.
            if (!inFlight.ContainsKey(item))
            {
                return; // Landed and already dropped
            }

            Log.LogWarning(string.Format("[Mjolnir] Projectile vanished without dropping the hammer at {0}; dropping it there", hammer.transform.position));
            if (ZNetScene.instance)
            {
                // The patched DropItem removes the entry and starts the return as for a normal
                // landing.
                ItemDrop.DropItem(item, 1, hammer.transform.position, Quaternion.identity);
            }
            else
            {
                // No drop will happen here, so the entry is removed directly.
                inFlight.Remove(item);
                Log.LogError("[Mjolnir] World is shutting down; could not drop the hammer");
            }
        }

        // One frame later the dropped hammer may already be gone
        private static IEnumerator RecallNextFrame(ItemDrop drop, Character owner)
        {
            // A null yield resumes on the next frame.
            yield return null;
            if (!drop)
            {
                Log.LogWarning("[Mjolnir] Dropped hammer already gone before recall (picked up some other way?)");
                yield break;
            }

            // Recall only for its owner; anyone else leaves it on the ground
            if (!(owner is Player player) || player != Player.m_localPlayer || player.IsDead())
            {
                Log.LogInfo(string.Format("[Mjolnir] Owner is gone or dead; hammer left on the ground at {0}", drop.transform.position));
                yield break;
            }

            // The returned hammer is equipped in a nested coroutine that this one waits on.
            if (TryPickUp(drop, player, out ItemDrop.ItemData returned))
            {
                yield return EquipWhenFree(player, returned);
            }
        }

        /// <summary>Picks a dropped hammer back up with the game's own pickup; false when the inventory refuses.</summary>
        internal static bool TryPickUp(ItemDrop drop, Player player, out ItemDrop.ItemData returned)
        {
            // Set even when the pickup fails; callers use it only when the result is true.
            returned = drop.m_itemData;
            Vector3 landed = drop.transform.position;

            // A full inventory refuses the pickup and leaves the hammer on the ground
            if (!player.Pickup(drop.gameObject, false, false))
            {
                Log.LogWarning(string.Format("[Mjolnir] Could not return (inventory full?); hammer left on the ground at {0}", landed));
                player.Message(MessageHud.MessageType.Center, "Mjölnir could not return and lies where it landed");
                return false;
            }

            Log.LogInfo(string.Format("[Mjolnir] Returned to {0} from {1}; Mjolnir count in inventory: {2}",
                player.GetPlayerName(), landed, CountHammers(player)));
            return true;
        }

        /// <summary>
        /// Equips the returned hammer once the thrower is out of attack and dodge, or after a timeout; busy
        /// hands leave it in the inventory.
        /// </summary>
        internal static IEnumerator EquipWhenFree(Player player, ItemDrop.ItemData returned)
        {
            float waited = 0f;
            // Ends when the player is free, gone or dead, or after RecallEquipTimeout: an attack
            // lasting 0.5 s at 60 fps waits about 30 frames.
            while (player && !player.IsDead() && (player.InAttack() || player.InDodge())
                   && waited < RecallEquipTimeout)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // Gone, dead, or the hammer is no longer in the inventory: nothing to equip
            if (!player || player.IsDead() || !player.GetInventory().ContainsItem(returned))
            {
                yield break;
            }

            // Either hand in use skips the equip, so anything the player picked up meanwhile is
            // never swapped out.
            if (player.GetRightItem() != null || player.GetLeftItem() != null)
            {
                Log.LogInfo("[Mjolnir] Hands not free; returned hammer left in the inventory");
                yield break;
            }

            // A refused equip leaves the hammer in the inventory.
            bool equipped = player.EquipItem(returned);
            Log.LogInfo(equipped
                ? string.Format("[Mjolnir] Re-equipped after {0:0.00}s", waited)
                : "[Mjolnir] Could not re-equip (swimming or in an animation?); it is in the inventory");
        }
    }
}
