/*
 * Leaves a networked sleeping body where the local player logs out and removes it once that player
 * is back. When the network scene wakes, a copy of the Player prefab with the player's scripts
 * stripped off is built once and registered under its name. Game shutdown destroys this player's
 * older bodies, spawns a new one and copies id, name, time, worn items and colours into its ZDO,
 * attaching it to a vehicle found by reflection when possible. On the first spawn, the client asks
 * the server by routed RPC for its newest body and teleports there. Each body checks every second
 * whether its owner has spawned, snaps a returning player onto it and deletes itself. The static
 * LoggingOut flag and the Return state tie these steps together and are reset on every scene wake.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SleepingBodies
{
    /// <summary>
    /// Plugin entry point. Awake binds the config and patches the game, and the static fields give
    /// the static patch classes the log, the settings and an instance for coroutines.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class SleepingBodiesPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.obdenia.sleepingbodies";
        public const string NAME = "Sleeping Bodies";
        public const string VERSION = "0.2.1";

        /// <summary>
        /// Body prefab name, used for lookup by name and, through its stable hash, as the key in
        /// the scene's prefab dictionary.
        /// </summary>
        public const string PrefabName = "obdenia_sleeping_body";
        /// <summary>
        /// ZDO keys written on the body by LeaveBody. The server matches bodies on the id key and
        /// picks the newest by the time key, which holds UTC ticks.
        /// </summary>
        public const string ZdoPlayerId = "obdenia_sleeper_pid";
        public const string ZdoPlayerName = "obdenia_sleeper_name";
        public const string ZdoCreated = "obdenia_sleeper_time";
        /// <summary>
        /// Routed RPC names registered on every peer in Game.Start; a client gets an answer only if
        /// the server registers them too.
        /// </summary>
        public const string RpcFind = "obdenia_sleeper_find";
        public const string RpcFound = "obdenia_sleeper_found";

        public static ManualLogSource Log;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> RideVehicles;
        public static ConfigEntry<bool> ReturnToBody;
        /// <summary>
        /// Lets the static Return code start coroutines on the plugin's MonoBehaviour.
        /// </summary>
        public static SleepingBodiesPlugin Instance;

        // Set while the body is being left on the way out, so that the
        // body-removal check does not run in the meantime.
        public static bool LoggingOut;

        /// <summary>
        /// Runs every frame only to let a stale return-to-body wait run out.
        /// </summary>
        void Update()
        {
            Return.Expire();
        }

        /// <summary>
        /// Read every second by Sleeper.ApplyPose; an empty value sets no pose flag, only the
        /// ground and speed parameters.
        /// </summary>
        public static ConfigEntry<string> Pose;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Config entries are bound before PatchAll, so no patched method can run while they
            // are still null.
            Enabled = Config.Bind("General", "Enabled", true,
                "Leave a sleeping body where you log out, and remove it when you log back in.");
            RideVehicles = Config.Bind("General", "RideValheimRaftVehicles", true,
                "If you log out on a ValheimRAFT vehicle, the body is attached to it and travels with it.");
            ReturnToBody = Config.Bind("General", "ReturnToBodyOnLogin", true,
                "When you log in and your body is somewhere else (for example on a ship that was sailed away), "
                + "you are moved to it. Needs the mod on the server.");
            Pose = Config.Bind("General", "PoseAnimation", "attach_bed",
                "Animator flag used for the pose. attach_bed is the game's lying-in-bed pose.");
            // Applies every HarmonyPatch class in this assembly, including the two nested in
            // Return.
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo(NAME + " " + VERSION + " loaded.");
        }
    }

    // The sleeping body: a copy of the Player prefab with the player's
    // scripts removed.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class PrefabPatch
    {
        /// <summary>
        /// Accessor for the scene's private name-hash to prefab dictionary, into which the body
        /// prefab is written so lookups by its name find it.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNetScene, System.Collections.Generic.Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, System.Collections.Generic.Dictionary<int, GameObject>>("m_namedPrefabs");

        /// <summary>
        /// The holder stays inactive and survives scene loads, so the body prefab is built once per
        /// process and reused by every later scene.
        /// </summary>
        static GameObject _holder;
        static GameObject _prefab;

        /// <summary>
        /// Runs after every ZNetScene.Awake, which starts a world session. It clears the logout
        /// flag and return state, builds the prefab on first use, and registers it again in this
        /// scene's dictionary and list, with Contains keeping the list free of duplicates. If
        /// anything throws, the prefab stays unregistered and LeaveBody then finds no prefab and
        /// does nothing.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ZNetScene __instance)
        {
            // LeaveBody sets this flag and nothing else clears it; without this reset, after one
            // logout no later session would leave or remove a body.
            SleepingBodiesPlugin.LoggingOut = false;
            Return.Reset();
            try
            {
                if (_prefab == null) _prefab = Build(__instance);
                if (_prefab == null) return;
                NamedPrefabs(__instance)[SleepingBodiesPlugin.PrefabName.GetStableHashCode()] = _prefab;
                if (!__instance.m_prefabs.Contains(_prefab)) __instance.m_prefabs.Add(_prefab);
            }
            catch (Exception e)
            {
                SleepingBodiesPlugin.Log.LogWarning("Could not set up the sleeping body, the mod will do nothing: " + e);
            }
        }

        /// <summary>
        /// Returns null if the Player prefab is missing or lacks a ZNetView or VisEquipment, and in
        /// the second case destroys the holder so the next scene can try again.
        /// </summary>
        private static GameObject Build(ZNetScene scene)
        {
            var source = scene.GetPrefab("Player");
            if (source == null)
            {
                SleepingBodiesPlugin.Log.LogWarning("Player prefab not found; no sleeping bodies.");
                return null;
            }

            // Inactive holder, clone is instantiated under it, so Awake does not
            // run while we are stripping the player's scripts off the copy.
            _holder = new GameObject("ObdeniaSleepingBodyHolder");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            var body = UnityEngine.Object.Instantiate(source, _holder.transform);
            body.name = SleepingBodiesPlugin.PrefabName;

            int removed = 0;
            foreach (MonoBehaviour m in body.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m == null) continue;
                // ZNetView is kept for syncing and saving, VisEquipment to draw the items from the
                // copied ZDO keys; every other script goes.
                if (m is ZNetView || m is VisEquipment) continue;
                UnityEngine.Object.DestroyImmediate(m);
                removed++;
            }
            // Joints go before Rigidbodies because a Joint requires a Rigidbody and Unity will not
            // remove a Rigidbody while a Joint still depends on it.
            foreach (Joint j in body.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(j);
            foreach (Rigidbody r in body.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(r);
            // Every collider is removed here; the one sphere added below replaces them.
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (AudioSource a in body.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(a);

            var zview = body.GetComponent<ZNetView>();
            var viseq = body.GetComponent<VisEquipment>();
            if (zview == null || viseq == null)
            {
                SleepingBodiesPlugin.Log.LogWarning("Player prefab is not built the way this mod expects; no sleeping bodies.");
                UnityEngine.Object.Destroy(_holder);
                _holder = null;
                return null;
            }
            // Persistent, so the body's ZDO stays in the world after its owner has left; these
            // settings replace those inherited from the player prefab.
            zview.m_persistent = true;
            zview.m_distant = false;
            zview.m_type = ZDO.ObjectType.Default;
            zview.m_syncInitialScale = false;
            // Makes VisEquipment treat the body as a player, matching the model, hair and beard
            // keys LeaveBody copies.
            viseq.m_isPlayer = true;

            // Body sits on whatever it lies on, nothing to walk into.
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            // NameToLayer gives -1 for an unknown layer, and then the layer is left as it was.
            if (nonsolid >= 0) body.layer = nonsolid;
            // One sphere for the whole body; with radius 0.55 centred 0.35 up it reaches from 0.2
            // below the root to 0.9 above.
            var col = body.AddComponent<SphereCollider>();
            col.radius = 0.55f;
            col.center = new Vector3(0f, 0.35f, 0f);

            // Added while the clone is inactive, so Sleeper.Awake runs only in bodies spawned from
            // the prefab.
            body.AddComponent<Sleeper>();

            SleepingBodiesPlugin.Log.LogInfo("Sleeping body prefab ready (" + removed + " player scripts removed).");
            return body;
        }
    }

    // Sleeping pose, hover text, and cleanup: the body is removed when its
    // owner is back.
    public class Sleeper : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// _nextPose starts at zero so the pose is applied on the first Update; _nextCheck is set
        /// in Awake.
        /// </summary>
        ZNetView _view;
        Animator _anim;
        float _nextPose;
        float _nextCheck;

        /// <summary>
        /// Root motion is off so the pose animation cannot move the body; the first owner check
        /// waits 3 seconds after spawn.
        /// </summary>
        void Awake()
        {
            _view = GetComponent<ZNetView>();
            _anim = GetComponentInChildren<Animator>();
            if (_anim != null) _anim.applyRootMotion = false;
            _nextCheck = Time.time + 3f;
        }

        /// <summary>
        /// Two separate one-second timers, one reapplying the pose and one checking for the owner.
        /// </summary>
        void Update()
        {
            float now = Time.time;
            if (now >= _nextPose)
            {
                _nextPose = now + 1f;
                ApplyPose();
            }
            if (now >= _nextCheck)
            {
                _nextCheck = now + 1f;
                RemoveIfOwnerIsBack();
            }
        }

        /// <summary>
        /// Reapplied every second; any exception is swallowed so pose errors never stop Update.
        /// </summary>
        void ApplyPose()
        {
            if (_anim == null) return;
            try
            {
                _anim.SetBool("onGround", true);
                _anim.SetFloat("forward_speed", 0f);
                _anim.SetFloat("sideway_speed", 0f);
                string flag = SleepingBodiesPlugin.Pose.Value;
                if (!string.IsNullOrEmpty(flag)) _anim.SetBool(flag, true);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when the view is missing or invalid or the key is unset, and callers treat 0
        /// as having no owner.
        /// </summary>
        public long OwnerPlayerId()
        {
            if (_view == null || !_view.IsValid()) return 0L;
            return _view.GetZDO().GetLong(SleepingBodiesPlugin.ZdoPlayerId, 0L);
        }

        public string OwnerName()
        {
            if (_view == null || !_view.IsValid()) return "";
            return _view.GetZDO().GetString(SleepingBodiesPlugin.ZdoPlayerName, "");
        }

        /// <summary>
        /// Only the owner's own client deletes a body: the id must be nonzero and equal the local
        /// profile id, the player must have spawned, not be teleporting, and no logout may be in
        /// progress. During a return, the player is moved onto the body if within 150 m; for
        /// example 40 m away means a move to 0.15 above the body, while 200 m means no move, though
        /// the flags are still cleared and the body is still removed. The body is then detached
        /// from any vehicle, owned and destroyed.
        /// </summary>
        void RemoveIfOwnerIsBack()
        {
            try
            {
                if (SleepingBodiesPlugin.LoggingOut) return;   // we are the one saying goodbye
                var me = Player.m_localPlayer;
                if (me == null || Game.instance == null || ZNetScene.instance == null) return;
                long owner = OwnerPlayerId();
                if (owner == 0 || owner != Game.instance.GetPlayerProfile().GetPlayerID()) return;
                if (me.IsTeleporting()) return;   // mid-teleport
                if (!Return.SpawnSeen) return;     // not spawned yet

                // Back online. While returning to the body, snap onto it if it
                // is close.
                if (Return.Pending || (SleepingBodiesPlugin.ReturnToBody.Value && Return.JustLoggedIn))
                {
                    Vector3 where = transform.position;
                    if ((me.transform.position - where).magnitude < 150f)
                    {
                        me.transform.position = where + Vector3.up * 0.15f;
                        // Pushes the moved transform into physics at once so queries see the new
                        // position before the next simulation step.
                        Physics.SyncTransforms();
                        SleepingBodiesPlugin.Log.LogInfo("Back at your body at " + where.ToString("F0") + ".");
                    }
                    Return.Pending = false;
                    Return.Arrived();
                }

                // Detaches before destroying so the vehicle controller drops the body, then claims
                // ownership the same way LeaveBody does for old bodies.
                Vehicles.Detach(_view);
                _view.ClaimOwnership();
                ZNetScene.instance.Destroy(gameObject);
            }
            catch (Exception e)
            {
                SleepingBodiesPlugin.Log.LogWarning("Could not remove your sleeping body: " + e.Message);
                // A bug here must not mean a retry every second.
                _nextCheck = Time.time + 10f;
            }
        }

        // --- Hoverable ---

        public string GetHoverText()
        {
            // Unset names fall back, giving "Someone" over a grey "Sleeping" line.
            string name = OwnerName();
            return (string.IsNullOrEmpty(name) ? "Someone" : name) + "\n<color=#a0a0a0>Sleeping</color>";
        }

        /// <summary>
        /// No extra height for the hover text.
        /// </summary>
        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            string name = OwnerName();
            return string.IsNullOrEmpty(name) ? "Sleeper" : name;
        }
    }

    // On leaving the game, put a sleeping body where the player stands.
    [HarmonyPatch(typeof(Game), "Shutdown")]
    public static class LogoutPatch
    {
        /// <summary>
        /// Prefix, so it runs before the game shuts down while the local player and scene still
        /// exist; any exception is logged and shutdown goes on.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix()
        {
            try { LeaveBody(); }
            catch (Exception e) { SleepingBodiesPlugin.Log.LogWarning("Could not leave a sleeping body: " + e); }
        }

        /// <summary>
        /// Does nothing when disabled, already logging out, dead, without a scene or game, or when
        /// the prefab or the player's view is missing or invalid.
        /// </summary>
        static void LeaveBody()
        {
            if (!SleepingBodiesPlugin.Enabled.Value || SleepingBodiesPlugin.LoggingOut) return;
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || ZNetScene.instance == null || Game.instance == null) return;
            var prefab = ZNetScene.instance.GetPrefab(SleepingBodiesPlugin.PrefabName);
            if (prefab == null) return;
            var myView = me.GetComponent<ZNetView>();
            if (myView == null || !myView.IsValid()) return;

            // Set before old bodies are removed, so Sleeper checks return early meanwhile and a
            // second Shutdown call leaves no second body.
            SleepingBodiesPlugin.LoggingOut = true;
            long myId = Game.instance.GetPlayerProfile().GetPlayerID();

            // Do not leave a pile behind: one body per player.
            foreach (var old in UnityEngine.Object.FindObjectsByType<Sleeper>(FindObjectsSortMode.None))
            {
                // Only bodies loaded on this client are found; each one of this player's is
                // detached from any vehicle, owned and destroyed, leaving one body per player.
                if (old.OwnerPlayerId() == myId)
                {
                    var oldView = old.GetComponent<ZNetView>();
                    Vehicles.Detach(oldView);
                    oldView.ClaimOwnership();
                    ZNetScene.instance.Destroy(old.gameObject);
                }
            }

            Vector3 pos = me.transform.position;
            Quaternion rot = me.transform.rotation;

            // If the new body has no valid network view it is destroyed again and no body is left.
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            // Copy the player's look from his own ZDO: items and colours.
            var src = myView.GetZDO();
            var dst = view.GetZDO();
            // Id and name let owner and hover text be read back; the UTC ticks let the server pick
            // the newest body.
            dst.Set(SleepingBodiesPlugin.ZdoPlayerId, myId);
            dst.Set(SleepingBodiesPlugin.ZdoPlayerName, me.GetPlayerName());
            dst.Set(SleepingBodiesPlugin.ZdoCreated, DateTime.UtcNow.Ticks);
            // Each key is copied with 0 as the default when the player's ZDO lacks it.
            foreach (int k in IntKeys)
                dst.Set(k, src.GetInt(k, 0));
            // Colours default to Vector3.one if the player's ZDO has none.
            dst.Set(ZDOVars.s_skinColor, src.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            dst.Set(ZDOVars.s_hairColor, src.GetVec3(ZDOVars.s_hairColor, Vector3.one));

            // Only attached if we are actually on one of ValheimRAFT's vehicles,
            // so it travels with it. Otherwise it stays where it was left.
            bool onVehicle = SleepingBodiesPlugin.RideVehicles.Value && Vehicles.Attach(me, view);

            // Reports whether Attach succeeded, which happens only when vehicles are enabled and a
            // controller was found.
            SleepingBodiesPlugin.Log.LogInfo("Left a sleeping body at " + pos.ToString("F0") + (onVehicle ? " on a vehicle." : "."));
        }

        // ZDO keys the equipment display reads to dress the body.
        static readonly int[] IntKeys =
        {
            ZDOVars.s_leftItem, ZDOVars.s_rightItem, ZDOVars.s_chestItem, ZDOVars.s_legItem,
            ZDOVars.s_helmetItem, ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem, ZDOVars.s_trinketItem,
            ZDOVars.s_beardItem, ZDOVars.s_hairItem, ZDOVars.s_leftBackItem, ZDOVars.s_rightBackItem,
            ZDOVars.s_leftItemVariant, ZDOVars.s_shoulderItemVariant, ZDOVars.s_leftBackItemVariant,
            ZDOVars.s_leftItemQuality, ZDOVars.s_rightItemQuality, ZDOVars.s_shoulderItemQuality,
            ZDOVars.s_leftBackItemQuality, ZDOVars.s_rightBackItemQuality,
            ZDOVars.s_modelIndex, ZDOVars.s_noBeard, ZDOVars.s_noHair
        };
    }

    // "Attached to ValheimRAFT" without referencing ValheimRAFT's assembly:
    // found through AccessTools, and not a single thing is allowed to throw.
    // Optional, so off if unsure.
    public static class Vehicles
    {
        /// <summary>
        /// _looked makes the reflection lookup happen once per process and caches a failed result
        /// too. Ready needs the controller type and its AddNewPiece(ZNetView); RemovePiece may be
        /// missing, and Detach checks that separately.
        /// </summary>
        static bool _looked;
        static Type _controller;
        static MethodInfo _add;
        static MethodInfo _remove;

        static bool Ready()
        {
            if (!_looked)
            {
                _looked = true;
                // Searches loaded assemblies by full type name; null when that mod is absent,
                // which turns the feature off.
                _controller = AccessTools.TypeByName("ValheimVehicles.Controllers.VehiclePiecesController");
                if (_controller != null)
                {
                    _add = _controller.GetMethod("AddNewPiece", new[] { typeof(ZNetView) });
                    _remove = _controller.GetMethod("RemovePiece", new[] { typeof(ZNetView) });
                }
            }
            return _controller != null && _add != null;
        }

        // Look in the player's parents, then at the ground he last stood on,
        // then straight down below his feet.
        static Component Find(Player me)
        {
            // Tries the player's own hierarchy first, then the last ground collider, then a ray
            // from 1.5 m above the feet 5 m down, reaching 3.5 m below. RaycastAll does not sort
            // its hits, so the first hit with a controller wins, not the nearest.
            var found = me.GetComponentInParent(_controller);
            if (found != null) return found;

            var ground = me.GetLastGroundCollider();
            if (ground != null)
            {
                found = ground.GetComponentInParent(_controller);
                if (found != null) return found;
            }

            foreach (RaycastHit hit in Physics.RaycastAll(me.transform.position + Vector3.up * 1.5f, Vector3.down, 5f))
            {
                if (hit.collider == null) continue;
                found = hit.collider.GetComponentInParent(_controller);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// True only when AddNewPiece was called without throwing; reflection wraps the method's
        /// exception, so the inner message is logged.
        /// </summary>
        public static bool Attach(Player me, ZNetView body)
        {
            try
            {
                if (!Ready()) return false;
                var controller = Find(me);
                if (controller == null) return false;
                _add.Invoke(controller, new object[] { body });
                return true;
            }
            catch (Exception e)
            {
                SleepingBodiesPlugin.Log.LogWarning("Could not attach the body to the vehicle; it stays where it is: "
                    + (e.InnerException ?? e).Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the controller among the body's parents, so it acts only if the body sits under
        /// one; every failure is swallowed.
        /// </summary>
        public static void Detach(ZNetView body)
        {
            try
            {
                if (body == null || !Ready() || _remove == null) return;
                var controller = body.GetComponentInParent(_controller);
                if (controller != null) _remove.Invoke(controller, new object[] { body });
            }
            catch { }
        }
    }

    // Logging back in when your body is somewhere else: if your ship was sailed
    // away, your body is where the ship is, not where you logged in.
    //
    // So: ask the server for the newest body with the player's id, teleport
    // there, and wait to be back at the body before anything removes it.
    public static class Return
    {
        /// <summary>
        /// Pending is set when the server reports a body and cleared on arrival, by Expire after
        /// 120 s, or by Reset. _asked also serves as the spawned flag, and _firstSpawn starts the
        /// one-minute window.
        /// </summary>
        public static bool Pending;
        static bool _asked;
        static bool _arrived;           // the body has been reached this login
        static float _pendingSince;
        static float _firstSpawn;

        /// <summary>True once the local player has spawned this session.</summary>
        public static bool SpawnSeen => _asked;

        /// <summary>True for the first minute of a login, before the body has been reached.</summary>
        public static bool JustLoggedIn => _asked && !_arrived && Time.time - _firstSpawn < 60f;

        /// <summary>
        /// Called by the Sleeper once the body has been reached; Client_Found then ignores late
        /// answers.
        /// </summary>
        public static void Arrived() { _arrived = true; }

        /// <summary>
        /// Called on every scene wake; _firstSpawn needs no reset because _asked gates
        /// JustLoggedIn.
        /// </summary>
        public static void Reset()
        {
            Pending = false;
            _asked = false;
            _arrived = false;
        }

        /// <summary>
        /// Waits 2 s after the first spawn, then sends the player's id to the server by routed RPC;
        /// stops if the player, game or RPC system is gone.
        /// </summary>
        static System.Collections.IEnumerator AskAfterDelay()
        {
            yield return new WaitForSeconds(2f);
            var me = Player.m_localPlayer;
            if (me == null || Game.instance == null || ZRoutedRpc.instance == null) yield break;
            long id = Game.instance.GetPlayerProfile().GetPlayerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(SleepingBodiesPlugin.RpcFind, new object[] { id });
        }

        // On the server: find the newest body of this player.
        static void Server_Find(long sender, long playerId)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                var all = new System.Collections.Generic.List<ZDO>();
                int index = 0;
                // Each call appends a batch to the list and advances index, returning true when
                // done; the counter caps the loop at 100001 calls.
                for (int i = 0; i <= 100000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(SleepingBodiesPlugin.PrefabName, all, ref index); i++) { }

                ZDO best = null;
                long bestTime = long.MinValue;
                foreach (ZDO z in all)
                {
                    if (z == null) continue;
                    if (z.GetLong(SleepingBodiesPlugin.ZdoPlayerId, 0L) != playerId) continue;
                    long t = z.GetLong(SleepingBodiesPlugin.ZdoCreated, 0L);
                    // Strict greater-than, so on equal times the first body found is kept.
                    if (best == null || t > bestTime) { best = z; bestTime = t; }
                }
                var pos = best != null ? best.GetPosition() : Vector3.zero;
                SleepingBodiesPlugin.Log.LogInfo("Body lookup for player " + playerId
                    + ": " + (best != null ? "found at " + pos.ToString("F0") : "none"));
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, SleepingBodiesPlugin.RpcFound, new object[] { pos, best != null });
            }
            catch (Exception e) { SleepingBodiesPlugin.Log.LogWarning("Body lookup failed: " + e); }
        }

        // On the client.
        static void Client_Found(long sender, Vector3 pos, bool found)
        {
            try
            {
                if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
                var me = Player.m_localPlayer;
                if (!found || me == null || me.IsDead() || _arrived) return;

                var hereAt = me.transform.position;
                float dx = hereAt.x - pos.x, dz = hereAt.z - pos.z;
                // Horizontal distance only; body at (100,30,0) and player at (105,35,5) give about
                // 7.07 m, and a 5 m height gap is under 12, so no teleport.
                float dist = Mathf.Sqrt(dx * dx + dz * dz);

                // Pending is set even when no teleport is needed, so the Sleeper still snaps the
                // player onto the body.
                Pending = true;
                _pendingSince = Time.time;

                if (dist < 12f && Mathf.Abs(hereAt.y - pos.y) < 12f) return;   // already there

                SleepingBodiesPlugin.Log.LogInfo("Your body is " + Mathf.RoundToInt(dist) + " m away at " + pos.ToString("F0") + "; going to it.");
                // Teleports to 1 m above the body; if the game refuses, a retry coroutine keeps
                // trying.
                if (!me.TeleportTo(pos + Vector3.up * 1f, me.transform.rotation, true))
                    SleepingBodiesPlugin.Instance.StartCoroutine(RetryTeleport(pos));
            }
            catch (Exception e) { SleepingBodiesPlugin.Log.LogWarning("Could not go to your body: " + e.Message); }
        }

        /// <summary>
        /// Tries up to 20 times, 1.5 s apart, about 30 s in total. It stops once Pending clears,
        /// the player is gone or dead, within 12 m horizontally (compared squared, 144), or a
        /// teleport is accepted, and it skips turns while a teleport is running.
        /// </summary>
        static System.Collections.IEnumerator RetryTeleport(Vector3 pos)
        {
            // The first attempt may fire while the player is still loading in;
            // retry a limited number of times with long gaps.
            for (int i = 0; i < 20 && Pending; i++)
            {
                yield return new WaitForSeconds(1.5f);
                var me = Player.m_localPlayer;
                if (me == null || me.IsDead()) yield break;
                if (me.IsTeleporting()) continue;
                float dx = me.transform.position.x - pos.x, dz = me.transform.position.z - pos.z;
                if (dx * dx + dz * dz < 12f * 12f) yield break;
                if (me.TeleportTo(pos + Vector3.up * 1f, me.transform.rotation, true)) yield break;
            }
        }

        // Stop waiting to reach the body two minutes after the server answered.
        public static void Expire()
        {
            // After this, a Sleeper only snaps the player during the one-minute JustLoggedIn
            // window.
            if (Pending && Time.time - _pendingSince > 120f)
                Pending = false;
        }

        /// <summary>
        /// Registers both handlers on every peer when a game starts; Server_Find itself returns
        /// unless this peer is the server.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        public static class RegisterPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                try
                {
                    ZRoutedRpc.instance.Register<long>(SleepingBodiesPlugin.RpcFind, Server_Find);
                    ZRoutedRpc.instance.Register<Vector3, bool>(SleepingBodiesPlugin.RpcFound, Client_Found);
                }
                catch (Exception e) { SleepingBodiesPlugin.Log.LogWarning("Could not set up return-to-body messages: " + e.Message); }
            }
        }

        /// <summary>
        /// Acts only on the local player's first spawn per session, so a respawn after death does
        /// not ask again. _asked and _firstSpawn are set even when the feature is off, so SpawnSeen
        /// still lets the Sleeper remove the body.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class SpawnPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || _asked) return;
                    _asked = true;
                    _firstSpawn = Time.time;
                    if (!SleepingBodiesPlugin.Enabled.Value || !SleepingBodiesPlugin.ReturnToBody.Value) return;
                    SleepingBodiesPlugin.Instance.StartCoroutine(AskAfterDelay());
                }
                catch (Exception e) { SleepingBodiesPlugin.Log.LogWarning("Could not ask the server for your body: " + e.Message); }
            }
        }
    }
}
