/*
 * Builds KWP2000 frames (format byte, target, source, length, payload, checksum), sends them over
 * an IEcuTransport, and strips and checks replies. Every service goes through Request, which reads
 * replies until it gets a usable payload, keeps waiting on the pending code and turns other 7F
 * replies into KwpException. The service wrappers check for their positive response id and throw
 * otherwise. Memory reads take a separate raw path when the transport is an Rp1210Transport.
 * KwpException carries the service and the NRC, with text from NrcText.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
    // Negative response: 7F <service> <NRC>.
    public class KwpException : Exception
    {
        public byte Service;
        public byte Nrc;

        public KwpException(byte svc, byte nrc) : base("KWP negative response: service 0x" + svc.ToString("X2") + " -> NRC 0x" + nrc.ToString("X2") + " (" + NrcText(nrc) + ")")
        {
            Service = svc;
            Nrc = nrc;
        }

        /// <summary>
        /// Codes not listed here give "unknown".
        /// </summary>
        public static string NrcText(byte nrc)
        {
            switch (nrc)
            {
            case 0x10: return "generalReject";
            case 0x11: return "serviceNotSupported";
            case 0x12: return "subFunctionNotSupported";
            case 0x13: return "incorrectMessageLengthOrInvalidFormat";
            case 0x21: return "busyRepeatRequest";
            case 0x22: return "conditionsNotCorrect";
            case 0x24: return "requestSequenceError";
            case 0x31: return "requestOutOfRange";
            case 0x33: return "securityAccessDenied";
            case 0x35: return "invalidKey";
            case 0x36: return "exceedNumberOfAttempts";
            case 0x37: return "requiredTimeDelayNotExpired";
            case 0x78: return "requestCorrectlyReceivedResponsePending";
            case 0x7F: return "serviceNotSupportedInActiveSession";
            default: return "unknown";
            }
        }
    }

    public sealed class Kwp2000Client
    {
        private readonly IEcuTransport _transport;
        private byte _testerAddr;
        private byte _ecuAddr;
        /// <summary>
        /// When false, StripFrame accepts frames whatever their checksum, and BadChecksumFrames
        /// never grows.
        /// </summary>
        public bool ValidateIncomingChecksum = true;

        public Kwp2000Client(IEcuTransport transport, byte testerAddr = 0xF1, byte ecuAddr = 0x10)
        {
            _transport = transport;
            _testerAddr = testerAddr;
            _ecuAddr = ecuAddr;
        }

        /// <summary>
        /// Set only after a positive 0x50 reply; it keeps its default of 0 until then.
        /// </summary>
        public byte Session { get; private set; }

        // Two's complement of sum(data[0..n-1]).
        public static byte Checksum(byte[] data, int count)
        {
            // Sums the bytes in an int and keeps the low byte of the negation. Example: 80 10 F1
            // 01 3E sums to 0x1C0, which gives checksum 0x40, and 0x1C0 + 0x40 = 0x200 has a zero
            // low byte.
            int s = 0;
            for (int i = 0; i < count; i++)
            {
                s += data[i];
            }
            return (byte)(-s);
        }

        public static bool ChecksumOk(byte[] data, int count)
        {
            // count must include the checksum byte itself; the frame is valid when the low byte of
            // the total is zero.
            int s = 0;
            for (int i = 0; i < count; i++)
            {
                s += data[i];
            }
            return (s & 0xFF) == 0;
        }

        /// <summary>
        /// Counts replies dropped for a bad checksum; it is never reset.
        /// </summary>
        public int BadChecksumFrames { get; private set; }

        private byte[] BuildFrame(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            // The length field is a single byte, so the payload must be 1 to 255 bytes.
            if (payload.Length < 1 || payload.Length > 255)
            {
                throw new ArgumentOutOfRangeException("payload", "KWP payload must be 1..255 bytes");
            }
            List<byte> body = new List<byte>();
            body.Add(0x80); // format byte with address information
            body.Add(_ecuAddr);
            body.Add(_testerAddr);
            body.Add((byte)payload.Length); // length = number of bytes in optional data field
            body.AddRange(payload);
            byte[] withoutChecksum = body.ToArray();
            byte[] full = new byte[withoutChecksum.Length + 1];
            Array.Copy(withoutChecksum, full, withoutChecksum.Length);
            // Example: TesterPresent is sent as 80 10 F1 02 3E 00 followed by its checksum.
            full[withoutChecksum.Length] = Checksum(withoutChecksum, withoutChecksum.Length);
            return full;
        }

        private byte[] StripFrame(byte[] frame)
        {
            // Six bytes is the minimum: four header bytes, one data byte and the checksum.
            if (frame == null || frame.Length < 6) return null;
            if ((frame[0] & 0x80) == 0) return null;
            int dataLen = frame[3];
            if (dataLen == 0) return null;
            // Example: dataLen 2 gives expectedTotal 7. Bytes beyond that are ignored and not
            // checksummed.
            int expectedTotal = 4 + dataLen + 1;
            if (frame.Length < expectedTotal) return null;
            if (ValidateIncomingChecksum && !ChecksumOk(frame, expectedTotal))
            {
                BadChecksumFrames++;
                return null;
            }
            byte[] payload = new byte[dataLen];
            Array.Copy(frame, 4, payload, 0, dataLen);
            return payload;
        }

        // Send a request and keep waiting (up to 5 tries per timeout) for a final reply.
        public byte[] Request(byte[] payload, int timeoutMs = 1000)
        {
            _transport.Send(BuildFrame(payload));
            // At most five receives, each waiting up to timeoutMs. Timeouts, bad frames and
            // pending replies all use up an attempt, and null comes back when none is final. Any
            // valid payload without 7F is returned as it is, so each caller checks its own
            // positive response id.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                byte[] reply = _transport.Receive(timeoutMs);
                byte[] pl = StripFrame(reply);
                if (pl == null) continue;
                if (pl[0] == 0x7F)
                {
                    // 78 = responsePending: keep waiting. Anything else for this
                    // service is a final NRC; a short reply is reported as NRC 0.
                    if (pl.Length >= 3 && pl[2] == 0x78) continue;
                    if (pl.Length >= 3) throw new KwpException(pl[1], pl[2]);
                    // A 7F reply shorter than three bytes is reported with NRC 0.
                    throw new KwpException(pl.Length >= 2 ? pl[1] : (byte)0, 0);
                }
                return pl;
            }
            return null;
        }

        // StartDiagnosticSession (0x10).
        public byte[] StartDiagnosticSession(byte mode)
        {
            byte[] req = new byte[] { 0x10, mode };
            byte[] pl = Request(req);
            // The positive reply to service 0x10 is 0x50, the request id plus 0x40.
            if (pl == null || pl[0] != 0x50)
            {
                throw new Exception("StartDiagnosticSession failed");
            }
            Session = mode;
            return pl;
        }

        // SecurityAccess (0x27) level N: level maps to subfunctions 2N-1 / 2N.
        public uint RequestSeed(byte level)
        {
            // Level 1 uses subfunction 0x01 for the seed and 0x02 for the key. The byte cast makes
            // level 0 wrap to 0xFF here.
            byte sub = (byte)(level * 2 - 1);
            byte[] req = new byte[] { 0x27, sub };
            byte[] pl = Request(req);
            if (pl == null || pl[0] != 0x67 || pl.Length < 6)
            {
                throw new Exception("RequestSeed failed");
            }
            // pl[1] echoes the subfunction, and the seed is read little-endian from bytes 2 to 5:
            // 67 01 78 56 34 12 gives 0x12345678.
            return (uint)pl[2] | ((uint)pl[3] << 8) | ((uint)pl[4] << 16) | ((uint)pl[5] << 24);
        }

        public bool SendKey(byte level, uint key)
        {
            byte sub = (byte)(level * 2);
            byte[] kb = SeedKey.KeyToBytes(key);
            byte[] req = new byte[] { 0x27, sub, kb[0], kb[1], kb[2], kb[3] };
            byte[] pl = Request(req);
            // A negative reply throws from Request. false means a timeout or some other non-7F
            // reply.
            return pl != null && pl[0] == 0x67;
        }

        public bool SecurityAccess(byte level = 1, uint? overrideKey = null, Action<string> log = null)
        {
            uint seed = RequestSeed(level);
            // overrideKey bypasses SeedToKey. The seed is always requested first, and the key is
            // sent with the same level.
            uint key = overrideKey.HasValue ? overrideKey.Value : SeedKey.SeedToKey(seed);
            if (log != null)
            {
                log("seed = 0x" + seed.ToString("X8"));
                log("key  = 0x" + key.ToString("X8"));
            }
            return SendKey(level, key);
        }

        // ReadDataByIdentifier (0x22): DID = 22 <hi> <lo>.
        public byte[] ReadDataByIdentifier(ushort did)
        {
            byte[] req = new byte[] { 0x22, (byte)(did >> 8), (byte)(did & 0xFF) };
            byte[] pl = Request(req);
            if (pl == null || pl[0] != 0x62)
            {
                throw new Exception("ReadDataByIdentifier 0x" + did.ToString("X4") + " failed");
            }
            // Drops the 62 <hi> <lo> echo, leaving only the record bytes.
            int len = pl.Length - 3;
            byte[] v = new byte[len];
            Array.Copy(pl, 3, v, 0, len);
            return v;
        }

        // TesterPresent (0x3E): returns the first byte of the reply (0x7E) or 0 on timeout.
        public byte TesterPresent()
        {
            // A 7F reply still throws from Request; 0 means only that no final reply arrived.
            byte[] pl = Request(new byte[] { 0x3E, 0x00 });
            return pl == null ? (byte)0 : pl[0];
        }

        // ReadMemoryByAddress (0x23), 3-byte address and 2-byte length.
        public byte[] ReadMemoryByAddress(uint addr, int length)
        {
            Rp1210Transport rp1210 = _transport as Rp1210Transport;
            if (rp1210 != null)
            {
                // On this path, length must be 1 to 65535.
                if (length <= 0 || length > 65535) throw new ArgumentOutOfRangeException("length");
                // Sends the full 32-bit address big-endian, followed by the 2-byte length, through
                // SendRawUds with a 3000 ms wait and without KWP framing.
                byte[] uds = new byte[] { 0x23, 0x25, 0x02, (byte)(addr >> 24), (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr, (byte)(length >> 8), (byte)length };
                byte[] reply = rp1210.SendRawUds(uds, 3000);
                if (reply != null && reply.Length >= 3 && reply[0] == 0x7F) throw new KwpException(reply[1], reply[2]);
                // The reply must be exactly 0x63 followed by length data bytes, otherwise the read
                // fails.
                if (reply == null || reply.Length != length + 1 || reply[0] != 0x63) throw new Exception("Tech Tool memory read: missing or incomplete 0x63 reply");
                byte[] result = new byte[length]; Array.Copy(reply, 1, result, 0, length); return result;
            }
            List<byte> req = new List<byte>();
            req.Add(0x23);
            // On the framed path only the low 24 bits of addr are sent: 0x01234567 goes out as 23
            // 45 67.
            req.Add((byte)((addr >> 16) & 0xFF));
            req.Add((byte)((addr >> 8) & 0xFF));
            req.Add((byte)(addr & 0xFF));
            req.Add((byte)((length >> 8) & 0xFF));
            req.Add((byte)(length & 0xFF));
            byte[] pl = Request(req.ToArray(), 3000);
            if (pl == null || pl[0] != 0x63)
            {
                throw new Exception("ReadMemoryByAddress failed");
            }
            // Returns whatever follows 0x63 without comparing its size to length.
            byte[] data = new byte[pl.Length - 1];
            Array.Copy(pl, 1, data, 0, data.Length);
            return data;
        }

        // WriteMemoryByAddress (0x3D): 3-byte address, 2-byte length, then raw data.
        // Only send if security unlock was accepted. A 7F 3D 33 reply means securityAccess denied.
        public void WriteMemoryByAddress(uint addr, byte[] data)
        {
            List<byte> req = new List<byte>();
            req.Add(0x3D);
            req.Add((byte)((addr >> 16) & 0xFF));
            req.Add((byte)((addr >> 8) & 0xFF));
            req.Add((byte)(addr & 0xFF));
            req.Add((byte)((data.Length >> 8) & 0xFF));
            req.Add((byte)(data.Length & 0xFF));
            req.AddRange(data);
            // With 6 bytes of service, address and length before the data, BuildFrame's 255-byte
            // limit allows at most 249 data bytes; a larger write throws
            // ArgumentOutOfRangeException before anything is sent.
            byte[] pl = Request(req.ToArray(), 3000);
            if (pl == null || pl[0] != 0x7D)
            {
                throw new Exception("WriteMemoryByAddress failed");
            }
        }

        // The part numbers the ECU reports under the identification DIDs; a DID it refuses
        // adds nothing.
        public EcuIdentification Identify()
        {
            EcuIdentification id = new EcuIdentification();
            foreach (ushort did in new ushort[] { 0xF101, 0xF102, 0xF171 })
            {
                try { id.Fields.AddRange(EcuPartParser.Parse(did, ReadDataByIdentifier(did))); }
                catch (Exception) { }
            }
            return id;
        }

        // Unlocks at the given security level, then writes the file's bytes from start on.
        public void WriteFromFile(uint start, string path, int level)
        {
            byte[] data = System.IO.File.ReadAllBytes(path);
            if (!SecurityAccess((byte)level)) throw new Exception("SecurityAccess refused - nothing was written");
            for (int o = 0; o < data.Length; o += 0x80)
            {
                byte[] chunk = new byte[Math.Min(0x80, data.Length - o)];
                Array.Copy(data, o, chunk, 0, chunk.Length);
                WriteMemoryByAddress(start + (uint)o, chunk);
            }
        }
    }

    // What Identify read: the part numbers, as EcuPartParser splits them.
    public sealed class EcuIdentification
    {
        public readonly List<EcuInformationField> Fields = new List<EcuInformationField>();
    }
}
