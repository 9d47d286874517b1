/*
 * The in-memory KWP2000 ECU behind the work window's Simulator button. It answers the frames
 * Kwp2000Client sends - session, security access (with SeedKey, as the client computes it),
 * identification, memory read and write, tester present - from 1 MB of memory that starts at the
 * address it is given. Writing needs the security unlock, as on a real ECU.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Welvetro
{
    internal sealed class SimTransport : IEcuTransport
    {
        readonly uint _base;
        readonly byte[] _memory = new byte[0x100000];
        readonly Queue<byte[]> _replies = new Queue<byte[]>();
        uint _seed;
        bool _unlocked;

        public SimTransport(uint memoryBase) { _base = memoryBase; }

        public bool IsConnected { get; private set; }
        public void Connect() { IsConnected = true; }
        public void Dispose() { IsConnected = false; }

        // A request frame 80 tgt src len data cs gets its answer queued, addressed back.
        public void Send(byte[] frame)
        {
            byte[] q = new byte[frame[3]];
            Array.Copy(frame, 4, q, 0, q.Length);
            byte[] a = Answer(q);
            byte[] reply = new byte[a.Length + 5];
            reply[0] = 0x80; reply[1] = frame[2]; reply[2] = frame[1]; reply[3] = (byte)a.Length;
            Array.Copy(a, 0, reply, 4, a.Length);
            reply[reply.Length - 1] = Kwp2000Client.Checksum(reply, reply.Length - 1);
            lock (_replies) _replies.Enqueue(reply);
        }

        public byte[] Receive(int timeoutMs) { lock (_replies) return _replies.Count > 0 ? _replies.Dequeue() : null; }

        byte[] Answer(byte[] q)
        {
            switch (q[0])
            {
                case 0x10: return new byte[] { 0x50, q[1] };
                case 0x3E: return new byte[] { 0x7E };
                case 0x27:
                    if ((q[1] & 1) == 1)
                    {
                        _seed = (uint)Environment.TickCount | 1;
                        return new byte[] { 0x67, q[1], (byte)_seed, (byte)(_seed >> 8), (byte)(_seed >> 16), (byte)(_seed >> 24) };
                    }
                    byte[] key = SeedKey.KeyToBytes(SeedKey.SeedToKey(_seed));
                    _unlocked = q.Length >= 6 && q[2] == key[0] && q[3] == key[1] && q[4] == key[2] && q[5] == key[3];
                    return _unlocked ? new byte[] { 0x67, q[1] } : new byte[] { 0x7F, 0x27, 0x35 };
                case 0x22:
                    // One main-hardware part and one MSW part under F101.
                    if (q[1] != 0xF1 || q[2] != 0x01) return new byte[] { 0x7F, 0x22, 0x31 };
                    List<byte> id = new List<byte> { 0x62, 0xF1, 0x01, 2, 1 };
                    id.AddRange(Encoding.ASCII.GetBytes("SIM00001P01"));
                    id.Add(5);
                    id.AddRange(Encoding.ASCII.GetBytes("SIM00002P01"));
                    return id.ToArray();
                case 0x23:
                case 0x3D:
                    long at = (q[1] << 16 | q[2] << 8 | q[3]) - _base;
                    int len = q[4] << 8 | q[5];
                    if (at < 0 || at + len > _memory.Length) return new byte[] { 0x7F, q[0], 0x31 };
                    if (q[0] == 0x3D)
                    {
                        if (!_unlocked) return new byte[] { 0x7F, 0x3D, 0x33 };
                        Array.Copy(q, 6, _memory, at, len);
                        return new byte[] { 0x7D };
                    }
                    byte[] data = new byte[len + 1];
                    data[0] = 0x63;
                    Array.Copy(_memory, at, data, 1, len);
                    return data;
                default: return new byte[] { 0x7F, q[0], 0x11 };
            }
        }
    }
}
