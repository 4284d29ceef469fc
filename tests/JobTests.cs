/*
 * Runs the plug-in inside the stub host: each test logs players in with World.Load and World.Spawn
 * and out with Game.Shutdown, runs frames, then checks ZDOs, Sleeper components, player positions
 * and the console log. Bodies are counted by the owner id stored on their ZDOs, so a body counts
 * whether or not it is loaded in the scene. Timings rest on the fixed 0.1 s frame, so
 * Frames.Run(2.5f) is 25 frames.
 */
using System.Linq;
using HarmonyLib;
using SleepingBodies;
using UnityEngine;
using ValheimVehicles.Controllers;
using Xunit;
using Object = UnityEngine.Object;

public class LoadTests : HostTest
{
    [Fact]
    public void The_loader_start_binds_the_settings_patches_the_game_and_logs()
    {
        // Bound was read in the static constructor just after the plug-in was added, so these are
        // its bound defaults.
        Assert.Equal((true, true, true, "attach_bed"), Bound);
        Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("Sleeping Bodies 0.2.1 loaded.", LoadLog);
    }
}

public class PrefabTests : HostTest
{
    [Fact]
    public void Every_world_load_registers_a_body_prefab_stripped_of_the_player()
    {
        // With no prefabs given, the load registers only the Player prefab, so the body prefab
        // found here was added during the load.
        World.Load(1, "Astrid");
        var body = ZNetScene.instance.GetPrefab(SleepingBodiesPlugin.PrefabName);
        Assert.True(body.GetComponent<ZNetView>().m_persistent);
        Assert.True(body.GetComponent<VisEquipment>().m_isPlayer);
        Assert.NotNull(body.GetComponent<Sleeper>());
        // Counting inactive children too, exactly one collider is left, and it is a sphere.
        var sphere = Assert.IsType<SphereCollider>(Assert.Single(body.GetComponentsInChildren<Collider>(true)));
        Assert.Equal((0.55f, 0.35f), (sphere.radius, sphere.center.y));
        Assert.Empty(body.GetComponentsInChildren<Player>(true));
        Assert.Empty(body.GetComponentsInChildren<Rigidbody>(true));
        Assert.Empty(body.GetComponentsInChildren<AudioSource>(true));
        Assert.Equal(LayerMask.NameToLayer("piece_nonsolid"), body.layer);

        // The next load builds a new ZNetScene, and Assert.Same shows that the same body prefab is
        // registered there, not a rebuilt one.
        Frames.UnloadScene();
        World.Load(1, "Astrid");
        Assert.Same(body, ZNetScene.instance.GetPrefab(SleepingBodiesPlugin.PrefabName));
        Assert.Contains(body, ZNetScene.instance.m_prefabs);
    }

    [Fact]
    public void Without_a_usable_Player_prefab_it_warns_and_registers_nothing()
    {
        // Traverse reaches PrefabPatch's private static _prefab; nulling it forces a new build,
        // and the finally restores it for later tests.
        var built = Traverse.Create(typeof(PrefabPatch)).Field("_prefab");
        var kept = built.GetValue();
        try
        {
            built.SetValue(null);
            var rock = World.PlayerPrefab();
            // Renamed, it is no longer found by GetPrefab("Player"), which gives the first
            // warning.
            rock.name = "Rock";
            World.Load(1, "Astrid", rock);
            Assert.Contains("Player prefab not found", Log);

            Frames.UnloadScene();
            var bare = World.PlayerPrefab();
            // This one is found by name but lacks VisEquipment, giving the second warning and no
            // body prefab.
            Object.DestroyImmediate(bare.GetComponent<VisEquipment>());
            World.Load(1, "Astrid", bare);
            Assert.Contains("not built the way this mod expects", Log);
            Assert.Null(ZNetScene.instance.GetPrefab(SleepingBodiesPlugin.PrefabName));
        }
        finally { built.SetValue(kept); }
    }
}

public class LogoutTests : HostTest
{
    [Fact]
    public void Logout_leaves_one_body_with_its_owner_and_his_look()
    {
        LogIn(2, new Vector3(4f, 0f, 0f), "Bjorn");
        LogOut();
        LogIn(1, Vector3.zero);
        LogOut();
        var player = LogIn(1, new Vector3(2f, 0f, 0f));
        var look = player.GetComponent<ZNetView>().GetZDO();
        look.Set(ZDOVars.s_rightItem, 77);
        look.Set(ZDOVars.s_skinColor, new Vector3(0.5f, 0.4f, 0.3f));
        Frames.Run(1f);   // the older body is loaded beside him
        long before = System.DateTime.UtcNow.Ticks;
        LogOut();

        // Player 1 ends with one body, not two, and player 2's body from the first logout stays.
        var body = Assert.Single(Bodies(1));
        Assert.Single(Bodies(2));
        Near(new Vector3(2f, 0f, 0f), body.GetPosition());
        Assert.Equal("Astrid", body.GetString(SleepingBodiesPlugin.ZdoPlayerName, ""));
        Assert.InRange(body.GetLong(SleepingBodiesPlugin.ZdoCreated, 0L), before, System.DateTime.UtcNow.Ticks);
        Assert.Equal(77, body.GetInt(ZDOVars.s_rightItem, 0));
        Near(new Vector3(0.5f, 0.4f, 0.3f), body.GetVec3(ZDOVars.s_skinColor, Vector3.zero));
        // Hair colour was never set on the player, and GetVec3's default here is zero, so (1,1,1)
        // was written onto the body.
        Near(Vector3.one, body.GetVec3(ZDOVars.s_hairColor, Vector3.zero));
    }

    [Fact]
    public void No_body_is_left_when_disabled_or_dead()
    {
        SleepingBodiesPlugin.Enabled.Value = false;
        LogIn(1, Vector3.zero);
        LogOut();
        SleepingBodiesPlugin.Enabled.Value = true;
        LogIn(1, Vector3.zero).m_dead = true;
        LogOut();
        Assert.Empty(Bodies(1));
    }
}

public class SleeperTests : HostTest
{
    [Fact]
    public void A_body_lies_in_the_pose_and_shows_whose_it_is()
    {
        LogIn(1, Vector3.zero);
        LogOut();
        LogIn(2, new Vector3(3f, 0f, 0f), "");
        LogOut();
        // Both bodies lie within 128 m of (9,0,0), so ZNetScene.Update loads them in the first
        // frame and the next frames start them.
        LogIn(3, new Vector3(9f, 0f, 0f));
        Frames.Run(0.3f);

        var named = Sleepers.Single(s => s.OwnerPlayerId() == 1);
        var nameless = Sleepers.Single(s => s.OwnerPlayerId() == 2);
        Assert.True(named.GetComponentInChildren<Animator>().GetBool("attach_bed"));
        Assert.Equal(("Astrid\n<color=#a0a0a0>Sleeping</color>", "Astrid"), (named.GetHoverText(), named.GetHoverName()));
        Assert.Equal(("Someone\n<color=#a0a0a0>Sleeping</color>", "Sleeper"), (nameless.GetHoverText(), nameless.GetHoverName()));
    }

    [Fact]
    public void The_owner_back_beside_his_body_is_put_on_it_and_it_goes_3_s_after_it_appears()
    {
        LogIn(2, new Vector3(4f, 0f, 0f));
        LogOut();
        LogIn(1, Vector3.zero);
        LogOut();
        var player = LogIn(1, new Vector3(3f, 0f, 0f));
        // The body is loaded in the first frame, so 30 frames leave it short of its 3 s and the
        // next 5 pass that mark.
        Frames.Run(3f);
        Assert.Single(Bodies(1));
        Frames.Run(0.5f);

        Assert.Empty(Bodies(1));
        Assert.Single(Bodies(2));
        Assert.DoesNotContain("going to it", Log);   // within 12 m, no teleport
        Near(new Vector3(0f, 0.15f, 0f), player.transform.position);
    }
}

public class VehicleTests : HostTest
{
    // Kept across scenes: the world goes on sailing it while its player is away.
    static VehiclePiecesController Raft()
    {
        var raft = new GameObject("Raft");
        raft.transform.position = new Vector3(50f, 0f, 0f);
        Object.DontDestroyOnLoad(raft);
        raft.AddComponent<SphereCollider>().radius = 3f;
        return raft.AddComponent<VehiclePiecesController>();
    }

    [Theory]
    [InlineData("parents")]
    [InlineData("ground")]
    [InlineData("ray")]
    public void A_body_left_on_a_vehicle_travels_with_it_until_its_owner_is_back(string foundBy)
    {
        // Cast straight down, a ray from (51,3,0) enters the raft's radius 3 sphere at (50,0,0)
        // after 0.17 m (along 3, off 1, half 2.83); from y 10 it needs 7.17 m.
        var raft = Raft();
        // Above the ray's reach, but for the case that looks by the ray.
        var player = LogIn(1, new Vector3(51f, foundBy == "ray" ? 3f : 10f, 0f));
        if (foundBy == "parents") player.transform.parent = raft.transform;
        if (foundBy == "ground") player.m_lastGroundCollider = raft.GetComponent<SphereCollider>();
        LogOut();

        var body = Assert.Single(raft.m_pieces);
        var left = body.transform.position;
        raft.transform.position += new Vector3(0f, 0f, 100f);
        // In these two frames the body follows the raft as its child, and the controller's Update
        // copies that position into the body's ZDO.
        Frames.Run(0.2f);
        Near(left + new Vector3(0f, 0f, 100f), body.GetZDO().GetPosition());

        // Logging in at the raft's new centre puts the owner beside his body; 4 s passes the 3 s
        // after which it goes.
        LogIn(1, raft.transform.position);
        Frames.Run(4f);
        Assert.Empty(raft.m_pieces);
        Assert.Empty(Bodies(1));
    }

    [Fact]
    public void With_riding_off_the_body_stays_where_it_was_left()
    {
        SleepingBodiesPlugin.RideVehicles.Value = false;
        var raft = Raft();
        LogIn(1, new Vector3(51f, 3f, 0f)).transform.parent = raft.transform;
        LogOut();
        raft.transform.position += new Vector3(0f, 0f, 100f);
        Frames.Run(0.2f);

        Assert.Empty(raft.m_pieces);
        // Not taken as a piece, the body keeps its logout position though the raft moved 100 m.
        Near(new Vector3(51f, 3f, 0f), Assert.Single(Bodies(1)).GetPosition());
    }
}

public class ReturnTests : HostTest
{
    [Fact]
    public void Logged_in_far_away_the_player_is_taken_to_his_body_2_s_after_spawning()
    {
        LogIn(1, new Vector3(500f, 0f, 0f));
        Frames.Run(2.5f);
        LogOut();
        var player = LogIn(1, Vector3.zero);
        // The answer moves him between 1.8 s and 2.2 s after spawning, to 1 m above the body 500 m
        // away, which lies beyond ActiveArea until then.
        Frames.Run(1.8f);
        Near(Vector3.zero, player.transform.position);
        Frames.Run(0.4f);
        Near(new Vector3(500f, 1f, 0f), player.transform.position);
        // Now within ActiveArea, the body loads, and by the end of these 4 s he is on it, 0.15 up,
        // and it is gone.
        Frames.Run(4f);

        Near(new Vector3(500f, 0.15f, 0f), player.transform.position);
        Assert.Empty(Bodies(1));
        Assert.False(Return.Pending);
    }

    [Fact]
    public void The_server_answers_with_the_newest_body_of_that_player_only()
    {
        SleepingBodiesPlugin.ReturnToBody.Value = false;
        LogIn(1, new Vector3(500f, 0f, 0f));
        LogOut();
        LogIn(1, new Vector3(0f, 0f, 500f));   // the older body is out of reach and stays
        LogOut();
        LogIn(2, new Vector3(-500f, 0f, 0f));
        LogOut();
        SleepingBodiesPlugin.ReturnToBody.Value = true;
        var player = LogIn(1, Vector3.zero);
        Frames.Run(2.5f);

        // Both of player 1's bodies remain: the newer one loaded only when he arrived about 2 s
        // in, too recently to go.
        Assert.Equal(2, Bodies(1).Count);
        Near(new Vector3(0f, 1f, 500f), player.transform.position);
    }

    [Fact]
    public void With_no_body_the_answer_is_none_and_the_player_stays()
    {
        var player = LogIn(1, new Vector3(7f, 0f, 7f));
        Frames.Run(2.5f);

        Assert.Contains("Body lookup for player 1: none", Log);
        Near(new Vector3(7f, 0f, 7f), player.transform.position);
    }

    [Fact]
    public void With_return_off_no_lookup_is_sent_yet_the_body_goes()
    {
        SleepingBodiesPlugin.ReturnToBody.Value = false;
        LogIn(1, Vector3.zero);
        LogOut();
        var player = LogIn(1, new Vector3(5f, 0f, 0f));
        Frames.Run(4f);

        // With return off, he is not put on the body 5 m away, yet it still goes within the 4 s.
        Assert.DoesNotContain("Body lookup", Log);
        Assert.Empty(Bodies(1));
        Near(new Vector3(5f, 0f, 0f), player.transform.position);
    }

    [Fact]
    public void A_pending_return_expires_120_s_after_the_answer()
    {
        LogIn(1, new Vector3(500f, 0f, 0f));
        Frames.Run(2.5f);
        LogOut();
        LogIn(1, Vector3.zero);
        Frames.Run(2.5f);
        ZNetScene.instance.Destroy(Assert.Single(Sleepers).gameObject);   // taken before it was reached
        // The answer came about 2 s after spawning, so at 117.5 s it is some 115.5 s old and still
        // pending; 5 s more passes 120.
        Frames.Run(115f);
        Assert.True(Return.Pending);
        Frames.Run(5f);
        Assert.False(Return.Pending);
    }
}
