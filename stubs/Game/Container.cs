// Stand-in for the game's Container: a chest whose inventory is kept on its (or its root object's) ZDO, opened on
// request to the owner, and held "in use" while open.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;

    void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_inUse = false;
        m_lastRevision = uint.MaxValue;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        Load();
    }

    // Another peer's copy follows what the owner saved.
    void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
        if (!inUse && IsOwner()) Save();
    }

    // Asks the owner to open the chest for this player.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        long playerID = character is Player p ? p.GetPlayerID() : 0L;
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    // On the owner: a chest in use says no; otherwise it is handed to the asker, marked in use and opened for them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse())
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        SetInUse(true);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (granted) { if (InventoryGui.instance != null) InventoryGui.instance.Show(this); }
        else player.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // Reads the inventory back from the ZDO, unless nothing changed there since the last load or save.
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
