/*
 * Stand-in for the VOCOM adapter's RP1210 driver and the ECU on its bench, devices this machine
 * lacks. Welvetro's Rp1210Native binds it (an IRp1210Fake) when config/rp1210.ini names this
 * assembly as [Connection] Driver. Rp1210Adapter.ini beside it names the ECU: [Ecu] Family
 * (EMS2.2, EMS2.3 or EMS2.4) and Flash, the file that holds its flash (loaded when the driver is
 * loaded, saved at disconnect after a change); optional StopReadsAt (hex: from that address on the
 * loader stops answering) and Damaged (hex: reads of that 2 KB sector come back wrong).
 * It answers the frames the program sends on 0x7E0 (replies on 0x7E8): the boot knock (8F + flash
 * size; for EMS2.2 the knock on the 29-bit id 0x112AFFE0), the loader upload (86, then 86 + the
 * CRC-32 of what arrived), ping 40 and the EMS2.2 start frames (opcode + 0x40), block reads
 * 4B addr32 80 len16, the 0x4A digest of its flash, lock/select/erase/program that change its
 * flash, and the UDS 10 xx probe; on J1708 and J1939 it gives the identity of its EMS2.2 flash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Welvetro;

namespace Rp1210Adapter
{
    internal sealed class Adapter : IRp1210Fake
    {
        readonly string _family, _flashPath;
        readonly long _stopAt = -1, _damaged = -1;
        readonly byte[] _flash;
        readonly Queue<byte[]> _rx = new Queue<byte[]>();
        bool _dirty, _dead, _echo;
        string _protocol = "";
        byte[] _prog;              // the 512 bytes being programmed, 64 data frames
        int _progAt, _progN;
        List<byte> _upload;
        int _uploadLen;

        public Adapter()
        {
            string ini = Path.ChangeExtension(new Uri(typeof(Adapter).Assembly.CodeBase).LocalPath, ".ini");
            Dictionary<string, string> s = Rp1210Setup.ReadIni(ini);
            string v;
            _family = s.TryGetValue("Ecu/Family", out v) ? v : "EMS2.3";
            _flashPath = Path.Combine(Path.GetDirectoryName(ini), s.TryGetValue("Ecu/Flash", out v) ? v : "ecu-flash.bin");
            if (s.TryGetValue("Ecu/StopReadsAt", out v)) _stopAt = Rp1210Setup.Hex(v);
            if (s.TryGetValue("Ecu/Damaged", out v)) _damaged = Rp1210Setup.Hex(v);
            _flash = new byte[_family == "EMS2.2" ? 0x201000 : _family == "EMS2.4" ? 0x840000 : 0x408000];
            for (int i = 0; i < _flash.Length; i++) _flash[i] = 0xFF;
            if (File.Exists(_flashPath)) { byte[] f = File.ReadAllBytes(_flashPath); Array.Copy(f, _flash, Math.Min(f.Length, _flash.Length)); }
        }

        public short ClientConnect(short deviceId, string protocol)
        {
            _protocol = protocol ?? "";
            _echo = false;
            _rx.Clear();
            return 1;
        }

        public short ClientDisconnect(short clientId)
        {
            if (_dirty) { File.WriteAllBytes(_flashPath, _flash); _dirty = false; }
            _rx.Clear();
            return 0;
        }

        public short SendCommand(short cmd, short clientId, byte[] data, short size)
        {
            if (cmd == 16) _echo = size > 0 && data[0] != 0;   // echo of sent messages
            return 0;
        }

        public short ReadMessage(short clientId, byte[] buf, short size)
        {
            if (_rx.Count == 0) return 0;
            byte[] m = _rx.Dequeue();
            int n = Math.Min(m.Length, size);
            Array.Copy(m, buf, n);
            return (short)n;
        }

        public short SendMessage(short clientId, byte[] msg, short size)
        {
            if (_protocol.StartsWith("J1708")) Legacy(msg.Length > 3 ? msg[3] : -1, new byte[] { 128 }, true);
            else if (_protocol.StartsWith("J1939"))
            {
                // A PGN 59904 request: 00 EA 00, priority, source, destination, the PGN asked for.
                if (size >= 9 && msg[0] == 0 && msg[1] == 0xEA && msg[2] == 0 && (msg[5] == 0 || msg[5] == 255))
                    Legacy(msg[6] | msg[7] << 8 | msg[8] << 16, new byte[] { msg[6], msg[7], msg[8], 6, 0, msg[4] }, false);
            }
            else if (_protocol.StartsWith("CAN"))
            {
                // type, the id (2 or 4 bytes), 8 data bytes
                int idLen = size - 9;
                uint id = 0;
                for (int i = 1; i <= idLen; i++) id = id << 8 | msg[i];
                byte[] d = new byte[8];
                Array.Copy(msg, 1 + idLen, d, 0, 8);
                if (_echo) Put(true, msg);
                Can(id, d);
            }
            return 0;
        }

        // One received message: timestamp, the echo byte when echo is on, the body.
        void Put(bool own, byte[] body)
        {
            var m = new List<byte>();
            int t = Environment.TickCount;
            m.AddRange(new[] { (byte)(t >> 24), (byte)(t >> 16), (byte)(t >> 8), (byte)t });
            if (_echo) m.Add((byte)(own ? 1 : 0));
            m.AddRange(body);
            _rx.Enqueue(m.ToArray());
        }

        void Reply(byte[] d)
        {
            var body = new byte[3 + d.Length];
            body[1] = 0x07; body[2] = 0xE8;
            d.CopyTo(body, 3);
            Put(false, body);
        }

        // The request with its opcode replaced.
        static byte[] Echo(byte[] d, int op) { var r = (byte[])d.Clone(); r[0] = (byte)op; return r; }

        // ECU address -> offset in the flash file, -1 outside it.
        long Offset(long a)
        {
            long o = -1;
            if (_family == "EMS2.4") o = Ems24WriteProtocol.FileOffset((int)a);
            else if (a < (_family == "EMS2.2" ? 0x200000 : 0x400000)) o = a;
            else if (_family == "EMS2.2") { if (a >= 0xFFFC00 && a < 0x1000000) o = 0x200000 + a - 0xFFFC00; }
            else if (a >= 0xEFC000 && a < 0xF00000) o = 0x400000 + a - 0xEFC000;
            else if (a >= 0xFFC000 && a < 0x1000000) o = 0x404000 + a - 0xFFC000;
            return o < _flash.Length ? o : -1;
        }

        void Fill(long a, int len, byte[] data)
        {
            for (int i = 0; i < len; i++)
            {
                long o = Offset(a + i);
                if (o < 0) continue;
                if (data == null) _flash[o] = 0xFF;
                else _flash[o] &= data[i];      // programming only clears bits
            }
            _dirty = true;
        }

        void Can(uint id, byte[] d)
        {
            bool ems22 = _family == "EMS2.2", ems24 = _family == "EMS2.4";
            if (id == 0x112AFFE0u) { if (ems22) { _dead = false; Reply(new byte[] { 0x8F, 0, 0, 0, 0, 0, 0, 0 }); } return; }
            if (id != 0x7E0u) return;
            // data frames of an upload or a program block are taken as they come, whatever their first byte
            if (_upload != null)
            {
                _upload.AddRange(d);
                if (_upload.Count >= _uploadLen) { Reply(Ems23WriteProtocol.AddrFrame(0x86, 0, (int)Checksums.Crc32(_upload.ToArray(), 0, _uploadLen))); _upload = null; }
                return;
            }
            if (_prog != null)
            {
                Array.Copy(d, 0, _prog, _progN++ * 8, 8);
                if (_progN == 64) { Fill(_progAt, 512, _prog); _prog = null; Reply(Echo(d, 0x87)); }
                return;
            }
            if (d[0] == 0x4F && !ems22) { _dead = false; Reply(Ems23WriteProtocol.AddrFrame(0x8F, 0, ems24 ? 0x840000 : 0x400000)); return; }
            if (_dead) return;
            int a = d[1] << 16 | d[2] << 8 | d[3], len = d[4] << 24 | d[5] << 16 | d[6] << 8 | d[7];
            switch (d[0])
            {
                case 0x46: _upload = new List<byte>(); _uploadLen = len; Reply(Echo(d, 0x86)); break;
                case 0x40: case 0x42: case 0x43: case 0x44: case 0x45: case 0x32: Reply(new byte[] { (byte)(d[0] + 0x40), 0, 0, 0, 0, 0, 0, 0 }); break;
                case 0x41: Reply(new byte[] { 0x81, 0x55, 0x54, 0, 0, 0, 0, 0 }); break;            // chip id: MPC5554
                case 0x00: Reply(new byte[] { 0x40, 0x01, 0, 0, 0, 0, 0, 0 }); break;              // select: ready
                case 0x49: Reply(Echo(d, 0x89)); break;                                           // lock / select block
                case 0x47: if (len != 0) { _prog = new byte[512]; _progN = 0; _progAt = a; Reply(Echo(d, 0x87)); } break;
                case 0x48:
                    if (!ems24) { Fill(a, len, null); Reply(Echo(d, 0x88)); }                     // erase window
                    else if (d[1] == 0) Reply(new byte[] { 0x88, 0x01, 0, 0, 0, 0, 0, 0 });        // poll: ready
                    else
                    {
                        foreach (var b in Ems24WriteProtocol.Blocks) if (b.NN == d[2]) Fill(b.EcuBase, b.Size, null);
                        Reply(new byte[] { 0x88, 0x01, d[2], 0, 0, 0, 0, 0 });
                    }
                    break;
                case 0x4A:
                    if (Offset(a) < 0) break;
                    Reply(Echo(d, 0x8A));
                    Reply(Ems23WriteProtocol.ComputeSectorDigest(_flash, (int)Offset(a)));
                    break;
                case 0x4B:
                    long at = (uint)a << 8 | d[4];
                    if (_stopAt >= 0 && at >= _stopAt) { _dead = true; break; }
                    for (int k = 0; k < (d[6] << 8 | d[7]); k += 8)
                    {
                        var f = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            long o = Offset(at + k + i);
                            f[i] = o < 0 ? (byte)0xFF : _flash[o];
                            if ((at + k + i) / 2048 * 2048 == _damaged) f[i] ^= 0x55;
                        }
                        Reply(f);
                    }
                    break;
                default:
                    // the UDS session probe (10 xx) in a single ISO-TP frame: positive answer 50 xx
                    if (d[0] >= 2 && d[0] <= 7 && d[1] == 0x10) Reply(new byte[] { 2, 0x50, d[2], 0, 0, 0, 0, 0 });
                    break;
            }
        }

        // J1708 PIDs 243 / 234 / 237 and J1939 PGNs FEEB / FEDA / FEEC: component, software, VIN of the EMS2.2 flash.
        void Legacy(int key, byte[] head, bool j1708)
        {
            Ems22Identity id = Ems22Format.IdentityFromImage(_flash);
            string text = key == 243 || key == 0xFEEB ? (id.Hardware == null ? null : "VOLVO*" + id.Hardware + "*")
                : key == 234 || key == 0xFEDA ? (id.Software == null ? null : (j1708 ? "" : "\u0002") + id.Software + "*" + id.UpdateSoftware + "*")
                : key == 237 || key == 0xFEEC ? id.Vin : null;
            if (text == null) return;
            var body = new List<byte>(head);
            if (j1708) { body.Add((byte)key); body.Add((byte)text.Length); }
            body.AddRange(Encoding.ASCII.GetBytes(text));
            Put(false, body.ToArray());
        }
    }
}
