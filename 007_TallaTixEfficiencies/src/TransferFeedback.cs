/*
 * Shows a short spark arc toward the receiving chest after a successful storage transfer, when the
 * config allows it. Configure must be called first because Show reads the config entry. A single
 * lazily created particle system is reused for every trail. Trails are throttled to one every 0.18
 * s, skipped beyond 80 m, and turned off for the session after any exception until Clear resets
 * them.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

#nullable disable

namespace TallaTix.Efficiencies
{
  internal static class TransferFeedback
  {
    private static ConfigEntry<bool> particles;
    private static ParticleSystem sparks;
    private static Material material;
    /// <summary>
    /// Set by the first exception; it stops all feedback until Clear.
    /// </summary>
    private static bool failed;
    /// <summary>
    /// Unscaled time, so pausing or slowing the game does not stall the throttle.
    /// </summary>
    private static float nextParticles;
    private static Action<string> warn;

    internal static void Configure(ConfigFile config, Action<string> warning)
    {
      particles = config.Bind("Storage", "Transfer particles", true, "Show a short trail toward the receiving chest after storage succeeds.");
      warn = warning;
    }

    internal static void Show(Vector3 source, Vector3 destination)
    {
      if (failed || !Player.m_localPlayer || (Player.m_localPlayer.transform.position - destination).sqrMagnitude > 80f * 80f) return;
      try
      {
        float now = Time.unscaledTime;
        if (particles.Value && now >= nextParticles)
        {
          nextParticles = now + .18f;
          // Both ends are raised 0.8 m, so the arc runs above chest level.
          Trail(source + Vector3.up * .8f, destination + Vector3.up * .8f);
        }
      }
      catch (Exception problem)
      {
        failed = true;
        warn?.Invoke("Storage feedback unavailable this session: " + problem.Message);
      }
    }

    private static void Trail(Vector3 start, Vector3 end)
    {
      if (!sparks)
      {
        var child = new GameObject("Hearthwright transfer particles");
        sparks = child.AddComponent<ParticleSystem>();
        // Emission is disabled and world space is used, so only the manual Emit calls produce
        // sparks, and they stay put when the object moves.
        sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = sparks.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 64;
        var emission = sparks.emission;
        emission.enabled = false;
        // Without the sprite shader, the renderer keeps its default material.
        var shader = Shader.Find("Sprites/Default");
        if (shader)
        {
          if (!material) material = new Material(shader);
          sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }
        sparks.Play();
      }
      sparks.transform.position = end;
      for (int step = 0; step < 8; step++)
      {
        float along = step / 8f;
        // Eight sparks along an arc that rises up to 0.4 m at the middle.
        var point = Vector3.Lerp(start, end, along) + Vector3.up * (.4f * Mathf.Sin(along * Mathf.PI));
        // Velocity is the distance left divided by lifetime, so each spark reaches the end just as
        // it dies: step 0 lives 0.48 s, step 4 lives 0.38 s.
        float lifetime = .48f - .2f * along;
        var spark = new ParticleSystem.EmitParams
        {
          position = point,
          velocity = (end - point) / lifetime,
          startLifetime = lifetime,
          startSize = .13f - .055f * along,
          startColor = new Color32(255, 201, 98, 225)
        };
        sparks.Emit(spark, 1);
      }
    }

    internal static void Clear()
    {
      // Destroys the shared objects and resets the throttle and failure flag, so the next Show
      // starts fresh.
      if (sparks) UnityEngine.Object.Destroy(sparks.gameObject);
      if (material) UnityEngine.Object.Destroy(material);
      failed = false;
      nextParticles = 0;
    }
  }
}
