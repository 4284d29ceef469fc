using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SleepingBodies;
using UnityEngine;
using ValheimVehicles.Controllers;
using Xunit;
using Object = UnityEngine.Object;

// The game's state is static, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is started once for the whole run, as the loader starts it; each test begins with
// no scene, an empty world and the settings as the plug-in bound them.
public abstract class HostTest
{
    static readonly StringWriter Output = new StringWriter();
    protected static readonly string LoadLog;
    protected static readonly (bool enabled, bool ride, bool returnToBody, string pose) Bound;

    static HostTest()
    {
        Console.SetOut(Output);
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<SleepingBodiesPlugin>();
        LoadLog = Output.ToString();
        Bound = (SleepingBodiesPlugin.Enabled.Value, SleepingBodiesPlugin.RideVehicles.Value,
            SleepingBodiesPlugin.ReturnToBody.Value, SleepingBodiesPlugin.Pose.Value);
    }

    protected HostTest()
    {
        Frames.UnloadScene();
        foreach (var raft in Object.FindObjectsByType<VehiclePiecesController>(FindObjectsSortMode.None))
            Object.Destroy(raft.gameObject);
        Frames.Run(3f);   // a routine that the test before left waiting ends here
        ZDOMan.instance = null;
        SleepingBodiesPlugin.Enabled.Value = Bound.enabled;
        SleepingBodiesPlugin.RideVehicles.Value = Bound.ride;
        SleepingBodiesPlugin.ReturnToBody.Value = Bound.returnToBody;
        Output.GetStringBuilder().Clear();
    }

    protected static string Log => Output.ToString();

    protected static Player LogIn(long playerId, Vector3 at, string name = "Astrid")
    {
        World.Load(playerId, name);
        return World.Spawn(at);
    }

    protected static void LogOut() => Game.instance.Shutdown();

    protected static List<ZDO> Bodies(long playerId) =>
        ZDOMan.instance.m_objects.Where(z => z.GetLong(SleepingBodiesPlugin.ZdoPlayerId, 0L) == playerId).ToList();

    protected static Sleeper[] Sleepers => Object.FindObjectsByType<Sleeper>(FindObjectsSortMode.None);

    protected static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", was " + actual);
}
