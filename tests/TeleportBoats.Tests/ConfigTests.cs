/*
 * Tests the boat teleport plugin's configuration. A server YAML policy created from a template is
 * validated, and an invalid edit keeps the last valid file. The server syncs the policy to peers
 * over a routed RPC, and the server can lock settings. A player YAML can narrow the server's
 * rules, and cfg settings reload when the file changes. The tests also cover the in-game YAML
 * editor and the serialized UI request protocol, including rollback on a failed commit and a
 * warning for an incompatible plugin. Most checks watch whether the portal's hover text ends with
 * Hint.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Branomex.Shared.ConfigurationUi;
using Host;
using TeleportBoats;
using UnityEngine;
using Xunit;

/// <summary>
/// An empty plugin carrying the GUID, name and version that the compatibility check should report.
/// </summary>
[BepInPlugin("com.kpro.TeleportEverything", "Teleport Everything", "2.1.0")]
public class TeleportEverythingStandIn : BaseUnityPlugin { }

public class ConfigTests : BoatTest
{
    /// <summary>
    /// The suffix the portal's hover text carries whenever a boat teleport is offered.
    /// </summary>
    private const string Hint = "] Teleport with nearest boat";
    private const string SyncRpc = "branomex.TeleportBoats ConfigSync";

    /// <summary>
    /// Rewrites a file with a plain text replacement, so the `from` text must match the file
    /// exactly.
    /// </summary>
    private static void Edit(string path, string from, string to) => File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));

    /// <summary>
    /// Sends one request through the plugin's V1 UI entry point. The request is serialized to the
    /// protocol payload and handed to HandleUiConfigRequestV1, and the reply is deserialized into a
    /// response.
    /// </summary>
    private static ModuleConfigurationResponse Ui(TeleportBoatsPlugin plugin, string operation, string scope, ModuleConfigurationCandidate candidate = null) =>
        ModuleConfigProtocolV1.DeserializePayload<ModuleConfigurationResponse>(plugin.HandleUiConfigRequestV1(
            ModuleConfigProtocolV1.SerializePayload(new ModuleConfigurationRequest { Operation = operation, Scope = scope, Candidate = candidate })));

    [Fact]
    public void TheServerPolicyIsCreatedFromItsTemplateReloadedOnChangeAndAnInvalidFileKeepsTheLastValidOne()
    {
        Load();
        Assert.Contains("  SearchRadius: 40", File.ReadAllText(ServerYaml));
        var (_, portal) = PortalScene();
        Assert.EndsWith(Hint, portal.GetHoverText());

        Edit(ServerYaml, "SearchRadius: 40", "SearchRadius: 15");
        // Until waits for the file watcher to apply the change. A 15 m search radius removes the
        // hint here.
        Assert.True(Until(() => !portal.GetHoverText().EndsWith(Hint)));

        Edit(ServerYaml, "SearchRadius: 15", "SearchRadius: 900");
        // 900 is outside the range 0 to 500, so the change is logged as rejected and the 15 m
        // policy stays in force.
        Assert.True(Until(() => Log.Contains("retained the previous valid server YAML: Boats.SearchRadius must be between 0 and 500.")));
        Assert.DoesNotContain(Hint, portal.GetHoverText());

    }

    [Fact]
    public void TheServerSendsItsValidatedPolicyToEveryPeer()
    {
        Load();
        string sent = null;
        // Captures only the YamlPolicy message from the sync RPC.
        ZRoutedRpc.instance.Register<string, string>(SyncRpc, (sender, id, text) => { if (id == "YamlPolicy") sent = text; });
        Edit(ServerYaml, "SearchRadius: 40", "SearchRadius: 15");
        Assert.True(Until(() => sent != null));
        Assert.Contains("SearchRadius: 15", sent);
        // The policy sent to peers has its YAML comments stripped.
        Assert.DoesNotContain("#", sent);
    }

    [Fact]
    public void AClientTakesTheServersPolicyAndLockedSettings()
    {
        var plugin = Load();
        var (_, portal) = PortalScene();
        // From here the host acts as a client, so policies arrive through the sync RPC instead of
        // the local file.
        ZNet.instance.m_isServer = false;
        void FromServer(string id, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), SyncRpc, id, text);

        FromServer("YamlPolicy", "SchemaVersion: 1\nBoats:\n  SearchRadius: 15\n");
        Assert.DoesNotContain(Hint, portal.GetHoverText());
        // An out-of-range snapshot is logged as rejected.
        FromServer("YamlPolicy", "SchemaVersion: 1\nBoats:\n  SearchRadius: 900\n");
        Assert.Contains("Rejected TeleportBoats server snapshot", Log);
        Edit(ServerYaml, "SearchRadius: 40", "SearchRadius: 35");
        // A snapshot holding only SchemaVersion brings the hint back, even though the local server
        // file now says 35.
        FromServer("YamlPolicy", "SchemaVersion: 1\n");
        Assert.EndsWith(Hint, portal.GetHoverText());

        // With Force Server Config on, the server's Enable Mod false wins. The local cfg still
        // records the local values, as the Log Boat Teleport Destination check shows, but the hint
        // stays off.
        FromServer("General.Force Server Config", "On");
        FromServer("General.Enable Mod", "false");
        Assert.DoesNotContain(Hint, portal.GetHoverText());
        SetCfg("Enable Mod", "true");
        SetCfg("Log Boat Teleport Destination", "true");
        Assert.True(Until(() => (bool)plugin.Config.Values.Single(e => e.Definition.Key == "Log Boat Teleport Destination").BoxedValue));
        Assert.DoesNotContain(Hint, portal.GetHoverText());

        // Once the lock is lifted, re-setting Enable Mod locally brings the hint back.
        FromServer("General.Force Server Config", "Off");
        SetCfg("Enable Mod", "true");
        Assert.True(Until(() => portal.GetHoverText().EndsWith(Hint)));
    }

    [Fact]
    public void ThePlayersFileCanOnlyNarrowTheServersRules()
    {
        Load();
        var (_, portal) = PortalScene();
        var entrance = Spawn("dungeon_entrance", Home + new Vector3(2f, 0f, 5f)).GetComponent<Teleport>();
        // The player file turns off portals only. The dungeon entrance, read while the player
        // hovers it, still offers the teleport.
        Edit(PlayerYaml, "Portals:\n      # Disable boat transport through portals only for this player.\n      Enabled: true", "Portals:\n      Enabled: false");
        Assert.True(Until(() => !portal.GetHoverText().EndsWith(Hint)));
        Player.m_hovering = entrance.gameObject;
        Assert.EndsWith(Hint, entrance.GetHoverText());

        // When the server turns off dungeons, the player file cannot turn them back on.
        Edit(ServerYaml, "Dungeons:\n      # Covers both dungeon entrances and exits. Boats still require water at the destination.\n      Enabled: true", "Dungeons:\n      Enabled: false");
        Assert.True(Until(() => !entrance.GetHoverText().EndsWith(Hint)));
        // An unsupported SchemaVersion in the player file is logged, and the previous valid player
        // YAML is retained.
        Edit(PlayerYaml, "SchemaVersion: 1", "SchemaVersion: 3");
        Assert.True(Until(() => Log.Contains("retained the previous valid local player YAML: Only SchemaVersion 1 is supported.")));
    }

    [Fact]
    public void TheCfgSettingsAreReloadedWhenTheFileChanges()
    {
        File.WriteAllText(Cfg, "[Controls]\nTeleport Boat Hotkey = LeftShift + B\n");
        Load();
        // The stored shortcut is rewritten with the main key first: LeftShift + B becomes B +
        // LeftShift.
        Assert.Contains("Teleport Boat Hotkey = B + LeftShift", File.ReadAllText(Cfg));
        var (_, portal) = PortalScene();

        SetCfg("Teleport Boat Hotkey", "F + LeftControl");
        Assert.True(Until(() => portal.GetHoverText().EndsWith("[<color=yellow><b>LeftControl + F</b></color>] Teleport with nearest boat")));
        SetCfg("Enable Mod", "false");
        // With the mod disabled, the hover text is the game's plain portal label.
        Assert.True(Until(() => portal.GetHoverText() == "Portal \"\""));
        SetCfg("Enable Mod", "true");
        SetCfg("Teleport Boat Hotkey", "None");
        // A shortcut of None either logs a read failure or drops the hint; either way, the plain
        // label is what must remain.
        Assert.True(Until(() => Log.Contains("Failed to read keybind") || portal.GetHoverText() == "Portal \"\""));
        Assert.Equal("Portal \"\"", portal.GetHoverText());
    }

    [Fact]
    public void TheYamlEditorOpensFromItsConfigButtonSavesOnlyValidEditableDocumentsAndBlocksTheHotkey()
    {
        var plugin = Load();
        var (_, portal) = PortalScene();
        // The editor button is the entry's custom drawer, read by reflection from the attribute
        // object in its description tags.
        ConfigEntryBase button = plugin.Config.Values.Single(e => e.Definition.Key == "Teleport Rules");
        object attributes = button.Description.Tags.Single();
        var draw = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
        string original = File.ReadAllText(ServerYaml);

        // The click is queued before the drawer runs, so drawing the button opens the editor. The
        // next frame draws the editor with the current server YAML.
        GUI.Click("Open YAML editor");
        draw(button);
        GUI.Drawn.Clear();
        Frame.Step();
        Assert.Contains("TeleportBoats rules", GUI.Drawn);
        Assert.Contains(original, GUI.Drawn);
        // While the editor is open, the hint is hidden and the hotkey does not start a teleport.
        Assert.Equal("Portal \"\"", portal.GetHoverText());
        PressHotkey();
        Assert.False(Player.IsTeleporting());

        GUI.Type("SchemaVersion: 2\n");
        GUI.Click("Save");
        Frame.Step();
        GUI.Drawn.Clear();
        Frame.Step();
        // A document with SchemaVersion 2 is refused with the reason shown, and the file stays
        // byte-for-byte unchanged.
        Assert.Contains("Not saved: Only SchemaVersion 1 is supported.", GUI.Drawn);
        Assert.Equal(original, File.ReadAllText(ServerYaml));

        GUI.Type(original.Replace("SearchRadius: 40", "SearchRadius: 15"));
        GUI.Click("Save");
        Frame.Step();
        Assert.Contains("SearchRadius: 15", File.ReadAllText(ServerYaml));
        // A valid save reaches the file, and the UI Read of the server scope eventually reflects
        // it.
        Assert.True(Until(() => Ui(plugin, "Read", "Server").View.Candidate.Yaml.Contains("SearchRadius: 15")));

        ZNet.instance.m_isServer = false;
        GUI.Type("SchemaVersion: 1\n");
        GUI.Click("Save");
        Frame.Step();
        GUI.Drawn.Clear();
        Frame.Step();
        // As a client, the editor is read-only for the server policy, so the 15 m file is kept.
        Assert.Contains("Read only: only the server host can edit the server policy.", GUI.Drawn);
        Assert.Contains("SearchRadius: 15", File.ReadAllText(ServerYaml));
        ZNet.instance.m_isServer = true;

        GUI.Click("Close");
        Frame.Step();
        Assert.Equal("Portal \"\"", portal.GetHoverText());
        // After Close, the hint returns once the player is placed 8 m from Home and 0.3 s pass.
        Player.transform.position = Home + Vector3.forward * 8f;
        GameHost.Run(0.3f);
        Assert.EndsWith(Hint, portal.GetHoverText());
    }

    [Fact]
    public void TheConfigurationUiReadsValidatesAndCommitsBothScopes()
    {
        var plugin = Load();
        var (_, portal) = PortalScene();
        ModuleConfigurationView server = Ui(plugin, "Read", "Server").View;
        Assert.Equal("true", server.Candidate.Cfg["General/Enable Mod"]);
        ConfigurationDescriptor radius = server.Descriptors.Single(d => d.StableId == "Boats.SearchRadius");
        // The search radius descriptor carries its label, kind, current value and maximum of 500.
        // SchemaVersion is not exposed as an editable setting.
        Assert.Equal(("Boat Search Distance", "Number", "40", 500d), (radius.Label, radius.Kind, radius.ValueYaml, radius.Maximum));
        Assert.DoesNotContain(server.Descriptors, d => d.StableId == "SchemaVersion");
        Assert.Equal("KeyboardShortcut", Ui(plugin, "Read", "Player").View.Descriptors.Single(d => d.StableId == "cfg:Controls/Teleport Boat Hotkey").Kind);
        Assert.Contains("SearchRadius: 40", Ui(plugin, "Defaults", "Server").Candidate.Yaml);

        var draft = server.Candidate;
        draft.Yaml = draft.Yaml.Replace("SearchRadius: 40", "SearchRadius: 900");
        Assert.Equal("Boats.SearchRadius must be between 0 and 500.", Ui(plugin, "Validate", "Server", draft).Error);
        draft.Yaml = draft.Yaml.Replace("SearchRadius: 900", "SearchRadius: 15");
        // A candidate must contain exactly its scope's cfg keys, so removing Enable Mod fails
        // validation even with a valid radius.
        draft.Cfg.Remove("General/Enable Mod");
        Assert.Equal("The complete configuration must include only this scope's supported settings.", Ui(plugin, "Validate", "Server", draft).Error);

        draft.Cfg["General/Enable Mod"] = "false";
        ZNet.instance.m_isServer = false;
        // A commit to the server scope is refused for a non-server. On the server it writes both
        // the YAML and the cfg, and logs the save.
        Assert.Contains("not an admin", Ui(plugin, "Commit", "Server", draft).Error);
        ZNet.instance.m_isServer = true;
        Assert.True(Ui(plugin, "Commit", "Server", draft).Ok);
        Assert.Contains("SearchRadius: 15", File.ReadAllText(ServerYaml));
        Assert.Contains("Enable Mod = false", File.ReadAllText(Cfg));
        Assert.Contains("UI configuration saved: scope=Server.", Log);
        Assert.Equal("Portal \"\"", portal.GetHoverText());

        ModuleConfigurationCandidate mine = Ui(plugin, "Read", "Player").View.Candidate;
        mine.Yaml = mine.Yaml.Replace("Enabled: true", "Enabled: false");
        mine.Cfg["Controls/Teleport Boat Hotkey"] = "F";
        // A player-scope commit writes the hotkey to the cfg and the narrowed rules to the player
        // file.
        Assert.True(Ui(plugin, "Commit", "Player", mine).Ok);
        Assert.Contains("Teleport Boat Hotkey = F", File.ReadAllText(Cfg));
        Assert.DoesNotContain("Enabled: true", File.ReadAllText(PlayerYaml));

        Edit(ServerYaml, "SearchRadius: 15", "SearchRadius: 20");
        draft.Cfg["General/Enable Mod"] = "true";
        // After the server file is edited on disk, the older draft is rejected as stale.
        Assert.StartsWith("The configuration changed since it was read.", Ui(plugin, "Commit", "Server", draft).Error);
    }

    [Fact]
    public void AFailedCommitPutsBackTheFilesAndTheSettings()
    {
        var plugin = Load();
        var (_, portal) = PortalScene();
        string yaml = File.ReadAllText(ServerYaml);
        ModuleConfigurationCandidate draft = Ui(plugin, "Read", "Server").View.Candidate;
        draft.Yaml = draft.Yaml.Replace("SearchRadius: 40", "SearchRadius: 15");
        draft.Cfg["General/Enable Mod"] = "false";
        // Replacing the cfg with a directory makes writing it fail. The commit reports Not saved,
        // the server YAML goes back to its earlier text, and the hint remains.
        File.Delete(Cfg);
        Directory.CreateDirectory(Cfg);
        try
        {
            Assert.StartsWith("Not saved:", Ui(plugin, "Commit", "Server", draft).Error);
            Assert.Equal(yaml, File.ReadAllText(ServerYaml));
            Assert.EndsWith(Hint, portal.GetHoverText());
        }
        finally
        {
            // The directory is removed in finally so the cfg path is usable again even when an
            // assertion throws.
            Directory.Delete(Cfg);
        }
    }

    [Fact]
    public void ALoadedTeleportEverythingIsWarnedAbout()
    {
        // Loading the assembly that holds the flagged plugin triggers the warning in the log and
        // in the UI's compatibility warnings.
        var plugin = Load(typeof(TeleportEverythingStandIn).Assembly);
        Frame.Step();
        Assert.Contains("Incompatible mod detected: Teleport Everything (2.1.0), GUID: com.kpro.TeleportEverything.", Log);
        CompatibilityWarning warning = Ui(plugin, "Read", "Player").View.CompatibilityWarnings.Single();
        Assert.Equal(("Teleport Everything", "2.1.0"), (warning.ModName, warning.DetectedVersion));
    }
}
