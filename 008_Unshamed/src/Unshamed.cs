/*
 * BepInEx entry point for the mod. Awake binds every setting with saving held back, patches all
 * Harmony classes in the assembly and any configured return overrides, applies the message
 * rewording, and watches the config file so outside edits are reloaded. Update hands each frame
 * first to Evidence.Tick and then to AutoRetro.Tick. On is the shared gate: every feature check
 * needs both the master switch and its own toggle. The file also holds keyboard shortcut helpers
 * and a patch that sets Game.isModded before Game.Awake runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Unshamed;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class UnshamedPlugin : BaseUnityPlugin
{
  internal const string ModName = "Unshamed";
  internal const string ModVersion = "1.0.9";
  internal const string Author = "Renberex";
  private const string ModGUID = Author + "." + ModName;
  private static string ConfigFileName = ModGUID + ".cfg";
  /// <summary>
  /// Used by ReadConfigValues to confirm the file still exists; the watcher takes the folder and
  /// file name separately.
  /// </summary>
  private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

  public static readonly ManualLogSource UnshamedLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);

  /// <summary>
  /// Harmony instance keyed by ModGUID, used both for PatchAll and for the return overrides.
  /// </summary>
  private readonly Harmony _harmony = new(ModGUID);

  /// <summary>
  /// The one instance, for anything that has to reach the plugin rather than
  /// a config entry it was handed at construction.
  /// </summary>
  internal static UnshamedPlugin Instance;

  /// <summary>
  /// On compares entries against Toggle.On, so only that value enables a feature.
  /// </summary>
  public enum Toggle
  {
    On = 1,
    Off = 0
  }

  internal static ConfigEntry<Toggle> Enabled;
  internal static ConfigEntry<Toggle> IgnoreCheatFlags;
  internal static ConfigEntry<Toggle> ShowPopups;
  /// <summary>
  /// Their values are handed to ReturnOverrides.Apply once, in Awake; no handler here reapplies
  /// them when they change.
  /// </summary>
  internal static ConfigEntry<string> ForceTrue, ForceFalse;
  internal static ConfigEntry<Toggle> Retroactive;
  internal static ConfigEntry<Toggle> RevealRequirements, GuidePanel;

  public void Awake()
  {
    Instance = this;

    // Binding every entry below would otherwise save the file once per entry, so saving is
    // held back until they are all bound and the file is written once at the end.
    bool wasSaving = base.Config.SaveOnConfigSet;
    // The caller's setting is kept in wasSaving so it can be restored afterwards.
    base.Config.SaveOnConfigSet = false;

    Enabled = config("1 - General", "Enabled", Toggle.On, "Master switch. Off means the mod touches nothing.");

    IgnoreCheatFlags = config("1 - General", "Ignore Cheat Flags", Toggle.On,
      "The fix. Achievements.CanGetAchievements is forced true, so none of the four cheat checks can stop you earning: " +
      "Game.isModded, m_usedCheats, cheated items, cheated worlds. " +
      "Nothing gets cleared. Vanilla still records all four, spawned items still carry m_cheated onto the server, and the warnings that " +
      "used to say achievements were disabled get reworded instead of hidden. Turn this off and you are back to vanilla, disqualified " +
      "for having BepInEx.");

    ShowPopups = config("1 - General", "Show Popups", Toggle.Off,
      "Show the vanilla unlock popup for each achievement the retroactive pass grants. Off because a big backlog means a lot of popups at once.");

    ForceTrue = config("2 - Overrides", "Force True Methods", "",
      "Comma separated Type::Method whose bool return gets forced true. A compatibility hatch for when a game patch moves something and the mod stops working.");
    ForceFalse = config("2 - Overrides", "Force False Methods", "",
      "Same thing the other way, bool return forced false.");

    Retroactive = config("3 - Retroactive", "Enable Retroactive", Toggle.Off,
      "Automatically grant EVERY achievement your character already earned, once, next time you load into a world. Off by default, and you do not need it: " +
      "'unshamed retro' in the console previews the list and lets you pick individual ones whether this is on or off. " +
      "Turn this on only if you want the lot without looking.");

    RevealRequirements = config("4 - Guide", "Reveal Requirements", Toggle.Off,
      "The achievements panel stops hiding things. Secret achievements show, every achievement opens its details, " +
      "rows you haven't finished show their real name and numbers instead of ??? / ???, and unfinished ones sort to the top. " +
      "Spoilers, obviously.");
    GuidePanel = config("4 - Guide", "Guide Panel", Toggle.Off,
      "Show a panel next to the achievement details explaining in plain English what the achievement actually checks, the difficulty it needs and how far along you are.");

    // Both switches trigger a refresh because Messaging.Refresh checks On(IgnoreCheatFlags), which
    // also depends on Enabled.
    Enabled.SettingChanged += (_, _) => Messaging.Refresh();
    IgnoreCheatFlags.SettingChanged += (_, _) => Messaging.Refresh();

    // Applies every [HarmonyPatch] class in this assembly, including the console command, the
    // language setup patch and Game_Awake_Patch.
    _harmony.PatchAll(Assembly.GetExecutingAssembly());
    ReturnOverrides.Apply(_harmony, ForceTrue.Value, ForceFalse.Value);
    // Rewords now in case Localization already exists. Refresh returns early when there is no
    // instance, and the SetupLanguage postfix covers it later.
    Messaging.Refresh();
    SetupWatcher();

    // If auto-save was off to begin with, it stays off and the file is not written here.
    if (wasSaving)
    {
      base.Config.SaveOnConfigSet = true;
      base.Config.Save();
    }

    UnshamedLogger.LogInfo($"{ModName} {ModVersion} loaded. Achievements ignore the cheat flags, nothing clears them.");
  }

  private void Update()
  {
    // Evidence is ticked first each frame, so AutoRetro's Evidence.Ready checks see that frame's
    // update.
    Evidence.Tick();
    AutoRetro.Tick();
  }

  private void OnDestroy()
  {
    base.Config.Save();
  }

  private void SetupWatcher()
  {
    FileSystemWatcher watcher = new(Paths.ConfigPath, ConfigFileName);
    watcher.Changed += ReadConfigValues;
    watcher.Created += ReadConfigValues;
    watcher.Renamed += ReadConfigValues;
    // With subdirectories included, a same-named file in a subfolder of the config folder also
    // triggers a reload.
    watcher.IncludeSubdirectories = true;
    // Events arrive through BepInEx's ThreadingHelper, so the reload runs on Unity's main thread
    // rather than the watcher's thread.
    watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
    watcher.EnableRaisingEvents = true;
  }

  private void ReadConfigValues(object sender, FileSystemEventArgs e)
  {
    // A rename or deletion that leaves no file behind has nothing to read.
    if (!File.Exists(ConfigFileFullPath)) return;
    try
    {
      UnshamedLogger.LogDebug("ReadConfigValues called");
      Config.Reload();
    }
    catch
    {
      // Any exception during the reload is logged as these two errors and is not rethrown.
      UnshamedLogger.LogError($"There was an issue loading your {ConfigFileName}");
      UnshamedLogger.LogError("Please check your config entries for spelling and format!");
    }
  }

  /// <summary>
  /// The master switch gates every behaviour. With it off this is byte for byte vanilla.
  /// </summary>
  internal static bool On(ConfigEntry<Toggle> entry) => Enabled.Value == Toggle.On && entry.Value == Toggle.On;

  #region ConfigOptions

  /// <summary>
  /// Both overloads end in Config.Bind, which returns the saved value when one exists and otherwise
  /// the default given here.
  /// </summary>
  private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description) =>
    base.Config.Bind(group, name, value, description);

  private ConfigEntry<T> config<T>(string group, string name, T value, string description) =>
    config(group, name, value, new ConfigDescription(description));

  private class ConfigurationManagerAttributes
  {
    [UsedImplicitly] public int? Order;
    [UsedImplicitly] public bool? Browsable;
    [UsedImplicitly] public string Category;
    [UsedImplicitly] public Action<ConfigEntryBase> CustomDrawer;
  }

  #endregion
}

public static class KeyboardExtensions
{
  /// <summary>
  /// True only on the frame the main key goes down while every modifier is held. A shortcut whose
  /// main key is None never fires.
  /// </summary>
  public static bool IsKeyDown(this KeyboardShortcut shortcut)
  {
    return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) &&
           shortcut.Modifiers.All(Input.GetKey);
  }

  public static bool IsKeyHeld(this KeyboardShortcut shortcut)
  {
    // Same test as IsKeyDown, but it holds on every frame the keys stay down, not just the first.
    return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) &&
           shortcut.Modifiers.All(Input.GetKey);
  }

}

[HarmonyPatch(typeof(Game), nameof(Game.Awake))]
internal static class Game_Awake_Patch
{
  private static void Prefix()
  {
    // As a prefix, this runs before the body of vanilla Game.Awake on each call.
    Game.isModded = true;
  }
}
