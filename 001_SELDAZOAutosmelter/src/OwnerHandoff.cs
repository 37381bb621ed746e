/*
 * Moves ownership of a source inventory, either a chest or a ground drop, from its current network
 * owner to the peer whose station wants to fill from it, and checks that this peer sees the data
 * it was granted. On the requester, Ready opens a token in HandoffGate and sends an RPC. The
 * owner's Receive checks the request, saves the inventory, writes a grant into the ZDO and hands
 * ownership over. The grant holds the token, recipient, hash, expiry and expected owner and data
 * revisions. The recipient then confirms the grant in LocalReady, through Ready or a scheduled
 * Tick, and reloads before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SELDAZO.Autosmelter
{
    /// <summary>One active owner-to-owner fill lease. Source revision/hash catch stale loads.</summary>
    internal sealed class OwnerHandoff
    {
        /// <summary>
        /// Both peers must use the same RPC name, and Send's write order (token, station id, output
        /// flag, output id) must match Receive's reads.
        /// </summary>
        private const string Rpc = "Autosmelter109_Request";
        private readonly ZNetView view;
        private readonly Container chest;
        private readonly ItemDrop drop;
        private ZDOID stationId;
        private ZDOID outputId;
        private float incomingAt;
        private bool outputRequest, wasLocal, loaded, scheduled, ambiguous, registered;
        private ushort loadedRevision;
        /// <summary>
        /// True while a request token is open or while the retry backoff has not yet come due.
        /// </summary>
        internal bool Pending
        {
            get { return this.gate.Token != "" || !this.retry.Due(UnityEngine.Time.realtimeSinceStartup); }
        }
        private readonly HandoffGate gate = new HandoffGate();
        private readonly Authority stable = new Authority();
        private readonly RetryBackoff retry = new RetryBackoff();

        /// <summary>
        /// When a view already has an endpoint, both handoffs are marked ambiguous and only the
        /// first stays registered; Ready and Receive then refuse to act for either.
        /// </summary>
        internal OwnerHandoff(ZNetView v, Container c, ItemDrop d)
        {
            this.view = v; this.chest = c; this.drop = d;
            if (this.view != null && this.view.IsValid())
            {
                OwnerHandoff old;
                if (Plugin.Instance.Endpoints.TryGetValue(this.view, out old))
                {
                    old.ambiguous = true;
                    this.ambiguous = true;
                    Plugin.Instance.NetworkError(new InvalidOperationException("Multiple source inventories share one ZNetView; automation skips this view."));
                    return;
                }
                this.view.Register<ZPackage>(Rpc, this.Receive);
                this.registered = true;
                Plugin.Instance.Endpoints.Add(this.view, this);
            }
        }
        /// <summary>
        /// The endpoint entry is removed only when it still points at this instance, so detaching
        /// the ambiguous second handoff leaves the first one's entry in place.
        /// </summary>
        internal void Detach()
        {
            if (this.registered && this.view != null) { this.view.Unregister(Rpc); }
            this.registered = false;
            OwnerHandoff current;
            if (Plugin.Instance != null && !object.ReferenceEquals(this.view, null) && Plugin.Instance.Endpoints.TryGetValue(this.view, out current) && object.ReferenceEquals(current, this)) { Plugin.Instance.Endpoints.Remove(this.view); }
        }

        /// <summary>
        /// Base64 SHA-256 of the ZDO's stored inventory bytes, "items" for a chest and "itemData"
        /// for a drop; the grant stores it and the recipient recomputes it.
        /// </summary>
        private string Hash()
        {
            byte[] bytes = this.view.GetZDO().GetByteArray(this.chest != null ? "items" : "itemData", new byte[0]);
            using (SHA256 sha = SHA256.Create()) { return Convert.ToBase64String(sha.ComputeHash(bytes)); }
        }
        /// <summary>
        /// Drops are never busy. A chest is busy when opened locally, when the ZDO's InUse value is
        /// nonzero, or when its wagon is in use.
        /// </summary>
        private bool Busy()
        {
            return this.chest != null && (this.chest.IsInUse() || this.view.GetZDO().GetInt("InUse") != 0 ||
                (this.chest.m_wagon != null && this.chest.m_wagon.InUse()));
        }

        private void LoadFresh()
        {
            // The chest's recorded revision is set one below the ZDO's data revision before the
            // load, so the two differ when the load runs.
            if (this.chest != null) { Api.ChestRevision.SetValue(this.chest, this.view.GetZDO().DataRevision - 1U); Api.ChestLoad.Invoke(this.chest, null); }
            else if (this.drop != null) { this.drop.Load(); }
            this.loaded = true;
            this.loadedRevision = this.view.GetZDO().OwnerRevision;
        }
        /// <summary>
        /// Returns true only for a stable, idle, locally owned source whose contents were reloaded
        /// for its current ownership.
        /// </summary>
        private bool LocalReady()
        {
            if (!this.stable.Ready(this.view) || this.Busy()) { return false; }
            ZDO z = this.view.GetZDO();
            // A grant is checked only while it names this peer and its expected owner revision
            // equals the ZDO's; once the owner revision moves on, this check is skipped.
            if (z.GetLong("as108_recipient") == ZNet.GetUID() && z.GetInt("as108_owner", -1) == z.OwnerRevision)
            {
                // The hash is computed only when the data revision equals the granted one;
                // otherwise an empty string is passed to GrantReady.
                long grantRevision = z.GetLong("as108_revision"); string actualHash = grantRevision == z.DataRevision ? this.Hash() : "";
                if (!HandoffGate.GrantReady(this.view.IsOwner(), ZNet.GetUID(), z.GetLong("as108_recipient"), z.GetInt("as108_owner", -1),
                    z.OwnerRevision, grantRevision, z.DataRevision, z.GetString("as108_token"), z.GetString("as108_hash"), actualHash))
                {
                    return false;
                }
            }
            // The source is reloaded when it just became local, was never loaded, or changed owner
            // revision since the last load, so contents from an earlier ownership are not used.
            if (!this.wasLocal || !this.loaded || this.loadedRevision != z.OwnerRevision) { this.LoadFresh(); }
            this.wasLocal = true;
            return Plugin.Owned(this.view) && !this.Busy();
        }
        /// <summary>
        /// The scheduled flag keeps at most one pending entry in the plugin's queue; Tick clears
        /// it.
        /// </summary>
        private void Schedule()
        {
            if (this.scheduled) { return; }
            this.scheduled = true;
            Plugin.Instance.ScheduleHandoff(this);
        }
        /// <summary>
        /// Returns true while an open request still needs watching. On the owner, the request
        /// closes once LocalReady passes; after the gate expires, a due check that is still not
        /// ready records a failure and a timeout but keeps the token. On a non-owner, the request
        /// closes with a backoff when the gate expires or the owner is no longer the peer that was
        /// asked.
        /// </summary>
        internal bool Maintain(float now)
        {
            if (!this.registered || this.view == null || !this.view.IsValid()) { return false; }
            if (this.gate.Token == "") { return false; }
            if (this.view.IsOwner())
            {
                if (this.retry.Due(now))
                {
                    if (this.LocalReady()) { this.gate.Clear(); this.retry.Reset(); return false; }
                    if (this.gate.Expired(now)) { this.retry.Fail(now); Plugin.Instance.HandoffTimeout(); }
                }
            }
            else
            {
                // Without ownership any loaded snapshot is stale, so the next ownership forces a
                // reload.
                this.loaded = false;
                this.wasLocal = false;
                if (this.gate.Expired(now) || this.view.GetZDO().GetOwner() != this.gate.From)
                { this.gate.Clear(); this.retry.Fail(now); Plugin.Instance.HandoffTimeout(); return false; }
            }
            return true;
        }
        /// <summary>
        /// Called from the plugin's schedule. It reschedules itself until Maintain reports nothing
        /// left to watch.
        /// </summary>
        internal void Tick(float now)
        {
            this.scheduled = false;
            if (this.Maintain(now)) { this.Schedule(); }
        }
        /// <summary>
        /// Returns true only on the owning peer once the source can be filled from. A non-owner at
        /// most starts or resends a request and returns false, so the caller tries again later.
        /// </summary>
        internal bool Ready(StationEntry station, ItemDrop output)
        {
            if (this.ambiguous || !this.registered || !Plugin.Running || this.view == null || !this.view.IsValid()) { return false; }
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (this.Maintain(now)) { this.Schedule(); }
            if (!station.Safe() || this.Busy()) { return false; }
            bool owner = this.view.IsOwner();
            if (!owner) { this.wasLocal = false; this.loaded = false; }
            if (!this.retry.Due(now)) { return false; }
            if (this.gate.Token != "")
            {
                // While a token is open, the only action is a resend, as often as the gate allows.
                if (!owner && this.gate.CanSend(now)) { this.Send(now); }
                return false;
            }
            if (!owner)
            {
                long from = this.view.GetZDO().GetOwner();
                // An owner of 0 means no peer holds the ZDO, so there is nobody to ask.
                if (from == 0 || !Plugin.Instance.CanRequest(this.view, this.chest, this.drop, station, output)) { return false; }
                this.stationId = station.View.GetZDO().m_uid;
                this.outputRequest = output != null;
                this.outputId = output == null ? ZDOID.None : output.GetComponent<ZNetView>().GetZDO().m_uid;
                // The token is a fresh 32-character GUID string, which Receive checks by length
                // and format.
                this.gate.Begin(System.Guid.NewGuid().ToString("N"), from, now);
                this.Schedule();
                this.Send(now);
                return false;
            }
            bool ready = this.LocalReady();
            if (ready) { this.retry.Reset(); }
            return ready;
        }
        private void Send(float now)
        {
            // When the budget refuses, nothing is recorded as sent, so the gate can allow the send
            // again later.
            if (!Plugin.Instance.NetworkBudget()) { return; }
            this.gate.Sent(now);
            ZPackage p = new ZPackage();
            p.Write(this.gate.Token); p.Write(this.stationId); p.Write(this.outputRequest); p.Write(this.outputId);
            this.view.InvokeRPC(this.gate.From, Rpc, p);
        }
        private void Receive(long sender, ZPackage p)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // A request is dropped unless this peer owns an idle, unambiguous source and the
            // sender is another nonzero peer. Once past this guard, incomingAt limits handling to
            // once per 0.25 seconds.
            if (this.ambiguous || !this.registered || now < this.incomingAt || !Plugin.Running ||
                !Plugin.Owned(this.view) || this.Busy() || sender == 0 || sender == ZNet.GetUID())
            { return; }
            this.incomingAt = now + 0.25f;
            try
            {
                if (this.Maintain(now)) { this.Schedule(); }
                // A grant is given only from a settled local state with no request of this peer's
                // own open.
                if (this.gate.Token != "" || !this.LocalReady()) { return; }
                string token = p.ReadString();
                ZDOID stationId = p.ReadZDOID();
                bool outputRequest = p.ReadBool();
                ZDOID outputId = p.ReadZDOID();
                Guid parsed;
                if (token.Length != 32 || !Guid.TryParseExact(token, "N", out parsed)) { return; }
                StationEntry requester;
                // The requesting station must be tracked and owned by the sender, so a peer cannot
                // name another peer's station.
                if (!Plugin.Instance.StationsById.TryGetValue(stationId, out requester) || requester == null || requester.View == null ||
                    !requester.View.IsValid() || requester.View.GetZDO().GetOwner() != sender) { return; }
                ItemDrop output = null;
                if (outputRequest)
                {
                    GroundEntry outputEntry;
                    if (!Plugin.Instance.DropsById.TryGetValue(outputId, out outputEntry) || outputEntry == null || outputEntry.Drop == null ||
                        outputEntry.View == null || !outputEntry.View.IsValid()) { return; }
                    // An output drop other than this source itself must also be owned by the
                    // sender.
                    if (!object.ReferenceEquals(outputEntry.Drop, this.drop) && outputEntry.View.GetZDO().GetOwner() != sender) { return; }
                    output = outputEntry.Drop;
                }
                double current = ZNet.instance.GetTimeSeconds();
                long until = this.view.GetZDO().GetLong("as108_until");
                // An earlier grant that is still running blocks a new one. At game time 100 s
                // (100000 ms), an until of 101500 lies inside the 5000 ms window, so the request
                // is ignored; a past value or one beyond the window does not block.
                if (until > current * 1000.0 && until <= current * 1000.0 + 5000.0) { return; }
                // Reloading before CanRequest makes the check use the ZDO's current contents, and
                // the save afterwards makes the stored bytes the ones the grant hash covers.
                if (this.chest != null) { Api.ChestLoad.Invoke(this.chest, null); }
                else if (this.drop != null) { this.drop.Load(); }
                if (!Plugin.Instance.CanRequest(this.view, this.chest, this.drop, requester, output) || this.Busy()) { return; }
                if (this.chest != null) { Api.ChestSave.Invoke(this.chest, null); }
                else { ItemDrop.SaveToZDO(this.drop.m_itemData, this.view.GetZDO(), -1); }
                ZDO z = this.view.GetZDO();
                z.Set("as108_token", token);
                z.Set("as108_recipient", sender);
                z.Set("as108_hash", this.Hash());
                // The grant expires 2000 ms of game time from now.
                z.Set("as108_until", (long)(current * 1000.0) + 2000L);
                // The expected owner revision is the current one plus one, wrapped to 16 bits, so
                // 65535 becomes 0. The data revision is likewise one past the current value, and
                // the recipient's LocalReady compares both with its ZDO.
                z.Set("as108_owner", (int)(ushort)(z.OwnerRevision + 1U));
                z.Set("as108_revision", z.DataRevision + 1L);
                // Ownership passes to the requester and the ZDO is pushed to it at once; this side
                // then drops its loaded state because it no longer owns the data.
                z.SetOwner(sender);
                ZDOMan.instance.ForceSendZDO(sender, z.m_uid);
                this.loaded = false;
                this.wasLocal = false;
                Plugin.Instance.HandoffGranted();
            }
            catch (Exception exception) { Plugin.Instance.NetworkError(exception); }
        }
    }

    /// <summary>One-time import of the legacy config file. A missing legacy file means a fresh start; failures throw.</summary>
    internal static class ConfigMigration
    {
        /// <summary>
        /// Returns the legacy path only after copying the legacy file into place and reloading the
        /// config. It returns null when the current file already exists or there is no legacy file,
        /// and throws when the config file is not named Autosmelter.cfg.
        /// </summary>
        internal static string Import(ConfigFile config)
        {
            string path = config.ConfigFilePath;
            if (!string.Equals(Path.GetFileName(path), "Autosmelter.cfg", StringComparison.Ordinal))
            { throw new InvalidOperationException("Expected Autosmelter.cfg; plugin/config identity mismatch."); }
            if (File.Exists(path)) { return null; }
            string legacy = Path.Combine(Path.GetDirectoryName(path), "SELDAZO.AutosmelterTest.cfg");
            if (!File.Exists(legacy)) { return null; }
            // With overwrite false, the copy throws if the target file exists.
            File.Copy(legacy, path, false);
            config.Reload();
            return legacy;
        }
        /// <summary>
        /// Moves the legacy file aside as .migrated.bak, or under a GUID-based name when that
        /// backup already exists, and returns the new path.
        /// </summary>
        internal static string Archive(string legacy)
        {
            string target = legacy + ".migrated.bak";
            if (File.Exists(target)) { target = legacy + "." + Guid.NewGuid().ToString("N") + ".bak"; }
            File.Move(legacy, target);
            return target;
        }
    }

    /// <summary>Snapshot of one cooking station slot that can be written back.</summary>
    internal sealed class CookingSlot
    {
        private readonly ZDO z; private readonly int slot;
        private readonly string name; private readonly float time;
        private readonly int status; private readonly bool cheated;
        private readonly long playerId;
        /// <summary>
        /// Reads the slot's name, time, status, cheated flag and player id when constructed, so
        /// Restore can later write back exactly those values.
        /// </summary>
        internal CookingSlot(ZDO data, int index)
        {
            this.z = data; this.slot = index;
            this.name = this.z.GetString("slot" + this.slot);
            this.time = this.z.GetFloat("slot" + this.slot);
            this.status = this.z.GetInt("slotstatus" + this.slot);
            this.cheated = this.z.GetBool(ZDOVars.s_cheatedQueued + this.slot);
            this.playerId = this.z.GetLong(ZDOVars.s_playerID + this.slot);
        }
        /// <summary>
        /// Writes one slot and sets its player id to 0.
        /// </summary>
        internal static void Write(ZDO z, int slot, string name, float time, int status, bool cheated)
        {
            z.Set("slot" + slot, name); z.Set("slot" + slot, time); z.Set("slotstatus" + slot, status);
            z.Set(ZDOVars.s_cheatedQueued + slot, cheated); z.Set(ZDOVars.s_playerID + slot, 0L);
        }
        /// <summary>
        /// Writes the snapshot through Write, then puts back the saved player id that Write set to
        /// 0.
        /// </summary>
        internal void Restore()
        {
            Write(this.z, this.slot, this.name, this.time, this.status, this.cheated);
            this.z.Set(ZDOVars.s_playerID + this.slot, this.playerId);
        }
    }

    /// <summary>Proof stored on an ItemDrop that it is still a station's automated output.</summary>
    internal static class OutputProof
    {
        private static string Hash(ZDO z)
        {
            using (SHA256 sha = SHA256.Create()) { return Convert.ToBase64String(sha.ComputeHash(z.GetByteArray("itemData", new byte[0]))); }
        }
        /// <summary>
        /// A drop matches only when it carries a station id, its stored count equals the expected
        /// one, its stored prefab name equals the current item's, and its payload hash equals the
        /// hash of its current itemData. With requireOwner false, a non-owner can check the proof
        /// too.
        /// </summary>
        internal static bool Matches(ItemDrop drop, int count, bool requireOwner = true)
        {
            if (drop == null || count <= 0) { return false; }
            ZNetView v = drop.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || (requireOwner && !Plugin.Owned(v))) { return false; }
            ZDO z = v.GetZDO();
            return !z.GetZDOID("as108_output").IsNone() && z.GetInt("as108_count") == count &&
                z.GetString("as108_item") == Plugin.Prefab(drop.m_itemData.m_dropPrefab) && z.GetString("as108_payload") == Hash(z);
        }
        internal static void Mark(ItemDrop drop, ZDOID station)
        {
            ZNetView v = drop.GetComponent<ZNetView>();
            if (!Plugin.Owned(v)) { return; }
            // Item data is saved to the ZDO before Refresh hashes it, so the stored payload hash
            // covers the current contents.
            ItemDrop.SaveToZDO(drop.m_itemData, v.GetZDO(), -1);
            ZDO z = v.GetZDO();
            z.Set("as108_output", station);
            z.Set("as108_item", Plugin.Prefab(drop.m_itemData.m_dropPrefab));
            Refresh(drop);
        }
        internal static void Refresh(ItemDrop drop)
        {
            ZNetView v = drop.GetComponent<ZNetView>();
            // Only drops already marked with a station are refreshed; unmarked drops stay
            // unmarked.
            if (!Plugin.Owned(v) || v.GetZDO().GetZDOID("as108_output").IsNone()) { return; }
            v.GetZDO().Set("as108_count", drop.m_itemData.m_stack);
            v.GetZDO().Set("as108_payload", Hash(v.GetZDO()));
        }
        internal static void Clear(ItemDrop drop)
        {
            ZNetView v = drop.GetComponent<ZNetView>();
            // A stored count of 0 never equals the positive count Matches requires, so the proof
            // fails from now on.
            if (Plugin.Owned(v)) { v.GetZDO().Set("as108_count", 0); }
            if (Plugin.Instance != null) { Plugin.Instance.Cancel(drop); }
        }
        internal static void Merged(ZNetView source, ItemDrop destination)
        {
            ItemDrop sourceDrop = source.GetComponent<ItemDrop>();
            ZNetView destinationView = destination.GetComponent<ZNetView>();
            int sourceStack = sourceDrop == null ? 0 : sourceDrop.m_itemData.m_stack;
            // The source stack is taken as already included, so source 10 and destination now 30
            // give destinationBefore 20. Each side's proof is checked against its own share.
            int destinationBefore = destination.m_itemData.m_stack - sourceStack;
            StationEntry sourceStation = null;
            // The destination's recorded station must be tracked and must produce the
            // destination's item for the merged proof to be kept.
            bool compatibleSourceAuthority = Plugin.Instance != null && destinationView != null && destinationView.IsValid() &&
                Plugin.Instance.StationsById.TryGetValue(destinationView.GetZDO().GetZDOID("as108_output"), out sourceStation) &&
                sourceStation != null && sourceStation.Produces(Plugin.Prefab(destination.m_itemData.m_dropPrefab));
            bool keep = Plugin.Owned(source) && Plugin.Owned(destinationView) && sourceDrop != null &&
                Policy.KeepMergedOutput(Matches(sourceDrop, sourceStack), Matches(destination, destinationBefore), compatibleSourceAuthority,
                    Plugin.Same(sourceDrop.m_itemData, destination.m_itemData), destinationBefore, sourceStack, destination.m_itemData.m_stack);
            // Any pending work for the destination is cancelled before it is either re-marked with
            // its existing station or cleared.
            if (Plugin.Instance != null) { Plugin.Instance.Cancel(destination); }
            if (keep) { Mark(destination, destinationView.GetZDO().GetZDOID("as108_output")); }
            else { Clear(destination); }
        }
    }
}
