/*
 * Plans a surface recovery spot and judges when a running teleport looks stalled. Find rejects
 * interiors, an unusable collision shape or unloaded terrain. It then probes the start point and
 * rings around it for upward-facing surfaces and returns the lowest clear one above the character.
 * TeleportWatch keeps its state between calls, so one instance should be polled repeatedly for the
 * same teleport.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace ValheimUnstuck {
 public static class RecoveryPlanner {
  static bool Finite(float f){ return !float.IsNaN(f)&&!float.IsInfinity(f); }
  public static RecoveryResult Find(RecoveryRequest r, IRecoveryWorld world){ var none=new RecoveryResult{Message="No clear upward landing found nearby. Move slightly and try again."};
   if(r.Interior){none.Message="Surface recovery is disabled inside dungeons and interiors.";return none;}
   if(!Finite(r.Position.X)||!Finite(r.Position.Y)||!Finite(r.Position.Z)||!Finite(r.Height)||!Finite(r.Radius)||!Finite(r.BottomOffset)||!Finite(r.WaterLevel)||r.Height<.5f||r.Radius<.1f||r.Height<r.Radius*2){none.Message="The character collision shape is unavailable; no position was changed.";return none;}
   // Out-of-range settings are clamped rather than rejected, for example MaxLift 10000 becomes
   // 4096 and SearchRadius 9 becomes 6; a NaN or infinite value falls back to 2048 or 3.
   float maxLift=Finite(r.MaxLift)?Math.Max(5,Math.Min(4096,r.MaxLift)):2048; float radius=Finite(r.SearchRadius)?Math.Max(0,Math.Min(6,r.SearchRadius)):3; float feet=r.Position.Y+r.BottomOffset; float here;
   if(!world.Terrain(r.Position.X,r.Position.Z,out here)||!Finite(here)){none.MissingTerrain=true;none.Message="Waiting for the real terrain to load. Try again in a moment.";return none;}
   // The center is always probed first, then rings every 0.75 out to the radius with 8 points
   // each. A radius of 3 gives 1+4*8 = 33 probes, a radius of 1 gives 9, and a radius of 0 gives
   // only the center.
   var offsets=new List<Spot>{new Spot(0,0,0)}; for(float rr=Math.Min(.75f,radius); rr<=radius+.001f && rr>0; rr+=.75f)for(int i=0;i<8;i++){double a=i*Math.PI/4;offsets.Add(new Spot((float)Math.Cos(a)*rr,0,(float)Math.Sin(a)*rr));}
   // The cast starts 64 above the highest of terrain, feet and water. Only fairly flat surfaces
   // (up-normal at least 0.65) that are no more than 0.25 below the terrain are kept.
   foreach(var o in offsets){ float ground; float x=r.Position.X+o.X,z=r.Position.Z+o.Z; if(!world.Terrain(x,z,out ground)||!Finite(ground))continue; float castY=Math.Max(Math.Max(ground,feet),r.WaterLevel)+64; var list=world.Surfaces(x,z,castY,ground-2).Where(s=>Finite(s.Y)&&Finite(s.UpNormal)&&s.UpNormal>=.65f&&s.Y>=ground-.25f).ToList();
    if(o.X==0&&o.Z==0&&feet>=ground-.2f&&list.Any(s=>Math.Abs(s.Y-feet)<=.5f)&&world.Clear(r.Position,r))return new RecoveryResult{AlreadyClear=true,Position=r.Position,Message="You are already on a clear surface. No move needed."};
    // This water surface is added after the filter, so it is never subject to the normal or
    // terrain-height checks.
    if(ground<r.WaterLevel-1)list.Add(new Surface(r.WaterLevel+.8f,1,"water"));
    // The pivot places the collider bottom 0.18 above the surface. It must lie at least 0.05 above
    // the current position and within maxLift of it, so recovery only moves up, and the lowest
    // clear candidate wins.
    foreach(var s in list.OrderBy(s=>s.Y)){ if(ground<r.WaterLevel-1&&s.Y<r.WaterLevel)continue; float pivot=s.Y-r.BottomOffset+.18f; if(pivot<r.Position.Y+.05f||pivot-r.Position.Y>maxLift)continue; var p=new Spot(x,pivot,z); if(world.Clear(p,r))return new RecoveryResult{Success=true,Position=p,Kind=s.Kind,Message=s.Kind=="water"?"Recovering above the water surface.":"Recovering to a clear surface."};}
   }
   return none; }
 }
 /// <summary>
 /// Holds the last target, the last timer and the time when the current stable watch began.
 /// </summary>
 public sealed class TeleportWatch { Spot lastTarget; float lastTimer, since; bool watching;
  static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
  public bool CanRepair(bool active, float timer, Spot target, Spot current, float now) {
   if (!active || !Finite(timer) || timer < 0 || !Finite(now) ||
       !Finite(target.X) || !Finite(target.Y) || !Finite(target.Z) ||
       !Finite(current.X) || !Finite(current.Y) || !Finite(current.Z)) {
    watching = false;
    return false;
   }
   float x = target.X - current.X;
   float z = target.Z - current.Z;
   // The target and current positions must be within 4 horizontal units, since 16 is compared
   // against the squared distance.
   if (x * x + z * z > 16) {
    watching = false;
    return false;
   }
   // Watching restarts when the clock goes backward, the timer drops by more than 0.1, or the
   // target shifts by more than 0.05 on any axis.
   if (!watching || now < since || timer < lastTimer - .1f || Math.Abs(target.X - lastTarget.X) > .05f ||
       Math.Abs(target.Y - lastTarget.Y) > .05f || Math.Abs(target.Z - lastTarget.Z) > .05f) {
    since = now;
    watching = true;
   }
   lastTarget = target;
   lastTimer = timer;
   // For example, with watching since 10 and now at 10.6, a timer of 16.2 returns true; with a
   // timer of 3 it stays false until now reaches 26.
   return now - since >= .5f && (timer >= 16f || now - since >= 16f);
  }
 }
}
