/*
 * Turns the configured per-level strings into one quality table for the hammer, and Harmony
 * patches enforce it at runtime. Apply must run once ObjectDB is loaded: it clamps the quality
 * cap, parses blunt damage and pickaxe tier into the static arrays, and merges the craft cost and
 * each upgrade string into one amount row per material. It then writes one requirement per
 * material into the recipe. The patches read that shared state: the requirement-to-row dictionary
 * answers GetAmount, the blunt array corrects GetDamage, and the tier array is copied into the
 * shared tier before each attack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Mjolnir
{
    /// <summary>
    /// The tier table: what each quality level costs, and the blunt damage and pickaxe tier it gives.
    /// Harmony patches keep the amounts, the damage and the pickaxe tier in step with quality.
    /// </summary>
    internal static class MjolnirTiers
    {
        /// <summary>the highest quality the forge can reach</summary>
        private const int MaxForgeQuality = 6;

        /// <summary>
        /// Set by Init; Apply and ParseMaterials log through it, so Init must run before Apply.
        /// </summary>
        private static ManualLogSource Log;

        public static void Init(ManualLogSource log) => Log = log;

        /// <summary>Builds the quality table from config and puts it in the recipe and the Harmony patches.</summary>
        public static void Apply(Recipe recipe, ItemDrop.ItemData.SharedData shared, IEnumerable<(string Prefab, int Amount)> craftCost)
        {
            ObjectDB db = ObjectDB.instance;
            // On this early return the recipe and shared data stay untouched, and the patches keep
            // using the default arrays and whatever rows the dictionary already held.
            if (recipe == null || db == null)
            {
                Log.LogError("[Mjolnir] Tiers: recipe or ObjectDB missing; upgrades not set");
                return;
            }

            // the cap is reachable at most by the highest upgrade on the forge
            int max = Mathf.Clamp(MjolnirConfig.MaxQuality.Value, 1, MaxForgeQuality);
            // For example, a configured 9 becomes 6 with this warning, and 0 becomes 1.
            if (max != MjolnirConfig.MaxQuality.Value)
                Log.LogWarning($"[Mjolnir] Tiers: MaxQuality {MjolnirConfig.MaxQuality.Value} is not reachable at the forge; using {max}");
            // Writing the cap into the shared data is what limits how far the item can be
            // upgraded.
            shared.m_maxQuality = max;

            // one blunt damage and pickaxe tier per level, the last one repeated
            blunt = ParseList(MjolnirConfig.BluntPerQuality.Value, max, shared.m_damages.m_blunt,
                s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
            // Both lists fall back to the item's own value when nothing parses; for example "55,
            // 70" with a cap of 4 gives 55, 70, 70, 70.
            toolTier = ParseList(MjolnirConfig.ToolTierPerQuality.Value, max, shared.m_toolTier,
                s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));

            // one amount per level and material
            var table = new Dictionary<string, int[]>();
            // The craft cost always fills slot 1 of each material's row.
            foreach ((string prefab, int amount) in craftCost)
                Add(prefab, 1, amount);
            for (int q = 2; q <= max; q++)
            {
                // Upgrade string i is the cost of quality i + 2, so the first string pays for
                // quality 2; levels past the last string get no amounts in any row.
                int i = q - 2;
                if (i >= MjolnirConfig.UpgradeMaterials.Length)
                    break;
                foreach ((string prefab, int amount) in ParseMaterials(MjolnirConfig.UpgradeMaterials[i].Value))
                    Add(prefab, q, amount);
            }

            // Cleared so a rerun drops the rows keyed by the previous requirement objects, which
            // the rebuilt recipe no longer holds.
            amountsByQuality.Clear();
            var resources = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int[]> row in table)
            {
                GameObject prefab = db.GetItemPrefab(row.Key);
                ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!item)
                {
                    // A material that can't be resolved loses its whole row, at every quality
                    // level, not just the level that named it.
                    Log.LogError($"[Mjolnir] Tiers: material '{row.Key}' not found; left out of the recipe");
                    continue;
                }
                // Per-level amount is zero because the GetAmount patch supplies each level's
                // amount from the row; m_amount shows the craft amount, and is 0 for a material
                // used only in upgrades.
                var requirement = new Piece.Requirement { m_resItem = item, m_amount = row.Value[1], m_amountPerLevel = 0, m_recover = true };
                // Keyed by this requirement object, which is how the GetAmount patch finds the row
                // again.
                amountsByQuality[requirement] = row.Value;
                resources.Add(requirement);
            }
            recipe.m_resources = resources.ToArray();

            for (int q = 1; q <= max; q++)
            {
                // Only materials with a nonzero amount at this level are listed.
                string steps = string.Join(", ", resources.Where(r => amountsByQuality[r][q] > 0).Select(r => $"{r.m_resItem.name} {amountsByQuality[r][q]}"));
                // The forge level shown is the recipe's minimum station level plus q - 1; for
                // example a minimum of 2 at quality 3 prints 4.
                Log.LogInfo($"[Mjolnir] Quality {q} (forge level {recipe.m_minStationLevel + q - 1}): "
                    + $"{(q == 1 ? "craft" : "upgrade")} [{steps}], blunt {Blunt(q)}, "
                    + $"lightning {Lightning(shared, q):0.#}, chain {ChainDamage(q):0.#}, tool tier {ToolTier(q)}");
            }

            // Adds an amount at a quality level, one row per material with a slot per level up to the cap.
            void Add(string item, int quality, int amount)
            {
                // Each row has max + 1 slots with slot 0 unused, and quality never exceeds max
                // here, so the index stays in range; a material named twice at one level has its
                // amounts summed.
                if (!table.TryGetValue(item, out int[] amounts))
                    table[item] = amounts = new int[max + 1];
                amounts[quality] += amount;
            }
        }

        /// <summary>Blunt damage for a quality level, the last value for levels past the list.</summary>
        public static float Blunt(int quality) => blunt[Mathf.Clamp(quality, 1, blunt.Length) - 1];

        /// <summary>How much bigger the hammer hits than at quality 1, for lightning and chain.</summary>
        public static float Scale(int quality) => blunt[0] > 0f ? Blunt(quality) / blunt[0] : 1f;

        /// <summary>The pickaxe tier for a quality level.</summary>
        public static int ToolTier(int quality) => toolTier[Mathf.Clamp(quality, 1, toolTier.Length) - 1];

        /// <summary>The chain-lightning damage for a quality level, scaled by the same factor.</summary>
        public static float ChainDamage(int quality) => MjolnirConfig.ChainDamage.Value * (MjolnirConfig.ScaleChainDamage.Value ? Scale(quality) : 1f);

        /// <summary>
        /// Lightning grows in step with blunt; for example blunt 55 at quality 1 and 110 at quality
        /// 3 doubles a base lightning of 20 to 40. Scale returns 1 when the first blunt value is
        /// not positive.
        /// </summary>
        private static float Lightning(ItemDrop.ItemData.SharedData shared, int quality) => shared.m_damages.m_lightning * Scale(quality);

        /// <summary>
        /// The item is recognised by its shared name token, so any item carrying that token is
        /// patched too.
        /// </summary>
        private static bool IsMjolnir(ItemDrop.ItemData item) => item != null && item.m_shared.m_name == MjolnirItem.NameToken;

        /// <summary>Reads a comma-separated list, skipping unreadable points and padding to the count.</summary>
        private static T[] ParseList<T>(string text, int count, T fallback, Func<string, T> parse)
        {
            var values = new List<T>();
            // Each piece is parsed on its own, and a piece that throws is dropped, which shifts
            // later values down a level; for example "55, x, 80" gives 55, 80.
            foreach (string piece in (text ?? "").Split(','))
                try { values.Add(parse(piece.Trim())); }
                catch { }
            // Only when no piece parsed does the item's own value stand in; entries beyond the
            // count are cut off by Take.
            if (values.Count == 0)
                values.Add(fallback);
            while (values.Count < count)
                values.Add(values[values.Count - 1]);
            return values.Take(count).ToArray();
        }

        /// <summary>Prefab:Amount pieces, left-out pieces logged.</summary>
        private static IEnumerable<(string Prefab, int Amount)> ParseMaterials(string text)
        {
            // A piece counts only with exactly one colon, a positive whole amount and a non-empty
            // name; blank pieces, such as after a trailing comma, are skipped without a warning.
            // For example "Iron:10, :3" yields Iron 10 and warns about ":3".
            foreach (string piece in (text ?? "").Split(','))
            {
                string[] parts = piece.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0 && parts[0].Trim() != "")
                    yield return (parts[0].Trim(), amount);
                else if (piece.Trim() != "")
                    Log.LogWarning($"[Mjolnir] Tiers: could not read material '{piece.Trim()}' (use Prefab:Amount)");
            }
        }

        /// <summary>Amount per quality for each requirement the recipe is built from.</summary>
        private static readonly Dictionary<Piece.Requirement, int[]> amountsByQuality = new Dictionary<Piece.Requirement, int[]>();

        /// <summary>
        /// Defaults that hold until Apply replaces both arrays.
        /// </summary>
        private static float[] blunt = { 55f };
        private static int[] toolTier = { 2 };

        /// <summary>
        /// Gives each requirement of the recipe the amount its row holds for the quality level asked for,
        /// and nothing for levels outside the table.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class RequirementGetAmountPatch
        {
            /// <summary>
            /// Only requirements built by Apply are in the dictionary, so every other recipe keeps
            /// the game's result; quality 0 or above the cap returns 0.
            /// </summary>
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (amountsByQuality.TryGetValue(__instance, out int[] amounts))
                    __result = qualityLevel >= 1 && qualityLevel < amounts.Length ? amounts[qualityLevel] : 0;
            }
        }

        /// <summary>Damage by quality: the blunt and lightning come from the config, per level.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
        private static class ItemDataGetDamagePatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result)
            {
                if (!IsMjolnir(__instance))
                    return;
                ItemDrop.ItemData.SharedData shared = __instance.m_shared;
                // Quality 0 or below is treated as no levels gained.
                float levels = Mathf.Max(0, quality - 1);
                // The subtracted term is base plus per-level growth for quality - 1 levels, so
                // when the game's result equals it the blunt ends at Blunt(quality). For example
                // base 55, per level 6 and quality 3 give 67; a configured 90 adds 23. Other
                // damage types are left as they were.
                __result.m_blunt += Blunt(quality) - (shared.m_damages.m_blunt + shared.m_damagesPerLevel.m_blunt * levels);
                __result.m_lightning += Lightning(shared, quality) - (shared.m_damages.m_lightning + shared.m_damagesPerLevel.m_lightning * levels);
            }
        }

        /// <summary>Pickaxe hits: the blow uses the shared tier, so Mjolnir copies its quality's tier first.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class AttackStartPatch
        {
            /// <summary>
            /// Shared data is common to every copy of the item, so the tier is rewritten before
            /// each attack to match this copy's quality, and it stays at that value until the next
            /// attack.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData weapon)
            {
                if (IsMjolnir(weapon))
                    weapon.m_shared.m_toolTier = ToolTier(weapon.m_quality);
            }
        }
    }
}
