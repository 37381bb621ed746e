/*
 * Loads a host-owned boat transport policy and a local player preference from two YAML files and
 * combines them into the effective Policy that the rest of the plugin reads. On the host
 * (Sync.IsSourceOfTruth) the server YAML is read, validated and published as a ServerSync string,
 * and clients rebuild their ServerPolicy when that string changes. File watchers on both YAML
 * files and the .cfg file reload state after outside edits. A configuration UI transport, created
 * lazily, reads, validates and commits drafts for a "Server" or "Player" scope. Every UI request
 * and every watcher reload takes the UiGate lock, and reloads are skipped while a commit runs or
 * after a failed rollback.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Branomex.Shared.ConfigurationUi;
using Branomex.Shared.YamlEditor;
using ServerSync;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using YamlDotNet.Serialization;

namespace TeleportBoats
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("elg.QuickTeleport", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.targetportal", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TeleportBoatsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by UI request handling, UI session resets and the three reload wrappers, so a
        /// file reload never interleaves with a UI read or commit.
        /// </summary>
        private static readonly object UiGate = new object();
        /// <summary>
        /// Set only for the duration of CommitUi, so that watcher events raised by the commit's own
        /// file writes return early instead of rereading half-written state.
        /// </summary>
        private static bool _uiCommitting;
        /// <summary>
        /// Last file texts seen for the server YAML, the player YAML and the .cfg file;
        /// ObserveUiFiles compares fresh reads against them to tell outside edits from known
        /// content.
        /// </summary>
        private string _uiObservedServer = "", _uiObservedPlayer = "", _uiObservedCfg = "";
        /// <summary>
        /// Latched once a commit rollback fails: ValidateUi then rejects every draft, all reloads
        /// are skipped, both YAML editor documents become read-only and OnDestroy skips its final
        /// save.
        /// </summary>
        private static bool _uiFaulted;
        private NativeConfigTransport _uiTransport;
        private ModuleConfigurationService _uiService;
        internal const string Author = "branomex";
        internal const string ModGuid = "branomex.TeleportBoats";
        internal const string ModName = "TeleportBoats";
        internal const string ModVersion = "0.1.4";
        private const string ConfigFileName = "branomex.TeleportBoats.cfg";
        /// <summary>
        /// Patches are applied at the end of Awake and removed in OnDestroy.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGuid);
        /// <summary>
        /// Used only to publish the accepted host policy into Snapshot.
        /// </summary>
        private readonly ISerializer _serializer = new SerializerBuilder()
            .Build();
        /// <summary>
        /// Both versions are ModVersion, so the version check accepts no peer on an older release
        /// of this plugin.
        /// </summary>
        private static readonly ConfigSync Sync = new ConfigSync(ModGuid)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion
        };

        /// <summary>
        /// Carries the host's server policy as YAML text; the empty default is ignored by
        /// ReadSnapshot until a real value arrives.
        /// </summary>
        private static readonly CustomSyncedValue<string> Snapshot = new CustomSyncedValue<string>(
            Sync,
            "YamlPolicy",
            string.Empty);

        /// <summary>
        /// These three are replaced as whole objects, never edited in place here, and Policy is
        /// rebuilt after each replacement so readers always see a combination of the current pair.
        /// </summary>
        internal static BoatServerPolicy ServerPolicy { get; private set; } = new BoatServerPolicy();
        internal static PlayerBoatPreferences PlayerPreferences { get; private set; } = PlayerBoatPreferences.CreateDefault();
        internal static EffectiveBoatPolicy Policy { get; private set; } = EffectiveBoatPolicy.Create(
            ServerPolicy,
            PlayerPreferences);

        /// <summary>
        /// Bound entries stay null until BindConfiguration runs in Awake, which the null-tolerant
        /// properties below rely on.
        /// </summary>
        private static ConfigEntry<Toggle> _forceServerConfig;
        private static ConfigEntry<bool> _enableMod;
        private static ConfigEntry<bool> _enableDiagnostics;
        private static ConfigEntry<bool> _logBoatDestinations;
        private static ConfigEntry<KeyboardShortcut> _teleportBoatHotkey;

        /// <summary>
        /// Before binding these report false, so nothing is enabled or logged early.
        /// </summary>
        internal static bool IsEnabled => _enableMod?.Value ?? false;
        internal static bool DiagnosticsEnabled => _enableDiagnostics?.Value ?? false;
        internal static bool BoatDestinationLoggingEnabled => _logBoatDestinations?.Value ?? false;
        /// <summary>
        /// Falls back to Shift+B when unbound, and every read is normalized so a stored legacy
        /// LeftShift-with-B value still acts as B with LeftShift.
        /// </summary>
        internal static KeyboardShortcut TeleportBoatHotkey =>
            NormalizeLegacyHotkey(_teleportBoatHotkey?.Value ?? new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift));
        /// <summary>
        /// A null entry counts as configured; after binding only a main key of None turns the
        /// hotkey off.
        /// </summary>
        internal static bool IsHotkeyConfigured => _teleportBoatHotkey == null || _teleportBoatHotkey.Value.MainKey != KeyCode.None;
        /// <summary>
        /// When true, Start skips its load message and OnDestroy stops after disposing the UI
        /// transport.
        /// </summary>
        internal static bool IsBlocked { get; private set; }
        public static readonly ManualLogSource TeleportBoatsLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
        /// <summary>
        /// Static so static members such as ReadSnapshot can log; Awake assigns it again.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = TeleportBoatsLogger;

        /// <summary>
        /// Watchers and the editor host are created in Awake and released in OnDestroy.
        /// </summary>
        private FileSystemWatcher _serverYamlWatcher;
        private FileSystemWatcher _playerYamlWatcher;
        private FileSystemWatcher _configWatcher;
        private string _serverYamlPath;
        private string _playerYamlPath;
        private GameObject _yamlEditorHost;
        /// <summary>
        /// Public entry point for UI requests: it makes sure the service exists, then returns the
        /// transport's reply to the request text.
        /// </summary>
        public string HandleUiConfigRequestV1(string request)
        {
            EnsureUi();
            return _uiTransport.Exchange(request);
        }
        /// <summary>
        /// Builds the service and transport once. The current file texts are recorded without
        /// reloading first, so the first candidate read reloads only files changed after that
        /// point; any error there is swallowed so the transport is still created.
        /// </summary>
        private void EnsureUi()
        {
            if (_uiService != null) return;
            try { ObserveUiFiles(false,"Server"); ObserveUiFiles(false,"Player"); } catch { }
            _uiService = new ModuleConfigurationService(ModGuid, ReadUi, UiDefaults, ValidateUi, CommitUi, ReadUiCandidate);
            // The first callback handles a request under UiGate with the current UTC time; the
            // second starts a new service session under the same lock.
            _uiTransport = new NativeConfigTransport(ModGuid,(request,caller,admin)=>{lock(UiGate) return _uiService.Handle(request,caller,admin,DateTime.UtcNow);},()=>{lock(UiGate)_uiService.NewSession();});
        }
        /// <summary>
        /// Runs every frame, so the transport exists and is ticked even if no request has arrived
        /// yet.
        /// </summary>
        private void Update() { EnsureUi(); _uiTransport.Tick(); }
        /// <summary>
        /// Keys are "Section/Key", for example "General/Enable Mod". The "Server" scope maps the
        /// two synchronized entries and any other scope the three local ones; null entries are
        /// skipped, so before binding the map is empty.
        /// </summary>
        private Dictionary<string,ConfigEntryBase> UiEntries(string scope){var entries=new Dictionary<string,ConfigEntryBase>();
            void add(ConfigEntryBase entry){if(entry!=null)entries[entry.Definition.Section+"/"+entry.Definition.Key]=entry;}
            if(scope=="Server"){add(_forceServerConfig);add(_enableMod);}else{add(_enableDiagnostics);add(_logBoatDestinations);add(_teleportBoatHotkey);}return entries;}
        /// <summary>
        /// Returns the live objects, not copies made here.
        /// </summary>
        private object UiPolicy(string scope)=>scope=="Server"?(object)ServerPolicy:PlayerPreferences;
        private object UiDefaultPolicy(string scope)=>scope=="Server"?(object)new BoatServerPolicy():PlayerBoatPreferences.CreateDefault();
        /// <summary>
        /// Pairs the YAML of a freshly built default policy with each entry's default value
        /// converted to TOML text.
        /// </summary>
        private ModuleConfigurationCandidate UiDefaults(string scope)=>new ModuleConfigurationCandidate{Yaml=ModuleConfigProtocolV1.SerializePayload(UiDefaultPolicy(scope)),Cfg=UiEntries(scope).ToDictionary(x=>x.Key,x=>TomlTypeConverter.ConvertToString(x.Value.DefaultValue,x.Value.SettingType))};
        /// <summary>
        /// Reads the scope's YAML and the .cfg text (empty when a file is missing) and records
        /// them. With reload set, a changed YAML goes through its locked reload wrapper and a
        /// changed .cfg through ReloadBepInExConfig with a synthetic Changed event; the lock is
        /// re-entrant, so calling these while a UI request already holds UiGate does not deadlock.
        /// </summary>
        private void ObserveUiFiles(bool reload,string scope){string yamlPath=scope=="Server"?_serverYamlPath:_playerYamlPath;string yamlText=File.Exists(yamlPath)?File.ReadAllText(yamlPath):string.Empty,cfgText=File.Exists(Config.ConfigFilePath)?File.ReadAllText(Config.ConfigFilePath):string.Empty;string previous=scope=="Server"?_uiObservedServer:_uiObservedPlayer;if(scope=="Server")_uiObservedServer=yamlText;else _uiObservedPlayer=yamlText;if(reload&&yamlText!=previous){if(scope=="Server")ReloadServerYaml();else ReloadPlayerYaml();}if(reload&&cfgText!=_uiObservedCfg)ReloadBepInExConfig(this,new FileSystemEventArgs(WatcherChangeTypes.Changed,Path.GetDirectoryName(Config.ConfigFilePath),Path.GetFileName(Config.ConfigFilePath)));_uiObservedCfg=cfgText;}
        /// <summary>
        /// Refreshes from disk first so a candidate includes edits made outside the UI, then
        /// serializes the live policy and current entry values.
        /// </summary>
        private ModuleConfigurationCandidate ReadUiCandidate(string scope){ObserveUiFiles(true,scope);return new ModuleConfigurationCandidate{Yaml=ModuleConfigProtocolV1.SerializePayload(UiPolicy(scope)),Cfg=UiEntries(scope).ToDictionary(x=>x.Key,x=>x.Value.GetSerializedValue())};}
        /// <summary>
        /// Policy fields are described by the shared helper; each config entry adds a descriptor
        /// with StableId "cfg:Section/Key". Kind is Toggle for bool, KeyboardShortcut, Enum for
        /// enums and otherwise Text, and a string acceptable-value list forces Enum. For example
        /// Force Server Config is a Toggle enum, so it becomes Enum with AllowedValues
        /// ["Off","On"], since Enum.GetNames orders by value.
        /// </summary>
        private ModuleConfigurationView ReadUi(string scope){object policy=UiPolicy(scope);var view=new ModuleConfigurationView{Version=ModVersion,Candidate=new ModuleConfigurationCandidate{Yaml=ModuleConfigProtocolV1.SerializePayload(policy),Cfg=UiEntries(scope).ToDictionary(x=>x.Key,x=>x.Value.GetSerializedValue())},Descriptors=ConfigurationFields.Describe(policy,UiDefaultPolicy(scope),scope)};foreach(var pair in UiEntries(scope)){var entry=pair.Value;var d=new ConfigurationDescriptor{StableId="cfg:"+pair.Key,Scope=scope,Group=entry.Definition.Section,Label=entry.Definition.Key,Help=entry.Description.Description,ValueYaml=entry.GetSerializedValue(),DefaultYaml=TomlTypeConverter.ConvertToString(entry.DefaultValue,entry.SettingType),Kind=entry.SettingType==typeof(bool)?"Toggle":entry.SettingType==typeof(KeyboardShortcut)?"KeyboardShortcut":entry.SettingType.IsEnum?"Enum":"Text"};if(entry.SettingType.IsEnum)d.AllowedValues=Enum.GetNames(entry.SettingType).ToList();if(entry.Description.AcceptableValues is AcceptableValueList<string> values){d.Kind="Enum";d.AllowedValues=values.AcceptableValues.ToList();}view.Descriptors.Add(d);}
            // Conflicting plugins add warnings to every view, and the player view is further
            // adjusted for the master switch and the current server policy.
            foreach(var id in new[]{"com.kpro.TeleportEverything","zenox.teleporteverything"})if(Chainloader.PluginInfos.TryGetValue(id,out var info))view.CompatibilityWarnings.Add(new CompatibilityWarning{ModName=info.Metadata.Name,DetectedVersion=info.Metadata.Version.ToString(),Reason="Overlapping transport rules.",SuggestedAction="Remove it or disable overlapping features, then restart."});BoatConfigurationUiModel.Apply(view);if(scope=="Player")PlayerDescriptorAvailability.Apply(view,IsEnabled,ServerPolicy);return view;}
        /// <summary>
        /// Deserializes, validates and rejects non-finite numbers by throwing; ValidateUi turns
        /// these exceptions into messages, while in CommitUi they escape before any state is
        /// touched.
        /// </summary>
        private object ParseUi(string scope,string yaml){if(scope=="Server"){var p=ModuleConfigProtocolV1.DeserializePayload<BoatServerPolicy>(yaml);BoatServerPolicyValidator.Validate(p);if(ConfigurationFields.HasNonFinite(p))throw new ArgumentException("Numbers must be finite.");return p;}var c=ModuleConfigProtocolV1.DeserializePayload<PlayerBoatPreferences>(yaml);PlayerBoatPreferencesValidator.Validate(c);if(ConfigurationFields.HasNonFinite(c))throw new ArgumentException("Numbers must be finite.");return c;}
        /// <summary>
        /// Returns null when the draft is acceptable, otherwise a message. The cfg keys must match
        /// this scope's entries exactly: for example a Server draft with only "General/Enable Mod"
        /// fails because 1 differs from 2. Each value must then convert, pass its acceptable values
        /// and, for enums, be a declared member; any other exception becomes a generic message.
        /// </summary>
        private string ValidateUi(string scope,ModuleConfigurationCandidate candidate){try{if(_uiFaulted)return "Saving is blocked after a rollback failure. Restart after checking the module log and configuration files.";ParseUi(scope,candidate.Yaml);var entries=UiEntries(scope);if(candidate.Cfg==null||candidate.Cfg.Count!=entries.Count||candidate.Cfg.Keys.Any(key=>!entries.ContainsKey(key)))return "The complete configuration must include only this scope's supported settings.";foreach(var pair in candidate.Cfg){var entry=entries[pair.Key];object value=TomlTypeConverter.ConvertToValue(pair.Value,entry.SettingType);if(entry.Description.AcceptableValues!=null&&!entry.Description.AcceptableValues.IsValid(value))return "Invalid value for "+entry.Definition.Key+".";if(entry.SettingType.IsEnum&&!Enum.IsDefined(entry.SettingType,value))return "Unsupported option.";}return null;}catch(ArgumentException ex){return ex.Message;}catch(InvalidDataException ex){return ex.Message;}catch{return "The draft contains malformed or unsupported configuration values.";}}
        /// <summary>
        /// Parses before touching state, then snapshots old policies, Snapshot text and cfg values.
        /// Autosave is off so each entry assignment does not write the file, and _uiCommitting
        /// mutes the watchers. The assign, save, publish (server scope only) and restore steps go
        /// to AtomicModuleCommit together with the YAML target and the last observed texts; a
        /// failed restore latches _uiFaulted. Afterwards the observed texts are refreshed without
        /// reloading, so the commit's own writes are not treated as outside edits.
        /// </summary>
        private void CommitUi(string scope,ModuleConfigurationCandidate candidate){object parsed=ParseUi(scope,candidate.Yaml);var oldServer=ServerPolicy;var oldPlayer=PlayerPreferences;string oldSnapshot=Snapshot.Value;var entries=UiEntries(scope);var oldCfg=entries.ToDictionary(x=>x.Key,x=>x.Value.GetSerializedValue());bool oldAutosave=Config.SaveOnConfigSet;_uiCommitting=true;Config.SaveOnConfigSet=false;try{string yamlPath=scope=="Server"?_serverYamlPath:_playerYamlPath,yamlText=ModuleConfigProtocolV1.SerializePayload(parsed),cfgPath=Config.ConfigFilePath;Action assign=()=>{foreach(var pair in candidate.Cfg)entries[pair.Key].SetSerializedValue(pair.Value);if(scope=="Server")ServerPolicy=(BoatServerPolicy)parsed;else PlayerPreferences=(PlayerBoatPreferences)parsed;RebuildEffectivePolicy();};Action persist=()=>Config.Save();Action publish=()=>{if(scope=="Server")Snapshot.AssignLocalValue(ModuleConfigProtocolV1.SerializePayload(ServerPolicy));};Action restore=()=>AtomicModuleCommit.RestoreAll(oldCfg.Select(pair=>new Action(()=>entries[pair.Key].SetSerializedValue(pair.Value))).Concat(new Action[]{()=>{ServerPolicy=oldServer;PlayerPreferences=oldPlayer;RebuildEffectivePolicy();},()=>{if(scope=="Server")Snapshot.AssignLocalValue(oldSnapshot);}}));Action<Exception> restoreFailure=error=>{_uiFaulted=true;Log.LogError("UI configuration rollback failed: "+error.Message);};AtomicModuleCommit.Execute(yamlPath,yamlText,cfgPath,assign,persist,publish,restore,restoreFailure,scope=="Server"?_uiObservedServer:_uiObservedPlayer,_uiObservedCfg);try{ObserveUiFiles(false,scope);}catch{}Log.LogInfo("UI configuration saved: scope="+scope+".");}finally{Config.SaveOnConfigSet=oldAutosave;_uiCommitting=false;}}

        /// <summary>
        /// The declared values give On 1 and Off 0.
        /// </summary>
        private enum Toggle { On = 1, Off = 0 }

        /// <summary>
        /// Configuration is bound and both paths are set before any reload or watcher can run. Only
        /// the host reads the server file, while every instance reads its player file.
        /// </summary>
        private void Awake()
        {
            Log = TeleportBoatsLogger;
            BindConfiguration();

            _serverYamlPath = Path.Combine(Paths.ConfigPath, ModGuid + ".server.yml");
            _playerYamlPath = Path.Combine(Paths.ConfigPath, ModGuid + ".yml");
            // Subscribed before any reload; on the host the handler returns at once, so only
            // clients apply incoming snapshots.
            Snapshot.ValueChanged += ReadSnapshot;
            if (Sync.IsSourceOfTruth)
            {
                ReloadServerYaml();
                SetupServerYamlWatcher();
            }

            ReloadPlayerYaml();
            SetupPlayerYamlWatcher();
            SetupConfigWatcher();
            // A failing editor is logged as a warning and the rest of startup continues.
            try { RegisterYamlEditor(); } catch (Exception exception) { base.Logger.LogWarning("YAML editor unavailable; boat transport will continue. " + exception); }
            LocalizationManager.Localizer.Load();
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void Start()
        {
            // Once every plugin is loaded, so that those loaded after this one are seen too.
            FindIncompatibleMods();
            if (IsBlocked)
            {
                return;
            }

            base.Logger.LogInfo($"{ModName} loaded. enabled={IsEnabled}, yamlSource={Sync.IsSourceOfTruth}.");
        }

        /// <summary>
        /// The UI transport is disposed even when blocked. The final save is skipped after a failed
        /// rollback, so the values left behind by that rollback are not written to disk.
        /// </summary>
        private void OnDestroy()
        {
            _uiTransport?.Dispose();
            if (IsBlocked)
            {
                return;
            }

            _serverYamlWatcher?.Dispose();
            _playerYamlWatcher?.Dispose();
            _configWatcher?.Dispose();
            if (_yamlEditorHost != null)
            {
                UnityEngine.Object.Destroy(_yamlEditorHost);
            }
            Snapshot.ValueChanged -= ReadSnapshot;
            BoatTransport.CancelPending();
            _harmony.UnpatchSelf();
            if (!_uiFaulted) Config.Save();
        }

        /// <summary>
        /// Autosave stays off while binding and migrating, so all of these writes become one save
        /// in finally; that save also runs if a bind throws.
        /// </summary>
        private void BindConfiguration()
        {
            bool oldAutosave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                _forceServerConfig = BindSynced(
                    "General",
                    "Force Server Config",
                    Toggle.On,
                    "When On, the server's synchronized TeleportBoats settings are enforced for connected clients.");
                // Registered as the ServerSync locking entry in addition to being a synchronized
                // entry.
                Sync.AddLockingConfigEntry(_forceServerConfig);
                _enableMod = BindSynced("General", "Enable Mod", true, "Master switch for TeleportBoats boat transport.");
                _teleportBoatHotkey = BindLocal(
                    "Controls",
                    "Teleport Boat Hotkey",
                    new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift),
                    "Hotkey to teleport the nearest unoccupied boat when hovering over a portal or dungeon entrance with water at the destination.");
                // Migrates a stored legacy value with main key LeftShift and modifier B to B with
                // LeftShift and writes it back; any other value is left alone.
                KeyboardShortcut normalized=NormalizeLegacyHotkey(_teleportBoatHotkey.Value);if(_teleportBoatHotkey.Value.MainKey==KeyCode.LeftShift&&normalized.MainKey==KeyCode.B)_teleportBoatHotkey.Value=normalized;
                YamlEditorButton.Bind(base.Config, "Advanced Configuration", "Teleport Rules");
                // Bound directly with the advanced attribute, so its description gets no "[Local
                // only]" suffix and it is not synchronized.
                _enableDiagnostics = base.Config.Bind(
                    "Diagnostics",
                    "Enable Boat Teleport Diagnostics",
                    false,
                    new ConfigDescription("Writes transition capture, water, and landing details to this machine's bepinex log.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
                _logBoatDestinations = BindLocal(
                    "Diagnostics",
                    "Log Boat Teleport Destination",
                    false,
                    "Writes one concise line with the boat prefab and landing coordinates when the destination is observed after teleport.");
            }
            finally
            {
                Config.SaveOnConfigSet = oldAutosave;
                Config.Save();
            }
        }

        /// <summary>
        /// Adds the "[Server synchronized]" suffix and registers the entry with ServerSync as
        /// synchronized; the discard only swallows the assignment's value.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string group, string key, T defaultValue, string description)
        {
            var entry = Config.Bind(group, key, defaultValue, Describe(description, "Server synchronized"));
            _=Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Adds the "[Local only]" suffix and does not register with ServerSync.
        /// </summary>
        private ConfigEntry<T> BindLocal<T>(string group, string key, T defaultValue, string description)
        {
            return Config.Bind(group, key, defaultValue, Describe(description, "Local only"));
        }

        /// <summary>
        /// Swaps only when the main key is LeftShift and the modifiers are exactly one B. LeftShift
        /// with {B} becomes B with {LeftShift}, while LeftShift with {B,B}, with no modifiers or
        /// with {LeftControl} comes back unchanged.
        /// </summary>
        private static KeyboardShortcut NormalizeLegacyHotkey(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey != KeyCode.LeftShift)
                return shortcut;

            bool hasBoatKey = false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier != KeyCode.B || hasBoatKey)
                    return shortcut;

                hasBoatKey = true;
            }

            return hasBoatKey ? new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift) : shortcut;
        }

        /// <summary>
        /// For example "Master switch for TeleportBoats boat transport." becomes "... [Server
        /// synchronized]".
        /// </summary>
        private static ConfigDescription Describe(string description, string scope)
        {
            return new ConfigDescription(description + " [" + scope + "]");
        }

        /// <summary>
        /// Created only on the host. Events are raised through BepInEx's synchronizing object, and
        /// Changed, Created and Renamed all reload, so one save can trigger several rereads of the
        /// same file.
        /// </summary>
        private void SetupServerYamlWatcher()
        {
            _serverYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_serverYamlPath))
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.LastWrite | NotifyFilters.FileName,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            _serverYamlWatcher.Changed += (_, _) => ReloadServerYaml();
            _serverYamlWatcher.Created += (_, _) => ReloadServerYaml();
            _serverYamlWatcher.Renamed += (_, _) => ReloadServerYaml();
        }

        /// <summary>
        /// Created on every instance, with the same events and threading as the server watcher.
        /// </summary>
        private void SetupPlayerYamlWatcher()
        {
            _playerYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_playerYamlPath))
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.LastWrite | NotifyFilters.FileName,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            _playerYamlWatcher.Changed += (_, _) => ReloadPlayerYaml();
            _playerYamlWatcher.Created += (_, _) => ReloadPlayerYaml();
            _playerYamlWatcher.Renamed += (_, _) => ReloadPlayerYaml();
        }

        /// <summary>
        /// Watches the plugin's own .cfg file by its fixed name inside the config folder.
        /// </summary>
        private void SetupConfigWatcher()
        {
            _configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.LastWrite | NotifyFilters.FileName,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            _configWatcher.Changed += ReloadBepInExConfig;
            _configWatcher.Created += ReloadBepInExConfig;
            _configWatcher.Renamed += ReloadBepInExConfig;
        }

        /// <summary>
        /// The server document validates by deserializing and running the policy validator, rejects
        /// an empty document, and is editable only on the host and while not faulted. The player
        /// document is checked by trying a replacement against the current preferences. The host
        /// object persists across scene loads and carries the editor behaviour.
        /// </summary>
        private void RegisterYamlEditor()
        {
            YamlEditorRegistry.Initialize(ModGuid, ModName);
            YamlEditorRegistry.Register(new YamlDocument(
                "server",
                "Server policy (" + Path.GetFileName(_serverYamlPath) + ")",
                _serverYamlPath,
                YamlValidation.FromExceptional(text => BoatServerPolicyValidator.Validate(new DeserializerBuilder()
                    .Build()
                    .Deserialize<BoatServerPolicy>(text) ?? throw new InvalidDataException("The document is empty."))),
                () => Sync.IsSourceOfTruth && !_uiFaulted,
                () => "only the server host can edit the server policy"));
            YamlEditorRegistry.Register(new YamlDocument(
                "player",
                "Player preferences (" + Path.GetFileName(_playerYamlPath) + ")",
                _playerYamlPath,
                YamlValidation.FromTryPattern(text => PlayerBoatPreferenceSnapshot.TryReplace(
                    PlayerPreferences,
                    text,
                    out _,
                    out string error) ? null : error),
                () => !_uiFaulted,
                null));
            _yamlEditorHost = new GameObject("TeleportBoatsYamlEditor");
            UnityEngine.Object.DontDestroyOnLoad(_yamlEditorHost);
            _yamlEditorHost.AddComponent<YamlEditorBehaviour>();
        }

        /// <summary>
        /// Skipped during a commit or after a failed rollback; otherwise reloads under UiGate.
        /// </summary>
        private void ReloadBepInExConfig(object sender, FileSystemEventArgs eventArgs)
        {
            lock(UiGate) { if(_uiCommitting||_uiFaulted)return; ReloadBepInExConfigCore(sender,eventArgs); }
        }
        private void ReloadBepInExConfigCore(object sender, FileSystemEventArgs eventArgs)
        {
            // A deleted file keeps the in-memory values instead of clearing them.
            if (!File.Exists(Config.ConfigFilePath))
                return;

            try
            {
                Config.Reload();
            }
            catch (Exception exception)
            {
                base.Logger.LogError($"Could not reload {ConfigFileName}. Check its entries and format. {exception.Message}");
            }
        }

        /// <summary>
        /// Same gating as the config reload, under the same lock.
        /// </summary>
        private void ReloadServerYaml()
        {
            lock(UiGate) { if(_uiCommitting||_uiFaulted)return; ReloadServerYamlCore(); }
        }
        /// <summary>
        /// Clients return at once. A missing file is first written from the template. The policy is
        /// replaced, rebuilt and published only after validation passes, so any exception leaves
        /// the previous policy and snapshot in place and is only logged.
        /// </summary>
        private void ReloadServerYamlCore()
        {
            if (!Sync.IsSourceOfTruth)
                return;

            if (!File.Exists(_serverYamlPath))
                File.WriteAllText(_serverYamlPath, DefaultServerYamlTemplate());

            try
            {
                string text = File.ReadAllText(_serverYamlPath);
                var policy = new DeserializerBuilder()
                    .Build()
                    .Deserialize<BoatServerPolicy>(text);
                BoatServerPolicyValidator.Validate(policy);
                ServerPolicy = policy;
                RebuildEffectivePolicy();
                // Published after the local state is updated; clients pick it up through
                // ReadSnapshot.
                Snapshot.AssignLocalValue(_serializer.Serialize(policy));
                LogDiagnostic($"Accepted server YAML: enabled={policy.Boats.Enabled}, searchRadius={policy.Boats.SearchRadius:0.##}, forwardOffset={policy.Placement.ForwardOffset:0.##}.");
            }
            catch (Exception exception)
            {
                base.Logger.LogError("TeleportBoats retained the previous valid server YAML: " + exception.Message);
            }
        }

        private void ReloadPlayerYaml()
        {
            lock(UiGate) { if(_uiCommitting||_uiFaulted)return; ReloadPlayerYamlCore(); }
        }
        /// <summary>
        /// A missing file is written from the template. The text is applied through TryReplace
        /// against the current preferences, and a rejected text keeps the previous preferences and
        /// logs the error.
        /// </summary>
        private void ReloadPlayerYamlCore()
        {
            if (!File.Exists(_playerYamlPath))
                File.WriteAllText(_playerYamlPath, DefaultPlayerYamlTemplate());

            string text = File.ReadAllText(_playerYamlPath);
            if (PlayerBoatPreferenceSnapshot.TryReplace(
                PlayerPreferences,
                text,
                out var preferences,
                out string error))
            {
                PlayerPreferences = preferences;
                RebuildEffectivePolicy();
                LogDiagnostic($"Accepted local player YAML: enabled={preferences.Boats.Enabled}.");
            }
            else
            {
                base.Logger.LogError("TeleportBoats retained the previous valid local player YAML: " + error);
            }
        }

        /// <summary>
        /// Runs only on clients and ignores the empty initial value. A snapshot that fails to parse
        /// or validate is logged and the previous server policy is kept.
        /// </summary>
        private static void ReadSnapshot()
        {
            if (Sync.IsSourceOfTruth || string.IsNullOrWhiteSpace(Snapshot.Value))
                return;
            try
            {
                var policy = new DeserializerBuilder()
                    .Build()
                    .Deserialize<BoatServerPolicy>(Snapshot.Value);
                BoatServerPolicyValidator.Validate(policy);
                ServerPolicy = policy;
                RebuildEffectivePolicy();
                LogDiagnostic($"Accepted server YAML snapshot: enabled={policy.Boats.Enabled}, searchRadius={policy.Boats.SearchRadius:0.##}.");
            }
            catch (Exception exception)
            {
                Log.LogError("Rejected TeleportBoats server snapshot: " + exception.Message);
            }
        }

        /// <summary>
        /// Must follow every change to ServerPolicy or PlayerPreferences, otherwise Policy keeps
        /// the old combination.
        /// </summary>
        private static void RebuildEffectivePolicy()
        {
            Policy = EffectiveBoatPolicy.Create(ServerPolicy, PlayerPreferences);
        }

        /// <summary>
        /// Logs one warning per detected plugin GUID; nothing here sets IsBlocked or stops loading.
        /// </summary>
        private void FindIncompatibleMods()
        {
            string[] incompatibleMods =
            {
                "com.kpro.TeleportEverything",
                "zenox.teleporteverything",
            };

            foreach (string guid in incompatibleMods)
            {
                if (Chainloader.PluginInfos.TryGetValue(guid, out var pluginInfo))
                {
                    base.Logger.LogWarning($"Incompatible mod detected: {pluginInfo.Metadata.Name} ({pluginInfo.Metadata.Version}), GUID: {guid}.\n" +
                        "This mod can conflict with TeleportBoats.\n" +
                        "To avoid issues, please either:\n" +
                        "- Uninstall the detected mod, or\n" +
                        "- Disable the conflicting features in one of the mods.");
                }
            }
        }

        /// <summary>
        /// Gated by the diagnostics entry, which is false before binding.
        /// </summary>
        internal static void LogDiagnostic(string message)
        {
            if (DiagnosticsEnabled)
                Log.LogInfo("TeleportBoats: " + message);
        }

        /// <summary>
        /// Gated by its own entry, independent of the diagnostics switch.
        /// </summary>
        internal static void LogBoatDestination(string message)
        {
            if (BoatDestinationLoggingEnabled)
                Log.LogInfo("TeleportBoats: " + message);
        }

        /// <summary>
        /// Written only when the server file is missing. The trailing empty string makes the joined
        /// text end with a newline.
        /// </summary>
        private static string DefaultServerYamlTemplate()
        {
            return string.Join("\n",
                "# Server policy. This file is synchronized to clients.",
                "# The server owns transport availability and placement numbers. A player file can only narrow them.",
                "# Boats are only teleported to destinations with water; a dry landing is never attempted.",
                "SchemaVersion: 1",
                string.Empty,
                "Boats:",
                "  # Disable boat transport for every player.",
                "  Enabled: true",
                "  # Boat detection radius around the teleporting player.",
                "  SearchRadius: 40",
                string.Empty,
                "  Teleport:",
                "    Portals:",
                "      # Disable boat transport through normal and stone portals.",
                "      Enabled: true",
                "    Dungeons:",
                "      # Covers both dungeon entrances and exits. Boats still require water at the destination.",
                "      Enabled: true",
                string.Empty,
                "Placement:",
                "  # Check for water this far ahead of the player's arrival point.",
                "  ForwardOffset: 5",
                "  # Maximum distance from the arriving player to a boat landing candidate.",
                "  Radius: 30",
                string.Empty);
        }

        /// <summary>
        /// Written only when the player file is missing, and it also ends with a newline.
        /// </summary>
        private static string DefaultPlayerYamlTemplate()
        {
            return string.Join("\n",
                "# Local player preference. This file is never synchronized and can only restrict the server policy.",
                "# Boats are only teleported to destinations with water; a dry landing is never attempted.",
                "SchemaVersion: 1",
                string.Empty,
                "Boats:",
                "  # Disable boat transport only for this player.",
                "  Enabled: true",
                string.Empty,
                "  Teleport:",
                "    Portals:",
                "      # Disable boat transport through portals only for this player.",
                "      Enabled: true",
                "    Dungeons:",
                "      # Disable dungeon entrance and exit boat transport only for this player.",
                "      Enabled: true",
                string.Empty);
        }
    }
}
