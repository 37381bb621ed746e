// Cartography (revealing new land trains it; discoveries shared and received) and
// Sailing (time aboard trains it; the captain's rank boosts the ship).
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks Cartography and Sailing training and the captain's ship bonuses. Cartography is reached
/// through a SkillType cast from a number, while Sailing goes through Level and Record by its
/// string key. Moving the player onto unexplored coordinates and running time drives the map
/// reveal. Aboard places the player on a Karve and sets them as the helm's user.
/// </summary>
public class TravelTests : HearthwrightTest
{
    private const Skills.SkillType Cartography = (Skills.SkillType)1337;

    [Fact]
    public void RevealingNewLandTrainsCartographyAndStayingPutDoesNot()
    {
        Load();
        Skills.Skill record = Player.GetSkills().GetSkill(Cartography);
        record.m_level = 50;
        // Moving to (500, 32, 500) exposes new land within 3 s.
        Player.transform.position = new Vector3(500f, 32f, 500f);
        GameHost.Run(3f);
        float xp = record.m_accumulator;
        Assert.True(xp > 0f);
        // Another 5 s in place adds no XP.
        GameHost.Run(5f);
        Assert.Equal(xp, record.m_accumulator);
    }

    [Fact]
    public void DiscoveriesAreSharedWithTheOtherPlayersOfTheWorld()
    {
        Load();
        // Starts the host on this test's folder and works with the player it returns.
        Player me = GameHost.Start(Folder);
        me.GetSkills().GetSkill(Cartography).m_level = 99;
        // Adds a second peer, numbered 2, so there is another player in the world.
        ZNet.instance.AddPeer(2, "Friend");
        var visited = new System.Collections.Generic.List<Vector3>();
        for (int i = 1; i <= 20; i++)
        {
            // Twenty stops 300 m apart along x at z = -2000, each held for 10.5 s.
            me.transform.position = new Vector3(300f * i, 32f, -2000f);
            visited.Add(me.transform.position);
            GameHost.Run(10.5f);
        }
        // At least one visited spot must be marked as explored by others.
        Assert.Contains(visited, p => Minimap.instance.IsExplored(p, byOthers: true));
    }

    private const string Sailing = "branchofyore.sailingprogression.sailing";

    /// <summary>A Karve with the player aboard at its helm.</summary>
    private Ship Aboard()
    {
        Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0f, 30f, 50f), Quaternion.identity).GetComponent<Ship>();
        // The player stands 1 m above the ship spawned at (0, 30, 50).
        Player.transform.position = ship.transform.position + Vector3.up;
        ship.m_shipControlls.m_user = Player.GetPlayerID();
        return ship;
    }

    [Fact]
    public void TimeAboardTrainsSailingAndTheCaptainsRankBoostsTheShip()
    {
        Load();
        Level(Sailing, 50);
        Ship ship = Aboard();
        GameHost.Run(11.5f);
        Assert.True(Record(Sailing).m_accumulator > 0f);
        // At level 50 the multiplier is 1.15 + 1.85 × 49/99 ≈ 2.066, running from 1.15 at level 1
        // to 3.0 at 100.
        float speed = 1.15f + 1.85f * 49f / 99f;
        // Sail factor 0.05 and backward force 1 scale by it; the rudder gets 1.5 times 0.5.
        Assert.Equal(0.05f * speed, ship.m_sailForceFactor, 4);
        Assert.Equal(1f * speed, ship.m_backwardForce, 4);
        Assert.Equal(0.5f * 1.5f, ship.m_rudderSpeed, 4);
        // At this rank the hull has 140 health and the hold 3 rows.
        Assert.Equal(140f, ship.GetComponent<WearNTear>().m_health, 3);
        Assert.Equal(3, ship.GetComponent<Container>().GetInventory().GetHeight());
    }

    [Fact]
    public void AMasterCaptainSailsWithATailwindIntoAHeadwind()
    {
        Load();
        Level(Sailing, 100);
        // Wind blows toward -z, so forward motion along +z means sailing into it.
        EnvMan.instance.m_windDir = Vector3.back;
        Ship ship = Aboard();
        GameHost.Run(2f);
        Assert.True(ship.GetComponent<Rigidbody>().linearVelocity.z > 0f);
        // A master captain's hold has 5 rows.
        Assert.Equal(5, ship.GetComponent<Container>().GetInventory().GetHeight());
    }
}
