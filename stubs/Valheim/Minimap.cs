// Stand-in for the game's map: the small and the large map, pins (added, saved into the player
// profile), and the large map's image, which covers the screen and shows the world around
// m_mapCenter at m_largeZoom metres per pixel.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_clickDuration = 0.25f;
    public RawImage m_mapImageLarge;
    public Vector3 m_mapCenter;
    public float m_largeZoom = 4f;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_hasGenerated = true;
    private float m_leftDownTime;
    private float m_leftClickTime;
    private bool m_dragView;

    private void Awake()
    {
        instance = this;
        var image = new GameObject("map_large", typeof(RectTransform));
        image.transform.SetParent(transform);
        m_mapImageLarge = image.AddComponent<RawImage>();
        image.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        m_mapImageLarge.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
    }

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>Writes the saved pins into the player's profile, one "name|type|x|z" line each.</summary>
    public void SaveMapData() =>
        Game.instance.GetPlayerProfile().m_mapData = string.Join("\n", m_pins.Where(p => p.m_save).Select(p => $"{p.m_name}|{p.m_type}|{p.m_pos.x}|{p.m_pos.z}"));

    /// <summary>The left button went down on the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown()
    {
        m_leftDownTime = Time.time;
        m_dragView = true;
    }

    /// <summary>The left button came up on the map: a drag ends, or a short press counts as a click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftUp()
    {
        if (m_leftDownTime != 0f && Time.time - m_leftDownTime < m_clickDuration) m_leftClickTime = Time.time;
        m_leftDownTime = 0f;
        m_dragView = false;
    }

    private Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        Vector3 center = m_mapImageLarge.transform.position;
        return new Vector3(m_mapCenter.x + (screenPos.x - center.x) * m_largeZoom, 0f, m_mapCenter.z + (screenPos.y - center.y) * m_largeZoom);
    }
}
