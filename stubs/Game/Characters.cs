// Stand-in for the game's creatures and player: Character (health, tameness and tamed name in its
// ZDO, speeds, mass), Humanoid, Player (messages, custom data, interaction, placement ghost),
// Tameable, the AIs that run UpdateAI each fixed update, HitData and the HUD's messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour, Hoverable
{
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_health = 100f;
    protected Vector3 m_moveDir;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected Rigidbody m_body;
    [NonSerialized] float m_originalMass;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_originalMass = m_body != null ? m_body.mass : 0;
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsPlayer() => this is Player;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float h) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, h); else m_health = h; }
    public bool IsDead() => GetHealth() <= 0;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    /// <summary>
    /// This stub raycasts half a metre down from just above the feet; the game's Character reports
    /// ground contact from its collisions instead.
    /// </summary>
    public bool IsOnGround() => Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, out RaycastHit _, 0.5f, LayerMask.GetMask("terrain", "piece", "static_solid", "Default"));
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public float GetMass() => m_body != null ? m_body.mass : 0;
    public void SetExtraMass(float extra) { if (m_body != null) m_body.mass = m_originalMass + extra; }
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public virtual string GetHoverName()
    {
        string tamed = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
        return tamed.Length > 0 ? tamed : Localization.instance.Localize(m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [NonSerialized] long m_playerID;
    [NonSerialized] string m_playerName = "";
    [NonSerialized] Inventory m_inventory;
    [NonSerialized] GameObject m_placementGhost;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetPlayer(long id, string name) { m_playerID = id; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The amount and icon are dropped here; the game hands them on to the HUD along with the text.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>E on an object: its Interactable answers (hold: E kept down, alt: with the alt key).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable i = go != null ? go.GetComponentInParent<Interactable>() : null;
        if (i != null) i.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible();

    /// <summary>Picks a piece to build: its ghost, with no ZDO, follows the player's aim.</summary>
    public GameObject SetPlacementGhost(GameObject piece)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (piece == null) return null;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece, transform.position + transform.forward * 3f, transform.rotation); }
        finally { ZNetView.m_forceDisableInit = false; }
        return m_placementGhost;
    }
}

public class Tameable : MonoBehaviour, Hoverable
{
    [NonSerialized] Character m_character;
    void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character.GetHoverName() + (m_character.IsTamed() ? " (tame)" : "");
    public string GetHoverName() => m_character.GetHoverName();
}

public class BaseAI : MonoBehaviour
{
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected Character m_character;
    /// <summary>Seconds of AI that have run.</summary>
    public float m_aiTime;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        m_aiTime += dt;
        return true;
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);
}

public class MonsterAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class HitData
{
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_messages = new List<(MessageType, string)>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add((type, text));
        Console.WriteLine("[HUD " + type + "] " + text);
    }
}
