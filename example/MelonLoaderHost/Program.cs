// The host for the MelonLoader mod: plays the loader's and the game's part and no more. It finds the mod
// through its MelonModInfo and starts it, puts a hammer in a hand, swings the hand and lets go with a
// throw, then steps frames printing where the hammer is until it is back in the hand; then a slow let-go.
using System;
using System.Reflection;
using MelonLoader;
using StressLevelZero.Interaction;
using UnityEngine;

MelonHandler.LoadMod(Assembly.Load("TALBENOR.Mjolnir"));
Hand hand = Hand.Create(new Vector3(0f, 1.5f, 0f));
InteractableHost hammer = InteractableHost.Create("Mjolnir", hand.transform.position);
Grip grip = hammer.GetComponentInChildren<Grip>();

Console.WriteLine("== Grab, swing the hand forward and let go");
hand.AttachObject(grip.gameObject);
Swing(new Vector3(0f, 2f, 6f));
for (int frame = 0; frame < 300 && grip.GetHand() != hand; frame++)
{
    Engine.Step(0.02f);
    if (frame % 10 == 0 || grip.GetHand() == hand)
    {
        Console.WriteLine($"frame {frame}: hammer at {hammer.transform.position}, speed {hammer.GetComponent<Rigidbody>().velocity.magnitude:0.0} m/s"
            + (grip.GetHand() == hand ? ", snatched back into the hand" : ""));
    }
}

Console.WriteLine("== A slow let-go");
Swing(new Vector3(0f, 0f, 0.5f));
for (int frame = 0; frame < 100; frame++)
{
    Engine.Step(0.02f);
}
Console.WriteLine($"after 2 s: hammer at {hammer.transform.position}, {(grip.GetHand() == hand ? "in the hand" : "where it fell")}");

void Swing(Vector3 velocity)
{
    hand.rb.velocity = velocity;
    for (int frame = 0; frame < 5; frame++)
    {
        Engine.Step(0.02f);
    }
    hand.DetachObject();
    hand.rb.velocity = Vector3.zero;
}
