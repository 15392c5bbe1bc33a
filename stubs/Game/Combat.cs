// Stand-in for the host game's attacks and projectiles: a melee attack hits the enemies in its range, a
// projectile attack throws the weapon's projectile, which flies under gravity until it hits a collider,
// the ground or the end of its life, and then deals its damage and drops the item it carries. Written
// from what the mod and the host example call; not the game.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackHeight = 1f;
    public float m_damageMultiplier = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public bool m_consumeItem;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public enum AttackType
    {
        Horizontal,
        Vertical,
        Area,
        Projectile,
    }

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the stamina and triggers the attack at once; false when the stamina is short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character.m_stamina < m_attackStamina)
        {
            return false;
        }
        character.m_stamina -= m_attackStamina;
        m_character = character;
        m_weapon = weapon;
        // In Valheim, Start only begins the animation, and the hit comes later from the
        // animation's trigger; here it lands within this call.
        if (m_attackType == AttackType.Projectile)
        {
            ProjectileAttackTriggered();
        }
        else
        {
            DoMeleeAttack();
        }
        return true;
    }

    private HitData WeaponHit()
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_toolTier = m_weapon.m_shared.m_toolTier };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Each living enemy within range takes a hit of the weapon's damage and tool tier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform attacker = m_character.transform;
        m_weapon.m_shared.m_triggerEffect.Create(attacker.position, attacker.rotation);
        // The hit ignores m_attackAngle, m_attackHeight and m_attackRayWidth and reaches only
        // enemy characters within a straight-line distance; Valheim sweeps its rays through the
        // angle and can also hit buildings and other destructibles.
        var targets = Character.GetAllCharacters()
            .Where(c => c && !c.IsDead() && BaseAI.IsEnemy(m_character, c)
                        && Vector3.Distance(attacker.position, c.transform.position) <= m_attackRange)
            .ToList();
        foreach (Character target in targets)
        {
            HitData hit = WeaponHit();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - attacker.position).normalized;
            target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
        }
        if (targets.Count == 0)
        {
            m_weapon.m_shared.m_hitTerrainEffect.Create(attacker.position + attacker.forward * m_attackRange, Quaternion.identity);
        }
    }

    /// <summary>Throws the projectile from in front of the attacker; a consumed item leaves the hand and the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        Transform attacker = m_character.transform;
        Vector3 spawn = attacker.position + attacker.forward + Vector3.up * 1.5f;
        m_weapon.m_shared.m_triggerEffect.Create(spawn, attacker.rotation);
        if (m_consumeItem)
        {
            m_character.UnequipItem(m_weapon);
            m_character.GetInventory().RemoveItem(m_weapon);
        }
        GameObject projectile = Object.Instantiate(m_attackProjectile, spawn, attacker.rotation);
        projectile.GetComponent<Projectile>().Setup(m_character, attacker.forward * m_projectileVel, 10f, WeaponHit(), m_weapon, null);
    }
}

public class Projectile : MonoBehaviour
{
    public static int s_rayMaskSolids = -1;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_aoe;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public bool m_spawnOnTerrain;
    public bool m_spawnOnCharacters;
    public bool m_spawnOnWearNTear;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public GameObject m_visual;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public HitData m_originalHitData;
    public bool m_didHit;
    private Vector3 m_vel;
    private ItemDrop.ItemData m_spawnItem;

    /// <summary>
    /// The hitNoise and ammo arguments are ignored in this stub.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_spawnItem = item;
        transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>The object a collider belongs to: the nearest one up its hierarchy that can take damage.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        var destructible = collider.GetComponentInParent<IDestructible>() as Component;
        return destructible ? destructible.gameObject : collider.gameObject;
    }

    /// <summary>Anything that takes damage but the owner and the dead.</summary>
    public bool IsValidTarget(IDestructible destructible) =>
        !(destructible is Character character) || (character != m_owner && !character.IsDead());

    private void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f)
        {
            if (m_spawnOnTtl)
            {
                SpawnItem(transform.position);
            }
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        m_vel += Vector3.up * -m_gravity * Time.fixedDeltaTime;
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * Time.fixedDeltaTime;
        if (Physics.Raycast(from, to - from, out RaycastHit hit, Vector3.Distance(from, to))
            && FindHitObject(hit.collider) != (m_owner ? m_owner.gameObject : null))
        {
            OnHit(hit.point, hit.collider);
        }
        else if (to.y <= 0f)
        {
            // The ground is the plane y = 0 rather than terrain colliders. The hit point is found
            // by interpolating along the step: from.y = 1 and to.y = -0.5 give the fraction 1 /
            // 1.5 ≈ 0.67 of the way.
            OnHit(from + (to - from) * (from.y / (from.y - to.y)), null);
        }
        else
        {
            transform.position = to;
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    private void OnHit(Vector3 point, Collider collider)
    {
        transform.position = point;
        m_didHit = true;
        bool hitCharacter = false;
        bool didDamage = false;
        // m_spawnOnHit and the stay-after-hit flags are never read in this stub, whereas Valheim's
        // projectile spawns m_spawnOnHit and can stay in place after a hit.
        if (m_aoe > 0f)
        {
            DoAOE(point, ref hitCharacter, ref didDamage);
        }
        else if (collider && FindHitObject(collider).GetComponent<IDestructible>() is IDestructible target && IsValidTarget(target))
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = point;
            hit.m_dir = m_vel.normalized;
            target.Damage(hit);
        }
        m_hitEffects.Create(point, Quaternion.identity);
        if (m_respawnItemOnHit)
        {
            SpawnItem(point);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    private void SpawnItem(Vector3 point)
    {
        if (m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 1, point, transform.rotation);
            m_spawnItem = null;
        }
    }

    /// <summary>Each valid target within m_aoe of the point takes the hit once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        foreach (GameObject hitObject in Physics.OverlapSphere(hitPoint, m_aoe).Select(FindHitObject).Distinct())
        {
            if (hitObject.GetComponent<IDestructible>() is IDestructible target && IsValidTarget(target))
            {
                HitData hit = m_originalHitData.Clone();
                hit.m_point = hitPoint;
                target.Damage(hit);
                hitCharacter |= target is Character;
                didDamage = true;
            }
        }
    }
}

/// <summary>A damage zone.</summary>
public class Aoe : MonoBehaviour
{
}

/// <summary>Spawns damaging things.</summary>
public class SpawnAbility : MonoBehaviour
{
}
