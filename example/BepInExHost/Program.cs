// The host for the BepInEx plugin: plays the loader's and the game's part and no more. It loads the
// plugins as BepInEx does, boots the stand-in game, puts the local player with a crafted Mjölnir among
// enemies, swings, saves an edited .cfg, throws, and steps frames; what it prints is the mod's own log and
// the world: each enemy's health and where the hammer is.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

// A fixed seed makes every random roll the same from run to run, so the printed health and
// positions repeat.
UnityEngine.Random.InitState(7);
// Plugins are loaded before Game.Boot because Boot raises Game.Loaded, and a handler added
// afterwards would miss it; Jötunn's assembly is listed first, so its plugin is added before the
// mod's.
Chainloader.Load(typeof(Jotunn.Main).Assembly, Assembly.Load("Mjolnir"));
Game.Boot();

Player player = Spawn<Player>("Player", Vector3.zero);
GameObject prefab = ObjectDB.instance.GetItemPrefab("TC_Mjolnir");
ItemDrop.ItemData hammer = player.GetInventory().AddItem(prefab);
player.EquipItem(hammer);
// From the player at the origin, the near dummies stand about 1.8 m and 2.2 m away; the far ones
// stand about 11, 12.2, 15.3, 4.1 and 24.7 m away.
Character[] near = { Spawn<Character>("Dummy", new Vector3(1f, 0f, 1.5f)), Spawn<Character>("Dummy", new Vector3(-1f, 0f, 2f)) };
Character[] far = { Spawn<Character>("Dummy", new Vector3(0f, 0f, 11f)), Spawn<Character>("Dummy", new Vector3(2f, 0f, 12f)),
                    Spawn<Character>("Dummy", new Vector3(-3f, 0f, 15f)), Spawn<Character>("Dummy", new Vector3(-0.9f, 0f, 4f)),
                    Spawn<Character>("Dummy", new Vector3(6f, 0f, 24f)) };
string name = LocalizationManager.Instance.GetLocalization().Translate(hammer.m_shared.m_name);
Console.WriteLine($"== {player.GetPlayerName()} holds {name} (quality {hammer.m_quality}): "
    + $"{LocalizationManager.Instance.GetLocalization().Translate(hammer.m_shared.m_description)}");

for (int swing = 1; swing <= 3; swing++)
{
    Console.WriteLine($"== Swing {swing}");
    // Each swing spends the weapon's attack stamina, and Step(30) advances 0.6 s, which is past
    // the 0.5 s during which InAttack stays true.
    player.StartAttack(null, false);
    Step(30);
    Report();
}

string cfg = Path.Combine(Paths.ConfigPath, "tc.mjolnir.cfg");
string saved = File.ReadAllText(cfg);
Console.WriteLine("== Saving the .cfg with LightningDamage = 35 and CrackleInterval = 0.2");
// The (?m) anchors match whole lines, so each key's "Key = value" line is rewritten in place and
// the comments above it are kept.
File.WriteAllText(cfg, Regex.Replace(Regex.Replace(saved, "(?m)^LightningDamage = .*$", "LightningDamage = 35"),
    "(?m)^CrackleInterval = .*$", "CrackleInterval = 0.2"));
// The short sleeps let wall-clock time pass between frames while the mod's Update polls the file;
// the loop stops once the held hammer's lightning damage reads 35, or after 300 frames.
for (int frame = 0; frame < 300 && hammer.GetDamage().m_lightning != 35f; frame++)
{
    System.Threading.Thread.Sleep(10);
    Step(1);
}
// Another 50 frames is 1 s of game time, five of the new 0.2 s crackle intervals.
Step(50);
Console.WriteLine($"== Crackles on the held hammer: {player.m_visEquipment.m_rightItemInstance.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("fx_chainlightning_hit"))}");

Console.WriteLine("== Throw at the far group");
player.StartAttack(null, true);
// The loop runs until the hammer is back in the right hand, or for at most 300 frames (6 s), and
// logs every 10 frames.
for (int frame = 0; frame < 300 && player.GetRightItem() != hammer; frame++)
{
    Step(1);
    if (frame % 10 == 0)
    {
        GameObject flying = Object.FindObjectsOfType<MonoBehaviour>().Select(b => b.gameObject)
            .FirstOrDefault(g => g.name.StartsWith("TC_Mjolnir_projectile") || g.name == "TC_Mjolnir_return");
        Console.WriteLine($"frame {frame}: hammer {(flying ? "flying at " + flying.transform.position : player.GetRightItem() == hammer ? "in hand" : "on the ground")}");
    }
}
Report();

Console.WriteLine("== Throw again, then log out mid-flight");
// The swings and the throw have used up stamina, and Attack.Start refuses to run when stamina is
// short.
player.m_stamina = 100f;
player.StartAttack(null, true);
Step(5);
Game.instance.Logout();
Step(1);
// Counts the drops that hold this very ItemData, which shows whether the mid-flight logout left
// the hammer lying in the world.
Console.WriteLine($"== Hammer drops in the world: {Object.FindObjectsOfType<ItemDrop>().Count(d => d.m_itemData == hammer)}");
// Restores the text the mod wrote, so the next run starts from the same settings.
File.WriteAllText(cfg, saved);

T Spawn<T>(string prefabName, Vector3 position) where T : Component =>
    Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), position, Quaternion.identity).GetComponent<T>();

void Step(int frames)
{
    for (int i = 0; i < frames; i++)
    {
        Engine.Step(0.02f);
    }
}

void Report()
{
    // The "0.#" format prints 100 as "100" and 82.5 as "82.5".
    Console.WriteLine("   health: near " + string.Join(", ", near.Select(c => c.m_health.ToString("0.#")))
        + "; far " + string.Join(", ", far.Select(c => c.m_health.ToString("0.#"))));
}
