// Stand-in for the saddle of a rideable creature: a player who uses it becomes the rider and takes
// over the creature's ZDO; the rider using it again dismounts.
using UnityEngine;

public class Saddle : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    private bool m_haveValidUser;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        bool riding = zdo.GetZDOID("user") == user.GetZDOID();
        zdo.Set("user", riding ? ZDOID.None : user.GetZDOID());
        if (!riding) zdo.SetOwner(user.GetZDOID().UserID);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The rider is valid while loaded and alive.</summary>
    public void CalculateHaveValidUser()
    {
        ZDOID user = m_nview.IsValid() ? m_nview.GetZDO().GetZDOID("user") : ZDOID.None;
        GameObject rider = user.IsNone() ? null : ZNetScene.instance.FindInstance(user);
        m_haveValidUser = rider && rider.GetComponent<Character>() is Character character && !character.IsDead();
    }

    public bool HaveValidUser() => m_haveValidUser;
}
