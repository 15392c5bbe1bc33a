// Stand-in for the host game's content: blank placeholder prefabs for what the mod and its setting
// defaults name (weapons, projectiles, effects, the forge, craft and upgrade materials, a glow material),
// plus a player, an enemy and a wall for the host to place. Their numbers are made up for the stand-in;
// the art is a box mesh and plain colours.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Placeholders
{
    private static readonly List<GameObject> prefabs = new List<GameObject>();
    private static Transform holder;

    /// <summary>The prefabs, kept under an inactive object so that none of their components runs.</summary>
    public static List<GameObject> Build()
    {
        holder = new GameObject("_Prefabs").transform;
        holder.gameObject.SetActive(false);
        foreach (string effect in new[] { "fx_himminafl_aoe", "sfx_thunder", "fx_lightningweapon_hit", "fx_chainlightning_hit",
                     "sfx_weapons_lightning_chain", "sfx_sledge_swing", "vfx_sledge_hit", "sfx_battleaxe_swing", "vfx_battleaxe_hit", "vfx_spear_hit" })
        {
            Prefab(effect);
        }
        Prefab("lightningAOE").AddComponent<Aoe>();
        Prefab("forge").AddComponent<CraftingStation>().m_name = "$piece_forge";
        foreach (string material in new[] { "Iron", "TrophyEikthyr", "ElderBark", "YmirRemains", "Silver", "WolfFang",
                     "BlackMetal", "LinenThread", "BlackCore", "Carapace", "Eitr", "FlametalNew", "CharredBone" })
        {
            Item(material, new Vector3(0.3f, 0.2f, 0.3f));
        }

        ItemDrop.ItemData.SharedData sledge = Item("SledgeIron", new Vector3(0.3f, 1.3f, 0.5f)).m_itemData.m_shared;
        sledge.m_damages.m_blunt = 55f;
        sledge.m_damagesPerLevel.m_blunt = 6f;
        sledge.m_toolTier = 2;
        sledge.m_maxQuality = 4;
        sledge.m_movementModifier = -0.15f;
        sledge.m_animationState = "TwoHandedClub";
        sledge.m_attack = new Attack { m_attackType = Attack.AttackType.Area, m_attackAnimation = "swing_sledge", m_attackRange = 2.5f, m_attackRayWidth = 3f };
        sledge.m_triggerEffect = Effects("sfx_sledge_swing");
        sledge.m_hitEffect = sledge.m_hitTerrainEffect = Effects("vfx_sledge_hit");

        ItemDrop.ItemData.SharedData axe = Item("Battleaxe", new Vector3(0.2f, 1.4f, 0.6f)).m_itemData.m_shared;
        axe.m_damages.m_slash = 70f;
        axe.m_animationState = "TwoHandedAxe";
        axe.m_attack = new Attack { m_attackAnimation = "battleaxe_attack", m_attackChainLevels = 3, m_attackRange = 3f, m_attackAngle = 180f, m_attackRayWidth = 0.3f };
        axe.m_triggerEffect = Effects("sfx_battleaxe_swing");
        axe.m_hitEffect = axe.m_hitTerrainEffect = Effects("vfx_battleaxe_hit");

        GameObject spearProjectile = ProjectilePrefab("spear_projectile");
        spearProjectile.GetComponent<Projectile>().m_hitEffects = Effects("vfx_spear_hit");
        ItemDrop.ItemData.SharedData spear = Item("SpearFlint", new Vector3(0.1f, 0.1f, 2f)).m_itemData.m_shared;
        spear.m_damages.m_pierce = 20f;
        spear.m_attack = new Attack { m_attackAnimation = "spear_poke", m_attackRange = 2f, m_attackStamina = 10f };
        spear.m_secondaryAttack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_attackProjectile = spearProjectile,
            m_projectileVel = 20f, m_attackStamina = 15f, m_damageMultiplier = 1.5f, m_consumeItem = true,
        };

        var glow = Material("Eldnr_LightningGlow_Mat", new Color(0.3f, 0.6f, 1f));
        glow.shader = Shader.Find("Custom/LightningGlow");
        glow.mainTexture = new Texture { name = "lightning_noise" };
        glow.SetColor("_EmissionColor", new Color(0.6f, 1.2f, 2f));
        Glow(Item("MaceEldnerLightning", new Vector3(0.3f, 1f, 0.3f)), new Color(1f, 0.9f, 0.3f));
        Glow(Item("SwordNiedhoggLightning", new Vector3(0.1f, 1.1f, 0.2f)), new Color(0.5f, 0.2f, 1f));
        Bolt(ProjectilePrefab("projectile_splitner_lightning"), new Color(0.9f, 0.9f, 0.2f));
        Bolt(ProjectilePrefab("staff_lightning_projectile"), new Color(0.6f, 0.3f, 1f));

        Player player = Prefab("Player").AddComponent<Player>();
        player.m_name = "Player";
        player.m_visEquipment = player.gameObject.AddComponent<VisEquipment>();
        player.m_visEquipment.m_rightHand = Child(player.transform, "RightHand", new Vector3(0.3f, 1.2f, 0.4f)).transform;
        Box(player.gameObject, new Vector3(0.6f, 2f, 0.6f));
        Character dummy = Prefab("Dummy").AddComponent<Character>();
        dummy.m_name = "Dummy";
        dummy.m_faction = Character.Faction.ForestMonsters;
        dummy.m_health = 200f;
        Box(dummy.gameObject, new Vector3(0.8f, 2f, 0.8f));
        Box(Prefab("wood_wall"), new Vector3(2f, 2f, 0.3f)).gameObject.AddComponent<WearNTear>();
        return prefabs;
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(holder, false);
        prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Child(Transform parent, string name, Vector3 position = default)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = position;
        return child;
    }

    private static Collider Box(GameObject go, Vector3 size)
    {
        Collider box = go.AddComponent<Collider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return box;
    }

    private static Material Material(string name, Color color)
    {
        var material = new Material(Shader.Find("Standard")) { name = name };
        material.SetColor("_Color", color);
        return material;
    }

    /// <summary>A box mesh of the size, standing on the object's origin, drawn in a plain colour.</summary>
    private static void Model(GameObject go, Vector3 size)
    {
        // The mesh is given only a name and bounds, with no vertices or triangles. A Unity Mesh
        // set up this way draws nothing, so the "box" exists only as these bounds. The bounds are
        // centred half the height up, so they stand on the object's origin.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name + "_mesh", bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = Material(go.name + "_mat", new Color(0.5f, 0.5f, 0.5f));
    }

    /// <summary>An item with its held model, the child "attach", which also has a collider.</summary>
    private static ItemDrop Item(string name, Vector3 size)
    {
        GameObject item = Prefab(name);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        GameObject attach = Child(item.transform, "attach");
        Model(attach, size);
        Box(attach, size);
        return drop;
    }

    private static EffectList Effects(params string[] names) => new EffectList
    {
        m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = prefabs.First(p => p.name == n) }).ToArray(),
    };

    private static GameObject ProjectilePrefab(string name)
    {
        GameObject go = Prefab(name);
        Projectile projectile = go.AddComponent<Projectile>();
        go.AddComponent<ZNetView>();
        projectile.m_gravity = 5f;
        projectile.m_visual = Child(go.transform, "visual");
        Model(projectile.m_visual, new Vector3(0.1f, 0.1f, 1f));
        return go;
    }

    private static ParticleSystem Particles(Transform parent, string name, Color color, ParticleSystemShapeType shape)
    {
        ParticleSystem ps = Child(parent, name, new Vector3(0f, 0.5f, 0f)).AddComponent<ParticleSystem>();
        ParticleSystem.ShapeModule shapeModule = ps.shape;
        shapeModule.shapeType = shape;
        ParticleSystem.MainModule main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.white);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startLifetime = 1.5f;
        main.startSize = 0.1f;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 30f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 8) });
        Material look = Material(name + "_mat", color);
        look.SetColor("_TintColor", color);
        ps.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = look;
        return ps;
    }

    /// <summary>A weapon glow on the held model: sparks over the mesh with finer sparks inside, a cloud and a light.</summary>
    private static void Glow(ItemDrop weapon, Color color)
    {
        Transform attach = ItemStand.GetAttachPrefab(weapon.gameObject).transform;
        ParticleSystem sparks = Particles(attach, "Sparks", color, ParticleSystemShapeType.SkinnedMeshRenderer);
        Particles(sparks.transform, "SubSparks", color, ParticleSystemShapeType.Mesh);
        ParticleSystem.ColorOverLifetimeModule fade = Particles(attach, "cloud", color, ParticleSystemShapeType.Sphere).colorOverLifetime;
        fade.enabled = true;
        Light light = Child(attach, "Point light", new Vector3(0f, 0.8f, 0f)).AddComponent<Light>();
        light.color = color;
        light.intensity = 2f;
    }

    /// <summary>A lightning projectile's look: sparks, a trail and a light.</summary>
    private static void Bolt(GameObject projectile, Color color)
    {
        Particles(projectile.transform, "sparks", color, ParticleSystemShapeType.Mesh);
        TrailRenderer trail = Child(projectile.transform, "trail").AddComponent<TrailRenderer>();
        trail.sharedMaterial = Material(projectile.name + "_trail_mat", color);
        trail.colorGradient.SetKeys(new[] { new GradientColorKey(color, 0f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        Light light = Child(projectile.transform, "light").AddComponent<Light>();
        light.color = color;
    }
}
