// Stand-in for the game's graves: a grave keeps the name and id of the character who died there.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    /// <summary>The text shown over the grave.</summary>
    public string m_text = "";

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_text = GetOwnerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long owner)
    {
        m_nview.GetZDO().Set(ZDOVars.s_owner, owner);
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_text = ownerName;
    }

    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName") : "";
}
