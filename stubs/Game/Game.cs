// Stand-in for the host game's start and scene: Boot builds the placeholder prefabs, the prefab scene and
// the item database, then raises Loaded, where a modding library hooks in; Logout ends the session.
// Written from what the mod, the Jötunn stand-in and the host example call; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>Raised once the prefabs and the item database exist.</summary>
    public static event Action Loaded;

    public static Game Boot()
    {
        List<GameObject> prefabs = Placeholders.Build();
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        main.AddComponent<ObjectDB>().m_items.AddRange(prefabs.Where(p => p.GetComponent<ItemDrop>()));
        instance = main.AddComponent<Game>();
        Loaded?.Invoke();
        return instance;
    }

    /// <summary>The local player leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        if (Player.m_localPlayer)
        {
            Console.WriteLine($"{Player.m_localPlayer.GetPlayerName()} logged out");
            ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    /// <summary>Gone from the network at once, so nothing on it runs again; the object itself goes at the frame's end.</summary>
    public void Destroy(GameObject go)
    {
        go.SetActive(false);
        Object.Destroy(go);
    }
}

/// <summary>An object's link to the network.</summary>
public class ZNetView : MonoBehaviour
{
}
