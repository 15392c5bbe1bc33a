/*
 * Adds lightning powers to the hammer item whose shared name is ItemName. A Harmony postfix on
 * Character.Damage catches the local player's melee hits with it and calls TryChain, which may
 * strike the nearest enemies with extra lightning hits; the inChain flag and the ranged mark on
 * those hits keep them from chaining again. ApplyAura, given the item prefab, works on both the
 * in-hand attach model and the thrown projectile model: it copies glow particle systems and lights
 * from other configured prefabs onto them, recolours everything to one hue and appends a cloned,
 * tinted skin material. It also rebuilds the crackle list that UpdateCrackle uses to spawn sparks
 * on the held model. Init must run first, because every path writes to Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Mjolnir
{
    internal static class MjolnirBuffs
    {
        public const string AuraName = "TC_Mjolnir_aura";
        public const string SkinMaterialName = "TC_Mjolnir_skin";
        /// <summary>
        /// Compared with ItemData.m_shared.m_name, the item's display-name token, both in the hit
        /// patch and in UpdateCrackle.
        /// </summary>
        private const string ItemName = MjolnirItem.NameToken;
        /// <summary>
        /// Looked up once, on the first chain, through ChainEffects; names that yield no prefab are
        /// left out.
        /// </summary>
        private static readonly string[] ChainEffectNames = { "fx_chainlightning_hit", "sfx_weapons_lightning_chain" };
        /// <summary>
        /// The tint properties that are scaled or hue-shifted on cloned materials; a shader without
        /// a given property is skipped through HasProperty.
        /// </summary>
        private static readonly string[] ColorProperties = { "_Color", "_TintColor", "_EmissionColor" };

        /// <summary>
        /// Null until Init runs, so any logging path before that throws.
        /// </summary>
        private static ManualLogSource Log;
        /// <summary>
        /// Cached by ChainEffects after the first build and reused for every later chain.
        /// </summary>
        private static EffectList chainEffects;

        // Bolts fire damage through Character.Damage; don't let them re-trigger
        private static bool inChain;

        public static void Init(ManualLogSource log) => Log = log;

        // ---- Chain lightning ---------------------------------------------

        public static void TryChain(Character first, Character attacker, string source, int quality)
        {
            // The roll passes only when Random.value falls below the chance: with 0.25, a value of
            // 0.2 chains and 0.3 does not. A chance of zero or less skips the roll entirely.
            float chance = MjolnirConfig.ChainChance.Value;
            if (inChain || !first || !attacker || chance <= 0f || UnityEngine.Random.value >= chance)
                return;

            Vector3 origin = first.GetCenterPoint();
            float range = MjolnirConfig.ChainRange.Value;

            // Candidates are living enemies of the attacker, other than the first victim and the
            // attacker, within range of the first victim's centre. They are sorted nearest first
            // and cut to ChainTargets. A negative setting becomes 0, so no bolts hit, but the
            // origin effect and the log line below still fire.
            List<Character> targets = Character.GetAllCharacters()
                .Where(c => c && c != first && c != attacker && !c.IsDead()
                            && BaseAI.IsEnemy(attacker, c)
                            && Vector3.Distance(origin, c.GetCenterPoint()) <= range)
                .OrderBy(c => Vector3.Distance(origin, c.GetCenterPoint()))
                .Take(Mathf.Max(0, MjolnirConfig.ChainTargets.Value))
                .ToList();

            // The same damage goes to every target. The number comes from the item's quality,
            // which the hit patch passes in as m_quality.
            float damage = MjolnirTiers.ChainDamage(quality);
            EffectList effects = ChainEffects();
            // One effect plays at the first victim, then one more at each target struck.
            effects.Create(origin, Quaternion.identity);

            // Set before any bolt lands, because each target.Damage call runs the Character.Damage
            // postfix again. The finally block clears the flag even if a Damage call throws, so a
            // failed chain cannot block all later chains.
            inChain = true;
            try
            {
                foreach (Character target in targets)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_lightning = damage;
                    hit.m_point = target.GetCenterPoint();
                    hit.m_dir = (hit.m_point - origin).normalized;
                    // Marking the bolt as ranged makes the hit patch skip it as well, a second
                    // guard next to inChain.
                    hit.m_ranged = true;
                    hit.SetAttacker(attacker);
                    target.Damage(hit);
                    effects.Create(hit.m_point, Quaternion.identity);
                }
            }
            finally
            {
                inChain = false;
            }

            Log.LogInfo($"[Mjolnir] Chain lightning ({source}, quality {quality}) from {first.m_name}: "
                        + $"{targets.Count} extra targets, {damage:0.#} lightning each");
        }

        private static EffectList ChainEffects()
        {
            if (chainEffects == null)
            {
                // Built only once. If a prefab is not yet loaded on the first chain, it stays out
                // of the list for the rest of the session, since the cache is never rebuilt.
                chainEffects = new EffectList
                {
                    m_effectPrefabs = ChainEffectNames.Select(MjolnirThrow.FindSafeEffect)
                        .Where(p => p).Select(p => new EffectList.EffectData { m_prefab = p }).ToArray()
                };
            }
            return chainEffects;
        }

        // ---- Aura + electric skin ----------------------------------------

        public static void ApplyAura(GameObject itemPrefab)
        {
            // The in-hand model is the item's attach prefab. A missing item prefab passes null on,
            // and BuildAura and ApplySkin then just log or return.
            GameObject attach = itemPrefab ? ItemStand.GetAttachPrefab(itemPrefab) : null;
            // The aura is built before the skin so that ApplySkin can skip the aura's own meshes
            // by name and leave them unskinned.
            BuildAura(attach ? attach.transform : null, "in hand");
            BuildAura(MjolnirThrow.ProjectileModel, "thrown");

            // One skin material is built and shared by both models. A null result still goes to
            // ApplySkin, which then only strips an earlier skin.
            Material skin = BuildSkinMaterial();
            ApplySkin(attach ? attach.transform : null, skin, "in hand");
            ApplySkin(MjolnirThrow.ProjectileModel, skin, "thrown");

            // Replaced on every call, so a later ApplyAura picks up changed CrackleEffects
            // settings for UpdateCrackle.
            crackleEffects = new EffectList
            {
                m_effectPrefabs = MjolnirThrow.EffectsFromList(MjolnirConfig.CrackleEffects.Value, "Crackle").ToArray()
            };
        }

        // A clone of the first configured material that is loaded, recoloured and
        // brightened, so the other items sharing that material stay as they are
        private static Material BuildSkinMaterial()
        {
            if (!MjolnirConfig.ElectricSkin.Value)
            {
                Log.LogInfo("[Mjolnir] Electric skin off");
                return null;
            }

            // Searches every Material Unity has loaded, assets included, by exact name. Entries
            // are tried in SkinFrom order, and the first one found wins.
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            foreach (string want in (MjolnirConfig.SkinFrom.Value ?? "").Split(','))
            {
                string name = want.Trim();
                Material source = name == "" ? null : all.FirstOrDefault(m => m && m.name == name);
                if (!source)
                {
                    if (name != "") Log.LogInfo($"[Mjolnir] Electric skin: material {name} not found");
                    continue;
                }

                // Shift its own hue to keep the animated texture; fall back to a plain copy
                Material skin = TryAuraHue(out float hue) ? ShiftMaterial(source, hue) : new Material(source);
                skin.name = SkinMaterialName;
                // The colour channels are multiplied and alpha is left alone. With strength 2, a
                // _Color of (0.3, 0.5, 1, 0.8) becomes (0.6, 1, 2, 0.8); values above 1 stay as
                // HDR brightness.
                float strength = Mathf.Clamp(MjolnirConfig.SkinIntensity.Value, 0f, 3f);
                foreach (string prop in ColorProperties)
                {
                    if (skin.HasProperty(prop))
                    {
                        Color c = skin.GetColor(prop);
                        skin.SetColor(prop, new Color(c.r * strength, c.g * strength, c.b * strength, c.a));
                    }
                }

                Log.LogInfo($"[Mjolnir] Electric skin from material {name} (shader "
                            + $"{(skin.shader ? skin.shader.name : "none")}, "
                            + $"texture {(skin.mainTexture ? skin.mainTexture.name : "none")}), "
                            + $"intensity {strength}");
                return skin;
            }

            Log.LogWarning("[Mjolnir] Electric skin: none of SkinFrom ("
                           + MjolnirConfig.SkinFrom.Value + ") is loaded; no skin");
            return null;
        }

        /// <summary>
        /// Can be run again on the same model. Any material whose name starts with SkinMaterialName
        /// is removed before the new skin is added, so skins do not pile up, and a null skin just
        /// removes the old one.
        /// </summary>
        private static void ApplySkin(Transform model, Material skin, string label)
        {
            if (!model) return;
            int meshes = 0;
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (IsUnder(r.transform, model, AuraName)) continue; // not the aura's own meshes
                // Null material slots are kept so the renderer's slot order for its existing
                // submeshes does not change.
                List<Material> mats = r.sharedMaterials
                    .Where(m => m == null || !m.name.StartsWith(SkinMaterialName)).ToList();
                if (skin)
                {
                    // Appended as an extra slot rather than replacing a material, so Unity draws
                    // the mesh's last submesh again with the skin over the original look.
                    mats.Add(skin);
                    meshes++;
                }
                r.sharedMaterials = mats.ToArray();
            }
            if (skin)
                Log.LogInfo($"[Mjolnir] Electric skin ({label}) on {meshes} mesh(es)");
        }

        /// <summary>
        /// Checks t itself and each parent, stopping before root. It is true when any of them
        /// carries the given name, such as a mesh nested deep inside the aura object.
        /// </summary>
        private static bool IsUnder(Transform t, Transform root, string name)
        {
            for (Transform p = t; p && p != root; p = p.parent)
                if (p.name == name) return true;
            return false;
        }

        // ---- Idle crackle ------------------------------------------------

        private static EffectList crackleEffects;
        /// <summary>
        /// Time.time at which the next crackle may fire. It starts at 0, so the first check that
        /// finds crackle effects fires at once.
        /// </summary>
        private static float nextCrackle;

        // Spawned at a random point of the held model, parented to it
        public static void UpdateCrackle()
        {
            float interval = MjolnirConfig.CrackleInterval?.Value ?? 0f;
            if (interval <= 0f || crackleEffects?.m_effectPrefabs == null
                || crackleEffects.m_effectPrefabs.Length == 0 || Time.time < nextCrackle)
                return;
            // Rescheduled before the player checks, so the timer keeps running even when the
            // hammer is not held. With an interval of 4, the next crackle comes between 2 and 6
            // seconds later.
            nextCrackle = Time.time + interval * UnityEngine.Random.Range(0.5f, 1.5f);

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData current = player && !player.IsDead() ? player.GetCurrentWeapon() : null;
            // Crackles only for the local player's own held hammer; a dead player or no current
            // weapon skips it.
            if (current == null || current.m_shared.m_name != ItemName
                || !player.m_visEquipment)
                return;
            GameObject held = player.m_visEquipment.m_rightItemInstance;
            MeshRenderer mesh = held ? held.GetComponentsInChildren<MeshRenderer>().FirstOrDefault() : null;
            if (!mesh) return;

            Bounds b = mesh.bounds;
            // Scaling a point inside the unit sphere by the extents gives a point inside the
            // ellipsoid that fits within the mesh's world bounds. Parenting to the held transform
            // makes the effect move with the hammer.
            Vector3 at = b.center + Vector3.Scale(UnityEngine.Random.insideUnitSphere, b.extents);
            crackleEffects.Create(at, Quaternion.identity, held.transform);
        }

        // ---- Aura --------------------------------------------------------

        private static void BuildAura(Transform model, string label)
        {
            if (!model)
            {
                Log.LogWarning($"[Mjolnir] Aura: no {label} hammer model found");
                return;
            }
            // Any earlier aura is destroyed immediately, not at frame end, so a rebuild never
            // finds two aura children. This also makes turning LightningAura off remove it.
            Transform old = model.Find(AuraName);
            if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);
            if (!MjolnirConfig.LightningAura.Value)
            {
                Log.LogInfo($"[Mjolnir] Aura off ({label})");
                return;
            }

            // Clamped to 1–5. Sources may still come out fewer than wanted, which the final log
            // shows as found of wanted.
            int wanted = Mathf.Clamp(MjolnirConfig.AuraLayers.Value, 1, 5);
            List<(GameObject prefab, string source)> sources = FindAuraSources(wanted);
            if (sources.Count == 0)
            {
                Log.LogWarning($"[Mjolnir] Aura: none of AuraFrom ({MjolnirConfig.AuraFrom.Value}) "
                               + "has a glow; no aura");
                return;
            }

            var aura = new GameObject(AuraName);
            // Not keeping world position puts the aura at the model's own origin, rotation and
            // scale.
            aura.transform.SetParent(model, false);

            // The hammer's own first mesh, if it has any, for the parts to wrap
            MeshRenderer hammerRenderer = model.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => !r.transform.IsChildOf(aura.transform));
            MeshFilter mesh = hammerRenderer ? hammerRenderer.GetComponent<MeshFilter>() : null;

            // One hue for the whole aura, taken from AuraColor
            bool tint = TryAuraHue(out float hue);
            float boost = Mathf.Clamp(MjolnirConfig.AuraIntensity.Value, 0f, 3f);

            var parts = new List<string>();
            foreach ((GameObject sourcePrefab, string fromName) in sources)
            {
                foreach (Transform sourcePart in TopLevelGlowParts(sourcePrefab.transform))
                {
                    // Clouds only when configured
                    if (!MjolnirConfig.AuraClouds.Value && sourcePart.name.ToLowerInvariant().Contains("cloud"))
                        continue;

                    // Keep the part's place relative to its source prefab
                    GameObject part = UnityEngine.Object.Instantiate(sourcePart.gameObject, aura.transform, false);
                    part.name = fromName + "_" + sourcePart.name;
                    // The part's offset and rotation are taken relative to the source prefab's
                    // root, so a glow 0.5 up the source's handle sits 0.5 up from the hammer
                    // model's origin.
                    part.transform.localPosition = sourcePrefab.transform.InverseTransformPoint(sourcePart.position);
                    part.transform.localRotation = Quaternion.Inverse(sourcePrefab.transform.rotation) * sourcePart.rotation;

                    // No colliders on the copies
                    foreach (Collider col in part.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(col);

                    foreach (ParticleSystem ps in part.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // DescribeParticles runs before any change here, so the first line shows
                        // the source values. The same sources are read again for the thrown model,
                        // so only the in-hand pass logs them.
                        if (label == "in hand") // one dump line per source is enough
                            Log.LogInfo($"[Mjolnir] Aura part {ps.name} (original): {DescribeParticles(ps)}");
                        // Order matters: retarget the emitter shape, scale amounts by boost,
                        // recolour, and only then apply spark motion, which replaces speed and
                        // lifetime outright.
                        Retarget(ps, hammerRenderer, mesh);
                        ScaleParticles(ps, boost);
                        if (tint)
                            Recolor(ps, hue);
                        if (MjolnirConfig.SparkMotion.Value && Energize(ps) && label == "in hand")
                            Log.LogInfo($"[Mjolnir] Aura part {ps.name} (spark motion): {DescribeParticles(ps)}");
                    }
                    foreach (Light light in part.GetComponentsInChildren<Light>(true))
                    {
                        // A boost of 0 turns the copied lights off; 1.5 makes them half as bright
                        // again.
                        light.intensity *= boost;
                        if (tint)
                            light.color = Shift(light.color, hue);
                    }
                    parts.Add(part.name);
                }
            }
            Log.LogInfo($"[Mjolnir] Aura ({label}) from " + string.Join(" + ", sources.Select(s => s.source))
                        + $" ({sources.Count} of {wanted} layers found): [{string.Join(", ", parts)}], "
                        + $"wrapped on {(hammerRenderer ? hammerRenderer.name : "none")}, "
                        + $"colour {(tint ? MjolnirConfig.AuraColor.Value : "original")}, intensity {boost}");
        }

        // Make a copy of the aura visibly live: faster, shorter-lived, wiggling sparks.
        // Clouds and glow halos are left as they are. Applies to both the in-hand and
        // thrown models.
        private static bool Energize(ParticleSystem ps)
        {
            // Energize matches names by substring, so any part named with cloud or glow, such as
            // "GlowCore", keeps its own motion. The return value tells the caller whether anything
            // was changed, which gates the second log line.
            string n = ps.name.ToLowerInvariant();
            if (n.Contains("cloud") || n.Contains("glow"))
                return false;

            var main = ps.main;
            // In world space, sparks already emitted stay where they were born while the hammer
            // moves on, leaving a trail. In local space they move with the hammer.
            main.simulationSpace = MjolnirConfig.SparkTrailBehind.Value
                ? ParticleSystemSimulationSpace.World
                : ParticleSystemSimulationSpace.Local;

            float speed = Mathf.Max(0f, MjolnirConfig.SparkSpeed.Value);
            if (speed > 0f)
                main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed * 1.5f);

            float life = Mathf.Max(0f, MjolnirConfig.SparkLifetime.Value);
            if (life > 0f)
                main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.4f, life);

            float jitter = Mathf.Max(0f, MjolnirConfig.SparkJitter.Value);
            var noise = ps.noise;
            // A jitter of 0 turns noise off even when the source prefab had it on. Otherwise the
            // fixed frequency, scroll speed and damping apply, and only the strength comes from
            // the setting.
            noise.enabled = jitter > 0f;
            if (jitter > 0f)
            {
                noise.strength = jitter;
                noise.frequency = 3f;
                noise.scrollSpeed = 2f;
                noise.damping = true;
                noise.quality = ParticleSystemNoiseQuality.Medium;
            }
            return true;
        }

        // A particle system's main settings collapsed to one log line
        private static string DescribeParticles(ParticleSystem ps)
        {
            var main = ps.main;
            var emission = ps.emission;
            var shape = ps.shape;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            Material m = r ? r.sharedMaterial : null;

            return $"shape {(shape.enabled ? shape.shapeType.ToString() : "none")}, "
                 + $"rate {emission.rateOverTimeMultiplier:0.#}/s, "
                 + $"bursts {emission.burstCount}, max {main.maxParticles}, "
                 + $"lifetime {Range(main.startLifetime)}s, speed {Range(main.startSpeed)}, "
                 + $"size {Range(main.startSize)}, space {main.simulationSpace}, "
                 + $"noise {(ps.noise.enabled ? "on" : "off")}, "
                 + $"render {(r ? r.renderMode.ToString() : "none")}, "
                 + $"material {(m ? m.name : "none")}, "
                 + $"texture {(m && m.mainTexture ? m.mainTexture.name : "none")}";
        }

        /// <summary>
        /// Renders a MinMaxCurve as one number, a min-max pair, or the multiplier of a curve, which
        /// is the only scalar a curve mode exposes.
        /// </summary>
        private static string Range(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return $"{c.constant:0.##}";
                case ParticleSystemCurveMode.TwoConstants: return $"{c.constantMin:0.##}-{c.constantMax:0.##}";
                default: return $"curve x{c.curveMultiplier:0.##}";
            }
        }

        // ---- System tweaks -----------------------------------------------

        // The aura colour as a hue, if AuraColor parses as one; all layers share it
        internal static bool TryAuraHue(out float hue)
        {
            hue = 0f;
            // Accepts anything Unity's HTML colour parser does, such as "#00FFFF" or a colour
            // name. That example gives hue 0.5; an empty or unparsable setting returns false and
            // the original colours are kept.
            if (!ColorUtility.TryParseHtmlString((MjolnirConfig.AuraColor.Value ?? "").Trim(), out Color picked))
                return false;
            Color.RGBToHSV(picked, out hue, out _, out _);
            return true;
        }

        /// <summary>
        /// Used with the aura intensity. With factor 1.5, 20 particles/s becomes 30/s, a burst of
        /// 10 becomes 15 and maxParticles 100 becomes 150. With factor 0.5, a burst that always
        /// fired now fires half the time. maxParticles never drops below 1.
        /// </summary>
        internal static void ScaleParticles(ParticleSystem ps, float factor)
        {
            var emission = ps.emission;
            emission.rateOverTimeMultiplier *= factor;
            emission.rateOverDistanceMultiplier *= factor;

            // Below 1, bursts fire less often; above 1, they grow
            for (int i = 0; i < emission.burstCount; i++)
            {
                ParticleSystem.Burst burst = emission.GetBurst(i);
                if (factor <= 1f) burst.probability *= factor;
                else burst.count = Scale(burst.count, factor);
                // Burst is a struct copy, so it has to be written back with SetBurst or the change
                // is lost.
                emission.SetBurst(i, burst);
            }

            var main = ps.main;
            main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * factor));
        }

        /// <summary>
        /// Multiplies the alpha of the start colour in whichever mode it uses, clamped to 0–1.
        /// Modes not listed stay as they are.
        /// </summary>
        internal static void ScaleAlpha(ParticleSystem ps, float factor)
        {
            var main = ps.main;
            ParticleSystem.MinMaxGradient c = main.startColor;
            switch (c.mode)
            {
                case ParticleSystemGradientMode.Color:
                    main.startColor = new ParticleSystem.MinMaxGradient(Alpha(c.color, factor));
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        Alpha(c.colorMin, factor), Alpha(c.colorMax, factor));
                    break;
                case ParticleSystemGradientMode.Gradient:
                    main.startColor = new ParticleSystem.MinMaxGradient(Alpha(c.gradient, factor));
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        Alpha(c.gradientMin, factor), Alpha(c.gradientMax, factor));
                    break;
                case ParticleSystemGradientMode.RandomColor:
                    // Built from a gradient, the new value would be in Gradient mode, so
                    // RandomColor is set back explicitly to keep picking random colours from the
                    // gradient.
                    main.startColor = new ParticleSystem.MinMaxGradient(Alpha(c.gradient, factor))
                    {
                        mode = ParticleSystemGradientMode.RandomColor
                    };
                    break;
            }
        }

        private static Color Alpha(Color c, float factor)
        {
            c.a = Mathf.Clamp01(c.a * factor);
            return c;
        }

        private static Gradient Alpha(Gradient g, float factor)
        {
            // A new Gradient with the same colour keys and blend mode, so the source's gradient
            // object is left unchanged.
            var result = new Gradient { mode = g.mode };
            result.SetKeys(g.colorKeys,
                g.alphaKeys.Select(k => new GradientAlphaKey(Mathf.Clamp01(k.alpha * factor), k.time)).ToArray());
            return result;
        }

        /// <summary>
        /// MinMaxCurve is a struct: the parameter is a copy, and only the returned value carries
        /// the change. Curve modes scale their multiplier, so the curve's shape is kept.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float factor)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= factor;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= factor;
                    curve.constantMax *= factor;
                    break;
                default:
                    curve.curveMultiplier *= factor;
                    break;
            }
            return curve;
        }

        internal static void Recolor(ParticleSystem ps, float hue)
        {
            var main = ps.main;
            main.startColor = Shift(main.startColor, hue);

            var overLife = ps.colorOverLifetime;
            // A disabled colour-over-lifetime module is left alone, since its colour would not
            // show anyway.
            if (overLife.enabled)
                overLife.color = Shift(overLife.color, hue);

            // The renderer's own materials carry a tint too
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r)
            {
                // Both slots get shifted clones, so the source prefab's shared materials, and
                // anything else using them, keep their colours. A missing trail material stays
                // null because ShiftMaterial returns it unchanged.
                r.sharedMaterial = ShiftMaterial(r.sharedMaterial, hue);
                r.trailMaterial = ShiftMaterial(r.trailMaterial, hue);
            }
        }

        // A clone of the material with its own tint properties shifted, keeping its
        // texture while the colour, including HDR values, changes
        internal static Material ShiftMaterial(Material material, float hue)
        {
            if (!material) return material;
            // A fresh clone is made on every call, so building one aura gives each particle system
            // its own material instances.
            var tinted = new Material(material);
            foreach (string prop in ColorProperties)
                if (tinted.HasProperty(prop))
                    tinted.SetColor(prop, Shift(tinted.GetColor(prop), hue));
            return tinted;
        }

        // Swap hue, keep saturation, value and alpha
        internal static Color Shift(Color c, float hue)
        {
            // Saturation and value come from the old colour. For an HDR orange (2, 1, 0), value is
            // 2 and saturation 1; with hue 0.5 the result is (0, 2, 2), keeping the glow's
            // brightness above 1, where the HDR flag stops clamping.
            Color.RGBToHSV(c, out _, out float s, out float v);
            Color rgb = Color.HSVToRGB(hue, s, v, true); // HDR
            rgb.a = c.a;
            return rgb;
        }

        internal static Gradient Shift(Gradient g, float hue)
        {
            var result = new Gradient { mode = g.mode };
            // Only colour keys are shifted; alpha keys and the key times are kept, so fades stay
            // as they were.
            result.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Shift(k.color, hue), k.time)).ToArray(),
                g.alphaKeys);
            return result;
        }

        /// <summary>
        /// Mirrors ScaleAlpha's mode switch, returning a new value instead of writing back. A mode
        /// it does not list is returned unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m, float hue)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(m.color, hue));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(m.colorMin, hue), Shift(m.colorMax, hue));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin, hue), Shift(m.gradientMax, hue));
                case ParticleSystemGradientMode.RandomColor:
                    // As in ScaleAlpha, the gradient constructor would give Gradient mode, so
                    // RandomColor is set back explicitly.
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient, hue))
                    {
                        mode = ParticleSystemGradientMode.RandomColor
                    };
            }
            return m;
        }

        // ---- Aura sources (any prefabs with lightning) -------------------

        // Each configured prefab with an attached-model glow part, in priority order
        private static List<(GameObject prefab, string source)> FindAuraSources(int count)
        {
            // Stores the attach prefab, not the item prefab, because that model is the one whose
            // glow parts get copied. It stops adding once count entries are found, keeping
            // AuraFrom order as priority.
            var found = new List<(GameObject, string)>();
            foreach (string wanted in (MjolnirConfig.AuraFrom.Value ?? "").Split(','))
            {
                string name = wanted.Trim();
                // Once enough sources are found, the remaining names are skipped without any
                // lookup or log.
                if (name == "" || found.Count >= count) continue;

                // Looks first in the game's item database, when it exists, and then falls back to
                // Jotunn's prefab registry for names that are not items.
                GameObject itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (!itemPrefab) itemPrefab = PrefabManager.Instance.GetPrefab(name);
                GameObject attach = itemPrefab ? ItemStand.GetAttachPrefab(itemPrefab) : null;
                if (attach && TopLevelGlowParts(attach.transform).Any())
                    found.Add((attach, name));
                else
                    Log.LogInfo($"[Mjolnir] Aura: {name} {(attach ? "has no glow" : "not found")}");
            }
            return found;
        }

        // Every particle system and light that is not inside another one, so nothing is
        // copied twice
        private static IEnumerable<Transform> TopLevelGlowParts(Transform root)
        {
            // A transform holding both a particle system and a light would be listed twice, so
            // Distinct keeps it once.
            var parts = root.GetComponentsInChildren<ParticleSystem>(true)
                .Select(p => p.transform)
                .Concat(root.GetComponentsInChildren<Light>(true).Select(l => l.transform))
                .Distinct()
                .ToList();
            // IsChildOf is also true for the transform itself, hence other != t. With root >
            // Sparks(PS) > SubSparks(PS) plus a separate Light, only Sparks and the Light are
            // returned, and SubSparks is copied along with Sparks. The filter is lazy, so Any() in
            // FindAuraSources stops at the first part found.
            return parts.Where(t => !parts.Any(other => other != t && t.IsChildOf(other)));
        }

        // Point mesh-shaped emitters at the model's mesh, or its mesh renderer
        private static void Retarget(ParticleSystem ps, MeshRenderer renderer, MeshFilter mesh)
        {
            var shape = ps.shape;
            switch (shape.shapeType)
            {
                case ParticleSystemShapeType.Mesh:
                    if (mesh) shape.mesh = mesh.sharedMesh;
                    break;
                case ParticleSystemShapeType.MeshRenderer:
                case ParticleSystemShapeType.SkinnedMeshRenderer:
                    // Skinned-mesh emitters are switched to the plain MeshRenderer shape so they
                    // can use the hammer's static renderer. Without a renderer they keep pointing
                    // at whatever the source had. Other shape types are not touched.
                    if (renderer)
                    {
                        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                        shape.meshRenderer = renderer;
                    }
                    break;
            }
        }

        // ---- Buffed hits -------------------------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class CharacterDamagePatch
        {
            // The local player's own melee hit with the hammer
            private static void Postfix(Character __instance, HitData hit)
            {
                // Runs after Damage on every character. Chain bolts are skipped both by inChain
                // and by their ranged mark, and every other ranged hit is skipped too, so only
                // melee swings can start a chain.
                if (inChain || hit == null || hit.m_ranged) return;
                // Only the local player's own hits start a chain, so each client rolls only for
                // its own swings. The !attacker test catches a Player object Unity has already
                // destroyed.
                if (!(hit.GetAttacker() is Player attacker)
                    || !attacker || attacker != Player.m_localPlayer) return;
                ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();
                if (weapon != null && weapon.m_shared.m_name == ItemName)
                    TryChain(__instance, attacker, "swing", weapon.m_quality);
            }
        }
    }
}
