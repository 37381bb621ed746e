/*
 * Handles requests for the configuration UI. ModuleConfigurationService parses a YAML request,
 * checks its protocol and scope, and passes the work to delegates supplied by the module.
 * Malformed or unknown requests get an error response instead of an exception. For each scope it
 * remembers the candidate from the last Read, and a later Commit compares it with the disk to
 * detect outside edits. NativeConfigTransport is the in-game entry point: it calls the handler
 * with the caller's name and admin flag, and clears that memory whenever the game's network
 * instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Branomex.Shared.ConfigurationUi
{
    /// <summary>
    /// Answers V1 requests for a module's Server and Player scopes. A commit of the Server scope
    /// needs an admin, and a commit is refused when the files changed on disk after this session
    /// last read the scope.
    /// </summary>
    public sealed class ModuleConfigurationService
    {
        private readonly string _moduleId;
        private readonly Func<string, ModuleConfigurationView> _read;
        private readonly Func<string, ModuleConfigurationCandidate> _defaults;
        private readonly Func<string, ModuleConfigurationCandidate, string> _validate;
        private readonly Action<string, ModuleConfigurationCandidate> _commit;
        private readonly Func<string, ModuleConfigurationCandidate> _readCandidate;
        /// <summary>
        /// For each scope, the candidate last returned by Read or by a successful Commit. It is the
        /// baseline for the stale-write check, and NewSession empties it.
        /// </summary>
        private readonly Dictionary<string, ModuleConfigurationCandidate> _seen = new Dictionary<string, ModuleConfigurationCandidate>();

        public ModuleConfigurationService(string moduleId, Func<string, ModuleConfigurationView> read,
            Func<string, ModuleConfigurationCandidate> defaults, Func<string, ModuleConfigurationCandidate, string> validate,
            Action<string, ModuleConfigurationCandidate> commit, Func<string, ModuleConfigurationCandidate> readCandidate)
        {
            _moduleId = moduleId;
            _read = read;
            _defaults = defaults;
            _validate = validate;
            _commit = commit;
            _readCandidate = readCandidate;
        }

        public void NewSession() => _seen.Clear();

        public string Handle(string request, string caller, bool admin, DateTime utcNow)
        {
            ModuleConfigurationRequest parsed;
            try
            {
                parsed = ModuleConfigProtocolV1.DeserializePayload<ModuleConfigurationRequest>(request);
            }
            catch (Exception exception)
            {
                // Any parse failure, including an empty document, becomes an error response.
                return Answer(utcNow, "Malformed request: " + exception.Message);
            }

            if (parsed.Protocol != 1) return Answer(utcNow, "Unsupported protocol version " + parsed.Protocol + ".");
            string scope = parsed.Scope;
            // The scope is checked before the operation, so every operation, Defaults included,
            // fails for an unknown scope. A missing Scope reads as null and fails too.
            if (scope != "Server" && scope != "Player") return Answer(utcNow, "Unknown scope '" + scope + "' for " + _moduleId + ".");

            switch (parsed.Operation)
            {
                case "Read":
                    ModuleConfigurationView view = _read(scope);
                    // Remembers what this read returned so a later Commit can tell whether the
                    // files changed in between.
                    _seen[scope] = view.Candidate;
                    return Answer(utcNow, null, view);
                case "Defaults":
                    // Defaults returns only a candidate, no view, and leaves _seen untouched.
                    return Answer(utcNow, null, candidate: _defaults(scope));
                case "Validate":
                    // _validate returns null for a valid candidate, so Ok is true exactly in that
                    // case.
                    return Answer(utcNow, parsed.Candidate == null ? "The request has no candidate." : _validate(scope, parsed.Candidate));
                case "Commit":
                    return Commit(scope, parsed.Candidate, caller, admin, utcNow);
                default:
                    return Answer(utcNow, "Unknown operation '" + parsed.Operation + "'.");
            }
        }

        private string Commit(string scope, ModuleConfigurationCandidate candidate, string caller, bool admin, DateTime utcNow)
        {
            // This is checked before anything is read from disk.
            if (scope == "Server" && !admin) return Answer(utcNow, caller + " is not an admin; only an admin can change the server configuration.");
            if (candidate == null) return Answer(utcNow, "The request has no candidate.");
            ModuleConfigurationCandidate onDisk = _readCandidate(scope);
            // Only a scope already read in this session is compared. On a mismatch the remembered
            // copy is dropped and the caller is told to read again.
            if (_seen.TryGetValue(scope, out ModuleConfigurationCandidate seen) && !Same(seen, onDisk))
            {
                _seen.Remove(scope);
                return Answer(utcNow, "The configuration changed since it was read. Read it again before saving.");
            }

            string error = _validate(scope, candidate);
            if (error != null) return Answer(utcNow, error);
            try
            {
                // Any exception from the module's commit becomes a "Not saved" response instead of
                // escaping Handle.
                _commit(scope, candidate);
            }
            catch (Exception exception)
            {
                return Answer(utcNow, "Not saved: " + exception.Message);
            }

            // Reads again after a successful commit, so the response shows what is now on disk and
            // that becomes the baseline for the next commit.
            ModuleConfigurationView view = _read(scope);
            _seen[scope] = view.Candidate;
            return Answer(utcNow, null, view);
        }

        /// <summary>
        /// True when the YAML text matches and both Cfg maps hold the same keys with the same
        /// values, in any order. Example: {A:1,B:2} equals {B:2,A:1}, but one missing or extra key
        /// makes them differ.
        /// </summary>
        private static bool Same(ModuleConfigurationCandidate left, ModuleConfigurationCandidate right) =>
            left.Yaml == right.Yaml && left.Cfg.Count == right.Cfg.Count
            && left.Cfg.All(pair => right.Cfg.TryGetValue(pair.Key, out string value) && value == pair.Value);

        /// <summary>
        /// Every reply is built here, with Ok derived from error being null.
        /// </summary>
        private static string Answer(DateTime utcNow, string error, ModuleConfigurationView view = null, ModuleConfigurationCandidate candidate = null) =>
            ModuleConfigProtocolV1.SerializePayload(new ModuleConfigurationResponse
            {
                Ok = error == null,
                Error = error,
                Time = utcNow.ToString("o", CultureInfo.InvariantCulture),
                View = view,
                Candidate = candidate
            });
    }

    /// <summary>
    /// Carries this game's requests to the module's handler, as the local player and with admin
    /// rights when this game is the server. A new game session starts a new configuration session.
    /// </summary>
    public sealed class NativeConfigTransport : IDisposable
    {
        private readonly string _moduleId;
        private readonly Func<string, string, bool, string> _handler;
        private readonly Action _newSession;
        /// <summary>
        /// The ZNet instance seen at the last Tick. Any other instance, including none after
        /// leaving a game, counts as a new game session.
        /// </summary>
        private object _session;
        private bool _disposed;

        public NativeConfigTransport(string moduleId, Func<string, string, bool, string> handler, Action newSession)
        {
            _moduleId = moduleId;
            _handler = handler;
            _newSession = newSession;
        }

        public string Exchange(string request)
        {
            if (_disposed) throw new ObjectDisposedException(_moduleId + " configuration transport");
            // Tick runs first, so a request made right after joining another game cannot use the
            // previous game's read baselines.
            Tick();
            string caller = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "local";
            // Admin is granted when there is no network instance or when this instance is the
            // server. A client connected to a remote server is not admin.
            return _handler(request, caller, ZNet.instance == null || ZNet.instance.IsServer());
        }

        public void Tick()
        {
            // ReferenceEquals compares identity and bypasses Unity's equality, which treats a
            // destroyed object as null. A change from a destroyed instance to no instance
            // therefore still starts a new session.
            if (_disposed || ReferenceEquals(_session, ZNet.instance)) return;
            _session = ZNet.instance;
            _newSession();
        }

        /// <summary>
        /// Disposing only stops further exchanges and ticks.
        /// </summary>
        public void Dispose() => _disposed = true;
    }
}
