// Stand-in for the ServerSync library: a ConfigSync names a mod's synced settings and values. The
// server (or a game with no session) is the source of truth: each change of a synced value is sent
// to every peer as the routed RPC "<name> ConfigSync" (identifier, text), which every ConfigSync
// registers when a session starts. A client takes the values it receives; while the locking entry
// is on, its synced settings keep the server's values.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    /// <summary>
    /// Versions are stored but never compared, and values go out only when they change, so a peer
    /// that joins later has none of them until the next change; ServerSync checks versions on
    /// connection and sends the whole synced state to each new peer.
    /// </summary>
    public class OwnConfigEntryBase
    {
        internal OwnConfigEntryBase(ConfigEntryBase entry) { BaseConfig = entry; }
        public ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        internal SyncedConfigEntry(ConfigEntry<T> entry) : base(entry) { SourceConfig = entry; }
        public ConfigEntry<T> SourceConfig { get; }
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
    }

    public abstract class CustomSyncedValueBase
    {
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier)
        {
            Identifier = identifier;
            ConfigSync = configSync;
            configSync.AddCustomValue(this);
        }

        public string Identifier { get; }
        internal ConfigSync ConfigSync { get; }
        public event Action ValueChanged;
        internal abstract string Text { get; }
        internal abstract void Receive(string text);
        protected void Changed() => ValueChanged?.Invoke();
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        private T m_value;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier) { m_value = value; }

        public T Value
        {
            get => m_value;
            set
            {
                m_value = value;
                Changed();
                if (ConfigSync.IsSourceOfTruth) ConfigSync.Send(Identifier, Text);
            }
        }

        /// <summary>Sets this peer's own value; on a client the server's value stays in force.</summary>
        public void AssignLocalValue(T value)
        {
            // On a client the value is dropped, unlike ServerSync, which keeps it and restores it
            // when the client leaves the server.
            if (ConfigSync.IsSourceOfTruth) Value = value;
        }

        internal override string Text => Convert.ToString(m_value, System.Globalization.CultureInfo.InvariantCulture);

        internal override void Receive(string text)
        {
            m_value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            Changed();
        }
    }

    public class ConfigSync
    {
        private readonly Dictionary<string, OwnConfigEntryBase> m_entries = new Dictionary<string, OwnConfigEntryBase>();
        private readonly Dictionary<string, CustomSyncedValueBase> m_values = new Dictionary<string, CustomSyncedValueBase>();
        private readonly Dictionary<string, string> m_serverValues = new Dictionary<string, string>();
        private OwnConfigEntryBase m_lockingEntry;
        private ZRoutedRpc m_registeredOn;
        private static readonly List<ConfigSync> s_all = new List<ConfigSync>();

        static ConfigSync() => new Harmony("ServerSync").CreateClassProcessor(typeof(RegisterOnSessionStart)).Patch();

        public ConfigSync(string name)
        {
            Name = name;
            s_all.Add(this);
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }

        /// <summary>True on the server and before a session; a client takes the server's values.</summary>
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        private bool IsLocked => m_lockingEntry != null && Convert.ToInt32(m_lockingEntry.BaseConfig.BoxedValue) != 0;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            m_entries[configEntry.Definition.ToString()] = synced;
            configEntry.SettingChanged += (_, _) => OnEntryChanged(synced);
            Register();
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            m_lockingEntry = synced;
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase value) => m_values[value.Identifier] = value;

        private void OnEntryChanged(OwnConfigEntryBase entry)
        {
            if (!entry.SynchronizedConfig) return;
            string id = entry.BaseConfig.Definition.ToString();
            if (IsSourceOfTruth) Send(id, entry.BaseConfig.GetSerializedValue());
            else if (IsLocked && entry != m_lockingEntry && m_serverValues.TryGetValue(id, out string server) && server != entry.BaseConfig.GetSerializedValue())
                entry.BaseConfig.SetSerializedValue(server);
        }

        internal void Send(string identifier, string text)
        {
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, Name + " ConfigSync", identifier, text);
        }

        private void Register()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == m_registeredOn) return;
            m_registeredOn = ZRoutedRpc.instance;
            m_registeredOn.Register<string, string>(Name + " ConfigSync", Receive);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterOnSessionStart
        {
            private static void Postfix() => s_all.ForEach(sync => sync.Register());
        }

        private void Receive(long sender, string identifier, string text)
        {
            if (IsSourceOfTruth) return;
            m_serverValues[identifier] = text;
            if (m_values.TryGetValue(identifier, out CustomSyncedValueBase value)) value.Receive(text);
            else if (m_entries.TryGetValue(identifier, out OwnConfigEntryBase entry) && entry.SynchronizedConfig && (IsLocked || entry == m_lockingEntry))
                entry.BaseConfig.SetSerializedValue(text);
        }
    }
}
