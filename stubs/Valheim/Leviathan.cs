// Stand-in for the game's leviathans: every loaded one, and whether it has left (dived away).
using System.Collections.Generic;
using UnityEngine;

public class Leviathan : MonoBehaviour
{
    public static readonly List<Leviathan> Instances = new List<Leviathan>();
    public bool m_left;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public void Leave() => m_left = true;
}
