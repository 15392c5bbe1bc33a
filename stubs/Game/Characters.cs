// Stand-in for the host game's characters: health and factions, a humanoid's inventory, equipment and
// attacks, the local player's pickup and messages, buildings, and the hit data they take. Written from
// what the mod and the host example call; not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_ranged;
    public Collider m_hitCollider;
    private Character m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_lightning;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_lightning *= multiplier;
        }

        /// <summary>What a character takes; chop and pickaxe damage only trees and rocks.</summary>
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_lightning;
    }
}

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;

    public enum Faction
    {
        Players,
        ForestMonsters,
    }

    protected virtual void Awake() => s_characters.Add(this);

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public bool IsDead() => m_health <= 0f;

    /// <summary>Health drops by the hit's total damage; a character at 0 is dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!IsDead())
        {
            m_health = Math.Max(0f, m_health - hit.GetTotalDamage());
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b) => a && b && a.m_faction != b.m_faction;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public GameObject m_rightItemInstance;
}

public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    public float m_stamina = 100f;
    protected readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;
    private float m_attackEnd;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public ItemDrop.ItemData GetLeftItem() => null;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool InAttack() => Time.time < m_attackEnd;

    public bool InDodge() => false;

    /// <summary>Holds the item in the right hand, with an instance of its attach model under the hand.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.ContainsItem(item))
        {
            return false;
        }
        UnequipItem(m_rightItem);
        m_rightItem = item;
        m_visEquipment.m_rightItemInstance = Object.Instantiate(ItemStand.GetAttachPrefab(item.m_dropPrefab), m_visEquipment.m_rightHand, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null && item == m_rightItem)
        {
            m_rightItem = null;
            Object.Destroy(m_visEquipment.m_rightItemInstance);
            m_visEquipment.m_rightItemInstance = null;
        }
    }

    /// <summary>Runs a copy of the held weapon's primary or secondary attack, which then lasts half a second.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null)
        {
            return false;
        }
        Attack attack = (secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_rightItem))
        {
            return false;
        }
        m_attackEnd = Time.time + 0.5f;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    public string GetPlayerName() => m_name;

    /// <summary>Moves the drop's item into the inventory and removes the drop; refused when the inventory is full.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop || !m_inventory.AddItem(drop.m_itemData))
        {
            return false;
        }
        ZNetScene.instance.Destroy(go);
        if (autoequip)
        {
            EquipItem(drop.m_itemData);
        }
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[Message {type}] {msg}");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

/// <summary>A building piece.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 400f;

    public void Damage(HitData hit) => m_health = Math.Max(0f, m_health - hit.GetTotalDamage());
}
