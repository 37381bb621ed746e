// Stand-in for the game's ships: a networked hull with a body, the players standing aboard (inside
// its trigger collider) and its rudder; Ladder marks a boarding ladder.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public GameObject m_rudderObject;
    public List<Player> m_players = new List<Player>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        Collider deck = GetComponentsInChildren<Collider>().FirstOrDefault(c => c.isTrigger && c.enabled);
        m_players = deck == null ? new List<Player>() : Player.s_players.Where(p => p && deck.bounds.Contains(p.transform.position)).ToList();
    }
}

public class Ladder : MonoBehaviour { }
