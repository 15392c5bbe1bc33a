/*
 * Clones the iron sledge into a new forge recipe once vanilla prefabs exist, then pushes
 * config-driven stats into the clone's shared item data each time items are registered or the
 * config reloads. Damage, movement and the primary attack are each captured from the clone the
 * first time they are touched, and every later apply starts again from that saved value, so
 * repeated reloads never stack. ApplyConfig hands the shared data and the slam radius on to the
 * tier, throw and aura code. A Harmony patch swaps in the chosen swing effect lists only while a
 * melee attack with this hammer runs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Mjolnir
{
    /// <summary>
    /// The hammer item, cloned from the iron sledge: its recipe, lightning damage, movement,
    /// primary attack and swing effects, all re-applied whenever the config changes.
    /// </summary>
    internal static class MjolnirItem
    {
        /// <summary>
        /// Name the clone is registered under in CreateItem.
        /// </summary>
        public const string PrefabName = "TC_Mjolnir";
        public const string BasePrefab = "SledgeIron";
        /// <summary>
        /// The melee patch recognizes this hammer only by the weapon's shared name being equal to
        /// this token.
        /// </summary>
        public const string NameToken = "$item_tc_mjolnir";
        public const string DescriptionToken = "$item_tc_mjolnir_description";

        /// <summary>
        /// Assigned in Init before any event is subscribed, so every handler below can log through
        /// it.
        /// </summary>
        private static ManualLogSource Log;
        /// <summary>
        /// Stays null until CreateItem runs, and ApplyConfig does nothing until then.
        /// </summary>
        private static CustomItem customItem;

        /// <summary>
        /// The cloned sledge's own slam, saved the first time so "PrimaryAttackFrom" can copy
        /// another weapon's attack or fall back to it; its radius is handed to the throw.
        /// </summary>
        private static Attack originalAttack;
        /// <summary>
        /// Taken from the saved slam's ray width the first time ApplyPrimaryAttack runs; it keeps
        /// the float default of zero before that.
        /// </summary>
        public static float SlamRadius { get; private set; }

        /// <summary>Forge level the recipe needs.</summary>
        private const int MinStationLevel = 2;

        // The iron sledge, iron and Eikthyr's trophy.
        private static readonly (string item, int amount)[] CraftCost =
        {
            (BasePrefab, 1), ("Iron", 10), ("TrophyEikthyr", 1),
        };

        /// <summary>
        /// Nullable so that "not captured yet" is kept apart from a real zero; filled on the first
        /// apply and never changed after that.
        /// </summary>
        private static HitData.DamageTypes? originalDamages;
        private static float? originalMovement;
        /// <summary>
        /// Three lists in the order trigger, hit and hit-terrain. The array is null until
        /// ChooseSwingEffects first runs, and the melee patch leaves attacks alone while it is
        /// null.
        /// </summary>
        private static EffectList[] swingEffects;

        // ------------------------------------------------------------------ items

        public static void Init(ManualLogSource log)
        {
            Log = log;
            AddTranslations();
            // CreateItem unsubscribes itself, so the clone is made only once even if this event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable += CreateItem;
            // ApplyConfig runs both here and on every config reload, so each step it calls has to
            // be safe to repeat.
            ItemManager.OnItemsRegistered += ApplyConfig;
            MjolnirConfig.Reloaded += ApplyConfig;
        }

        /// <summary>
        /// Settings pushed into the cloned shared data, whenever ObjectDB - and later a config
        /// change - gives them to us, so the tooltip always matches the config.
        /// </summary>
        private static void ApplyConfig()
        {
            // Returns early when ObjectDB is missing or the clone failed to register or was never
            // created, so an early reload changes nothing.
            if (ObjectDB.instance == null || customItem == null || !customItem.ItemDrop)
            {
                return;
            }
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            ApplyLightning(shared);
            // The recipe may be absent; the null-conditional then passes null to the tier code.
            MjolnirTiers.Apply(customItem.Recipe?.Recipe, shared, CraftCost);
            ApplyMovement(shared);
            // Must run before MjolnirThrow.Apply, because on the first apply it is what sets
            // SlamRadius.
            ApplyPrimaryAttack(shared);
            MjolnirThrow.Apply(shared, SlamRadius);
            MjolnirBuffs.ApplyAura(customItem.ItemPrefab);
        }

        /// <summary>
        /// With "NoMovementPenalty" the sledge's original movement modifier is clamped to no
        /// slowdown; otherwise it is restored as it was.
        /// </summary>
        private static void ApplyMovement(ItemDrop.ItemData.SharedData shared)
        {
            if (!originalMovement.HasValue)
            {
                originalMovement = shared.m_movementModifier;
            }
            // Only a negative modifier changes: -0.2 becomes 0, while a positive 0.1 stays 0.1.
            // With the option off, the saved value is written back unchanged.
            shared.m_movementModifier = MjolnirConfig.NoMovementPenalty.Value
                                            ? Mathf.Max(0f, originalMovement.Value)
                                            : originalMovement.Value;
            Log.LogInfo($"[Mjolnir] Movement modifier: original {originalMovement.Value}, now {shared.m_movementModifier}");
        }

        private static void ApplyLightning(ItemDrop.ItemData.SharedData shared)
        {
            if (!originalDamages.HasValue)
            {
                // DamageTypes is a struct (it is wrapped in a Nullable), so this saves a copy. The
                // bonus is therefore added to the base each time: base lightning 0 with config 30
                // gives 30, and a reload to 40 gives 40, not 70.
                originalDamages = shared.m_damages;
                var d = shared.m_damages;
                var p = shared.m_damagesPerLevel;
                Log.LogInfo($"[Mjolnir] Base damage: blunt {d.m_blunt}, slash {d.m_slash}, pierce {d.m_pierce}, chop {d.m_chop}, pickaxe {d.m_pickaxe}, "
                            + $"lightning {d.m_lightning}; per level: blunt +{p.m_blunt}, pickaxe +{p.m_pickaxe}, lightning +{p.m_lightning}");
            }
            var damages = originalDamages.Value;
            damages.m_lightning += MjolnirConfig.LightningDamage.Value;
            shared.m_damages = damages;
            Log.LogInfo($"[Mjolnir] Lightning damage set to {damages.m_lightning}");
        }

        private static void AddTranslations()
        {
            // The translation keys are the tokens without their leading '$'.
            var localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                [NameToken.TrimStart('$')] = "Mjölnir",
                [DescriptionToken.TrimStart('$')] = "Thor's hammer, reforged from iron and the storm-power of Eikthyr.",
            });
        }

        /// <summary>
        /// The iron sledge cloned under a new name, crafted at the forge from the listed cost.
        /// </summary>
        private static void CreateItem()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= CreateItem;
            var itemConfig = new ItemConfig
            {
                Name = NameToken,
                Description = DescriptionToken,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = MinStationLevel,
                Requirements = CraftCost.Select(c => new RequirementConfig(c.item, c.amount, 0, recover: true)).ToArray(),
            };
            customItem = new CustomItem(PrefabName, BasePrefab, itemConfig);
            if (ItemManager.Instance.AddItem(customItem))
            {
                Log.LogInfo($"[Mjolnir] Item {PrefabName} cloned from {BasePrefab} and registered");
                // The throw projectile is built only when registration succeeded, from the
                // registered prefab.
                MjolnirThrow.CreateProjectile(customItem.ItemPrefab);
            }
            else
            {
                Log.LogError($"[Mjolnir] Failed to register {PrefabName} (is the {BasePrefab} prefab missing?)");
            }
        }

        /// <summary>
        /// The hammer's primary attack: the sledge's own slam, or with "PrimaryAttackFrom" any
        /// other weapon's primary attack (its animation, combo, range, width, height). The
        /// original slam is saved once, so reloads and repeats start from it.
        /// </summary>
        private static void ApplyPrimaryAttack(ItemDrop.ItemData.SharedData shared)
        {
            var odb = ObjectDB.instance;
            if (originalAttack == null)
            {
                // Cloned so that later replacements of shared.m_attack leave the saved slam as it
                // was.
                originalAttack = shared.m_attack.Clone();
                SlamRadius = originalAttack.m_attackRayWidth;
                Log.LogInfo($"[Mjolnir] Saved original slam: animation {originalAttack.m_attackAnimation}, "
                            + $"type {originalAttack.m_attackType}, radius {SlamRadius}");
            }
            // A null or blank setting, or the sledge's own prefab name, keeps the saved slam.
            var from = (MjolnirConfig.PrimaryAttackFrom.Value ?? "").Trim();
            var source = originalAttack;
            ItemDrop.ItemData.SharedData donor = null;
            if (from != "" && from != BasePrefab)
            {
                var donorPrefab = odb.GetItemPrefab(from);
                var donorDrop = donorPrefab ? donorPrefab.GetComponent<ItemDrop>() : null;
                var donorAttack = donorDrop ? donorDrop.m_itemData.m_shared.m_attack : null;
                // A prefab that is missing, has no ItemDrop, or whose attack has no animation name
                // is rejected, and the slam is kept.
                if (donorAttack == null || string.IsNullOrEmpty(donorAttack.m_attackAnimation))
                {
                    Log.LogError($"[Mjolnir] PrimaryAttackFrom '{from}' is not a weapon with a primary attack; keeping the slam");
                }
                else
                {
                    source = donorAttack;
                    donor = donorDrop.m_itemData.m_shared;
                    Log.LogInfo($"[Mjolnir] Copying primary attack from {from} (its holding pose {donor.m_animationState}, ours {shared.m_animationState})");
                }
            }

            // Runs whether or not a donor was found; donor stays null when the slam is kept.
            ChooseSwingEffects(shared, donor);

            // Works on a clone, so neither the donor weapon's attack nor the saved slam is
            // changed.
            var attack = source.Clone();
            if (MjolnirConfig.SingleHitOnly.Value && attack.m_attackChainLevels > 1)
            {
                Log.LogInfo($"[Mjolnir] SingleHitOnly: {attack.m_attackChainLevels}-hit combo reduced to its first hit");
                // The first hit is chosen by appending "0" to the animation name, and a chain
                // level count of 1 ends the combo there; a 3-hit combo becomes 1 level.
                attack.m_attackAnimation += "0";
                attack.m_attackChainLevels = 1;
            }
            // The stamina cost always comes from config, whichever attack was copied.
            attack.m_attackStamina = MjolnirConfig.PrimaryStaminaCost.Value;
            shared.m_attack = attack;
            Log.LogInfo($"[Mjolnir] Primary attack: animation {attack.m_attackAnimation}, type {attack.m_attackType}, "
                        + $"combo {attack.m_attackChainLevels}, range {attack.m_attackRange}, angle {attack.m_attackAngle}, "
                        + $"width {attack.m_attackRayWidth}, height {attack.m_attackHeight}, stamina {attack.m_attackStamina}");
        }

        /// <summary>
        /// The swing's hit effects once chosen (the borrowed weapon's, the hammer's own or none,
        /// per "SwingEffects"), extended with "SwingHitEffects".
        /// </summary>
        internal static EffectList SwingHitEffects => swingEffects?[1];

        private static void ChooseSwingEffects(ItemDrop.ItemData.SharedData own, ItemDrop.ItemData.SharedData donor)
        {
            EffectList[] chosen;
            switch (MjolnirConfig.SwingEffects.Value)
            {
                case SwingEffectsMode.Sledgehammer:
                    // Sledgehammer mode keeps the hammer's own lists even when another weapon's attack
                    // was borrowed.
                    chosen = new[] { own.m_triggerEffect, own.m_hitEffect, own.m_hitTerrainEffect };
                    break;
                case SwingEffectsMode.None:
                    chosen = new[] { new EffectList(), new EffectList(), new EffectList() };
                    break;
                // Any other mode takes the donor's lists when an attack was borrowed and otherwise
                // falls back to the hammer's own.
                default:
                    chosen = donor != null
                                 ? new[] { donor.m_triggerEffect, donor.m_hitEffect, donor.m_hitTerrainEffect }
                                 : new[] { own.m_triggerEffect, own.m_hitEffect, own.m_hitTerrainEffect };
                    break;
            }
            // A missing hit list or a list without prefabs counts as empty, so the configured
            // extras are still added.
            var hit = chosen[1]?.m_effectPrefabs ?? new EffectList.EffectData[0];
            var extra = hit.ToList();
            extra.AddRange(MjolnirThrow.EffectsFromList(MjolnirConfig.SwingHitEffects.Value, "Swing hit"));
            // Only the hit list is rebuilt; the trigger and hit-terrain entries are the chosen
            // lists themselves.
            swingEffects = new[]
            {
                chosen[0],
                new EffectList { m_effectPrefabs = extra.ToArray() },
                chosen[2],
            };
            Log.LogInfo($"[Mjolnir] Swing effects ({MjolnirConfig.SwingEffects.Value}): trigger [{Names(swingEffects[0])}], "
                        + $"hit [{Names(swingEffects[1])}], hitTerrain [{Names(swingEffects[2])}]");
        }

        private static string Names(EffectList list)
        {
            // Null entries and entries without a prefab are skipped; a null list yields an empty
            // string.
            return list?.m_effectPrefabs != null
                       ? string.Join(", ", list.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                       : "";
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static class AttackDoMeleeAttackPatch
        {
            // Swaps the item's three swing effect lists for the chosen ones around a swing of
            // this hammer only, and puts the originals back afterwards.
            private static void Prefix(Attack __instance, out EffectList[] __state)
            {
                // A null state tells the finalizer that nothing was swapped.
                __state = null;
                var weapon = __instance.m_weapon;
                if (MjolnirItem.swingEffects == null || weapon == null || weapon.m_shared.m_name != NameToken)
                {
                    return;
                }
                var shared = weapon.m_shared;
                // The weapon's own lists are saved so the finalizer can put them back.
                __state = new[] { shared.m_triggerEffect, shared.m_hitEffect, shared.m_hitTerrainEffect };
                shared.m_triggerEffect = MjolnirItem.swingEffects[0];
                shared.m_hitEffect = MjolnirItem.swingEffects[1];
                shared.m_hitTerrainEffect = MjolnirItem.swingEffects[2];
            }

            /// <summary>
            /// A Harmony finalizer runs even when DoMeleeAttack throws, so the item's own lists are
            /// restored in every case.
            /// </summary>
            private static void Finalizer(Attack __instance, EffectList[] __state)
            {
                if (__state == null)
                {
                    return;
                }
                var shared = __instance.m_weapon.m_shared;
                shared.m_triggerEffect = __state[0];
                shared.m_hitEffect = __state[1];
                shared.m_hitTerrainEffect = __state[2];
            }
        }
    }
}
