// Stand-in for the host game's hands and grabbable objects, and for the modding toolkit's hook on the
// player's grabs: a hand holds an object by its grip and carries it along, lets it go with the hand's
// velocity, and the toolkit's hook is raised with each grabbed object. Blank placeholders for a hammer,
// a prop and a hand are made on request. Written from what the mod and the host example call; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using StressLevelZero.Data;
using StressLevelZero.Interaction;
using UnityEngine;

namespace BoneworksModdingToolkit.BoneHook
{
    public static class PlayerHooks
    {
        public static event Action<GameObject> OnPlayerGrabObject;

        internal static void Grabbed(GameObject obj) => OnPlayerGrabObject?.Invoke(obj);
    }
}

namespace StressLevelZero.Data
{
    public class RigidbodySettings : MonoBehaviour
    {
        public Transform comOverride;
    }
}

namespace StressLevelZero.Interaction
{
    /// <summary>The root of a grabbable object, which carries its rigidbody.</summary>
    public class InteractableHost : MonoBehaviour
    {
        /// <summary>
        /// A placeholder: a 2 kg body with a centre-of-mass override, and a child holding the grip. A name
        /// with "Mjolnir" in it makes it the mod's hammer.
        /// </summary>
        public static InteractableHost Create(string name, Vector3 position)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            root.AddComponent<Rigidbody>().mass = 2f;
            var com = new GameObject("COM").transform;
            com.SetParent(root.transform, false);
            root.AddComponent<RigidbodySettings>().comOverride = com;
            var handle = new GameObject("Handle");
            handle.transform.SetParent(root.transform, false);
            handle.AddComponent<Grip>();
            return root.AddComponent<InteractableHost>();
        }
    }

    public class Grip : MonoBehaviour
    {
        public List<Hand> attachedHands = new List<Hand>();

        public Hand GetHand() => attachedHands.FirstOrDefault();

        /// <summary>Pulls the object into the hand, which then holds it.</summary>
        public void Snatch(Hand hand, bool isInstant) => hand.AttachObject(gameObject);
    }

    public class Hand : MonoBehaviour
    {
        public Rigidbody rb;
        private Grip held;

        /// <summary>A placeholder hand: a body without gravity that the host moves by its velocity.</summary>
        public static Hand Create(Vector3 position)
        {
            var go = new GameObject("Hand");
            go.transform.position = position;
            Hand hand = go.AddComponent<Hand>();
            hand.rb = go.AddComponent<Rigidbody>();
            hand.rb.useGravity = false;
            return hand;
        }

        public bool HasAttachedObject() => held;

        /// <summary>Holds the object by its grip and raises the toolkit's grab hook with it.</summary>
        public void AttachObject(GameObject obj)
        {
            held = obj.GetComponentInChildren<Grip>();
            held.attachedHands.Add(this);
            Body.isKinematic = true;
            BoneworksModdingToolkit.BoneHook.PlayerHooks.Grabbed(obj);
        }

        /// <summary>Lets go; the object keeps the velocity the hand gave it.</summary>
        public void DetachObject()
        {
            held.attachedHands.Remove(this);
            Body.isKinematic = false;
            held = null;
        }

        private Rigidbody Body => held.GetComponentInParent<Rigidbody>();

        private void FixedUpdate()
        {
            if (held)
            {
                Body.transform.position = transform.position;
                Body.velocity = rb.velocity;
            }
        }
    }
}
