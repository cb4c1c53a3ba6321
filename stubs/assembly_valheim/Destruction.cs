// Stand-in for the game's assembly (assembly_valheim), written from the plug-ins' calls: what a hit
// goes through (rocks, trees, logs, destructibles, terrain), its effects, sounds and item drops.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public Collider m_hitCollider;
    public float m_radius;
    public Vector3 m_point;
    public float m_damage;
}

public class EffectList
{
    public class EffectData
    {
        public string m_prefab = "fx";
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_randomRotation;
        public bool m_sound;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// One object per enabled entry whose variant matches (a negative variant on either side
    /// matches all); an entry with sound carries a ZSFX, which plays on its first Update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled) continue;
            if (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant) continue;
            Quaternion rotation = effect.m_randomRotation ? UnityEngine.Random.rotation : baseRot;
            GameObject instance = new GameObject(effect.m_prefab + "(Clone)");
            instance.transform.position = basePos;
            instance.transform.rotation = rotation;
            if (baseParent != null) instance.transform.SetParent(baseParent, true);
            if (scale != 1f) instance.transform.localScale = instance.transform.localScale * scale;
            if (effect.m_sound) instance.AddComponent<ZSFX>();
            created.Add(instance);
        }
        return created.ToArray();
    }

    /// <summary>The lists the prefabs carry here: one effect, with or without its sound.</summary>
    internal static EffectList Single(string prefab, bool sound)
    {
        return new EffectList { m_effectPrefabs = new[] { new EffectData { m_prefab = prefab, m_sound = sound } } };
    }
}

public class ZSFX : MonoBehaviour
{
    public bool m_played;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_played = false;
    }

    private void Update()
    {
        if (m_played) return;
        m_played = true;
        Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (AudioMan.instance != null) AudioMan.instance.RequestPlaySound(this);
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public int m_soundsPlayed;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RequestPlaySound(ZSFX sfx)
    {
        if (sfx == null) return false;
        m_soundsPlayed++;
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Made by this peer and not set up before: a new drop, not one loaded again.
        if (zdo.m_uid.UserID == ZNet.GetUID() && zdo.GetFloat("spawntime", -1f) < 0f) OnCreateNew();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCreateNew()
    {
        m_nview.GetZDO().Set("spawntime", Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(string prefab, Vector3 position)
    {
        GameObject drop = new GameObject(prefab + "(Clone)");
        drop.transform.position = position;
        drop.AddComponent<ZNetView>();
        drop.AddComponent<Rigidbody>().isKinematic = false;
        drop.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        return drop.AddComponent<ItemDrop>();
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public ZNetView m_nview;
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public EffectList m_hitEffect = EffectList.Single("vfx_RockHit", true);
    /// <summary>The health of each section.</summary>
    public float m_health = 50f;
    public string m_dropItem = "Stone";
    /// <summary>How many support updates ran.</summary>
    public int m_supportUpdates;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetupColliders();
        if (m_nview != null) m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
    }

    /// <summary>One section per collider of the rock, in order, at full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupColliders()
    {
        m_hitAreas = new List<HitArea>();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        if (hit.m_hitCollider == null)
        {
            ZLog.Log("Minerock hit has no collider");
            return;
        }
        int area = GetAreaIndex(hit.m_hitCollider);
        if (area < 0)
        {
            ZLog.Log("Invalid hit area on " + name);
            return;
        }
        m_nview.InvokeRPC("RPC_Damage", hit, area);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int GetAreaIndex(Collider area)
    {
        for (int index = 0; index < m_hitAreas.Count; index++)
        {
            if (m_hitAreas[index].m_collider == area) return index;
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        LoadHealth();
        DamageArea(hitAreaIndex, hit);
        CheckSupport();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return false;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        area.m_health -= hit.m_damage;
        ZLog.Log("Damaged MineRock5 " + name + " area " + hitAreaIndex + " health " + area.m_health.ToString("0.###", CultureInfo.InvariantCulture));
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        SaveHealth();
        if (area.m_health <= 0f)
        {
            ItemDrop.DropItem(m_dropItem, area.m_collider != null ? area.m_collider.bounds.center : transform.position);
            UpdateMesh();
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadHealth()
    {
        ZDO zdo = m_nview.GetZDO();
        for (int index = 0; index < m_hitAreas.Count; index++)
        {
            m_hitAreas[index].m_health = zdo.GetFloat("health" + index, m_health);
        }
    }

    private void SaveHealth()
    {
        ZDO zdo = m_nview.GetZDO();
        for (int index = 0; index < m_hitAreas.Count; index++)
        {
            zdo.Set("health" + index, m_hitAreas[index].m_health);
        }
    }

    /// <summary>Hides broken sections; their colliders stay, so a broken section can still be hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMesh()
    {
        foreach (HitArea area in m_hitAreas)
        {
            Renderer renderer = area.m_collider == null ? null : area.m_collider.GetComponent<Renderer>();
            if (renderer != null) renderer.enabled = area.m_health > 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckSupport()
    {
        UpdateSupport();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        m_supportUpdates++;
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public EffectList m_hitEffect = EffectList.Single("vfx_RockHit", true);
    public float m_health = 50f;
    public string m_dropItem = "Stone";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData, int>("RPC_Hit", RPC_Hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Hit", hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner() || m_health <= 0f) return;
        m_health -= hit.m_damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        if (m_health > 0f) return;
        ItemDrop.DropItem(m_dropItem, transform.position);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public EffectList m_hitEffect = EffectList.Single("vfx_tree_hit", true);
    public EffectList m_destroyedEffect = EffectList.Single("vfx_tree_fall", true);
    public float m_health = 60f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_health <= 0f) return;
        m_health -= hit.m_damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        if (m_health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f, -1);
        SpawnLog();
        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>The felled trunk: a movable log lying where the tree stood.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog()
    {
        GameObject log = new GameObject("TreeLog(Clone)");
        log.transform.position = transform.position + Vector3.up;
        log.transform.rotation = transform.rotation;
        log.AddComponent<ZNetView>();
        log.AddComponent<Rigidbody>();
        log.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 6f);
        log.AddComponent<TreeLog>();
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public EffectList m_hitEffect = EffectList.Single("vfx_tree_hit", true);
    public EffectList m_destroyedEffect = EffectList.Single("vfx_log_destroyed", true);
    public float m_health = 40f;
    public string m_dropItem = "Wood";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_health <= 0f) return;
        m_health -= hit.m_damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        if (m_health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f, -1);
        ItemDrop.DropItem(m_dropItem, transform.position);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public EffectList m_hitEffect = EffectList.Single("vfx_destructible_hit", true);
    public EffectList m_destroyedEffect = EffectList.Single("vfx_destructible_destroyed", true);
    /// <summary>
    /// Health lives only in this field in this stub, so it is neither saved nor shared; the game's
    /// Destructible reads and writes its health through the object's ZDO.
    /// </summary>
    public float m_health = 20f;
    public string m_dropItem = "Stone";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_health <= 0f) return;
        m_health -= hit.m_damage;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f, -1);
        if (m_health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        CreateDestructionEffects();
        if (!string.IsNullOrEmpty(m_dropItem)) ItemDrop.DropItem(m_dropItem, transform.position);
        UnityEngine.Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestructionEffects()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f, -1);
    }
}

public class Heightmap : MonoBehaviour
{
    private bool m_dirty;

    /// <summary>Marks the terrain changed; a change not regenerated at once is by the next Update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(bool delayed)
    {
        m_dirty = true;
    }

    private void Update()
    {
        if (m_dirty) Regenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_dirty = false;
        RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildCollisionMesh()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildRenderMesh()
    {
    }
}

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    public Heightmap m_hmap;
    public ZNetView m_nview;
    public int m_modifiedCells;
    /// <summary>Height changes by 1 m cell (x, z).</summary>
    private readonly Dictionary<(int, int), float> m_heightDeltas = new Dictionary<(int, int), float>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = GetComponent<Heightmap>();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.RemoveAll(compiler => ReferenceEquals(compiler, this));
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (TerrainComp compiler in s_instances)
        {
            if (compiler != null) return compiler;
        }
        GameObject made = new GameObject("TerrainCompiler");
        made.transform.position = point;
        made.AddComponent<ZNetView>();
        made.AddComponent<Heightmap>();
        return made.AddComponent<TerrainComp>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, float radius, float depth)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        InternalDoOperation(pos, radius, depth);
    }

    /// <summary>Lowers every cell whose centre lies within radius of pos (on the ground plane) by depth.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, float radius, float depth)
    {
        int minX = Mathf.FloorToInt(pos.x - radius);
        int maxX = Mathf.FloorToInt(pos.x + radius);
        int minZ = Mathf.FloorToInt(pos.z - radius);
        int maxZ = Mathf.FloorToInt(pos.z + radius);
        for (int x = minX; x <= maxX; x++)
        {
            for (int z = minZ; z <= maxZ; z++)
            {
                float dx = x + 0.5f - pos.x;
                float dz = z + 0.5f - pos.z;
                if (dx * dx + dz * dz > radius * radius) continue;
                float delta;
                m_heightDeltas.TryGetValue((x, z), out delta);
                m_heightDeltas[(x, z)] = delta - depth;
            }
        }
        m_modifiedCells = m_heightDeltas.Count;
        if (m_hmap != null)
        {
            m_hmap.Poke(false);
            m_hmap.Regenerate();
        }
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        m_nview.GetZDO().Set("modifiedCells", m_modifiedCells);
    }
}
