/*
 * Gives a grabbed object whose parent's name contains "Mjolnir" a thrown-return behaviour, using
 * MelonLoader and Unity. A grab hook attaches or updates a Returning component and records the
 * grabbing hand. Each frame the component keeps a short window of that hand's squared speeds. On
 * release it averages the window, and if the throw was fast enough, it later pulls the object back
 * toward the hand with force and grabs it again when close.
 */
using System.Collections.Generic;
using MelonLoader;
using StressLevelZero.Data;
using StressLevelZero.Interaction;
using UnityEngine;

[assembly: MelonModInfo(typeof(TALBENOR.Mjolnir.MjolnirMod), TALBENOR.Mjolnir.BuildInfo.Name, TALBENOR.Mjolnir.BuildInfo.Version,
    TALBENOR.Mjolnir.BuildInfo.Author, TALBENOR.Mjolnir.BuildInfo.DownloadLink)]

namespace TALBENOR.Mjolnir
{
    public class MjolnirMod : MelonMod
    {
        public override void OnApplicationStart()
        {
            MelonModLogger.Log("If you see a warning below this, ignore it.");
            // Registering the injected type is what lets AddComponent<Returning> and
            // GetComponent<Returning> work later, so it must run before any grab.
            UnhollowerRuntimeLib.ClassInjector.RegisterTypeInIl2Cpp<Returning>();
            BoneworksModdingToolkit.BoneHook.PlayerHooks.OnPlayerGrabObject += (obj) => OnGrabObject(obj);
        }

        private void OnGrabObject(GameObject obj)
        {
            // Only objects whose parent name contains "Mjolnir" get the behaviour; null parents
            // are skipped first so the name lookup cannot fail.
            if (obj.transform.parent != null && obj.transform.parent.name.Contains("Mjolnir"))
            {
                Returning returning = obj.GetComponent<Returning>();
                // The component lives on the InteractableHost object, so a grabbed child part
                // finds it on a parent.
                if (returning == null) returning = obj.GetComponentInParent<Returning>();
                if (returning != null)
                {
                    // Re-grabs only retarget the hand, so the object returns to whichever hand
                    // last held it.
                    returning.hand = obj.GetComponentInChildren<Grip>().GetHand();
                    return;
                }
                returning = obj.GetComponentInParent<InteractableHost>().gameObject.AddComponent<Returning>();
                returning.grip = obj.GetComponentInChildren<Grip>();
                // Startup must run before hand is set, because Update reads the speed queue as
                // soon as hand is non-null.
                returning.Startup();
                returning.hand = obj.GetComponentInChildren<Grip>().GetHand();
            }
        }
    }

    public class Returning : MonoBehaviour
    {
        /// <summary>
        /// Il2Cpp-injected types need this pointer constructor to be created from the native side.
        /// </summary>
        public Returning(System.IntPtr intPtr) : base(intPtr) { }

        Rigidbody rb;
        Transform com;

        /// <summary>
        /// Rolling window of the hand's squared speeds over the last queueSize frames, pre-filled
        /// with zeros by Startup.
        /// </summary>
        Queue<float> previousSpeeds;
        int queueSize = 5;

        float speedForReturnSqr;
        public float throwSpeedToTriggerReturn = 2f;
        public float maxReturnSpeed = 15f;
        public float returnForce = 140f;
        public Hand hand;
        public Grip grip;

        bool shouldReturn = false;
        bool wasHeldLastFrame = false;
        bool isCurrentlyHeld = false;

        public bool isCurrentlyReturning = false;

        public void Startup()
        {
            rb = GetComponent<Rigidbody>();
            com = GetComponent<RigidbodySettings>().comOverride;
            // Squared once so comparisons against squared speeds skip square roots: 2 becomes 4.
            speedForReturnSqr = throwSpeedToTriggerReturn * throwSpeedToTriggerReturn;

            previousSpeeds = new Queue<float>();
            for (int i = 0; i < queueSize; i++)
            {
                previousSpeeds.Enqueue(0);
            }
        }

        private void Update()
        {
            if (hand != null)
            {
                previousSpeeds.Dequeue();
                // Drops the oldest sample and appends the newest, so the count stays at queueSize.
                previousSpeeds.Enqueue(hand.rb.velocity.sqrMagnitude);
            }
        }

        private void FixedUpdate()
        {
            if (rb == null) return;

            isCurrentlyHeld = grip.attachedHands.Count > 0;

            if (grip == null || isCurrentlyHeld)
            {
                shouldReturn = false;
            }
            else if (!isCurrentlyHeld && wasHeldLastFrame)
            {
                CheckSpeed();
            }

            if (shouldReturn && hand != null)
            {
                // If the target hand is holding something else, the return is cancelled.
                if (hand.HasAttachedObject()) shouldReturn = false;

                // Not exactly spotless, but if it works, it works!
                if (shouldReturn && !isCurrentlyReturning)
                {
                    // The pull starts only once the object has slowed to 2 units per second or
                    // less (squared 4), so the throw travels out first.
                    isCurrentlyReturning = rb.velocity.sqrMagnitude <= 4f;
                }

                if (shouldReturn && isCurrentlyReturning)
                {
                    rb.AddForceAtPosition((hand.transform.position - transform.position).normalized * returnForce, com.position);

                    float distanceSqr = (hand.transform.position - transform.position).sqrMagnitude;
                    // Beyond 1 unit the speed cap is 15; closer in, it drops to 3.75.
                    if (distanceSqr > 1f) rb.velocity = Vector3.ClampMagnitude(rb.velocity, maxReturnSpeed);
                    else rb.velocity = Vector3.ClampMagnitude(rb.velocity, maxReturnSpeed / 4f);

                    // A squared distance of 0.1 is about 0.32 units, at which point the hand takes
                    // the object.
                    if (distanceSqr <= 0.1f) grip.Snatch(hand, false);
                }
            }

            wasHeldLastFrame = grip.attachedHands.Count > 0;
        }

        public void CheckSpeed()
        {
            // Clears the returning flag so the slowdown check runs again for this throw.
            isCurrentlyReturning = false;

            if (GetAverageSpeed() >= speedForReturnSqr)
            {
                shouldReturn = true;
            }
        }

        private float GetAverageSpeed()
        {
            float average = 0;
            // Each value is dequeued and re-enqueued, so the order and count are unchanged. For
            // example, samples 1, 1, 9, 9, 9 average 5.8, which is at least 4, so a return is
            // triggered.
            for (int i = 0; i < previousSpeeds.Count; i++)
            {
                float v = previousSpeeds.Dequeue();
                average += v;
                previousSpeeds.Enqueue(v);
            }
            average /= previousSpeeds.Count;
            return average;
        }
    }

    /// <summary>
    /// These values are read by the MelonModInfo assembly attribute.
    /// </summary>
    public static class BuildInfo
    {
        public const string Name = "Mjolnir";
        public const string Author = "ExampleModder";
        public const string Company = null;
        public const string Version = "1.0";
        public const string DownloadLink = null;
    }
}
