/*
 * Pure helpers for map travel: a click is shorter than the duration and moves at most 6 (36
 * squared); landing sits 0.5 above the higher of ground and water.
 */
using System;
namespace ValheimWayfinder;
static class MapTravelRules {
  internal static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
  internal static bool IsClick(float elapsed, float duration, float distanceSquared) => elapsed >= 0 && elapsed < duration && distanceSquared <= 36;
  internal static bool InWorld(float x, float z, float edge) => Finite(x) && Finite(z) && (double)x * x + (double)z * z < (double)edge * edge;
  internal static float LandingHeight(float ground, float water) => Math.Max(ground, water) + .5f;
}
