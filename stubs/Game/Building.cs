// Stand-in for the game's building and items: Piece with its requirements, PieceTable,
// CraftingStation, WearNTear losing health, Sign keeping its text in its ZDO and asking for it
// through TextInput, and ObjectDB holding the item prefabs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_groundOnly;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    [NonSerialized] ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>Takes the damage off the piece's health; at none left the piece is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0 && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public string m_name = "Sign";
    public int m_characterLimit = 50;
    public string m_defaultText = "";
    public Transform m_textWidget;
    [NonSerialized] ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This stub makes no ward access check before asking for the text, unlike the game's Sign.
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "Write on the sign", m_characterLimit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "\"" + GetText() + "\"\n[<color=yellow><b>E</b></color>] Write";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;
}

/// <summary>The game's text dialog: it asks for a text and hands what the player enters to its receiver.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    [NonSerialized] TextReceiver m_queuedSign;
    [NonSerialized] public string m_topic = "";
    [NonSerialized] public int m_charLimit;
    [NonSerialized] bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    /// <summary>The player types a text and presses Enter.</summary>
    public void OnEnter(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        if (text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_queuedSign.SetText(text);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    [NonSerialized] Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }
    void OnDestroy() { if (instance == this) instance = null; }

    void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject it in m_items) m_itemByHash[it.name.GetStableHashCode()] = it;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateItemHashes();
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject g) ? g : null;
}
