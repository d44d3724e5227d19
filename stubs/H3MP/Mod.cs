// Stand-in for the multiplayer mod's entry class (H3MP.Mod): its connection and player events and the custom
// packet tables (names to indices, indices to handlers) that the in-process Server and ClientSend fill.
using System;
using System.Collections.Generic;
using H3MP.Networking;
using H3MP.Scripts;
using UnityEngine;

namespace H3MP
{
    public static class Mod
    {
        public delegate void CustomPacketHandler(int clientID, Packet packet);

        // H3MP counts as running while this is set; the host/test sets it to any GameObject.
        public static GameObject managerObject;
        public static CustomPacketHandler[] customPacketHandlers = new CustomPacketHandler[0];
        public static Dictionary<string, int> registeredCustomPacketIDs = new Dictionary<string, int>();

        // Plain delegate fields rather than events, so the host/test can raise them: OnConnection once it has set
        // the connected state (see GameManager.AddPlayer); OnPlayerRemoved is raised by GameManager.RemovePlayer,
        // CustomPacketHandlerReceived by ClientSend.RegisterCustomPacketType.
        public static Action OnConnection;
        public static Action<PlayerManager> OnPlayerRemoved;
        public static Action<string, int> CustomPacketHandlerReceived;
    }
}
