/*
 * A component on each leashed animal that looks up the leash holder through LeashLink every frame.
 * When the holder is a loaded player, it draws a two-point line between the centres of player and
 * animal; otherwise it hides the line. The line object is created the first time it is needed and
 * is parented to the animal.
 */
using UnityEngine;

namespace LeashMe;

/// <summary>The line drawn from the holder to the leashed animal, on every peer.</summary>
internal class LeashLine : MonoBehaviour
{
    private const float Width = 0.03f;

    private Tameable m_tameable;
    private LineRenderer m_line;

    public static void Attach(Tameable tameable)
    {
        tameable.gameObject.AddComponent<LeashLine>().m_tameable = tameable;
    }

    private void LateUpdate()
    {
        var holder = LeashLink.GetHolder(m_tameable);
        // With no holder, or a holder not loaded on this peer, the lookup yields null and the line
        // is hidden.
        var go = holder.IsNone() ? null : ZNetScene.instance.FindInstance(holder);
        var player = go ? go.GetComponent<Player>() : null;
        if (!player)
        {
            if (m_line)
                m_line.enabled = false;
            return;
        }

        if (!m_line)
        {
            var line = new GameObject("LeashMe_Line");
            line.transform.SetParent(transform, false);
            m_line = line.AddComponent<LineRenderer>();
            m_line.widthMultiplier = Width;
        }

        m_line.enabled = true;
        m_line.SetPosition(0, player.GetCenterPoint());
        m_line.SetPosition(1, m_tameable.m_character.GetCenterPoint());
    }
}
