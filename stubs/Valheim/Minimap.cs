// Stand-in for the game's map: the pins on it, and the fog over the pixels not yet explored. Also
// the small and the large map, the saving of pins into the player profile, and the large map's
// image, which covers the screen and shows the world around m_mapCenter at m_largeZoom metres per
// pixel; a short press of the left button on it is a click. The land around the local player is
// revealed every few seconds, apart from the pixels others shared.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    public Texture2D m_fogTexture;
    public bool m_hasGenerated = true;
    private bool[] m_explored;
    private bool[] m_exploredOthers;

    private bool[] Explored(ref bool[] pixels)
    {
        if (pixels == null) { pixels = new bool[m_textureSize * m_textureSize]; m_fogTexture ??= new Texture2D(m_textureSize, m_textureSize); }
        return pixels;
    }

    /// <summary>Reveals the map pixels within radius of the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.RoundToInt(p.x / m_pixelSize) + m_textureSize / 2, cy = Mathf.RoundToInt(p.z / m_pixelSize) + m_textureSize / 2;
        bool changed = false;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) changed |= Explore(x, y);
        if (changed) m_fogTexture.Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        bool[] pixels = Explored(ref m_explored);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || pixels[y * m_textureSize + x]) return false;
        return pixels[y * m_textureSize + x] = true;
    }

    public bool ExploreOthers(int x, int y)
    {
        bool[] pixels = Explored(ref m_exploredOthers);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || pixels[y * m_textureSize + x]) return false;
        return pixels[y * m_textureSize + x] = true;
    }

    public enum MapMode { None, Small, Large }
    public MapMode m_mode = MapMode.Small;
    public float m_clickDuration = 0.25f;
    public UnityEngine.UI.RawImage m_mapImageLarge;
    public Vector3 m_mapCenter;
    public float m_largeZoom = 4f;
    private float m_leftDownTime;
    private float m_leftClickTime;
    private bool m_dragView;

    private void Start()
    {
        var image = new GameObject("map_large", typeof(RectTransform));
        image.transform.SetParent(transform);
        m_mapImageLarge = image.AddComponent<UnityEngine.UI.RawImage>();
        image.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        m_mapImageLarge.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
    }

    public void SetMapMode(MapMode mode) => m_mode = mode;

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

    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    private float m_exploreTimer;

    /// <summary>Every few seconds the map reveals the land around the local player.</summary>
    private void Update()
    {
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer < m_exploreInterval || !Player.m_localPlayer) return;
        m_exploreTimer = 0f;
        Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    /// <summary>Whether the map shows the point as explored: by this player, or by others who shared it.</summary>
    public bool IsExplored(Vector3 p, bool byOthers = false)
    {
        bool[] pixels = byOthers ? Explored(ref m_exploredOthers) : Explored(ref m_explored);
        int x = Mathf.RoundToInt(p.x / m_pixelSize) + m_textureSize / 2, y = Mathf.RoundToInt(p.z / m_pixelSize) + m_textureSize / 2;
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && pixels[y * m_textureSize + x];
    }
}
