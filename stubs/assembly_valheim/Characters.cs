// Stand-in for the game's assembly (assembly_valheim), written from the plug-ins' calls: characters,
// the player and its visual, creature AI, animation speed, projectiles and the global clock fade.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public ZNetView m_nview;
    public Transform m_head;
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public float m_speed = 2f;
    public float m_health = 100f;
    public Vector3 m_moveDir;
    /// <summary>The character's own step clock: the sum of the step deltas it was given.</summary>
    public float m_clock;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.RemoveAll(character => ReferenceEquals(character, this));
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up * 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    private void FixedUpdate()
    {
        if (IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>
    /// One physics step: the clock advances by dt, while the body moves by the engine's own fixed
    /// step, as physics would move it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void CustomFixedUpdate(float dt)
    {
        m_clock += dt;
        transform.position += m_moveDir * m_speed * Time.fixedDeltaTime;
    }
}

public class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public string m_name = string.Empty;
    private GameObject m_visual;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        // The prefab's rig: a visual holding the head and both arms down to the hands.
        m_visual = new GameObject("Visual");
        m_visual.transform.SetParent(transform, false);
        m_head = CreateBone("Head", m_visual.transform, new Vector3(0f, 1.7f, 0f));
        Transform leftArm = CreateBone("LeftArm", m_visual.transform, new Vector3(-0.2f, 1.45f, 0f));
        Transform leftForeArm = CreateBone("LeftForeArm", leftArm, new Vector3(0f, -0.3f, 0f));
        CreateBone("LeftHand", leftForeArm, new Vector3(0f, -0.25f, 0f));
        Transform rightArm = CreateBone("RightArm", m_visual.transform, new Vector3(0.2f, 1.45f, 0f));
        Transform rightForeArm = CreateBone("RightForeArm", rightArm, new Vector3(0f, -0.3f, 0f));
        CreateBone("RightHand", rightForeArm, new Vector3(0f, -0.25f, 0f));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.RemoveAll(player => ReferenceEquals(player, this));
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    private static Transform CreateBone(string boneName, Transform parent, Vector3 localPosition)
    {
        GameObject bone = new GameObject(boneName);
        bone.transform.SetParent(parent, false);
        bone.transform.localPosition = localPosition;
        return bone.transform;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public string GetPlayerName()
    {
        return m_name;
    }

    public bool IsTeleporting()
    {
        return false;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    /// <summary>The animation pass: each frame the rig starts from its rest pose, before LateUpdate's changes.</summary>
    private void Update()
    {
        foreach (Transform bone in m_visual.GetComponentsInChildren<Transform>(true))
        {
            bone.localRotation = Quaternion.identity;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
    }
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    /// <summary>The direction the creature walks.</summary>
    public Vector3 m_moveDirection = Vector3.forward;
    /// <summary>The AI's own step clock: the sum of the step deltas it was given.</summary>
    public float m_clock;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    private void FixedUpdate()
    {
        if (m_character != null && m_character.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateAI(float dt)
    {
        m_clock += dt;
        if (!m_character.IsDead()) m_character.SetMoveDir(m_moveDirection);
    }

    /// <summary>
    /// By faction: players, player-spawned and tamed creatures are one side, monsters the other;
    /// animals and vegetation are nobody's enemy, and monsters of different factions leave each
    /// other alone.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || ReferenceEquals(a, b)) return false;
        Character.Faction factionA = a.GetFaction();
        Character.Faction factionB = b.GetFaction();
        if (factionA == factionB) return false;
        if (factionA == Character.Faction.AnimalsVeg || factionB == Character.Faction.AnimalsVeg) return false;
        bool playerSideA = factionA == Character.Faction.Players || factionA == Character.Faction.PlayerSpawned || a.IsTamed();
        bool playerSideB = factionB == Character.Faction.Players || factionB == Character.Faction.PlayerSpawned || b.IsTamed();
        return playerSideA != playerSideB;
    }
}

public class MonsterAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
    }
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetSpeed(float speed)
    {
        if (m_animator != null) m_animator.speed = speed;
    }
}

public class Projectile : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_owner;
    public Vector3 m_vel;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        transform.position += m_vel * Time.fixedDeltaTime;
    }
}

/// <summary>Marks an item drop that is a fish.</summary>
public class Fish : MonoBehaviour
{
}

public static class Game
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FadeTimeScale(float timeScale = 0f, float transitionTime = 0f)
    {
        Time.timeScale = timeScale;
    }
}
