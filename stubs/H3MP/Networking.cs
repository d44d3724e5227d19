// Stand-in for the multiplayer mod's networking (H3MP.Networking): packets that carry real bytes, and senders that
// hand the finished bytes to an in-process queue (Transport.Sent) instead of a socket. Not a network.
using System;
using System.Collections.Generic;
using System.Net;
using H3MP.Scripts;

namespace H3MP.Networking
{
    public class Packet : IDisposable
    {
        private readonly List<byte> buffer = new List<byte>();
        private int readPos;

        // A packet to send starts with its id.
        public Packet(int id) { Write(id); }

        // A received packet, read from its first byte.
        public Packet(byte[] data) { buffer.AddRange(data); }

        public void Write(int value) { buffer.AddRange(BitConverter.GetBytes(value)); }

        public void Write(byte[] value) { buffer.AddRange(value); }

        // Puts the length of everything written so far in front, so the receiver can tell where the packet ends.
        public void WriteLength() { buffer.InsertRange(0, BitConverter.GetBytes(buffer.Count)); }

        public int ReadInt() { return BitConverter.ToInt32(ReadBytes(4), 0); }

        public byte[] ReadBytes(int length)
        {
            if (length < 0 || length > UnreadLength()) throw new Exception("Could not read " + length + " bytes, " + UnreadLength() + " left");
            byte[] value = buffer.GetRange(readPos, length).ToArray();
            readPos += length;
            return value;
        }

        public int UnreadLength() { return buffer.Count - readPos; }

        public byte[] ToArray() { return buffer.ToArray(); }

        public void Dispose()
        {
            buffer.Clear();
            readPos = 0;
        }
    }

    // Stand-in only: one packet as it left this process: the player it went to (0 = the host) and its bytes
    // (length, id, body).
    public class SentPacket
    {
        public int to;
        public byte[] bytes;
    }

    // Stand-in only: the in-process wire that the host or a test reads and delivers from.
    public static class Transport
    {
        public static readonly Queue<SentPacket> Sent = new Queue<SentPacket>();

        // Hands the bytes of a whole packet (length, id, body; e.g. Sent.Dequeue().bytes, or a Packet built with
        // WriteLength) to the handler registered for its id, as if player fromPlayer had sent them. An id is the
        // handler index from a client, -index - 2 from the host. False when no handler is registered for it.
        public static bool Deliver(int fromPlayer, byte[] bytes)
        {
            using (Packet packet = new Packet(bytes))
            {
                if (packet.ReadInt() != packet.UnreadLength()) throw new ArgumentException("Not a whole packet");
                int id = packet.ReadInt();
                int index = id >= 0 ? id : -id - 2;
                if (index >= Mod.customPacketHandlers.Length || Mod.customPacketHandlers[index] == null) return false;
                Mod.customPacketHandlers[index](fromPlayer, packet);
                return true;
            }
        }
    }

    public static class ThreadManager
    {
        // Set by the host/test: this machine hosts the session.
        public static bool host;
    }

    public static class Client
    {
        // Set by the host/test: this machine is a client connected to a host.
        public static bool isFullyConnected;
    }

    public static class ClientSend
    {
        // A client asks the host for the packet name's index; in process the answer comes back at once.
        public static void RegisterCustomPacketType(string handlerID)
        {
            int index = Server.RegisterCustomPacketType(handlerID, GameManager.ID);
            if (Mod.CustomPacketHandlerReceived != null) Mod.CustomPacketHandlerReceived(handlerID, index);
        }

        public static void SendUDPData(Packet packet, bool custom)
        {
            packet.WriteLength();
            Transport.Sent.Enqueue(new SentPacket { to = 0, bytes = packet.ToArray() });
        }
    }

    public static class Server
    {
        public static Dictionary<int, ServerClient> clients = new Dictionary<int, ServerClient>();

        // A packet name keeps the index it was given first; new names take the next one, with room for a handler.
        public static int RegisterCustomPacketType(string handlerID, int clientID)
        {
            int index;
            if (!Mod.registeredCustomPacketIDs.TryGetValue(handlerID, out index))
            {
                index = Mod.registeredCustomPacketIDs.Count;
                Mod.registeredCustomPacketIDs[handlerID] = index;
            }
            if (Mod.customPacketHandlers.Length <= index) Array.Resize(ref Mod.customPacketHandlers, index + 1);
            return index;
        }
    }

    // The host's record of one connected player.
    public class ServerClient
    {
        public bool connected;
        public PlayerManager player;
        public UDP udp;

        public class UDP
        {
            public int id;
            public IPEndPoint endPoint;

            // The packet is already finished (WriteLength called), so its bytes go out as they are.
            public void SendData(Packet packet) { Transport.Sent.Enqueue(new SentPacket { to = id, bytes = packet.ToArray() }); }
        }
    }
}
