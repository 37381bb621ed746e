/*
 * Tests the pickup radius plugin. The configured radius decides which drops around the point Reach
 * are pulled toward the player and picked up. Drops move at 60 m/s, and the immediate pickup
 * distance scales with frame time. On a dedicated server nothing is bound or patched, and
 * destroying the plugin restores the game's own behavior. Wood counts picked-up drops.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Host;
using TallaTix.PickupRadius;
using UnityEngine;
using Xunit;

public class PickupTests : HostTest
{
    private static readonly Vector3 Reach = new Vector3(0f, 33f, 0f);

    private BaseUnityPlugin Load() => GameHost.Load(typeof(PickupPlugin).Assembly).Single();

    private ItemDrop Drop(float distance)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), Reach + Vector3.forward * distance, Quaternion.identity);
        return go.GetComponent<ItemDrop>();
    }

    private static float Distance(ItemDrop drop) => Vector3.Distance(drop.transform.position, Reach);
    private int Wood => Player.GetInventory().CountItems("$item_wood");

    [Fact]
    public void ItemsWithinTheConfiguredRadiusArePickedUpAndAChangedRadiusAppliesAtOnce()
    {
        var plugin = Load();
        // The default radius of 12 is written to the config, so a drop 10 m away is taken within 1
        // s.
        Assert.Contains("RadiusMeters = 12", File.ReadAllText(ConfigFile("tallatix.valheim.pickupradius")));
        ItemDrop near = Drop(10f);
        GameHost.Run(1f);
        Assert.False(near);
        Assert.Equal(1, Wood);

        // Binding the same section and key returns the existing entry, so setting it to 5 applies
        // at once and the 8 m drop stays.
        plugin.Config.Bind<float>("Pickup", "RadiusMeters", 12f).Value = 5f;
        ItemDrop far = Drop(8f);
        GameHost.Run(1f);
        Assert.Equal(8f, Distance(far), 3);

        // A game autopickup range of 9 m then picks up the 8 m drop despite the 5 m setting.
        Player.m_autoPickupRange = 9f;
        GameHost.Run(1f);
        Assert.False(far);
        Assert.Equal(2, Wood);
    }

    [Fact]
    public void ThePullRunsAtSixtyMetresASecondAndThePickupDistanceScalesWithTheFrame()
    {
        Load();
        ItemDrop pulled = Drop(10f), close = Drop(0.9f);
        Frame.Step(0.02f);
        Assert.False(close);
        // At 60 m/s, one 0.02 s frame pulls the 10 m drop in by 1.2 m to 8.8 m. The 0.9 m drop is
        // picked up within that frame.
        Assert.Equal(10f - 60f * 0.02f, Distance(pulled), 3);

        ItemDrop small = Drop(0.5f);
        // With a 0.004 s frame, a drop only 0.5 m away survives, so the pickup distance shrinks
        // with frame time.
        Frame.Step(0.004f);
        Assert.True(small);
    }

    [Fact]
    public void OnADedicatedServerThePluginBindsAndPatchesNothing()
    {
        // Batch mode marks the dedicated server, so the config gets no RadiusMeters entry,
        // AutoPickup has no patch owners, and the 8 m drop stays put.
        Application.isBatchMode = true;
        Load();
        Assert.False(File.Exists(ConfigFile("tallatix.valheim.pickupradius")) &&
                     File.ReadAllText(ConfigFile("tallatix.valheim.pickupradius")).Contains("RadiusMeters"));
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.AutoPickup)))?.Owners.ToArray() ?? new string[0]);
        ItemDrop drop = Drop(8f);
        GameHost.Run(1f);
        Assert.Equal(8f, Distance(drop), 3);
    }

    [Fact]
    public void DestroyingThePluginRestoresTheGamesRangeAndSpeed()
    {
        Object.Destroy(Load());
        ItemDrop outside = Drop(8f), inside = Drop(1.5f);
        Frame.Step(0.02f);
        Assert.Equal(8f, Distance(outside), 3);
        // Without the plugin, the 8 m drop is untouched and the 1.5 m drop moves at the game's 15
        // m/s: 1.5 − 15 × 0.02 = 1.2 m.
        Assert.Equal(1.5f - 15f * 0.02f, Distance(inside), 3);
    }
}
