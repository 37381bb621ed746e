// Stand-in for the game's windows that take the keyboard: Chat is the chat window, Menu the pause
// menu. Chat also keeps the texts shown in the world (talk, shouts, map pings) for m_worldTextTTL
// seconds; the pause menu has its entries and Esc opens and closes it. Hud is the HUD, hidden by
// the player or not, with its loading overlay.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_focused;

    public class WorldTextInstance
    {
        public long m_talkerID;
        public string m_name;
        public Talker.Type m_type;
        public Vector3 m_position;
        public string m_text;
        public float m_timer;
    }

    public float m_worldTextTTL = 10f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Update()
    {
        foreach (WorldTextInstance text in m_worldTexts) text.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(t => t.m_timer > m_worldTextTTL);
    }

    /// <summary>The local player pings a point on the map for everyone; it replaces their previous ping.</summary>
    public void SendPing(Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_worldTexts.RemoveAll(t => t.m_talkerID == player.GetPlayerID() && t.m_type == Talker.Type.Ping);
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = player.GetPlayerID(), m_name = player.GetPlayerName(), m_type = Talker.Type.Ping, m_position = position, m_text = "" });
        System.Console.WriteLine($"[Ping] {player.GetPlayerName()} at {position}");
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    public Button m_continueButton;
    public RectTransform menuEntriesParent;
    public bool m_rebuildLayout;
    private GameObject m_root;

    /// <summary>The menu's entries: Continue (which closes it), Settings and Logout.</summary>
    private void Start()
    {
        m_root = new GameObject("Menu");
        m_root.transform.SetParent(transform);
        var entries = new GameObject("MenuEntries", typeof(RectTransform));
        entries.transform.SetParent(m_root.transform);
        menuEntriesParent = (RectTransform)entries.transform;
        m_continueButton = Entry("Continue");
        m_continueButton.onClick.AddListener(Hide);
        Entry("Settings");
        Entry("Logout");
        m_root.SetActive(m_visible);
    }

    private Button Entry(string label)
    {
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(menuEntriesParent);
        var text = new GameObject("Text");
        text.transform.SetParent(go.transform);
        text.AddComponent<Text>().text = label;
        return go.AddComponent<Button>();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) { if (IsVisible()) Hide(); else Show(); }
    }

    public void Show() { m_visible = true; if (m_root) m_root.SetActive(true); }
    public void Hide() { m_visible = false; if (m_root) m_root.SetActive(false); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        var loading = new GameObject("LoadingScreen");
        loading.transform.SetParent(transform);
        m_loadingScreen = loading.AddComponent<CanvasGroup>();
        loading.SetActive(false);
    }
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
