/*
 * Shares the local player's glove poses with other H3MP players and shows replicas of theirs.
 * Install hooks H3MP's connection, handler-registration and player-removal events, and patches its
 * object sync so glove items are skipped. Once a packet index is known, Update periodically finds
 * local HandsPoseSystem components and encodes each side's skinned bone poses, relative to the
 * player's hand, as int16s. The host sends these straight to clients, while clients send to the
 * host, which applies and relays them. Apply builds per-player, per-side replicas from renderer
 * templates read once from the GlovesTan3 prefab. LateUpdate eases those replicas toward the
 * latest targets, anchored on the remote hand, and hides or destroys them on timeout or removal.
 */
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using H3MP;
using H3MP.Networking;
using H3MP.Scripts;
using H3MP.Tracking;
using JerryGloves;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace GT3PoseKit
{
    /// <summary>
    /// Optional multiplayer glove sharing, active only when H3MP is installed.
    /// Each player sends the palm+finger poses they already hold locally as compact binary packets
    /// at a limited rate; receivers rebuild visual replicas of the glove meshes on their copy of the
    /// bodies and drive them with the latest packet. Glove items are never networked themselves (H3MP sync
    /// patch) and our replicas live outside every tracking hierarchy, so guns keep working.
    /// </summary>
    internal class H3MPGloveSync : MonoBehaviour
    {
        /// <summary>
        /// Set once by Install; the static H3MP callbacks log through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static toggles read every frame, so changing them takes effect on the next Update or
        /// LateUpdate.
        /// </summary>
        internal static bool SendEnabled = true;
        internal static bool ShowEnabled = true;
        /// <summary>
        /// Seconds between send ticks; at 0.05 each hand sends at most 20 payloads per second.
        /// </summary>
        internal static float SendInterval = 0.05f;

        /// <summary>
        /// Every peer registers this same name, and H3MP maps it to one shared handler index.
        /// </summary>
        private const string PacketName = "GT3PoseKit.GloveState";
        /// <summary>
        /// Written as the first payload byte; Parse rejects any payload carrying a different value.
        /// </summary>
        private const byte ProtocolVersion = 1;
        /// <summary>
        /// Renderer indices are written as bytes and size RemoteHand.renderers, so only indices 0
        /// to 7 are sent or accepted.
        /// </summary>
        private const int MaxRenderers = 8;
        /// <summary>
        /// Bone counts go out as one byte; 128 fits, and Parse rejects anything larger.
        /// </summary>
        private const int MaxBones = 128;
        /// <summary>
        /// Worked example: 0.25 m becomes 2500, and the int16 limit 32767 divided by 10000 gives
        /// about 3.28 m.
        /// </summary>
        private const float PosScale = 10000f;        // int16 units = 0.1 mm, covers +-3.2 m
        private const float RemoteTimeout = 1.0f;     // hide replicas when no packet for this long
        /// <summary>
        /// LateUpdate turns this into f = 1 - exp(-25 * dt); at 90 fps (dt about 0.011) f is about
        /// 0.24 per frame.
        /// </summary>
        private const float SmoothingRate = 25f;      // per-second exponential catch-up toward target

        /// <summary>
        /// The single component made by Install; static callbacks reach instance state through it
        /// and do nothing while it is null.
        /// </summary>
        private static H3MPGloveSync _instance;
        /// <summary>
        /// H3MP handler index, -1 until registration completes and again after a disconnect; Update
        /// sends only when it is 0 or more.
        /// </summary>
        private static int _packetIndex = -1;
        private float _sendTimer;
        private float _systemsAt = -10f;
        /// <summary>
        /// Cached scene search, refreshed at most every 2 unscaled seconds because
        /// FindObjectsOfType scans the whole scene; the -10 start plus the null check force a
        /// search on the first tick.
        /// </summary>
        private HandsPoseSystem[] _systems;
        /// <summary>
        /// Reused by every BuildPayload call; it is cleared first and copied out with ToArray, so
        /// returned arrays never share its storage.
        /// </summary>
        private readonly MemoryStream _buffer = new MemoryStream(2048);

        /// <summary>
        /// Decoded payload: for entry k, rendererIndex[k] picks the renderer and pos[k]/rot[k] hold
        /// its bone poses relative to the sender's hand.
        /// </summary>
        private class HandUpdate
        {
            public bool left;
            public int[] rendererIndex;
            public Vector3[][] pos;
            public Quaternion[][] rot;
        }

        /// <summary>
        /// Render settings captured from the prefab; the length of boneScale fixes a replica's bone
        /// count, and incoming bone arrays must match it.
        /// </summary>
        private class RendererTemplate
        {
            public Mesh mesh;
            public Material[] materials;
            public Vector3[] boneScale;
            public ShadowCastingMode shadows;
            public bool receiveShadows;
            public SkinQuality quality;
        }

        /// <summary>
        /// Keyed by isLeft, so there is at most one list per side; the first HandsPoseSystem found
        /// for a side wins.
        /// </summary>
        private readonly Dictionary<bool, List<RendererTemplate>> _templates = new Dictionary<bool, List<RendererTemplate>>();
        /// <summary>
        /// Makes BuildTemplates run only once, even if it throws or finds nothing, so a missing
        /// item is not searched for on every packet.
        /// </summary>
        private bool _templatesTried;

        /// <summary>
        /// cur holds the values being shown and target holds the last received values; snap makes
        /// the next visible frame jump to target; active says whether the latest packet included
        /// this renderer.
        /// </summary>
        private class RemoteRenderer
        {
            public SkinnedMeshRenderer smr;
            public Transform[] bones;
            public Vector3[] curPos;
            public Vector3[] targetPos;
            public Quaternion[] curRot;
            public Quaternion[] targetRot;
            public bool active;
            public bool snap;
        }

        /// <summary>
        /// One per remote player and side; renderers is indexed by the sender's renderer index and
        /// filled lazily.
        /// </summary>
        private class RemoteHand
        {
            public int player;
            public bool left;
            public GameObject root;
            public RemoteRenderer[] renderers = new RemoteRenderer[MaxRenderers];
            public float lastUpdate;
        }

        private readonly Dictionary<long, RemoteHand> _remotes = new Dictionary<long, RemoteHand>();
        /// <summary>
        /// LateUpdate collects keys here and destroys them after its loop, because removing from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private readonly List<long> _toRemove = new List<long>();

        internal static void Install(GameObject host, ManualLogSource log, Harmony harmony)
        {
            Log = log;
            _instance = host.AddComponent<H3MPGloveSync>();
            Mod.OnConnection += OnConnected;
            Mod.CustomPacketHandlerReceived += OnHandlerRegistered;
            Mod.OnPlayerRemoved += OnPlayerRemoved;
            // Looked up by name and exact parameter list; if no match is found, the patch is
            // skipped and only a warning is logged.
            var syncMethod = AccessTools.Method(typeof(GameManager), "SyncTrackedObjects", new Type[] { typeof(Transform), typeof(bool), typeof(TrackedObjectData) });
            if (syncMethod != null) harmony.Patch(syncMethod, prefix: new HarmonyMethod(typeof(H3MPGloveSync).GetMethod("SyncTrackedObjectsPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
            else Log.LogWarning("H3MP glove sync: GameManager.SyncTrackedObjects not found; H3MP may still try to network the gloves themselves.");
            Log.LogInfo("H3MP detected: GlovesTan3 gloves will be shared with other players who have PoseKit.");
        }

        // Keep H3MP's generic tracking system away from gloves entirely.
        private static bool SyncTrackedObjectsPrefix(Transform root)
        {
            // A Harmony prefix that returns false skips the original method, so glove roots stay
            // out of H3MP's tracked-object sync while every other root proceeds normally.
            return !IsGloveObject(root);
        }

        private static bool IsGloveObject(Transform t)
        {
            // The transform itself must carry an FVRPhysicalObject; then a pose system or palm
            // anywhere below it (inactive included) or above it marks it as a glove.
            if (t == null || t.GetComponent<FVRPhysicalObject>() == null) return false;
            return t.GetComponentInChildren<HandsPoseSystem>(true) != null
                || t.GetComponentInParent<HandsPoseSystem>() != null
                || t.GetComponentInChildren<JerryHand.HandsPalm>(true) != null
                || t.GetComponentInParent<JerryHand.HandsPalm>() != null;
        }

        // ------------------------------------------------------------------ connection

        private static bool Connected()
        {
            // True for the host, or for a client once fully connected, and only while H3MP's
            // manager object exists.
            return Mod.managerObject != null && (ThreadManager.host || Client.isFullyConnected);
        }

        private static void OnConnected()
        {
            try
            {
                int existing;
                // If the name already has an index, that index is reused instead of registering
                // again.
                if (Mod.registeredCustomPacketIDs.TryGetValue(PacketName, out existing))
                {
                    SetPacketIndex(existing);
                    return;
                }
                // The host gets an index right away; a client only asks, and its index arrives
                // later through OnHandlerRegistered.
                if (ThreadManager.host)
                    SetPacketIndex(Server.RegisterCustomPacketType(PacketName, 0));
                else
                    ClientSend.RegisterCustomPacketType(PacketName);
            }
            catch (Exception e)
            {
                Log.LogWarning("H3MP glove sync: could not register packet type: " + e.Message);
            }
        }

        private static void OnHandlerRegistered(string id, int index)
        {
            // H3MP reports every custom handler registration here; only this packet name is taken.
            if (id == PacketName) SetPacketIndex(index);
        }

        private static void SetPacketIndex(int index)
        {
            // Negative or out-of-range indices are ignored, which leaves _packetIndex unchanged so
            // nothing is sent under a bad ID.
            if (index < 0) return;
            var handlers = Mod.customPacketHandlers;
            if (handlers == null || index >= handlers.Length) return;
            _packetIndex = index;
            handlers[index] = new Mod.CustomPacketHandler(HandlePacket);
        }

        private static void OnPlayerRemoved(PlayerManager player)
        {
            // Destroys both the left and right replicas of the departing player.
            if (player != null && _instance != null) _instance.RemoveRemote(player.ID);
        }

        // ------------------------------------------------------------------ sending local hands

        private void Update()
        {
            if (!Connected())
            {
                // The guard makes the reset and cleanup run once per disconnect rather than every
                // frame.
                if (_packetIndex != -1 || _remotes.Count > 0) { _packetIndex = -1; ClearRemotes(); }
                return;
            }
            // Nothing is built when there is no other player present to receive it.
            if (!SendEnabled || _packetIndex < 0 || GameManager.playersPresent.Count == 0) return;

            // Unscaled time keeps the send rate independent of slow motion or pause; any negative
            // leftover is dropped, so at most one tick runs per frame.
            _sendTimer -= Time.unscaledDeltaTime;
            if (_sendTimer > 0f) return;
            _sendTimer = SendInterval;

            FVRPlayerBody body = GM.CurrentPlayerBody;
            // Both hands are required because each payload is expressed relative to the matching
            // hand transform.
            if (body == null || body.LeftHand == null || body.RightHand == null) return;
            if (_systems == null || Time.unscaledTime - _systemsAt > 2f)
            {
                _systems = FindObjectsOfType<HandsPoseSystem>();
                _systemsAt = Time.unscaledTime;
            }

            // At most one payload per side per tick; if several active systems share a side, the
            // first one in _systems order wins.
            bool sentL = false, sentR = false;
            foreach (HandsPoseSystem sys in _systems)
            {
                if (sys == null || !sys.gameObject.activeInHierarchy) continue;
                if (!IsOurs(sys)) continue;
                if (sys.isLeft ? sentL : sentR) continue;
                try
                {
                    byte[] payload = BuildPayload(sys, sys.isLeft ? body.LeftHand : body.RightHand);
                    if (payload == null) continue;
                    SendOwn(payload);
                    if (sys.isLeft) sentL = true; else sentR = true;
                }
                catch (Exception e)
                {
                    Log.LogWarning("H3MP glove sync: send failed: " + e.Message);
                }
            }
        }

        private static bool IsOurs(HandsPoseSystem sys)
        {
            TrackedObject tracked = sys.GetComponentInParent<TrackedObject>();
            // A system counts as local when it has no TrackedObject, that object has no data, or
            // its controller is this client's ID.
            return tracked == null || tracked.data == null || tracked.data.controller == GameManager.ID;
        }

        /// <summary>
        /// Collects renderers under HandPhys, HandAnim, then the system's own object, inactive ones
        /// included and duplicates removed; list positions are the indices sent, and BuildTemplates
        /// uses the same walk, so indices line up only when the hierarchies match.
        /// </summary>
        private static List<SkinnedMeshRenderer> GloveRenderers(HandsPoseSystem sys)
        {
            var list = new List<SkinnedMeshRenderer>();
            var seen = new HashSet<SkinnedMeshRenderer>();
            GameObject[] roots = new GameObject[] { sys.HandPhys, sys.HandAnim, sys.gameObject };
            foreach (GameObject root in roots)
            {
                if (root == null) continue;
                foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (smr != null && seen.Add(smr)) list.Add(smr);
            }
            return list;
        }

        /// <summary>
        /// Layout: version byte, side byte (0 left, 1 right), renderer count byte, then per
        /// renderer an index byte and a bone count byte, then 14 bytes per bone. One renderer with
        /// 20 bones takes 3 + 2 + 280 = 285 bytes.
        /// </summary>
        private byte[] BuildPayload(HandsPoseSystem sys, Transform hand)
        {
            List<SkinnedMeshRenderer> renderers = GloveRenderers(sys);

            _buffer.SetLength(0);
            BinaryWriter w = new BinaryWriter(_buffer);
            w.Write(ProtocolVersion);
            w.Write((byte)(sys.isLeft ? 0 : 1));

            var selected = new List<int>();
            // Only the first 8 list entries are considered; disabled, inactive or meshless ones
            // are skipped, so sent indices can have gaps.
            for (int i = 0; i < renderers.Count && i < MaxRenderers; i++)
                if (renderers[i].enabled && renderers[i].gameObject.activeInHierarchy && renderers[i].sharedMesh != null) selected.Add(i);
            w.Write((byte)selected.Count);

            // Bone poses are moved into the hand's frame so the receiver can reattach them to its
            // own view of that hand.
            Quaternion invHand = Quaternion.Inverse(hand.rotation);
            Vector3 handPos = hand.position;
            foreach (int ri in selected)
            {
                Transform[] bones = renderers[ri].bones ?? new Transform[0];
                int n = Mathf.Min(bones.Length, MaxBones);
                w.Write((byte)ri);
                w.Write((byte)n);
                for (int bi = 0; bi < n; bi++)
                {
                    // A missing bone is sent as the origin with identity rotation, which keeps
                    // bone positions aligned with the mesh's bone order.
                    Vector3 lp = Vector3.zero; Quaternion lr = Quaternion.identity;
                    if (bones[bi] != null)
                    {
                        lp = invHand * (bones[bi].position - handPos);
                        lr = invHand * bones[bi].rotation;
                    }
                    WritePos(w, lp);
                    WriteRot(w, lr);
                }
            }
            w.Flush();
            return _buffer.ToArray();
        }

        private static void WritePos(BinaryWriter w, Vector3 p)
        {
            // Components beyond about 3.28 m from the hand clamp to the int16 limit.
            w.Write(ToShort(p.x * PosScale));
            w.Write(ToShort(p.y * PosScale));
            w.Write(ToShort(p.z * PosScale));
        }

        private static void WriteRot(BinaryWriter w, Quaternion q)
        {
            // Normalizing keeps each component in [-1, 1] so it maps into plus or minus 32767; a
            // rotation with w = 1 becomes 32767. A near-zero quaternion is sent as identity.
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-6f) q = Quaternion.identity; else { q.x /= m; q.y /= m; q.z /= m; q.w /= m; }
            w.Write(ToShort(q.x * 32767f));
            w.Write(ToShort(q.y * 32767f));
            w.Write(ToShort(q.z * 32767f));
            w.Write(ToShort(q.w * 32767f));
        }

        private static short ToShort(float v)
        {
            // Rounds to the nearest integer, then clamps, so out-of-range values saturate instead
            // of wrapping around.
            return (short)Mathf.Clamp(Mathf.RoundToInt(v), short.MinValue, short.MaxValue);
        }

        // ------------------------------------------------------------------ network transport

        private static void SendOwn(byte[] payload)
        {
            // The host tags the payload with its own ID and sends it to every present client; a
            // client sends the raw payload to the host under the plain index.
            if (ThreadManager.host)
            {
                SendToClients(GameManager.ID, payload, GameManager.playersPresent, -1);
            }
            else
            {
                using (Packet send = new Packet(_packetIndex))
                {
                    send.Write(payload);
                    ClientSend.SendUDPData(send, true);
                }
            }
        }

        private static void SendToClients(int source, byte[] payload, List<int> to, int exclude)
        {
            // The ID is -index - 2, for example index 0 gives -2 and index 3 gives -5; the
            // client-side HandlePacket then reads the source int written first.
            using (Packet send = new Packet(-_packetIndex - 2))
            {
                send.Write(source);
                send.Write(payload);
                // The length is written once, before the loop, so the same packet is reused for
                // every recipient.
                send.WriteLength();
                foreach (int cid in to)
                {
                    // Skips the original sender, the host itself, and any client that is unknown,
                    // disconnected or has no UDP endpoint.
                    if (cid == exclude || cid == GameManager.ID) continue;
                    ServerClient client;
                    if (!Server.clients.TryGetValue(cid, out client) || client == null || !client.connected) continue;
                    if (client.udp == null || client.udp.endPoint == null) continue;
                    client.udp.SendData(send);
                }
            }
        }

        /// <summary>
        /// On the host, clientID is the sender and the packet holds only the payload; on a client,
        /// the packet starts with the source ID. Exceptions are caught, so a malformed packet only
        /// logs a warning.
        /// </summary>
        private static void HandlePacket(int clientID, Packet packet)
        {
            try
            {
                if (ThreadManager.host)
                {
                    byte[] payload = ReadRest(packet);
                    HandUpdate u = Parse(payload);
                    // An invalid payload is neither applied nor relayed.
                    if (u == null) return;
                    if (_instance != null) _instance.Apply(clientID, u);

                    // Relay to everyone else in the sender's instance.
                    ServerClient client;
                    // The relay goes only to players in the sender's scene and instance; everyone
                    // else never receives it.
                    if (!Server.clients.TryGetValue(clientID, out client) || client == null || client.player == null) return;
                    Dictionary<int, List<int>> byInstance;
                    List<int> recipients;
                    if (GameManager.playersByInstanceByScene.TryGetValue(client.player.scene, out byInstance) &&
                        byInstance.TryGetValue(client.player.instance, out recipients))
                    {
                        SendToClients(clientID, payload, recipients, clientID);
                    }
                }
                else
                {
                    int source = packet.ReadInt();
                    // Drops the host's relay of this client's own hands.
                    if (source == GameManager.ID) return;
                    HandUpdate u = Parse(ReadRest(packet));
                    if (u != null && _instance != null) _instance.Apply(source, u);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("H3MP glove sync: bad glove packet from " + clientID + ": " + e.Message);
            }
        }

        private static byte[] ReadRest(Packet packet)
        {
            // Takes every byte left after anything already read, or an empty array.
            int len = packet.UnreadLength();
            return len > 0 ? packet.ReadBytes(len) : new byte[0];
        }

        private static HandUpdate Parse(byte[] payload)
        {
            // Three bytes is the minimal header. Every check returns null rather than partial
            // data, and a count of 0 is valid, which Apply turns into hiding every renderer of
            // that hand.
            if (payload == null || payload.Length < 3) return null;
            using (BinaryReader r = new BinaryReader(new MemoryStream(payload)))
            {
                byte version = r.ReadByte();
                if (version != ProtocolVersion) return null;
                byte side = r.ReadByte();
                if (side > 1) return null;
                int count = r.ReadByte();
                if (count > MaxRenderers) return null;
                HandUpdate u = new HandUpdate { left = side == 0, rendererIndex = new int[count], pos = new Vector3[count][], rot = new Quaternion[count][] };
                for (int i = 0; i < count; i++)
                {
                    int ri = r.ReadByte();
                    int bn = r.ReadByte();
                    if (ri >= MaxRenderers || bn > MaxBones) return null;
                    // Each bone needs 14 bytes (seven int16s), so bn = 20 requires at least 280
                    // unread bytes before any bone is read.
                    if (r.BaseStream.Length - r.BaseStream.Position < bn * 14) return null;
                    u.rendererIndex[i] = ri;
                    u.pos[i] = new Vector3[bn];
                    u.rot[i] = new Quaternion[bn];
                    for (int b = 0; b < bn; b++)
                    {
                        u.pos[i][b] = new Vector3(r.ReadInt16() / PosScale, r.ReadInt16() / PosScale, r.ReadInt16() / PosScale);
                        Quaternion q = new Quaternion(r.ReadInt16() / 32767f, r.ReadInt16() / 32767f, r.ReadInt16() / 32767f, r.ReadInt16() / 32767f);
                        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                        // Re-normalized because int16 rounding leaves the length slightly off 1.
                        u.rot[i][b] = m < 1e-4f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
                    }
                }
                return u;
            }
        }

        // ------------------------------------------------------------------ glove mesh templates (from the GlovesTan3 item prefab)

        private List<RendererTemplate> Template(bool left)
        {
            List<RendererTemplate> list;
            // Builds lazily on the first remote packet; a side without a template returns null,
            // and Apply then ignores that update.
            if (!_templatesTried)
            {
                _templatesTried = true;
                try { BuildTemplates(); }
                catch (Exception e) { Log.LogWarning("H3MP glove sync: could not read the GlovesTan3 glove model: " + e.Message); }
            }
            return _templates.TryGetValue(left, out list) ? list : null;
        }

        private void BuildTemplates()
        {
            // Templates come from the GlovesTan3 spawner entry's prefab, not from any live object.
            ItemSpawnerID spawner = IM.GetSpawnerID("GlovesTan3");
            GameObject prefab = (spawner != null && spawner.MainObject != null) ? spawner.MainObject.GetGameObject() : null;
            if (prefab == null) { Log.LogWarning("H3MP glove sync: GlovesTan3 item not found, other players' gloves can't be shown."); return; }
            foreach (HandsPoseSystem sys in prefab.GetComponentsInChildren<HandsPoseSystem>(true))
            {
                if (sys == null || _templates.ContainsKey(sys.isLeft)) continue;
                var list = new List<RendererTemplate>();
                foreach (SkinnedMeshRenderer smr in GloveRenderers(sys))
                {
                    Transform[] bones = smr.bones ?? new Transform[0];
                    Vector3[] scales = new Vector3[bones.Length];
                    for (int i = 0; i < bones.Length; i++)
                    {
                        // lossyScale is stored because replica bones hang directly under an
                        // unscaled root, so setting it as localScale reproduces the prefab's world
                        // scale; NaN or near-zero scales fall back to one.
                        Vector3 s = bones[i] != null ? bones[i].lossyScale : Vector3.one;
                        scales[i] = IsUsableScale(s) ? s : Vector3.one;
                    }
                    list.Add(new RendererTemplate { mesh = smr.sharedMesh, materials = smr.sharedMaterials, boneScale = scales,
                        shadows = smr.shadowCastingMode, receiveShadows = smr.receiveShadows, quality = smr.quality });
                }
                _templates[sys.isLeft] = list;
            }
            if (_templates.Count == 0) Log.LogWarning("H3MP glove sync: the GlovesTan3 item has no hands, other players' gloves can't be shown.");
        }

        // ------------------------------------------------------------------ remote replicas

        private static bool IsUsableScale(Vector3 s)
        {
            // Rejects NaN and any component whose magnitude is 0.0001 or less.
            return !float.IsNaN(s.x) && !float.IsNaN(s.y) && !float.IsNaN(s.z)
                && Mathf.Abs(s.x) > 0.0001f && Mathf.Abs(s.y) > 0.0001f && Mathf.Abs(s.z) > 0.0001f;
        }

        /// <summary>
        /// The player ID is shifted left with the side in the low bit: player 5 gives 11 for left
        /// and 10 for right, so every player/side pair has its own key.
        /// </summary>
        private static long Key(int player, bool left) { return ((long)player << 1) | (left ? 1L : 0L); }

        private void Apply(int player, HandUpdate u)
        {
            // Packets about this client's own ID are ignored, and so is everything while showing
            // is turned off.
            if (!ShowEnabled || player == GameManager.ID) return;
            List<RendererTemplate> template = Template(u.left);
            if (template == null) return;

            RemoteHand hand;
            long key = Key(player, u.left);
            // The root is rebuilt if it is missing or was destroyed, and DontDestroyOnLoad keeps
            // replicas across scene loads until LateUpdate or a disconnect removes them.
            if (!_remotes.TryGetValue(key, out hand) || hand.root == null)
            {
                hand = new RemoteHand { player = player, left = u.left, root = new GameObject("GT3PoseKit_RemoteGlove_" + player + (u.left ? "L" : "R")) };
                GameObject.DontDestroyOnLoad(hand.root);
                _remotes[key] = hand;
            }
            hand.lastUpdate = Time.unscaledTime;

            bool[] used = new bool[MaxRenderers];
            for (int k = 0; k < u.rendererIndex.Length; k++)
            {
                int ri = u.rendererIndex[k];
                // Indices beyond this side's template are ignored.
                if (ri >= template.Count) continue;
                // Created on first use; a null result from a meshless template is stored and
                // retried on later packets.
                RemoteRenderer r = hand.renderers[ri] ?? (hand.renderers[ri] = CreateRenderer(hand, template[ri], ri));
                // Bone counts must equal the template's, so a payload from a different model is
                // skipped.
                if (r == null || u.pos[k].Length != r.bones.Length) continue;
                // A renderer returning from inactive jumps straight to its new pose instead of
                // easing in from a stale one.
                if (!r.active) r.snap = true;
                Array.Copy(u.pos[k], r.targetPos, r.bones.Length);
                Array.Copy(u.rot[k], r.targetRot, r.bones.Length);
                used[ri] = true;
            }
            // Renderers absent from this packet become inactive, so LateUpdate hides them.
            for (int ri = 0; ri < MaxRenderers; ri++)
                if (hand.renderers[ri] != null) hand.renderers[ri].active = used[ri];
        }

        private RemoteRenderer CreateRenderer(RemoteHand hand, RendererTemplate t, int index)
        {
            if (t.mesh == null) return null;
            var go = new GameObject("Renderer" + index);
            // Bones are flat children of the root rather than nested, because LateUpdate sets
            // their world position and rotation directly.
            go.transform.SetParent(hand.root.transform, false);

            int n = t.boneScale.Length;
            Transform[] bones = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                var bt = new GameObject("Bone" + i).transform;
                bt.SetParent(hand.root.transform, false);
                bt.localScale = t.boneScale[i];
                bones[i] = bt;
            }

            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.bones = bones;
            smr.sharedMesh = t.mesh;
            smr.sharedMaterials = t.materials;
            // Skinning and bounds keep following the bones, which move as a group to the remote
            // hand.
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = t.shadows;
            smr.receiveShadows = t.receiveShadows;
            smr.quality = t.quality;
            // Starts hidden with snap set, so its first visible frame lands exactly on the target.
            smr.enabled = false;

            var remote = new RemoteRenderer { smr = smr, bones = bones,
                curPos = new Vector3[n], targetPos = new Vector3[n], curRot = new Quaternion[n], targetRot = new Quaternion[n], snap = true };
            // Identity replaces the all-zero default quaternion, so Slerp and the bone rotation
            // always start from a valid value.
            for (int i = 0; i < n; i++)
            {
                remote.curRot[i] = Quaternion.identity;
                remote.targetRot[i] = Quaternion.identity;
            }
            return remote;
        }

        // ------------------------------------------------------------------ per-frame render

        private void LateUpdate()
        {
            if (_remotes.Count == 0) return;
            // Frame-rate independent easing: on a snap frame amt is 1, otherwise the fraction f of
            // the remaining gap is closed.
            float f = 1f - Mathf.Exp(-SmoothingRate * Time.deltaTime);
            _toRemove.Clear();
            foreach (KeyValuePair<long, RemoteHand> kv in _remotes)
            {
                RemoteHand h = kv.Value;
                PlayerManager player;
                // A replica is dropped when its root is gone or its player is no longer in H3MP's
                // player table.
                if (h.root == null || !GameManager.players.TryGetValue(h.player, out player) || player == null) { _toRemove.Add(kv.Key); continue; }
                Transform anchor = h.left ? player.leftHand : player.rightHand;
                // A hand shows only with a valid anchor, a visible and present player, and a
                // packet less than 1 s old.
                bool show = ShowEnabled && anchor != null && player.visible && GameManager.playersPresent.Contains(h.player)
                    && Time.unscaledTime - h.lastUpdate < RemoteTimeout;

                foreach (RemoteRenderer r in h.renderers)
                {
                    if (r == null) continue;
                    bool willShow = show && r.active;
                    if (r.smr.enabled != willShow) r.smr.enabled = willShow;
                    // A hidden renderer is marked to snap, so it reappears at its latest target.
                    if (!willShow) { r.snap = true; continue; }
                    float amt = r.snap ? 1f : f;
                    r.snap = false;
                    for (int i = 0; i < r.bones.Length; i++)
                    {
                        r.curPos[i] = Vector3.Lerp(r.curPos[i], r.targetPos[i], amt);
                        r.curRot[i] = Quaternion.Slerp(r.curRot[i], r.targetRot[i], amt);
                        // Reapplies the hand-relative pose to where this client shows the remote
                        // player's hand.
                        r.bones[i].position = anchor.TransformPoint(r.curPos[i]);
                        r.bones[i].rotation = anchor.rotation * r.curRot[i];
                    }
                }
            }
            // Destroyed only after the loop finishes.
            foreach (long key in _toRemove) DestroyRemote(key);
        }

        private void RemoveRemote(int player)
        {
            DestroyRemote(Key(player, true));
            DestroyRemote(Key(player, false));
        }

        private void DestroyRemote(long key)
        {
            RemoteHand h;
            // The entry is removed before Destroy, whose effect Unity defers to the end of the
            // frame.
            if (!_remotes.TryGetValue(key, out h)) return;
            _remotes.Remove(key);
            if (h.root != null) Destroy(h.root);
        }

        private void ClearRemotes()
        {
            // Used on disconnect and when this component is destroyed.
            foreach (RemoteHand h in _remotes.Values) if (h.root != null) Destroy(h.root);
            _remotes.Clear();
        }

        private void OnDestroy()
        {
            ClearRemotes();
        }
    }
}
