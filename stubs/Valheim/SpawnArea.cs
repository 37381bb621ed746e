// Stand-in for the game's monster spawners: every 2 s the owner counts down and, while fewer than
// m_maxNear of its creatures are near, spawns one beside it.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public float m_spawnIntervalSec = 30f;
    public float m_spawnRadius = 4f;
    public int m_maxNear = 3;
    public ZNetView m_nview;
    private float m_spawnTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawn", 2f, 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawn()
    {
        if (!m_nview.IsOwner() || !m_prefab || (m_spawnTimer += 2f) < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        int near = Character.GetAllCharacters().Count(c => c && c.name.StartsWith(m_prefab.name) && Vector3.Distance(c.transform.position, transform.position) < m_spawnRadius * 4f);
        if (near < m_maxNear) Instantiate(m_prefab, transform.position + transform.forward * m_spawnRadius, Quaternion.identity);
    }
}
