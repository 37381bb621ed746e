// Stand-in for the game's HUD and pause menu: the HUD (hidden by the player or not, with its
// loading overlay) and the pause menu with its entries, which Esc opens and closes.
using UnityEngine;
using UnityEngine.UI;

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

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Button m_continueButton;
    public RectTransform menuEntriesParent;
    public bool m_rebuildLayout;
    private GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("Menu");
        m_root.transform.SetParent(transform);
        var entries = new GameObject("MenuEntries", typeof(RectTransform));
        entries.transform.SetParent(m_root.transform);
        menuEntriesParent = (RectTransform)entries.transform;
        m_continueButton = Entry("Continue");
        m_continueButton.onClick.AddListener(Hide);
        Entry("Settings");
        Entry("Logout");
        m_root.SetActive(false);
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

    public static bool IsVisible() => instance && instance.m_root.activeSelf;
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);
}
