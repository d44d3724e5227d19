// Stand-in for the multiplayer mod's game state (H3MP.GameManager): this player's id, the other players, and the
// walk that puts physical items under tracking.
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using FistVR;
using H3MP.Networking;
using H3MP.Scripts;
using H3MP.Tracking;
using UnityEngine;

namespace H3MP
{
    public static class GameManager
    {
        // Plain state the host/test sets: connected as host with a second player present is
        //   Mod.managerObject = new GameObject("H3MP"); ThreadManager.host = true; GameManager.ID = 0;
        //   GameManager.AddPlayer(player with ID 1 and its hands); Mod.OnConnection();
        public static int ID;
        public static Dictionary<int, PlayerManager> players = new Dictionary<int, PlayerManager>();
        // The players in this player's scene and instance.
        public static List<int> playersPresent = new List<int>();
        public static Dictionary<string, Dictionary<int, List<int>>> playersByInstanceByScene = new Dictionary<string, Dictionary<int, List<int>>>();

        // Stand-in only: a player joins this player's scene and instance, with the host's record of its connection.
        public static void AddPlayer(PlayerManager player)
        {
            players[player.ID] = player;
            if (!playersPresent.Contains(player.ID)) playersPresent.Add(player.ID);
            Dictionary<int, List<int>> byInstance;
            if (!playersByInstanceByScene.TryGetValue(player.scene, out byInstance)) playersByInstanceByScene[player.scene] = byInstance = new Dictionary<int, List<int>>();
            List<int> ids;
            if (!byInstance.TryGetValue(player.instance, out ids)) byInstance[player.instance] = ids = new List<int>();
            if (!ids.Contains(player.ID)) ids.Add(player.ID);
            Server.clients[player.ID] = new ServerClient { connected = true, player = player,
                udp = new ServerClient.UDP { id = player.ID, endPoint = new IPEndPoint(IPAddress.Loopback, 0) } };
        }

        // Stand-in only: a player leaves; everything AddPlayer recorded goes and OnPlayerRemoved is raised.
        public static void RemovePlayer(int id)
        {
            PlayerManager player;
            if (!players.TryGetValue(id, out player)) return;
            players.Remove(id);
            playersPresent.Remove(id);
            foreach (Dictionary<int, List<int>> byInstance in playersByInstanceByScene.Values)
                foreach (List<int> ids in byInstance.Values) ids.Remove(id);
            Server.clients.Remove(id);
            if (Mod.OnPlayerRemoved != null) Mod.OnPlayerRemoved(player);
        }

        // Physical items under root get tracked once, controlled by this player (or by their tracked parent's
        // controller unless controlEverything); the walk goes on into every child.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SyncTrackedObjects(Transform root, bool controlEverything, TrackedObjectData trackedParent)
        {
            if (root == null) return;
            TrackedObjectData parent = trackedParent;
            if (root.GetComponent<FVRPhysicalObject>() != null)
            {
                TrackedObject tracked = root.GetComponent<TrackedObject>();
                if (tracked == null) tracked = root.gameObject.AddComponent<TrackedObject>();
                if (tracked.data == null)
                    tracked.data = new TrackedObjectData { controller = controlEverything || trackedParent == null ? ID : trackedParent.controller };
                parent = tracked.data;
            }
            for (int i = 0; i < root.childCount; i++) SyncTrackedObjects(root.GetChild(i), controlEverything, parent);
        }
    }
}
