/*
 * Bundles independent helpers: a PNG encoder for raw RGBA pixels built only on DeflateStream,
 * Harmony transpilers that splice calls into game methods, a bounded nearest-sample collector,
 * rare-creature alert filtering with repeat suppression and a 40-row batch, and plain data
 * holders. Each transpiler matches one exact instruction shape and declines ambiguous or
 * label-bearing matches. It reports success in a static flag that it resets on each run. The
 * inserted helpers read static delegate fields on every call and skip null ones, so other code may
 * assign those delegates before or after patching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimWayfinder {
/// <summary>
/// Builds an 8-bit RGBA, non-interlaced PNG in memory, writing the zlib framing and both checksums
/// by hand.
/// </summary>
public static class ManagedPng {
  /// <summary>
  /// Writes the value big-endian, most significant byte first, as PNG requires for lengths,
  /// dimensions and checksums.
  /// </summary>
  static void UInt(System.IO.Stream stream, uint value) {
    stream.WriteByte((byte)(value >> 24));
    stream.WriteByte((byte)(value >> 16));
    stream.WriteByte((byte)(value >> 8));
    stream.WriteByte((byte)value);
  }
  /// <summary>
  /// Emits one chunk: the data length, the four type bytes, the data, then a CRC-32 over type and
  /// data but not the length; only the first four bytes of name are written.
  /// </summary>
  static void Chunk(System.IO.Stream stream, string name, byte[] data) {
    byte[] kind = System.Text.Encoding.ASCII.GetBytes(name);
    UInt(stream, (uint)data.Length);
    stream.Write(kind, 0, 4);
    stream.Write(data, 0, data.Length);
    // Bitwise CRC-32 with the reflected polynomial, starting from all ones and inverted when
    // written; eight shift steps per byte, no lookup table.
    uint crc = 4294967295u;
    foreach (byte[] part in new[] { kind, data })
      foreach (byte b in part) {
        crc ^= b;
        for (int bit = 0; bit < 8; bit++) crc = (crc & 1) == 0 ? crc >> 1 : 3988292384u ^ (crc >> 1);
      }
    UInt(stream, ~crc);
  }
  public static byte[] Encode(int width, int height, byte[] rgba) {
    // checked makes an overflowing width*height*4 throw OverflowException instead of wrapping to a
    // size that could match rgba.Length.
    if (width <= 0 || height <= 0 || rgba.Length != checked(width * height * 4))
      throw new System.ArgumentException("Invalid RGBA image.");
    using (var output = new System.IO.MemoryStream()) using (var ihdr = new System.IO.MemoryStream()) using (var compressed = new System.IO.MemoryStream()) {
      // Fixed eight-byte PNG signature.
      output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
      UInt(ihdr, (uint)width); UInt(ihdr, (uint)height);
      // Bit depth 8, color type 6 (RGBA), default compression and filter method, no interlacing;
      // with the eight dimension bytes this makes the 13-byte IHDR.
      ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
      Chunk(output, "IHDR", ihdr.ToArray());
      // DeflateStream writes raw deflate, so the two-byte zlib header goes first by hand and the
      // matching Adler-32 trailer is computed alongside.
      compressed.WriteByte(120);
      compressed.WriteByte(156);
      // Adler-32 sums over the uncompressed bytes, each row's filter byte included, both kept
      // modulo 65521.
      uint a = 1, b = 0;
      // leaveOpen true keeps compressed usable after deflate is disposed; disposal flushes the
      // last deflate block, so the trailer written after this block follows all compressed data.
      using (var deflate = new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true)) {
        for (int y = 0; y < height; y++) {
          // Filter type 0 before every scanline, so rows are stored unfiltered.
          deflate.WriteByte(0);
          // The zero filter byte leaves a unchanged but still adds a into b.
          b = (b + a) % 65521;
          int offset = y * width * 4;
          deflate.Write(rgba, offset, width * 4);
          for (int i = offset; i < offset + width * 4; i++) { a = (a + rgba[i]) % 65521; b = (b + a) % 65521; }
        }
      }
      // b fills the high 16 bits. For a 1x1 image of four zero bytes, a stays 1 and b reaches 5,
      // giving 0x00050001.
      UInt(compressed, (b << 16) | a);
      Chunk(output, "IDAT", compressed.ToArray());
      Chunk(output, "IEND", new byte[0]);
      return output.ToArray();
    }
  }
}

/// <summary>
/// Splices notifications into destruction and mining code; on any mismatch a transpiler returns the
/// instructions unchanged with its flag false.
/// </summary>
internal static class MiningConfirmationPatch {
  /// <summary>
  /// Called with the rock when the terminal AllDestroyed path of MineRock5 or MineRock runs.
  /// </summary>
  internal static Action<object> Confirm;
  internal static bool Applied;
  /// <summary>
  /// Receives the parent object and the spawned child's ZNetView, in that order.
  /// </summary>
  internal static Action<object, object> LinkFracture;
  internal static bool FractureApplied;
  internal static Action<object> TerminalDestructible;
  internal static Action<object> RetainedSection;
  /// <summary>
  /// True only when the MineRock terminal notification and the retained-section hook were both
  /// inserted.
  /// </summary>
  internal static bool LegacyApplied;
  internal static bool SingleApplied;
  static void Notify(object rock) { if (Confirm != null) Confirm(rock); }
  /// <summary>
  /// Parameter order mirrors the IL stack: the duplicated view is pushed before this. A null view,
  /// from a spawned object without the component, is not reported.
  /// </summary>
  static void NotifyFracture(object childView, object parent) { if (childView != null && LinkFracture != null) LinkFracture(parent, childView); }
  /// <summary>
  /// Looks for Instantiate(m_spawnWhenDestroyed, position, rotation) stored to a local, reloaded,
  /// then GetComponent returning ZNetView, and inserts NotifyFracture right after GetComponent.
  /// </summary>
  public static IEnumerable<CodeInstruction> TranspileFracture(IEnumerable<CodeInstruction> instructions) {
    FractureApplied = false;
    var code = instructions.ToList();
    int insert = -1;
    // i + 11 < Count keeps the whole 12-instruction window in range.
    for (int i = 0; i + 11 < code.Count; i++) {
      if (code[i].opcode != OpCodes.Ldarg_0 || code[i + 1].opcode != OpCodes.Ldfld) continue;
      var field = code[i + 1].operand as FieldInfo; if (field == null) continue;
      if (field.DeclaringType?.Name != "Destructible" || field.Name != "m_spawnWhenDestroyed" || field.FieldType.FullName != "UnityEngine.GameObject"
        || code[i + 2].opcode != OpCodes.Ldarg_0 || !Calls(code[i + 3], "UnityEngine.Component", "get_transform") || !Calls(code[i + 4], "UnityEngine.Transform", "get_position")
        || code[i + 5].opcode != OpCodes.Ldarg_0 || !Calls(code[i + 6], "UnityEngine.Component", "get_transform") || !Calls(code[i + 7], "UnityEngine.Transform", "get_rotation")
        || !Calls(code[i + 8], "UnityEngine.Object", "Instantiate")) continue;
      var instantiate = code[i + 8].operand as MethodInfo;
      // The store and reload must use the same local, so GetComponent runs on the object just
      // instantiated.
      if (instantiate == null || !instantiate.IsStatic || instantiate.ReturnType != field.FieldType || !SameTemporary(code[i + 9], code[i + 10]) || !Calls(code[i + 11], "UnityEngine.GameObject", "GetComponent")) continue;
      var getView = code[i + 11].operand as MethodInfo;
      if (getView == null || getView.ReturnType.Name != "ZNetView" || getView.GetParameters().Length != 0) continue;
      // Instruction i may carry labels because nothing is inserted before it; a label or exception
      // block inside the window would let control enter mid-pattern.
      if (code.Skip(i + 1).Take(11).Any(HasAlternateEntry)) continue;
      // A second match makes the site ambiguous, so nothing is inserted.
      if (insert >= 0) return code;
      insert = i + 12;
    }
    if (insert < 0) return code;
    var method = typeof(MiningConfirmationPatch).GetMethod("NotifyFracture", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
    // Dup copies the ZNetView; NotifyFracture pops the copy and this, leaving the stack as the
    // original code expects.
    code.InsertRange(insert, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, method) });
    FractureApplied = true;
    return code;
  }
  static void NotifySingle(object rock) { if (TerminalDestructible != null) TerminalDestructible(rock); }
  /// <summary>
  /// Reports only when remove is false, meaning the section is kept.
  /// </summary>
  static void CheckRetained(bool remove, object rock) { if (!remove && RetainedSection != null) RetainedSection(rock); }

  /// <summary>
  /// Requires exactly one Destroy(HitData) call preceded by bgt.un, ldarg.0, ldarg.2, and inserts
  /// ldarg.0 plus NotifySingle just before it, so Destroy still receives this and the hit.
  /// </summary>
  public static IEnumerable<CodeInstruction> TranspileSingle(IEnumerable<CodeInstruction> instructions) {
    SingleApplied = false;
    var code = instructions.ToList();
    var calls = code.Where(step => {
      if (!Calls(step, "Destructible", "Destroy")) return false;
      var method = step.operand as MethodInfo; return method != null && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType.Name == "HitData";
    }).ToList();
    // The call itself must have no labels: the new instructions go in front of it, and a jump to
    // it would bypass them.
    if (calls.Count != 1 || HasAlternateEntry(calls[0])) return code;
    int at = code.IndexOf(calls[0]);
    if (at < 3 || !(code[at - 3].opcode == OpCodes.Bgt_Un_S || code[at - 3].opcode == OpCodes.Bgt_Un) || code[at - 2].opcode != OpCodes.Ldarg_0 || code[at - 1].opcode != OpCodes.Ldarg_2) return code;
    code.InsertRange(at, new[] { new CodeInstruction(OpCodes.Ldarg_0), CodeInstruction.Call(typeof(MiningConfirmationPatch), "NotifySingle") });
    SingleApplied = true;
    return code;
  }

  // Treat any sampled labels or exception blocks as unsafe so an inserted notification cannot become an accidental alternate entry.
  static readonly System.Reflection.FieldInfo branchLabels = typeof(CodeInstruction).GetField("labels");
  /// <summary>
  /// labels is read by reflection; if the field is missing or not a collection the result is true,
  /// so every caller declines to patch.
  /// </summary>
  static bool HasAlternateEntry(CodeInstruction step) {
    var labels = branchLabels == null ? null : branchLabels.GetValue(step) as System.Collections.ICollection;
    return labels == null || labels.Count != 0 || step.blocks.Count != 0;
  }
  /// <summary>
  /// Matches long or short forms with equal local operands, or the paired numbered forms 0 to 3; a
  /// mixed pair such as stloc.s with ldloc.0 counts as different.
  /// </summary>
  static bool SameTemporary(CodeInstruction store, CodeInstruction load) {
    if (store.operand != null) return (store.opcode == OpCodes.Stloc || store.opcode == OpCodes.Stloc_S) && (load.opcode == OpCodes.Ldloc || load.opcode == OpCodes.Ldloc_S) && object.Equals(store.operand, load.operand);
    return (store.opcode == OpCodes.Stloc_0 && load.opcode == OpCodes.Ldloc_0) || (store.opcode == OpCodes.Stloc_1 && load.opcode == OpCodes.Ldloc_1) || (store.opcode == OpCodes.Stloc_2 && load.opcode == OpCodes.Ldloc_2) || (store.opcode == OpCodes.Stloc_3 && load.opcode == OpCodes.Ldloc_3);
  }
  /// <summary>
  /// Compares the full type name, so a namespaced type must be passed with its namespace; generic
  /// arguments are not checked.
  /// </summary>
  static bool Calls(CodeInstruction step, string declaringType, string method) {
    var target = step.operand as MethodInfo;
    return (step.opcode == OpCodes.Call || step.opcode == OpCodes.Callvirt) && target != null && target.DeclaringType?.FullName == declaringType && target.Name == method;
  }
  public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) {
    return PatchTerminal(instructions.ToList(), "MineRock5", out Applied);
  }
  /// <summary>
  /// Finds a bool AllDestroyed() call, a brfalse, then this.m_nview.Destroy(), and inserts ldarg.0
  /// plus Notify after the branch, so it runs only on the true path and before the view is
  /// destroyed. A second match leaves the code unchanged.
  /// </summary>
  static List<CodeInstruction> PatchTerminal(List<CodeInstruction> code, string type, out bool applied) {
    applied = false;
    int insert = -1;
    for (int i = 0; i + 4 < code.Count; i++) {
      if (code[i].opcode != OpCodes.Call) continue;
      var target = code[i].operand as MethodInfo; if (target == null) continue;
      if (target.DeclaringType?.Name != type || target.Name != "AllDestroyed" || target.ReturnType != typeof(bool) || target.GetParameters().Length != 0) continue;
      if (code[i + 1].opcode != OpCodes.Brfalse && code[i + 1].opcode != OpCodes.Brfalse_S) continue;
      if (code[i + 2].opcode != OpCodes.Ldarg_0 || code[i + 3].opcode != OpCodes.Ldfld) continue;
      var field = code[i + 3].operand as FieldInfo; if (field == null || field.DeclaringType != target.DeclaringType || field.Name != "m_nview" || field.FieldType.Name != "ZNetView") continue;
      if (code[i + 4].opcode != OpCodes.Callvirt) continue;
      var destroy = code[i + 4].operand as MethodInfo; if (destroy == null || destroy.DeclaringType != field.FieldType || destroy.Name != "Destroy" || destroy.ReturnType != typeof(void) || destroy.GetParameters().Length != 0) continue;
      if (insert >= 0) return code;
      insert = i + 2;
    }
    if (insert < 0) return code;
    code.Insert(insert, new CodeInstruction(OpCodes.Ldarg_0));
    var method = typeof(MiningConfirmationPatch).GetMethod("Notify", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
    code.Insert(insert + 1, new CodeInstruction(OpCodes.Call, method));
    applied = true;
    return code;
  }

  /// <summary>
  /// If the terminal patch succeeds but the m_removeWhenDestroyed test is not found, the returned
  /// code still carries the terminal notification while LegacyApplied stays false.
  /// </summary>
  public static IEnumerable<CodeInstruction> TranspileLegacy(IEnumerable<CodeInstruction> instructions) {
    var code = PatchTerminal(instructions.ToList(), "MineRock", out bool terminal);
    LegacyApplied = false;
    if (!terminal) return code;
    // Takes the first load of the field; it must be tested by brfalse and followed by
    // this.AllDestroyed().
    int remove = code.FindIndex(step => step.opcode == OpCodes.Ldfld && step.operand is FieldInfo f && f.DeclaringType?.Name == "MineRock" && f.Name == "m_removeWhenDestroyed");
    if (remove < 0 || remove + 3 >= code.Count || !(code[remove + 1].opcode == OpCodes.Brfalse || code[remove + 1].opcode == OpCodes.Brfalse_S)
      || code[remove + 2].opcode != OpCodes.Ldarg_0 || !Calls(code[remove + 3], "MineRock", "AllDestroyed")) return code;
    // Dup keeps the flag for the original brfalse, while CheckRetained pops the copy and this.
    code.InsertRange(remove + 1, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Ldarg_0), CodeInstruction.Call(typeof(MiningConfirmationPatch), "CheckRetained") });
    LegacyApplied = true;
    return code;
  }
}

/// <summary>
/// Keeps the capacity samples with the smallest squared distance, ties going to the earlier
/// insertion; Rows enumerates them nearest first.
/// </summary>
public sealed class NearestSamples<T> {
  public readonly struct Sample : IComparable<Sample> {
    public readonly float DistanceSquared; public readonly int Index; public readonly T Value;
    public Sample(float distanceSquared, int index, T value) { DistanceSquared = distanceSquared; Index = index; Value = value; }
    /// <summary>
    /// Indexes are unique, so no two samples compare equal and the SortedSet never drops one as a
    /// duplicate.
    /// </summary>
    public int CompareTo(Sample other) { int byDistance = DistanceSquared.CompareTo(other.DistanceSquared); return byDistance == 0 ? Index.CompareTo(other.Index) : byDistance; }
  }
  readonly int capacity;
  readonly SortedSet<Sample> nearest = new SortedSet<Sample>();
  public int CountSeen { get; private set; }
  public bool Truncated { get { return CountSeen > capacity; } }
  public IEnumerable<Sample> Rows { get { return nearest; } }
  public NearestSamples(int capacity) { this.capacity = capacity; }
  public void Add(float distanceSquared, T value) {
    // Every call counts toward CountSeen, rejected samples too, which is what Truncated compares
    // with capacity.
    var sample = new Sample(distanceSquared, CountSeen++, value);
    if (nearest.Count == capacity) {
      // With capacity 2 after adding 5 and 3, adding 4 evicts 5. A further 4 ties with the stored
      // 4 but has a later index, so it is rejected.
      if (sample.CompareTo(nearest.Max) >= 0) return;
      nearest.Remove(nearest.Max);
    }
    nearest.Add(sample);
  }
}
/// <summary>
/// Field-only data for pin import; nothing here checks position length or protocol.
/// </summary>
public sealed class ImportedPoint { public string name; public string type; public double[] position; public bool isChecked; }
public sealed class PinImportRequest { public int protocol; public string worldId; public string seed; public string playerId; public ImportedPoint[] pins; }
/// <summary>
/// Routes the constant respawn delay passed to Game.RequestRespawn in Player.OnDeath through
/// ApplyDelay.
/// </summary>
public static class QuickDeathPatch {
  public static Func<float, float> Adjust;
  public static Action<string> Warn;
  public static bool Applied;
  /// <summary>
  /// Any exception from Adjust falls back to the unmodified delay.
  /// </summary>
  public static float ApplyDelay(float original) { try { return Adjust != null ? Adjust(original) : original; } catch { return original; } }
  public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod) {
    var code = instructions.ToList();
    Applied = false;
    // Only the vanilla method is rewritten.
    if (__originalMethod == null || __originalMethod.DeclaringType?.Name != "Player" || __originalMethod.Name != "OnDeath" || __originalMethod.IsStatic || __originalMethod.GetParameters().Length != 0) return code;
    var candidates = code.Select((instruction, index) => new { instruction, index }).Where(entry => {
      if (entry.instruction.opcode != OpCodes.Call && entry.instruction.opcode != OpCodes.Callvirt) return false;
      var method = entry.instruction.operand as MethodInfo; return method != null && method.DeclaringType?.Name == "Game" && method.Name == "RequestRespawn" && !method.IsStatic && method.ReturnType == typeof(void) && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(float), typeof(bool) });
    }).ToList();
    // An index below 2 would leave no room for the two argument loads checked next.
    if (candidates.Count != 1 || candidates[0].index < 2) { if (Warn != null) Warn("Quick death disabled: death/respawn call site changed or is ambiguous."); return code; }
    var respawn = candidates[0].index;
    // The arguments must be a float constant followed by the constant 1 (true).
    if (code[respawn - 1].opcode != OpCodes.Ldc_I4_1 || code[respawn - 2].opcode != OpCodes.Ldc_R4) { if (Warn != null) Warn("Quick death disabled: respawn arguments changed by the game or another mod."); return code; }
    var adjust = typeof(QuickDeathPatch).GetMethod("ApplyDelay");
    // Inserted between the two loads: ldc.r4, call ApplyDelay, ldc.i4.1, call RequestRespawn, so
    // ApplyDelay replaces the float before the bool is pushed.
    code.Insert(respawn - 1, new CodeInstruction(OpCodes.Call, adjust));
    Applied = true;
    return code;
  }
}
public static class QuickDeathRules {
  /// <summary>
  /// Returns original if disabled, if either input is not finite or if original is negative.
  /// Otherwise requested is clamped to 0.5..10 and capped at original: for original 10, requested 3
  /// gives 3, 0.1 gives 0.5 and 20 gives 10; original 2 with requested 5 gives 2.
  /// </summary>
  public static float Delay(float original, bool enabled, float requested) {
    if (!enabled || float.IsNaN(original) || float.IsInfinity(original) || original < 0 || float.IsNaN(requested) || float.IsInfinity(requested)) return original;
    return Math.Min(original, Math.Max(0.5f, Math.Min(10f, requested)));
  }
}
public sealed class AlertSettings {
  /// <summary>
  /// Allowed species values; this membership test is case-sensitive, while the animal match in
  /// NewSighting ignores case.
  /// </summary>
  public static readonly HashSet<string> Species = new HashSet<string> { "all", "Boar", "Deer", "Wolf", "Lox", "Hare", "Hen", "Chicken", "Asksvin", "Bjorn", "Bear", "Seal" };
  public bool enabled = true, animals = true, raids = true, serpents = true, leviathans = true, minibosses = true;
  /// <summary>
  /// minimumStars is compared with Level - 1.
  /// </summary>
  public bool inGame = true, wildOnly = true; public int minimumStars = 2, radius = 200; public string species = "all";
  /// <summary>
  /// A null species is tested as the empty string, which is not in the set, so it fails.
  /// </summary>
  public bool Valid() { return minimumStars >= 1 && minimumStars <= 2 && radius >= 25 && radius <= 400 && Species.Contains(species ?? ""); }
}
public sealed class AlertSighting { public string Id, Kind, Prefab, Name; public int Level = 1; public float X, Y, Z, Distance; public bool Tamed; }
/// <summary>
/// Filters sightings by settings and suppresses a repeated kind and id until more than 600000 time
/// units separate consecutive sightings, remembering at most 8192 keys.
/// </summary>
public sealed class RareAlertDetector {
  /// <summary>
  /// Per key: time of the latest sighting and its node in recency, so a refresh moves it to the
  /// back in constant time.
  /// </summary>
  readonly Dictionary<string, (long At, LinkedListNode<string> Node)> seen = new Dictionary<string, (long At, LinkedListNode<string> Node)>();
  readonly LinkedList<string> recency = new LinkedList<string>();
  public void Clear() { seen.Clear(); recency.Clear(); }
  static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
  /// <summary>
  /// Lower sorts first: raid, boat, watch, then every other kind.
  /// </summary>
  internal static int Priority(AlertSighting row) { return row.Kind == "raid" ? 0 : row.Kind == "boat" ? 1 : row.Kind == "watch" ? 2 : 3; }
  internal bool NewSighting(AlertSighting row, AlertSettings settings, long now, bool freshlyTriggeredWatch = false) {
    // Rows failing these checks are dropped without touching the repeat table.
    if (!settings.enabled || row == null || string.IsNullOrEmpty(row.Id) || row.Id.Length > 200 || string.IsNullOrEmpty(row.Prefab) || !Finite(row.X) || !Finite(row.Y) || !Finite(row.Z) || !Finite(row.Distance) || row.Distance < 0) return false;
    // watch and boat always pass and raids depend only on the raids flag; other kinds must lie
    // within radius. Animals need Level - 1 >= minimumStars (Level 3 for the default 2), must be
    // untamed when wildOnly is set, and are matched on the prefab text before the first
    // underscore, so 'Deer_x' compares as 'Deer'. Unknown kinds fail.
    bool enabled = row.Kind == "watch" || row.Kind == "boat" || (row.Kind == "raid" ? settings.raids
      : row.Distance <= settings.radius && (row.Kind == "animal" ? settings.animals && row.Level - 1 >= settings.minimumStars && (!settings.wildOnly || !row.Tamed)
      && (settings.species == "all" || string.Equals(settings.species, row.Prefab.Split('_')[0], StringComparison.OrdinalIgnoreCase))
      : row.Kind == "serpent" ? settings.serpents : row.Kind == "leviathan" ? settings.leviathans : row.Kind == "miniboss" && settings.minibosses));
    if (!enabled) return false;
    // A freshly triggered watch is reported without reading or updating the table.
    if (freshlyTriggeredWatch && row.Kind == "watch") return true;
    string key = row.Kind + ":" + row.Id;
    // Each repeat refreshes the stored time, so the gap runs from the previous sighting: seen at
    // 0, 500000 and 1000000, only the first reports, and one at 1700001 reports again.
    if (seen.TryGetValue(key, out var entry)) { recency.Remove(entry.Node); recency.AddLast(entry.Node); seen[key] = (now, entry.Node); return now - entry.At > 600000; }
    // At 8192 keys the least recently seen is evicted; if it reappears it counts as new.
    if (seen.Count == 8192) { seen.Remove(recency.First.Value); recency.RemoveFirst(); }
    seen.Add(key, (now, recency.AddLast(key))); return true;
  }
  public List<AlertSighting> Observe(IEnumerable<AlertSighting> observations, AlertSettings settings, long now) {
    // NewSighting runs once per row and updates the table as it goes; results are ordered by
    // Priority, then nearest first.
    return observations.Where(row => NewSighting(row, settings, now)).OrderBy(Priority).ThenBy(row => row.Distance).ToList();
  }
}
/// <summary>
/// Collects one scan's accepted sightings, all judged at time At, into at most 40 rows ordered by
/// priority then distance; Count keeps counting past the cap.
/// </summary>
internal sealed class AlertBatch {
  public readonly AlertSettings Settings;
  readonly RareAlertDetector detector;
  /// <summary>
  /// A row with the same Id and Kind as this one is stored in PendingObserved whether or not it is
  /// new.
  /// </summary>
  readonly AlertSighting pending;
  public readonly long At;
  public readonly List<AlertSighting> Rows = new List<AlertSighting>(40);
  public AlertSighting PendingObserved;
  public int Count;
  public AlertBatch(RareAlertDetector detector, AlertSettings settings, long now, AlertSighting pending) { this.detector = detector; Settings = settings; At = now; this.pending = pending; }
  public void Add(AlertSighting row) { Add(row, false); }
  public void AddWatch(AlertSighting row) { Add(row, true); }
  /// <summary>
  /// Pre-check for a watch: when the list is full it fits only if the last row has lower priority,
  /// or is a watch farther than distance. A rejected watch is still counted but skips the repeat
  /// table.
  /// </summary>
  public bool KeepWatch(float distance) {
    if (Rows.Count < 40) return true;
    var worst = Rows[39]; int priority = RareAlertDetector.Priority(worst);
    if (priority > 2 || (priority == 2 && distance < worst.Distance)) return true;
    Count++;
    return false;
  }
  void Add(AlertSighting row, bool freshlyTriggeredWatch) {
    if (pending != null && row.Id == pending.Id && row.Kind == pending.Kind) PendingObserved = row;
    if (!detector.NewSighting(row, Settings, At, freshlyTriggeredWatch)) return;
    Count++;
    int priority = RareAlertDetector.Priority(row);
    int i = Rows.Count;
    // Walks back past rows that sort after the new one; equal priority and distance stop the walk,
    // so the newcomer lands after existing equals.
    while (i > 0) { var old = Rows[i - 1]; int oldPriority = RareAlertDetector.Priority(old); if (oldPriority < priority || (oldPriority == priority && old.Distance <= row.Distance)) break; i--; }
    // Index 40 means the list is full and the row sorts last; it is counted but not kept.
    if (i == 40) return;
    // A full list drops its last row to make room: with 40 ordinary rows, a raid goes to index 0
    // and the farthest ordinary row is removed.
    if (Rows.Count == 40) Rows.RemoveAt(39);
    Rows.Insert(i, row);
  }
}
/// <summary>
/// Copy is a shallow MemberwiseClone; every field is a string or a value type, so changing the copy
/// leaves the original unchanged.
/// </summary>
public sealed class ResourceMark { public string id, prefab; public float x, y, z; public bool depleted, hasY, mined; public ResourceMark Copy() { return (ResourceMark)MemberwiseClone(); } }
}
