// Stand-in for the game's boats: every loaded ship, its speed setting, its speed along its heading,
// and the players aboard (those standing within its hull).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static readonly List<Ship> Instances = new List<Ship>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Speed m_speed = Speed.Stop;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public bool IsPlayerInBoat(Player player) => player && GetComponent<Collider>() is Collider hull && hull.bounds.Contains(player.transform.position);
    public static Ship GetLocalShip() => Instances.FirstOrDefault(s => s && s.IsPlayerInBoat(Player.m_localPlayer));
    public float GetSpeed() => m_body ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
    public Speed GetSpeedSetting() => m_speed;
    /// <summary>How well the wind fills the sail: 1 with the wind behind, 0 against it.</summary>
    public float GetWindAngleFactor() => Mathf.Clamp01(0.5f + 0.5f * Vector3.Dot(EnvMan.instance.GetWindDir(), transform.forward));
}
