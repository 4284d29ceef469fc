// The start: the host's part around the plug-in. The loader adds it, a player hosts a world, stands
// on a vehicle, logs out, and logs back in at the world's spawn point, far from his body.
using System;
using System.Collections.Generic;
using SleepingBodies;
using UnityEngine;
using ValheimVehicles.Controllers;
using Object = UnityEngine.Object;

const long playerId = 4242;
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<SleepingBodiesPlugin>();

World.Load(playerId, "Astrid");
var raft = new GameObject("Raft");
raft.transform.position = new Vector3(300f, 0f, 200f);
var deck = raft.AddComponent<SphereCollider>();
deck.radius = 3f;
raft.AddComponent<VehiclePiecesController>();

var player = World.Spawn(raft.transform.position + new Vector3(1f, 3f, 0f));
player.m_lastGroundCollider = deck;
var look = player.GetComponent<ZNetView>().GetZDO();
look.Set(ZDOVars.s_rightItem, "AxeBronze".GetStableHashCode());
look.Set(ZDOVars.s_hairColor, new Vector3(0.8f, 0.5f, 0.2f));
Frames.Run(5f);
Game.instance.Shutdown();

World.Load(playerId, "Astrid");
player = World.Spawn(Vector3.zero);
Sleeper[] bodies;
while ((bodies = Object.FindObjectsByType<Sleeper>(FindObjectsSortMode.None)).Length == 0) Frames.Run(Frames.Step);
foreach (var body in bodies)
    Console.WriteLine("Hover: " + body.GetHoverText().Replace("\n", " | "));
Frames.Run(5f);
var left = new List<ZDO>();
int index = 0;
ZDOMan.instance.GetAllZDOsWithPrefabIterative(SleepingBodiesPlugin.PrefabName, left, ref index);
Console.WriteLine("Bodies left: " + left.Count + "; the player is at " + player.transform.position.ToString("F0") + ".");
