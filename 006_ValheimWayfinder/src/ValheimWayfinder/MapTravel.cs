/*
 * Lets a shift-click on the large map teleport the local player to the clicked point. The
 * button-down postfix records which map was pressed and where. The button-up prefix checks for a
 * quick, nearly still click on that same map, converts the screen point to world coordinates, sets
 * a landing height and requests a teleport. The player and target are kept in static fields so the
 * teleport-update prefix can later swap in the solid ground height.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ValheimWayfinder;
static class MapTravel {
  internal static ConfigEntry<bool> Enabled;
  internal static Action<string> Log;
  static Minimap pressedMap;
  static Vector2 down;
  static Player traveller;
  static Vector3 requested;
  static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
  /// <summary>
  /// Bound by reflection to the map's screen-to-world conversion, with the map passed as the first
  /// argument.
  /// </summary>
  static readonly Func<Minimap, Vector3, Vector3> unproject = AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));
  internal static void Reset() { pressedMap = null; traveller = null; Log = null; }
  [HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
  internal static class Down {
    static void Postfix(Minimap __instance) {
      pressedMap = Enabled.Value && Shift && __instance.m_mode == Minimap.MapMode.Large ? __instance : null;
      if (pressedMap) down = ZInput.pointerPosition;
    }
  }
  [HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
  internal static class Up {
    static bool Prefix(Minimap __instance, ref float ___m_leftDownTime, ref float ___m_leftClickTime, ref bool ___m_dragView) {
      var pressed = pressedMap == __instance;
      pressedMap = null;
      var point = ZInput.pointerPosition;
      // Returning true hands the release to the game's own handler whenever this is not a quick,
      // nearly still shift-click that began on this same large map. For example, releasing 0.1 s
      // after the press with a 5-unit move gives 25 <= 36, so it counts if the click duration is
      // longer.
      if (!pressed || !Enabled.Value || !Shift || __instance.m_mode != Minimap.MapMode.Large || !MapTravelRules.IsClick(Time.time - ___m_leftDownTime, __instance.m_clickDuration, (point - down).sqrMagnitude)) return true;
      // From here on the click is consumed: drag and click timers are cleared, and every path
      // returns false.
      ___m_dragView = false;
      ___m_leftDownTime = ___m_leftClickTime = 0;
      var map = __instance.m_mapImageLarge.rectTransform;
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(map, point, null, out var local) || !map.rect.Contains(local)) return false;
      var player = Player.m_localPlayer;
      if (!player || player.IsDead() || player.IsTeleporting()) return false;
      if (player.IsAttached()) {
        player.Message(MessageHud.MessageType.Center, "Stand up or dismount before map travel.");
        return false;
      }
      var world = unproject(__instance, point);
      // 10500 is the radius used as the world edge; points on or beyond it are refused.
      if (!MapTravelRules.InWorld(world.x, world.z, 10500)) {
        player.Message(MessageHud.MessageType.Center, "Choose a point inside the world edge.");
        return false;
      }
      if (WorldGenerator.instance == null || !ZoneSystem.instance || !ZNetScene.instance) return false;
      var ground = WorldGenerator.instance.GetHeight(world.x, world.z);
      world.y = MapTravelRules.LandingHeight(ground, ZoneSystem.instance.m_waterLevel);
      if (!MapTravelRules.Finite(world.y)) return false;
      if (player.TeleportTo(world, player.transform.rotation, true)) {
        requested = world;
        traveller = player;
        __instance.SetMapMode(Minimap.MapMode.Small);
        Log?.Invoke("Map teleport requested to " + world);
      } else player.Message(MessageHud.MessageType.Center, "Map travel is on cooldown. Try again in a moment.");
      return false;
    }
  }
  [HarmonyPatch(typeof(Player), "UpdateTeleport")]
  internal static class Landing {
    static void Prefix(Player __instance, bool ___m_teleporting, ref Vector3 ___m_teleportTargetPos, float ___m_teleportTimer) {
      // The cast to object compares references, bypassing Unity's overloaded equality.
      if ((object)traveller != __instance) return;
      // Tracking stops if the teleport ended, was retargeted or the player died.
      if (!___m_teleporting || ___m_teleportTargetPos != requested || __instance.IsDead()) { traveller = null; return; }
      // Until the timer reaches 2 and the area is ready, it returns and retries on later updates.
      if (___m_teleportTimer < 2 || !ZNetScene.instance.IsAreaReady(requested)) return;
      if (!ZoneSystem.instance.GetSolidHeight(requested, out var ground)) return;
      var landing = MapTravelRules.LandingHeight(ground, ZoneSystem.instance.m_waterLevel);
      if (MapTravelRules.Finite(landing)) ___m_teleportTargetPos.y = landing;
      traveller = null;
      Log?.Invoke("Map teleport landing resolved at " + ___m_teleportTargetPos);
    }
  }
}
