// Stand-in for the game's containers: a chest's Inventory is kept in its ZDO ("items"), saved by
// the owner when it changes and reloaded once a second when the ZDO has changed. Access follows
// the privacy setting and the chest piece's creator. Wagon stands for the cart a container can
// ride on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Wagon m_wagon;
    public bool m_inUse;
    public ZNetView m_nview;
    public uint m_lastRevision;
    public Inventory m_inventory;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (!m_nview.IsValid()) return;
        Load();
        InvokeRepeating(nameof(CheckForChanges), 0f, 1f);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>Everyone may open a public chest; only its builder a private one (no groups here).</summary>
    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || GetComponent<Piece>() is Piece piece && piece && piece.GetCreator() == playerID;

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview.IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckForChanges()
    {
        if (m_nview.IsValid()) Load();
    }

    /// <summary>Reads the items from the ZDO when it changed since the last load or save.</summary>
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        m_loading = true;
        if (items != null) m_inventory.Load(new ZPackage(items));
        m_loading = false;
        return true;
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }
}

public class Wagon : MonoBehaviour
{
    public bool m_inUse;

    public bool InUse() => m_inUse;
}
