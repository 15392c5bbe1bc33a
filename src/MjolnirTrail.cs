/*
 * Builds one glowing trail object on the hammer projectile prefab by copying the effect parts of
 * other prefabs named in config. Those copies are stripped down to their visuals, then scaled and
 * optionally tinted. Apply stores the projectile prefab, removes any earlier trail, finds up to
 * the configured number of sources, and copies each one's outermost effect parts under a single
 * child named TrailName. AttachCopy later clones that child from the stored prefab onto a live
 * thrown hammer, so it only has something to copy once Apply has built a trail. Scaling and hue
 * shifts are handed to MjolnirBuffs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mjolnir
{
    /// <summary>
    /// The lightning trail behind the thrown hammer, built from config and copied from the effect parts
    /// of other prefabs onto the projectile.
    /// </summary>
    internal static class MjolnirTrail
    {
        /// <summary>the trail's name on the projectile</summary>
        public const string TrailName = "TC_Mjolnir_trail";

        /// <summary>
        /// Kept so AttachCopy can find the built trail; it is stored even when null, which makes
        /// AttachCopy do nothing.
        /// </summary>
        private static GameObject projectilePrefab;

        /// <summary>Builds the trail on the projectile from the configured sources, replacing any earlier one.</summary>
        public static void Apply(GameObject projectile)
        {
            projectilePrefab = projectile;
            if (!projectilePrefab)
                return;
            // Find searches direct children only, which matches how the trail is parented below.
            // The old trail is removed immediately, so the new child with the same name is the
            // only one Find can return.
            Transform existing = projectilePrefab.transform.Find(TrailName);
            if (existing)
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            // The old trail is already gone by this point, so turning the trail off takes effect
            // on the next Apply.
            if (!MjolnirConfig.Trail.Value)
            {
                MjolnirThrow.LogInfo("[Mjolnir] Trail off");
                return;
            }
            // At most three sources are used, and at least one is looked for.
            int count = Mathf.Clamp(MjolnirConfig.TrailLayers.Value, 1, 3);
            List<(GameObject Source, string Prefab)> sources = FindSources(count);
            if (sources.Count == 0)
            {
                MjolnirThrow.LogWarning($"[Mjolnir] Trail: none of TrailFrom ({MjolnirConfig.TrailFrom.Value}) has sparks, trails or lights; no trail");
                return;
            }

            var trail = new GameObject(TrailName);
            trail.transform.SetParent(projectilePrefab.transform, false);
            // Tinting happens only when TryAuraHue returns true; otherwise the copies keep their
            // original colours.
            bool tinted = MjolnirBuffs.TryAuraHue(out float hue);
            float intensity = Mathf.Clamp(MjolnirConfig.TrailIntensity.Value, 0f, 5f);
            // Sizes and widths grow with the square root while lights take the full factor; for
            // example intensity 4 doubles particle size and trail width but quadruples light
            // intensity, and 0 shrinks everything to nothing.
            float width = Mathf.Sqrt(intensity);
            var lines = new List<string>();
            foreach ((GameObject source, string prefab) in sources)
                foreach (Transform part in TrailParts(source.transform))
                {
                    // Instantiated without keeping world pose, then posed by its offset and
                    // rotation relative to the source root, so the parts keep their layout around
                    // the projectile's origin.
                    GameObject copy = UnityEngine.Object.Instantiate(part.gameObject, trail.transform, false);
                    // The source prefab's name is prefixed, so parts of the same name from
                    // different sources can be told apart in the log.
                    copy.name = $"{prefab}_{part.name}";
                    copy.transform.localPosition = source.transform.InverseTransformPoint(part.position);
                    copy.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * part.rotation;
                    // Stripping comes first, so only the visual components are left for the
                    // adjustments below.
                    StripToVisuals(copy);
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // a shape module aimed at another prefab's mesh has no mesh on the projectile, and stops emitting
                        UnhookMeshShape(ps);
                        // Emission is scaled first, then size by the width factor, then alpha,
                        // then the hue shift.
                        MjolnirBuffs.ScaleParticles(ps, intensity);
                        var main = ps.main;
                        main.startSizeMultiplier *= width;
                        MjolnirBuffs.ScaleAlpha(ps, intensity);
                        if (tinted)
                            MjolnirBuffs.Recolor(ps, hue);
                    }
                    foreach (TrailRenderer trailRenderer in copy.GetComponentsInChildren<TrailRenderer>(true))
                    {
                        trailRenderer.widthMultiplier *= width;
                        if (tinted)
                        {
                            trailRenderer.colorGradient = MjolnirBuffs.Shift(trailRenderer.colorGradient, hue);
                            trailRenderer.sharedMaterial = MjolnirBuffs.ShiftMaterial(trailRenderer.sharedMaterial, hue);
                        }
                    }
                    // Line renderers only get the hue shift; their width is left unchanged.
                    foreach (LineRenderer lineRenderer in copy.GetComponentsInChildren<LineRenderer>(true))
                    {
                        if (tinted)
                        {
                            lineRenderer.colorGradient = MjolnirBuffs.Shift(lineRenderer.colorGradient, hue);
                            lineRenderer.sharedMaterial = MjolnirBuffs.ShiftMaterial(lineRenderer.sharedMaterial, hue);
                        }
                    }
                    foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                    {
                        // Lights take the full intensity, not the square-root width.
                        light.intensity *= intensity;
                        if (tinted)
                            light.color = MjolnirBuffs.Shift(light.color, hue);
                    }
                    // Counts are taken after stripping, so the log shows what actually flies.
                    lines.Add(Describe(copy));
                }

            // Reports how many sources were found against the layers asked for.
            MjolnirThrow.LogInfo($"[Mjolnir] Trail from {string.Join(" + ", sources.Select(s => s.Prefab))} ({sources.Count} of {count} layers found): "
                                 + $"[{string.Join(", ", lines)}], intensity {intensity}, colour {(tinted ? MjolnirConfig.AuraColor.Value : "original")}");
        }

        /// <summary>Copies the built trail onto the returning hammer, which flies without the projectile.</summary>
        public static void AttachCopy(Transform parent)
        {
            // Whatever trail child the stored prefab holds at this moment is copied; nothing is
            // attached before Apply, with the trail off, or when no source was found.
            Transform layer = projectilePrefab ? projectilePrefab.transform.Find(TrailName) : null;
            if (!layer)
                return;
            GameObject copy = UnityEngine.Object.Instantiate(layer.gameObject, parent, false);
            // Placed at the parent's origin, the same pose the trail has on the projectile prefab.
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
        }

        /// <summary>The configured sources that exist and have something to copy, up to the layer count.</summary>
        private static List<(GameObject Source, string Prefab)> FindSources(int count)
        {
            var all = new List<(GameObject, string)>();
            // TrailFrom order decides which sources fill the slots; once the count is reached the
            // remaining names are skipped without lookup. Names that are missing or have no effect
            // parts don't take a slot: "A, B, C, D" with count 2 and A missing gives B and C.
            foreach (string piece in (MjolnirConfig.TrailFrom.Value ?? "").Split(','))
            {
                string name = piece.Trim();
                if (name == "" || all.Count >= count)
                    continue;
                // Falls back to Jötunn's PrefabManager when ZNetScene is not up or lacks the name.
                GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (!source)
                    source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                if (source && TrailParts(source.transform).Any())
                    all.Add((source, name));
                else
                    MjolnirThrow.LogInfo($"[Mjolnir] Trail: {name} {(source ? "has no sparks, trails or lights" : "not found")}");
            }
            return all;
        }

        /// <summary>The effect parts of a prefab, outermost only.</summary>
        private static IEnumerable<Transform> TrailParts(Transform root)
        {
            // Distinct makes a transform that holds several effect types, such as particles and a
            // light, count once.
            List<Transform> parts = root.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.transform)
                .Concat(root.GetComponentsInChildren<TrailRenderer>(true).Select(t => t.transform))
                .Concat(root.GetComponentsInChildren<LineRenderer>(true).Select(l => l.transform))
                .Concat(root.GetComponentsInChildren<Light>(true).Select(l => l.transform))
                .Distinct().ToList();
            // A part under another collected part is dropped, because copying the outer one
            // already brings its children along and would otherwise duplicate them.
            return parts.Where(t => !parts.Any(other => other != t && t.IsChildOf(other)));
        }

        /// <summary>Leaves only what colours the source when thrown: its particles, trails, lines and lights.</summary>
        private static void StripToVisuals(GameObject copy)
        {
            // Particle systems, trail and line renderers and lights are not MonoBehaviours, so
            // they survive this pass.
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true).Where(m => !(m is ZNetView)).Reverse())
                UnityEngine.Object.DestroyImmediate(script);
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view);
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            // Only mesh renderers go; the type test keeps particle, trail and line renderers,
            // which are Renderers too.
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer))
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter mesh in copy.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(mesh);
        }

        /// <summary>Swings a mesh-bound shape module back to a sphere, so the effect still emits through the flight.</summary>
        private static void UnhookMeshShape(ParticleSystem ps)
        {
            var shape = ps.shape;
            // Only mesh-based shapes are swapped, to a sphere of radius 0.15; other shapes are
            // kept as they are.
            if (shape.enabled && (shape.shapeType == ParticleSystemShapeType.MeshRenderer
                                  || shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer
                                  || shape.shapeType == ParticleSystemShapeType.Mesh))
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.15f;
            }
        }

        /// <summary>
        /// Builds a log entry such as "Name (2 particles, 1 lights)", listing only the kinds the
        /// copy still holds.
        /// </summary>
        private static string Describe(GameObject copy)
        {
            var parts = new List<string>();
            int particles = copy.GetComponentsInChildren<ParticleSystem>(true).Length;
            int trails = copy.GetComponentsInChildren<TrailRenderer>(true).Length;
            int lines = copy.GetComponentsInChildren<LineRenderer>(true).Length;
            int lights = copy.GetComponentsInChildren<Light>(true).Length;
            if (particles > 0) parts.Add($"{particles} particles");
            if (trails > 0) parts.Add($"{trails} trails");
            if (lines > 0) parts.Add($"{lines} lines");
            if (lights > 0) parts.Add($"{lights} lights");
            return $"{copy.name} ({string.Join(", ", parts)})";
        }
    }
}
