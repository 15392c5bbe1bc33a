/*
 * Exercises the mod's Returning component on a hammer held by a simulated hand. Grabbing must add
 * it once. A fast throw must fly out and be pulled back into the hand. A slow release, a busy hand
 * or a hammer still moving fast must start no pull. The mod loads once through a static field, and
 * xUnit's new instance per test gives each test a fresh hand and hammer, destroyed in Dispose.
 */
using System;
using System.Linq;
using MelonLoader;
using StressLevelZero.Interaction;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALBENOR.Mjolnir.Tests
{
    /// <summary>Jobs 17 to 19, with the mod started once as MelonLoader starts it, and a fresh hammer and hand each test.</summary>
    public sealed class ReturningTests : IDisposable
    {
        private static readonly MelonMod Mod = MelonHandler.LoadMod(typeof(MjolnirMod).Assembly);
        private readonly Hand hand = Hand.Create(new Vector3(0f, 1.5f, 0f));
        private readonly InteractableHost hammer = InteractableHost.Create("Mjolnir_hammer", new Vector3(0f, 1.5f, 0f));

        private Grip Grip => hammer.GetComponentInChildren<Grip>();

        private Returning Returning => hammer.GetComponent<Returning>();

        private Rigidbody Body => hammer.GetComponent<Rigidbody>();

        public void Dispose()
        {
            Object.DestroyImmediate(hand.gameObject);
            Object.DestroyImmediate(hammer.gameObject);
        }

        private void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.Step(0.02f);
            }
        }

        /// <summary>Grabs the hammer, moves the hand at the velocity for five frames and lets go.</summary>
        private void Throw(Vector3 velocity)
        {
            // The hand carries the hammer at the given velocity for 0.1 s, five 0.02 s frames, so
            // the hammer leaves at that speed. The hand is then stopped so the return has a fixed
            // target.
            hand.AttachObject(Grip.gameObject);
            hand.rb.velocity = velocity;
            Step(5);
            hand.DetachObject();
            hand.rb.velocity = Vector3.zero;
        }

        [Fact]
        public void StartRegistersReturningWithTheClassInjectorAndHooksGrabs()
        {
            Assert.IsType<MjolnirMod>(Mod);
            var plain = new GameObject("plain");
            // AddComponent giving a component on a bare object shows the Returning type was
            // registered when the mod started.
            Assert.NotNull(plain.AddComponent<Returning>());
            Object.DestroyImmediate(plain);

            hand.AttachObject(Grip.gameObject);

            Assert.NotNull(Returning);
        }

        [Fact]
        public void GrabbingAddsReturningOnceWithItsGripAndALaterGrabOnlyChangesTheHand()
        {
            InteractableHost prop = InteractableHost.Create("Stick", Vector3.zero);
            hand.AttachObject(prop.GetComponentInChildren<Grip>().gameObject);
            // Grabbing another prop adds nothing, because only the hammer gets a Returning.
            Assert.Null(prop.GetComponent<Returning>());
            hand.DetachObject();

            hand.AttachObject(Grip.gameObject);
            Assert.Same(Grip, Returning.grip);
            Assert.Same(hand, Returning.hand);
            hand.DetachObject();
            Hand other = Hand.Create(Vector3.zero);
            other.AttachObject(Grip.gameObject);

            // A second grab reuses the existing component and only swaps its hand.
            Assert.Single(hammer.GetComponentsInChildren<Returning>());
            Assert.Same(other, Returning.hand);
            Object.DestroyImmediate(other.gameObject);
            Object.DestroyImmediate(prop.gameObject);
        }

        [Fact]
        public void AFastThrowFliesOutThenIsPulledBackAndSnatchedIntoTheHand()
        {
            Throw(new Vector3(0f, 2f, 6f));
            float farthest = 0f;
            for (int frame = 0; frame < 300 && Grip.GetHand() != hand; frame++)
            {
                Step(1);
                farthest = Math.Max(farthest, hammer.transform.position.z);
            }

            // At 6 m/s forward the hammer gets between 4 and 6 m out before the pull brings it
            // back. The catch needs it within about 0.32 m of the hand, a squared distance of 0.1.
            Assert.InRange(farthest, 4f, 6f);
            Assert.Same(hand, Grip.GetHand());
            Assert.True((hammer.transform.position - hand.transform.position).sqrMagnitude <= 0.1f);
        }

        [Fact]
        public void ASlowLetGoNeverReturns()
        {
            Throw(new Vector3(0f, 0f, 1.5f));
            Step(100);

            Assert.Null(Grip.GetHand());
            Assert.Equal(0f, hammer.transform.position.y);
            Assert.False(Returning.isCurrentlyReturning);
        }

        [Fact]
        public void AHandHoldingSomethingElseCancelsTheReturn()
        {
            InteractableHost prop = InteractableHost.Create("Stick", Vector3.zero);
            Throw(new Vector3(0f, 2f, 6f));
            // Filling the hand right after the throw cancels the return, so the hammer ends at
            // rest beyond z = 4.
            hand.AttachObject(prop.GetComponentInChildren<Grip>().gameObject);
            Step(150);

            Assert.Null(Grip.GetHand());
            Assert.Equal(0f, Body.velocity.magnitude);
            Assert.True(hammer.transform.position.z > 4f);
            Object.DestroyImmediate(prop.gameObject);
        }

        [Fact]
        public void TheHammerIsNotPulledBeforeItHasSlowedToTwoMetresASecond()
        {
            Throw(new Vector3(0f, 6f, 3f));
            // The 3 m/s forward part keeps the speed above 2 m/s through the whole arc, so no pull
            // may start until the hammer lands. One frame after landing it is returning.
            while (hammer.transform.position.y > 0f)
            {
                Assert.False(Returning.isCurrentlyReturning);
                Assert.True(Body.velocity.magnitude > 2f);
                Step(1);
            }

            Step(1);
            Assert.True(Returning.isCurrentlyReturning);
        }
    }
}
