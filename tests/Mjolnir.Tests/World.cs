// The stand-in game, booted once for every test with the plugin loaded as BepInEx loads it, and a scene
// of a player holding Mjölnir among enemies that each test sets up and tears down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mjolnir.Tests
{
    internal static class World
    {
        private static readonly StringWriter log = new StringWriter();

        static World()
        {
            Console.SetOut(log);
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            Plugin = (Mjolnir)Chainloader.Load(typeof(Jotunn.Main).Assembly, typeof(Mjolnir).Assembly).Last();
            Game.Boot();
        }

        public static Mjolnir Plugin { get; }

        public static string Log => log.ToString();

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        public static T Spawn<T>(string prefab, Vector3 position) where T : Component =>
            Object.Instantiate(Prefab(prefab), position, Quaternion.identity).GetComponent<T>();

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.Step(0.02f);
            }
        }

        public static ItemDrop.ItemData.SharedData Shared => Prefab("TC_Mjolnir").GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>Steps frames until the condition holds, at most 30 s of game time; a file watcher gets a moment each frame.</summary>
        public static void StepUntil(Func<bool> condition)
        {
            for (int frame = 0; frame < 1500 && !condition(); frame++)
            {
                Thread.Sleep(2);
                Step();
            }
            Assert.True(condition(), "the world never reached the expected state");
        }

        /// <summary>Active objects of that name, such as the effects an attack created.</summary>
        public static int Count(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        public static HashSet<Transform> Roots() => Object.FindObjectsOfType<Transform>().Where(t => !t.parent).ToHashSet();

        /// <summary>Every setting of the plugin, as MjolnirConfig keeps them.</summary>
        public static IEnumerable<ConfigEntryBase> Settings => typeof(MjolnirConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
            .SelectMany(f => f.GetValue(null) is ConfigEntryBase[] list ? list : new[] { (ConfigEntryBase)f.GetValue(null) });

        /// <summary>Saves the .cfg with the entries set as given, as a user would, and waits for the plugin to reload it.</summary>
        public static void Save(params (ConfigEntryBase Entry, object Value)[] changes)
        {
            foreach ((ConfigEntryBase entry, object value) in changes)
            {
                entry.BoxedValue = value;
            }
            int reloads = Reloads;
            Plugin.Config.Save();
            StepUntil(() => Reloads > reloads);
        }

        private static int Reloads => Log.Split("Config reloaded").Length;
    }

    /// <summary>A local player holding a crafted Mjölnir, and enemies; everything new is removed, and settings reset, on Dispose.</summary>
    internal sealed class Scene : IDisposable
    {
        private readonly HashSet<Transform> before = World.Roots();

        public Scene(params Vector3[] enemies)
        {
            Player = World.Spawn<Player>("Player", Vector3.zero);
            Hammer = Player.GetInventory().AddItem(World.Prefab("TC_Mjolnir"));
            Player.EquipItem(Hammer);
            Enemies = enemies.Select(p => World.Spawn<Character>("Dummy", p)).ToArray();
        }

        public Player Player { get; }

        public ItemDrop.ItemData Hammer { get; }

        public Character[] Enemies { get; }

        public MjolnirProjectile Thrown => Object.FindObjectsOfType<MjolnirProjectile>().SingleOrDefault();

        public MjolnirReturn Returning => Object.FindObjectsOfType<MjolnirReturn>().SingleOrDefault();

        public ItemDrop[] Drops => Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData == Hammer).ToArray();

        public void Dispose()
        {
            Game.instance.Logout();
            World.Step();
            foreach (Transform root in World.Roots().Except(before))
            {
                Object.Destroy(root.gameObject);
            }
            World.Step();
            if (World.Settings.Any(s => !Equals(s.BoxedValue, s.DefaultValue)))
            {
                World.Save(World.Settings.Select(s => (s, s.DefaultValue)).ToArray());
            }
        }
    }
}
