/*
 * Flies a thrown hammer home. Begin creates a carrier object, and each Update moves it in a
 * straight line at Speed toward the current destination: a ricochet target while one is set,
 * otherwise the owner's right hand. Setup hides the landed drop's renderers and lights and turns
 * off its auto-pickup. Catch then picks the drop up and equips it, while Fail and OnDestroy make
 * it visible and pickable again. Each leg toward one destination has its own timeout, restarted by
 * StartLeg whenever the destination changes. A static list of running flights lets AbortAll stop
 * them all at once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mjolnir
{
    /// <summary>
    /// Mjölnir's own flight home from a throw: a straight line to your hand, nose kept on the
    /// path, a copy of the model spinning in place, ricocheting between enemies first if set.
    /// The real hammer's drop stays hidden and unpickable where it landed while this flies,
    /// and is picked up and equipped again on the catch.
    /// </summary>
    internal class MjolnirReturn : MonoBehaviour
    {
        /// <summary>
        /// Distance from the hand at which the hammer counts as caught.
        /// </summary>
        private const float CatchDistance = 0.4f;
        /// <summary>
        /// Distance from a ricochet target at which the strike happens; it is wider than the catch
        /// distance.
        /// </summary>
        private const float BounceReach = 0.6f;
        /// <summary>
        /// Serves both as the floor of a leg's timeout and as the factor on its travel time; see
        /// StartLeg.
        /// </summary>
        private const float MinLegTimeout = 3f;
        /// <summary>
        /// Upper limit on the configured number of bounces.
        /// </summary>
        private const int MaxBounces = 5;

        private ItemDrop drop;
        private ItemDrop.ItemData item;
        private Player owner;
        private HitData returnHit;
        private HitData ricochetHit;
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        private readonly List<Light> hiddenLights = new List<Light>();
        /// <summary>
        /// Characters struck by the throw's impact; they are never chosen as ricochet targets.
        /// </summary>
        private readonly HashSet<Character> impactHits = new HashSet<Character>();
        /// <summary>
        /// Ricochet victims of this flight, who are excluded from later ricochets; its count is
        /// reported on the catch.
        /// </summary>
        private readonly HashSet<Character> bounced = new HashSet<Character>();
        private Transform pivot;
        private float spinAngle;
        private float elapsed;
        private float legElapsed;
        private float legTimeout;
        /// <summary>
        /// Set by End; it stops Update and tells OnDestroy that the drop has already been dealt
        /// with.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Drop's auto-pickup value from before the flight, which Unhide restores.
        /// </summary>
        private bool autoPickupWas;
        private int bouncesLeft;
        /// <summary>
        /// Null means the hammer is heading for the hand.
        /// </summary>
        private Character bounceTarget;
        /// <summary>
        /// Everyone struck on this flight by a ricochet or a pass-through hit; pass-through hits
        /// skip anyone already in it.
        /// </summary>
        private readonly HashSet<Character> alreadyHit = new HashSet<Character>();

        /// <summary>
        /// Flights in progress; Setup adds to it, and End and OnDestroy remove from it.
        /// </summary>
        private static readonly List<MjolnirReturn> active = new List<MjolnirReturn>();

        public static void Begin(ItemDrop drop, Player owner, Transform spinningModel,
                                 Vector3 from, HitData throwHit, HashSet<Character> impactHits)
        {
            // The component lives on this carrier, and End destroys both together.
            var go = new GameObject("TC_Mjolnir_return") { transform = { position = from } };
            go.AddComponent<MjolnirReturn>().Setup(drop, owner, spinningModel, throwHit, impactHits);
        }

        public static void AbortAll(string reason)
        {
            // Iterates a copy because Fail, through End, removes entries from active during the
            // loop.
            foreach (var flight in active.ToList())
            {
                // Unity's null check skips flights whose object has already been destroyed.
                if (flight)
                {
                    flight.Fail(reason, tellPlayer: false);
                }
            }
        }

        private void Setup(ItemDrop realDrop, Player player, Transform spinningModel, HitData throwHit,
                           HashSet<Character> impact)
        {
            drop = realDrop;
            item = realDrop.m_itemData;
            owner = player;
            active.Add(this);
            // A copy of the given model is parented to the carrier at its origin; only this copy
            // is spun, and the passed model stays untouched.
            pivot = Object.Instantiate(spinningModel.gameObject, transform, false).transform;
            pivot.name = "TC_Mjolnir_return_model";
            pivot.localPosition = Vector3.zero;
            pivot.localRotation = Quaternion.identity;
            MjolnirTrail.AttachCopy(transform); // the hammer's trails ride the return flight too
            // Hide the real hammer where it landed; pickup stays off until the hammer is back in hand.
            foreach (var r in drop.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled))
            {
                r.enabled = false;
                hiddenRenderers.Add(r);
            }
            foreach (var l in drop.GetComponentsInChildren<Light>(true).Where(l => l.enabled))
            {
                l.enabled = false;
                hiddenLights.Add(l);
            }
            autoPickupWas = drop.m_autoPickup;
            drop.m_autoPickup = false;
            // A negative multiplier is clamped to 0, and 0 turns return hits off.
            var damage = Mathf.Max(0f, MjolnirConfig.ReturnDamageMultiplier.Value);
            if (MjolnirConfig.ReturnHitsEnemies.Value && damage > 0f && throwHit != null)
            {
                returnHit = throwHit.Clone();
                returnHit.m_damage.Modify(damage);
            }
            // Ricochet off the thrower's impact, otherwise a straight shot home.
            var bounceDamage = Mathf.Max(0f, MjolnirConfig.RicochetDamageMultiplier.Value);
            // A setting of 8 becomes 5 and -2 becomes 0; 0 turns ricochet off.
            var bounces = Mathf.Clamp(MjolnirConfig.RicochetBounces.Value, 0, MaxBounces);
            // Ricochet needs impact data, at least one bounce, a positive multiplier and a throw
            // hit; otherwise ricochetHit stays null and NextBounceTarget always returns null.
            if (impact != null && bounces > 0 && bounceDamage > 0f && throwHit != null)
            {
                impactHits.UnionWith(impact);
                ricochetHit = throwHit.Clone();
                ricochetHit.m_damage.Modify(bounceDamage);
                bouncesLeft = bounces;
                // Null when no enemy is in range, and then the flight goes straight home.
                bounceTarget = NextBounceTarget(transform.position);
            }
            // Called after the target is chosen, so the timeout is measured against the distance
            // to that target.
            StartLeg();
            MjolnirThrow.LogInfo($"[Mjolnir] Return flight from {transform.position}: "
                                 + $"{Vector3.Distance(transform.position, Destination()):0.0} m "
                                 + $"to {(bounceTarget ? "bounce on " + bounceTarget.m_name : "you")} at {Speed} m/s; "
                                 + $"ricochet {(ricochetHit != null ? $"up to {bounces} ({bounceDamage:0.##}x)" : impact == null ? "no (no impact)" : "off")}; "
                                 + $"hits on the way home {(returnHit != null ? $"yes ({damage:0.##}x, radius {MjolnirConfig.ReturnHitRadius.Value})" : "no")}; "
                                 + $"real hammer hidden at {drop.transform.position}");
        }

        /// <summary>
        /// At least 1 m/s, so the hammer always moves and StartLeg never divides by zero; a setting
        /// of 0 or less gives 1.
        /// </summary>
        private static float Speed => Mathf.Max(1f, MjolnirConfig.ReturnSpeed.Value);

        /// <summary>The hand the hammer goes back to: your right hand, wherever it is held.</summary>
        private Vector3 Hand()
        {
            // Falls back from the right-hand transform to the owner's center point, and then to
            // the carrier's own position.
            var hand = owner && owner.m_visEquipment ? owner.m_visEquipment.m_rightHand : null;
            return hand ? hand.position : owner ? owner.GetCenterPoint() : transform.position;
        }

        /// <summary>What the hammer is flying toward right now: the next ricochet victim, else your hand.</summary>
        private Vector3 Destination() => bounceTarget ? bounceTarget.GetCenterPoint() : Hand();

        private void StartLeg()
        {
            legElapsed = 0f;
            // The leg gets three times its straight-line travel time, and never less than 3 s: 30
            // m at 15 m/s gives 6 s, and 5 m at 15 m/s gives 1 s, raised to 3 s.
            legTimeout = Mathf.Max(MinLegTimeout, MinLegTimeout * Vector3.Distance(transform.position, Destination()) / Speed);
        }

        /// <summary>
        /// The enemy nearest the given point, within "RicochetRange", that the hammer has not
        /// yet struck this flight.
        /// </summary>
        private Character NextBounceTarget(Vector3 from)
        {
            // Returns null when no bounces are left or ricochet is off, which sends the hammer
            // home.
            if (bouncesLeft <= 0 || ricochetHit == null)
            {
                return null;
            }
            // A negative range is clamped to 0, which leaves only targets at the very same point.
            var range = Mathf.Max(0f, MjolnirConfig.RicochetRange.Value);
            return Character.GetAllCharacters()
                            .Where(c => c && c != owner && !c.IsDead() && BaseAI.IsEnemy(owner, c)
                                        && !impactHits.Contains(c) && !bounced.Contains(c)
                                        && Vector3.Distance(from, c.GetCenterPoint()) <= range)
                            .OrderBy(c => Vector3.Distance(from, c.GetCenterPoint()))
                            .FirstOrDefault();
        }

        private void Update()
        {
            // Guards against further updates after End, since Unity's Destroy takes effect only at
            // the end of the frame.
            if (finished)
            {
                return;
            }
            if (!owner || owner.IsDead())
            {
                Fail("owner gone or dead", tellPlayer: false);
                return;
            }
            // A destroyed drop means it was taken off the ground; the hammer is then re-equipped
            // only if it is in the owner's inventory.
            if (!drop)
            {
                // Picked up by other means during the flight.
                MjolnirThrow.LogInfo("[Mjolnir] Hammer picked up by other means during the return flight");
                End();
                if (owner.GetInventory().ContainsItem(item))
                {
                    Mjolnir.Instance.StartCoroutine(MjolnirThrow.EquipWhenFree(owner, item));
                }
                return;
            }
            // ReferenceEquals tells "no target" (a true null) apart from a target whose object was
            // destroyed, which Unity's overload reports as null. A dead or destroyed target is
            // replaced without using up a bounce.
            if (!ReferenceEquals(bounceTarget, null) && (!bounceTarget || bounceTarget.IsDead()))
            {
                bounceTarget = NextBounceTarget(transform.position);
                StartLeg();
            }
            elapsed += Time.deltaTime;
            legElapsed += Time.deltaTime;
            // A ricochet leg that times out gives up all remaining bounces and starts a fresh leg
            // home; a leg home that times out ends in Fail.
            if (legElapsed > legTimeout)
            {
                if (bounceTarget)
                {
                    MjolnirThrow.LogInfo($"[Mjolnir] Bounce on {bounceTarget.m_name} took too long; heading home");
                    bounceTarget = null;
                    bouncesLeft = 0;
                    StartLeg();
                }
                else
                {
                    Fail($"could not reach you within {legTimeout:0.0}s");
                    return;
                }
            }
            // Read again every frame, so the flight follows a moving hand or target.
            var destination = Destination();
            var from = transform.position;
            // MoveTowards never overshoots, so the last step lands exactly on the destination.
            var to = Vector3.MoveTowards(from, destination, Speed * Time.deltaTime);
            var step = to - from;
            // A near-zero step is skipped because LookRotation has no direction to face.
            if (step.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.LookRotation(step); // nose on the line of flight
            }
            transform.position = to;
            if (MjolnirConfig.ThrowStyleSetting.Value == ThrowStyle.Tumble)
            {
                // The model copy spins about its local X axis only in the Tumble throw style.
                spinAngle += MjolnirConfig.SpinSpeed.Value * Time.deltaTime;
                pivot.localRotation = Quaternion.Euler(spinAngle, 0f, 0f);
            }
            // While a ricochet target is set there are no pass-through hits and no catch; the
            // return skips both.
            if (bounceTarget)
            {
                if (Vector3.Distance(to, destination) <= BounceReach)
                {
                    Bounce(step);
                }
                return;
            }
            // Pass-through hits happen only on the leg home, and only when Setup built returnHit.
            if (returnHit != null)
            {
                HitAlong(from, to, step);
            }
            // The catch is checked after the hits, so this frame's path still strikes before the
            // flight ends.
            if (Vector3.Distance(to, destination) <= CatchDistance)
            {
                Catch();
            }
        }

        /// <summary>
        /// The hammer strikes the current ricochet target and flies on to the nearest enemy it
        /// has not yet hit.
        /// </summary>
        private void Bounce(Vector3 step)
        {
            var victim = bounceTarget;
            // A fresh clone for each hit, so the per-victim fields never change the template.
            var hit = ricochetHit.Clone();
            hit.m_point = victim.GetCenterPoint();
            // Falls back to the carrier's facing when the step is near zero.
            hit.m_dir = step.sqrMagnitude > 1e-6f ? step.normalized : transform.forward;
            hit.m_ranged = true;
            hit.SetAttacker(owner);
            victim.Damage(hit);
            MjolnirThrow.RicochetHitEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, default);
            // Adding the victim to both sets keeps it out of later ricochets and out of
            // pass-through hits on the way home.
            bounced.Add(victim);
            alreadyHit.Add(victim);
            // A bounce is used up only by an actual strike.
            bouncesLeft--;
            MjolnirThrow.LogInfo($"[Mjolnir] Ricochet hit {victim.m_name} ({hit.m_damage.GetTotalDamage():0.#} damage "
                                 + $"before resistances); {bouncesLeft} bounces left");
            // The next target is searched for from the victim's position; once no bounces are left
            // this returns null and the hammer turns home.
            bounceTarget = NextBounceTarget(hit.m_point);
            StartLeg();
        }

        /// <summary>
        /// Overlap along this frame's path only, so a pass-through hit can never repeat.
        /// Only enemies of the owner are struck.
        /// </summary>
        private void HitAlong(Vector3 from, Vector3 to, Vector3 step)
        {
            // The radius never drops below 0.1.
            var radius = Mathf.Max(0.1f, MjolnirConfig.ReturnHitRadius.Value);
            var dir = step.sqrMagnitude > 1e-6f ? step.normalized : transform.forward;
            // The capsule covers the whole segment from last frame's position to this one, so a
            // fast hammer does not skip enemies between frames.
            foreach (var collider in Physics.OverlapCapsule(from, to, radius, Projectile.s_rayMaskSolids,
                                                            QueryTriggerInteraction.UseGlobal))
            {
                var target = Projectile.FindHitObject(collider);
                var character = target ? target.GetComponent<Character>() : null;
                // Add returns false for someone already struck, so this one call both tests and
                // records the hit.
                if (!character || character == owner || character.IsDead()
                    || !BaseAI.IsEnemy(owner, character) || !alreadyHit.Add(character))
                {
                    continue;
                }
                var hit = returnHit.Clone();
                hit.m_hitCollider = collider;
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_ranged = true;
                hit.SetAttacker(owner);
                character.Damage(hit);
                // Both the swing hit effects and the return-specific effects play at the hit
                // point.
                MjolnirItem.SwingHitEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, default);
                MjolnirThrow.ReturnHitEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, default);
                MjolnirThrow.LogInfo($"[Mjolnir] Return hit {character.m_name} ({hit.m_damage.GetTotalDamage():0.#} damage before resistances)");
            }
        }

        private void Catch()
        {
            // Owner, drop and hand position are read before End, which ends the flight and
            // schedules this object's destruction.
            var wielder = owner;
            var realDrop = drop;
            var landing = Hand();
            End();
            if (MjolnirThrow.TryPickUp(realDrop, wielder, out var item))
            {
                // The catch effect plays at the hand position read before End.
                MjolnirThrow.CatchEffects?.Create(landing, Quaternion.identity, null, 1f, -1, default);
                MjolnirThrow.LogInfo($"[Mjolnir] Caught after {elapsed:0.00}s; {bounced.Count} ricochet hits, "
                                     + $"{alreadyHit.Count - bounced.Count} enemies hit on the way back");
                // The coroutine runs on the plugin instance because this object is being
                // destroyed, and that would stop a coroutine running here.
                Mjolnir.Instance.StartCoroutine(MjolnirThrow.EquipWhenFree(wielder, item));
            }
            else
            {
                // If pickup fails, the drop is shown again so it can be picked up by hand.
                Unhide();
            }
        }

        private void Fail(string reason, bool tellPlayer = true)
        {
            // The landing spot is read before End and is used only for the log.
            var landing = drop ? drop.transform.position : transform.position;
            Unhide();
            End();
            MjolnirThrow.LogWarning($"[Mjolnir] Return flight stopped ({reason}); hammer left on the ground at {landing}");
            if (tellPlayer && owner)
            {
                owner.Message(MessageHud.MessageType.Center, "Mjölnir could not return and lies where it landed");
            }
        }

        private void End()
        {
            // Set before Destroy, so OnDestroy does not unhide a drop that a catch has just picked
            // up.
            finished = true;
            active.Remove(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// The real hammer becomes visible, pickable and lit again.
        /// </summary>
        private void Unhide()
        {
            // The filter skips renderers and lights destroyed during the flight.
            foreach (var renderer in hiddenRenderers.Where(r => r))
            {
                renderer.enabled = true;
            }
            foreach (var light in hiddenLights.Where(l => l))
            {
                light.enabled = true;
            }
            hiddenRenderers.Clear();
            hiddenLights.Clear();
            // Auto-pickup is restored only if the drop still exists.
            if (drop)
            {
                drop.m_autoPickup = autoPickupWas;
            }
        }

        private void OnDestroy()
        {
            // Also removes flights destroyed without End, such as during scene teardown.
            active.Remove(this);
            if (!finished)
            {
                Unhide(); // scene teardown: never leave a hammer invisible behind
            }
        }
    }
}
