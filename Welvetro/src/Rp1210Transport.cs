/*
 * Adapts an RP1210 driver DLL into the program's ECU transport. Outgoing KWP 2000 frames are
 * stripped to their data and packed into RP1210 send buffers holding a message type, a CAN id and
 * an extended address. Received RP1210 messages are checked for their indication and echo bytes,
 * filtered by CAN id and rewrapped as KWP 2000 response frames. Connect must run before any send
 * or receive: it loads the DLL, opens a client, runs the optional init commands and sets echo. The
 * raw UDS helpers, the bus monitor, message-type auto-detection and identification preparation
 * share that client and config, and each polls ReadMessage until a deadline; a SetupAPI helper
 * separately checks whether a matching USB adapter is plugged in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Welvetro
{
    /// <summary>
    /// RP1210 transport: talks to the VOCOM through the vendor's RP1210 DLL.
    ///
    /// Received messages (ReadMessage):
    ///   timestamp(4)  [echo byte if echo is on]  byte:=indication(0=data)  byte:=msgType
    ///   dword:=CanId(4)  byte:=extAddress  data[...]
    /// Sent messages (SendMessage):
    ///   byte:=msgType  dword:=CanId(4)  byte:=extAddress  data[...]
    /// </summary>
    public sealed class Rp1210Transport : IEcuTransport, IDisposable, IFunctionalUds
    {
        /// <summary>
        /// Shared and mutable: AutoDetectMsgType writes MsgType into this object, so the caller's
        /// config instance keeps the detected type and every later send uses it.
        /// </summary>
        private readonly Rp1210Config _cfg;
        /// <summary>
        /// Tester and ECU addresses are used only by WrapKwp, as the third and second bytes of the
        /// rebuilt response header; they never go on the CAN bus.
        /// </summary>
        private readonly byte _testerAddr;
        private readonly byte _ecuAddr;
        private Rp1210Native _dll;
        /// <summary>
        /// -1 means no open client. Valid RP1210 client ids are 0..127, and IsConnected simply
        /// tests for a non-negative value.
        /// </summary>
        private short _clientId = -1;
        /// <summary>
        /// Nothing clears this once it is set, Disconnect included, so every later
        /// SendPhysicalAddrPair on this object goes straight to the 13-byte form.
        /// </summary>
        private bool _fc13; // set when the driver only accepts the 13-byte SendCommand(34) layout
        /// <summary>
        /// Count of all real received messages seen by Receive()/SendRawUds()/
        /// WaitForEcuFrame(), including ones the KWP2000 layer then discards
        /// (filtered frames, ...). Used to distinguish "driver connected to the bus
        /// but no ECU traffic" from "no bus at all".
        /// </summary>
        public int EcuFramesSeen { get; private set; }
        /// <summary>Resets the ECU-frame counter, for a fresh per-attempt reading.</summary>
        public void ResetBusStats()
        {
            EcuFramesSeen = 0;
        }
        /// <summary>
        /// Defaults to an empty delegate, so the many Log calls below never need a null check;
        /// callers replace it to capture driver traffic.
        /// </summary>
        public Action<string> Log = delegate { };

        /// <summary>
        /// The default addresses 0xF1 (tester) and 0x10 (ECU) match the KWP frames the caller
        /// builds and expects back.
        /// </summary>
        public Rp1210Transport(Rp1210Config cfg, byte testerAddr = 0xF1, byte ecuAddr = 0x10)
        {
            _cfg = cfg;
            _testerAddr = testerAddr;
            _ecuAddr = ecuAddr;
        }

        public short ClientId { get { return _clientId; } }

        /// <summary>
        /// Closes this transport's own client so that the legacy links can open theirs on the same
        /// device, then reconnects in finally even if identification throws. If Connect throws
        /// there, that exception replaces any exception from Identify.
        /// </summary>
        public LegacyIdentification IdentifyLegacy(Action<string> log)
        {
            Disconnect(); // keep one client at a time
            try
            {
                LegacyEcuConfig profile = Rp1210Setup.LoadLegacyProfile();
                // Each call of make builds a new legacy link over the same config, so LegacyEcu
                // decides how many links it opens and when.
                Func<ILegacyLink> make = delegate { return new Rp1210LegacyLink(_cfg); };
                return LegacyEcu.Identify(make, log, profile.TimeoutMs, profile);
            }
            finally
            {
                Connect();
            }
        }

        public bool IsConnected { get { return _clientId >= 0; } }

        public string Describe()
        {
            return string.Format("RP1210 {0}  DeviceID={1}  proto='{2}'\n  REQ CANID=0x{3:X8}  RSP CANID=0x{4:X8}  bigendian={5} extaddr=0x{6:X2}",
                _cfg.DllPath, _cfg.DeviceId, _cfg.Protocol, _cfg.RequestCanId, _cfg.ResponseCanId, _cfg.CanIdBigEndian, _cfg.ExtAddress);
        }

        // ---------------------------------------------------------------- connect

        public void Connect()
        {
            // Connect does nothing on an open client, so the DLL is not reloaded and the init
            // commands are not repeated.
            if (IsConnected) return;
            // If ClientConnect fails below, the exception leaves _dll loaded with _clientId still
            // -1; Disconnect, or the next Connect here, disposes the DLL in that state.
            if (_dll != null) _dll.Dispose();
            _dll = new Rp1210Native(_cfg.DllPath);
            Log("Loaded " + _dll.LoadedPath);

            // A couple of tries with a short backoff recovers from a transient
            // ClientConnect failure of the driver.
            short rc = -1;
            // A setting of zero or less still gives one attempt. With 3, ClientConnect is called
            // up to three times with 500 ms pauses, so a full failure adds about 1 s.
            int tries = Math.Max(1, _cfg.ConnectAttempts);
            for (int attempt = 1; attempt <= tries; attempt++)
            {
                rc = _dll.ClientConnect(_cfg.DeviceId, _cfg.Protocol, _cfg.TxBufferSize, _cfg.RcvBufferSize, 0);
                // Only 0..127 is a client id; any other value is an error code for GetErrorMsg.
                if (rc >= 0 && rc <= 127)
                    break;
                Log("ClientConnect rc=" + rc + " '" + _dll.GetErrorMsg(rc) + "' (attempt " + attempt + "/" + tries + ", retrying)");
                if (attempt < tries)
                    System.Threading.Thread.Sleep(500);
            }
            // rc holds the result of the last attempt, so the exception reports the final error
            // code.
            if (rc < 0 || rc > 127)
            {
                string msg = _dll.GetErrorMsg(rc);
                throw new Rp1210ConnectException(rc, msg, _dll.LoadedPath, _cfg.DeviceId,
                    "RP1210_ClientConnect failed (rc=" + rc + ", devid=" + _cfg.DeviceId + "): " + msg);
            }
            // IsConnected becomes true only here, after a valid id has been returned.
            _clientId = rc;
            Log("ClientConnect rc=" + rc + "  errmsg('" + _dll.GetErrorMsg(rc) + "')");

            // The version read is optional, and a failure is only logged so that it cannot stop
            // the connection.
            if (_cfg.QueryVersion)
            {
                try { Log("  Version: " + _dll.ReadVersion(_clientId)); }
                catch (Exception e) { Log("  (ReadVersion skipped: " + e.Message + ")"); }
            }

            // give the driver a breath before the init commands
            System.Threading.Thread.Sleep(50);
            // The init sequence runs before the required commands below, so the later command 16
            // replaces the zero that the init sends with the same command.
            if (_cfg.InitSequence)
                ApplyTechToolInit();

            // The echo setting must match EchoEnabled, because HeaderLen, IsActualMessage and
            // ParseResponse expect the extra echo byte exactly when echo is on. Unlike the init
            // steps, a failure here throws and leaves the client open.
            RequireCommand(16, new byte[] { (byte)(_cfg.EchoEnabled ? 1 : 0) });   // echo on/off
            RequireCommand(18, new byte[] { 0x01 });

            // Discards whatever the driver queued during connect and init, so the first Receive
            // sees only replies to real requests.
            Flush();
        }

        /// <summary>
        /// Replicate Tech Tool's RP1210 init sequence. These go straight to SendCommand.
        /// </summary>
        public void ApplyTechToolInit()
        {
            Log("Tech Tool init: RP1210_SendCommand sequence (exact ISO15765 replication)...");
            // Each step goes through Cmd, so a rejected step is only logged; the sequence keeps
            // going, and so does Connect.
            Cmd(16, new byte[1]);                                              // 1.
            Cmd(3, new byte[0]);                                               // 2.
            Cmd(14, new byte[] { 0x07, 0x01 });                                // 3.
            // The short-lived second client is opened and closed twice while the main client stays
            // open.
            IoClientCycle(); IoClientCycle();                                  // 4-5. connect/disconnect an "IO:" client, twice
            Cmd(14, new byte[] { 0x01, 0x00 });                                // 6.
            Cmd(9, new byte[] { 0x01, 0x1F, 0xFE, 0, 0, 0, 0x1F, 0x40, 0, 0, 0 }); // 7.
            Cmd(17, new byte[0]);                                              // 8.
            Cmd(9, new byte[] { 0x01, 0x1F, 0xFE, 0, 0, 0, 0x1F, 0x40, 0, 0, 0 }); // 9. repeat
            Cmd(35, new byte[0]);                                              // 10.
        }

        /// <summary>
        /// Opens a second client on the same device with the "IO:" protocol string and closes it at
        /// once if the id is valid. Errors are logged and swallowed, and _clientId is never
        /// touched.
        /// </summary>
        private void IoClientCycle()
        {
            try
            {
                short c = _dll.ClientConnect(_cfg.DeviceId, "IO:AllowMultipleNonDefaultParameterClients=1", _cfg.TxBufferSize, _cfg.RcvBufferSize, 0);
                Log("  IO ClientConnect rc=" + c + " '" + _dll.GetErrorMsg(c) + "'");
                if (c >= 0 && c <= 127) { _dll.ClientDisconnect(c); Log("  IO ClientDisconnect(" + c + ")"); }
            }
            catch (Exception e) { Log("  IO client cycle error: " + e.Message); }
        }

        public void SendPhysicalAddrPair()
        {
            // Build the 15-byte RP1210C pair once
            byte[] pair = BuildPhysicalAddrPair();

            // On the first call, or while the 15-byte form has never been rejected, the RP1210C
            // layout is tried first.
            if (!_fc13)
            {
                // First exchange uses the full 15-byte RP1210C layout. If the driver rejects it we
                // retry with the 13-byte layout, so an older driver still gets the address pair.
                short rc15 = Cmd(34, pair);
                // rc 0 is success; any other code, or -1 from a Cmd exception, switches this
                // object to the 13-byte form.
                if (rc15 == 0) return;
                Log("  SendCommand(34) 15-byte (RP1210C) rc=" + rc15 + " - retrying with the 13-byte RP1210B layout (older VOCOM driver)");
                _fc13 = true;
            }

            // The 13-byte form is the first 13 bytes of the same pair: the message type, both CAN
            // ids, both extended addresses and the two zero bytes. The trailing FF FF is dropped.
            byte[] data13 = new byte[13];
            Array.Copy(pair, 0, data13, 0, 13);
            short rc = Cmd(34, data13);
            // Throws only when the 13-byte form also fails; later calls still skip the 15-byte
            // attempt because _fc13 stays set.
            if (rc != 0) throw new Exception("RP1210 SendCommand(34) failed in both layouts (15 and 13 bytes), rc=" + rc + ": " + _dll.GetErrorMsg(rc));
        }

        /// <summary>
        /// Build the SendPhysicalAddrPair payload.
        /// 15 bytes fixed. Fields: MsgType(1), ResponseAddress(4), ExtAddress(1),
        /// RequestAddress(4), ExtAddress(1), reserved(4) ={0,0,255,255}.
        /// </summary>
        public byte[] BuildPhysicalAddrPair()
        {
            // Bytes 11 and 12 keep their zero from array creation, giving the 0,0,255,255 tail
            // together with bytes 13 and 14.
            byte[] data = new byte[15];
            data[0] = _cfg.MsgType;                       // b0: message type
            // Byte order follows CanIdBigEndian, the same as in the send buffers, so the driver
            // sees both ids in one convention.
            WriteCanId(data, 1, _cfg.ResponseCanId);      // b1..b4: response address
            data[5] = _cfg.ExtAddress;                    // b5: extended address for response
            WriteCanId(data, 6, _cfg.RequestCanId);       // b6..b9: request address
            data[10] = _cfg.ExtAddress;                   // b10: extended address for request
            data[13] = 0xFF; data[14] = 0xFF;             // b11..b14: reserved (=0,0,255,255)
            return data;
        }

        /// <summary>
        /// Unlike Cmd, any non-zero rc throws, including the -1 that Cmd returns when the call
        /// itself threw.
        /// </summary>
        private void RequireCommand(short cmd, byte[] data)
        {
            short rc = Cmd(cmd, data);
            if (rc != 0)
                throw new Exception("RP1210 SendCommand(" + cmd + ") failed rc=" + rc + ": " + _dll.GetErrorMsg(rc));
        }

        /// <summary>Used by the Wizard to run a single vendor-specific RP1210 command.</summary>
        public short VendorCommand(short cmd, byte[] data)
        {
            // Returns the raw rc without throwing, so the caller must check it.
            return Cmd(cmd, data);
        }

        /// <summary>SendCommand that never throws; logs and returns the rc.</summary>
        private short Cmd(short cmd, byte[] data)
        {
            // The try also covers a null data array or an unloaded DLL; both end as a logged error
            // and rc -1.
            try
            {
                short rc = _dll.SendCommand(cmd, _clientId, data, (short)data.Length);
                Log("  SendCommand(" + cmd + ") len=" + data.Length + " rc=" + rc);
                return rc;
            }
            catch (Exception e) { Log("  SendCommand(" + cmd + ") error: " + e.Message); return -1; }
        }

        /// <summary>
        /// Can be called repeatedly: the client id is reset and the DLL released only when present,
        /// and ClientDisconnect errors are ignored so the DLL is still disposed.
        /// </summary>
        public void Disconnect()
        {
            if (_clientId >= 0 && _dll != null)
            {
                try { _dll.ClientDisconnect(_clientId); } catch { }
                _clientId = -1;
            }
            if (_dll != null) { _dll.Dispose(); _dll = null; }
        }

        // ------------------------------------------------------------------ send

        public void Send(byte[] frame)
        {
            // Only the KWP data bytes go to the driver; the format, target, source, length and
            // checksum bytes are local framing.
            byte[] payload = ExtractPayload(frame);
            if (payload == null) throw new Exception("Rp1210.Send: malformed KWP frame");
            // With IncludePci, prepend the ISO15765 single-frame PCI byte ourselves.
            if (_cfg.IncludePci) payload = AddPci(payload);

            // Uses the current MsgType, which AutoDetectMsgType may have changed, and the physical
            // request id.
            byte[] buf = BuildSendBuffer(_cfg.RequestCanId, payload, _cfg.MsgType);
            short rc = _dll.SendMessage(_clientId, buf, (short)buf.Length, 0, 1);
            // Any non-zero SendMessage rc throws, and the frame is logged only after a successful
            // send.
            if (rc != 0) throw new Exception("RP1210_SendMessage failed rc=" + rc + ": " + _dll.GetErrorMsg(rc));
            if (_cfg.RawLog) Log("  TX cannid=0x" + _cfg.RequestCanId.ToString("X8") + " data=" + BitConverter.ToString(payload));
        }

        /// <summary>
        /// Polls ReadMessage until a real ECU message arrives (indications and filtered
        /// frames are skipped) and returns it wrapped as a KWP 2000 response frame,
        /// or null on timeout.
        /// </summary>
        public byte[] Receive(int timeoutMs)
        {
            // With timeoutMs of zero or less the loop never runs and null is returned without any
            // read.
            int deadline = Environment.TickCount + timeoutMs;
            // One buffer serves every read in this call; RcvBufferSize caps the message length the
            // driver can return.
            byte[] rb = new byte[_cfg.RcvBufferSize];
            while (Environment.TickCount - deadline < 0)
            {
                short rc = _dll.ReadMessage(_clientId, rb, (short)rb.Length, 0);
                // Driver errors are logged and retried until the deadline instead of thrown, so a
                // transient read error looks like a timeout.
                if (rc < 0)
                {
                    if (_cfg.RawLog) Log("  ReadMessage rc=" + rc + " (" + ErrorText(rc) + ")");
                    System.Threading.Thread.Sleep(_cfg.PollIntervalMs);
                    continue;
                }
                if (rc == 0) { System.Threading.Thread.Sleep(_cfg.PollIntervalMs); continue; }   // none ready
                int total = rc;
                // Counted before filtering, so frames from other CAN ids still show that the bus
                // carries ECU traffic.
                if (IsActualMessage(rb, total)) EcuFramesSeen++;
                if (_cfg.RawLog) Log("  RX rc=" + total + " raw=" + BitConverter.ToString(rb, 0, Math.Min(total, 24)) + (total > 24 ? "..." : ""));
                int dataLen = ComputeDataLen(total, rb);
                byte[] uds = ParseResponse(rb, total, dataLen);
                // Discarded frames loop without sleeping, so a backlog of indications or filtered
                // frames drains quickly; the deadline is not extended.
                if (uds == null)
                {
                    if (_cfg.RawLog) Log("    (frame discarded by ParseResponse: indication/filter)");
                    continue;
                }
                // Example with default addresses: payload 7E 00 comes back as 80 10 F1 02 7E 00
                // followed by the checksum.
                return WrapKwp(uds);
            }
            return null;
        }

        // --------------------------------------------------------------- frame i/o

        /// <summary>
        /// Strip the KWP 2000/ISO 14230-2 0x80 format byte header and the trailing
        /// checksum so only the raw data (e.g. "01 0C") remains. Returns null if the
        /// frame is malformed.
        /// </summary>
        private static byte[] ExtractPayload(byte[] frame)
        {
            // The smallest frame has six bytes: format, target, source, length, one data byte and
            // the checksum.
            if (frame == null || frame.Length < 6) return null; // smallest: 80 11 F1 01 <svc> CS
            // Only the high bit of the format byte is checked; the length is always taken from the
            // separate length byte.
            if ((frame[0] & 0x80) == 0) return null;            // not a 0x80 header byte
            // Example: 80 10 F1 02 3E 00 CS gives dataLen 2, needs at least 7 bytes and yields 3E
            // 00. Bytes after the checksum are ignored.
            int dataLen = frame[3];
            if (dataLen == 0 || frame.Length < 4 + dataLen + 1) return null;
            // A bad checksum throws rather than returning null, so Send reports it with its own
            // message instead of "malformed".
            if (!Kwp2000Client.ChecksumOk(frame, 4 + dataLen + 1)) throw new Exception("Rp1210.Send: KWP frame checksum is wrong - refusing to send it");
            byte[] data = new byte[dataLen];
            Array.Copy(frame, 4, data, 0, dataLen);             // skip fmt/target/source/length
            return data;
        }

        /// <summary>Wraps a response payload in a KWP 2000 0x80 response frame (so the caller's
        /// Kwp2000Client parses it unchanged) with a valid checksum.</summary>
        private byte[] WrapKwp(byte[] payload)
        {
            var w = new List<byte>();
            // Order: format byte 0x80, the ECU address, the tester address, then the payload
            // length.
            w.Add(0x80); w.Add(_ecuAddr); w.Add(_testerAddr); w.Add((byte)payload.Length);
            w.AddRange(payload);
            byte[] hdr = w.ToArray();
            // The checksum covers the four header bytes and the payload, and is appended as the
            // last byte.
            w.Add(Kwp2000Client.Checksum(hdr, hdr.Length));
            return w.ToArray();
        }

        /// <summary>ISO15765 PCI: single-frame = byte(len 0..7) + payload. Only for &lt;8 bytes.</summary>
        private static byte[] AddPci(byte[] uds)
        {
            // Single-frame PCI keeps the length in the low nibble with a zero high nibble; for
            // example, 3E 00 becomes 02 3E 00.
            byte[] wire = new byte[uds.Length + 1];
            wire[0] = (byte)(uds.Length & 0x0F);
            Array.Copy(uds, 0, wire, 1, uds.Length);
            return wire;
        }

        private void WriteCanId(byte[] buf, int off, uint id)
        {
            // Example id 0x12345678: big-endian writes 12 34 56 78, and little-endian writes 78 56
            // 34 12.
            if (_cfg.CanIdBigEndian)
            {
                buf[off + 0] = (byte)((id >> 24) & 0xFF);
                buf[off + 1] = (byte)((id >> 16) & 0xFF);
                buf[off + 2] = (byte)((id >> 8) & 0xFF);
                buf[off + 3] = (byte)(id & 0xFF);
            }
            else
            {
                buf[off + 0] = (byte)(id & 0xFF);
                buf[off + 1] = (byte)((id >> 8) & 0xFF);
                buf[off + 2] = (byte)((id >> 16) & 0xFF);
                buf[off + 3] = (byte)((id >> 24) & 0xFF);
            }
        }

        /// <summary>
        /// The exact inverse of WriteCanId under the same flag, so ids read back compare correctly
        /// with ResponseCanId.
        /// </summary>
        private uint ReadCanId(byte[] buf, int off)
        {
            if (_cfg.CanIdBigEndian)
                return (uint)((buf[off + 0] << 24) | (buf[off + 1] << 16) | (buf[off + 2] << 8) | buf[off + 3]);
            return (uint)((buf[off + 3] << 24) | (buf[off + 2] << 16) | (buf[off + 1] << 8) | buf[off + 0]);
        }

        /// <summary>Fixed overhead of a received message = everything except Data[].</summary>
        private int HeaderLen()
        {
            // timestamp(4) [echo?] indication mt CANID(4) extaddr
            return 4 + (_cfg.EchoEnabled ? 1 : 0) + 1 + 1 + 4 + 1;
        }

        /// <summary>Both sign conventions, as drivers are inconsistent.</summary>
        private string ErrorText(short rc)
        {
            // Queries the driver with both -rc and rc; for rc = -5, the texts for 5 and -5 are
            // both logged.
            string neg = _dll.GetErrorMsg((short)(-rc));
            string pos = _dll.GetErrorMsg(rc);
            return "code(-rc)=" + (-rc) + " '" + neg + "' / code(rc)=" + rc + " '" + pos + "'";
        }

        /// <summary>Payload length of a received message: total minus the header, never negative.</summary>
        private int ComputeDataLen(int total, byte[] buf)
        {
            // Example with echo off: the header is 11 bytes, so a 15-byte message carries 4 data
            // bytes; anything of 11 bytes or fewer gives 0.
            int headerLen = HeaderLen();
            if (total > headerLen) return total - headerLen;
            return Math.Max(0, total - headerLen);
        }

        /// <summary>
        /// Formats a received message for Monitor, field by field in ParseResponse's order but with
        /// no id filter; messages shorter than the header are dumped as plain hex.
        /// </summary>
        private string DumpBuffer(byte[] buf, int total)
        {
            if (total < HeaderLen()) return "short(" + total + ") " + BitConverter.ToString(buf, 0, total);
            int p = 4;
            // The echo byte exists only when echo is on; otherwise 0 is shown and the indication
            // starts at offset 4.
            byte echo = _cfg.EchoEnabled ? buf[p++] : (byte)0;
            byte ind = buf[p++];
            byte mt = buf[p++];
            // The CAN id is read only when all four bytes are present, but p still advances by 4
            // so that the data offset stays fixed.
            uint cid = total >= p + 4 ? ReadCanId(buf, p) : 0; p += 4;
            byte ea = total > p ? buf[p++] : (byte)0;
            int n = total - p;
            string data = n > 0 ? BitConverter.ToString(buf, p, n) : "";
            return "echo=" + echo + " indication=" + ind + " mt=0x" + mt.ToString("X2") + " id=0x" + cid.ToString("X8") + " ea=0x" + ea.ToString("X2") + " data=[" + data + "]";
        }

        /// <summary>
        /// True for a real received message, false for an indication/echo.
        /// indication must be 0 and (if echo is on) the echo byte must be 0 too.
        /// </summary>
        private bool IsActualMessage(byte[] buf, int total)
        {
            // Rejects a byte count larger than the buffer, so the index reads below stay inside
            // it.
            if (buf == null || total > buf.Length) return false;
            if (total < HeaderLen()) return false;
            // Offsets: timestamp 0..3, then with echo on the echo byte at 4 and the indication at
            // 5; with echo off the indication is at 4.
            int p = 4;                         // skip the 4-byte timestamp
            if (_cfg.EchoEnabled)
            {
                if (buf[p++] != 0x00) return false;   // echo byte, must be 0
            }
            if (buf[p] != 0x00) return false;          // indication, must be 0
            return true;
        }

        /// <summary>
        /// The whole array length is used as the message length, so the buffer must be sized
        /// exactly to the message; spare bytes would become payload.
        /// </summary>
        public byte[] DecodeUds(byte[] buffer)
        {
            // Returns the reply payload from a received message buffer,
            // or null if it's an indication/echo/non-message.
            if (buffer == null) return null;
            return ParseResponse(buffer, buffer.Length, 0);
        }

        public void Flush()
        {
            // Does nothing without an open client, so it can run before Connect or after
            // Disconnect.
            if (!IsConnected) return;
            byte[] rb = new byte[_cfg.RcvBufferSize];
            // At most 200 reads, stopping at the first empty read or error, so constant bus
            // traffic cannot keep it looping forever.
            for (int i = 0; i < 200; i++)
            {
                short rc = _dll.ReadMessage(_clientId, rb, (short)rb.Length, 0);
                if (rc <= 0) break;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        // --------------------------------------------------------------- raw public

        /// <summary>Message types 2 and 3 use extended addressing.</summary>
        private static bool HasExtAddr(byte mt) { return mt == 2 || mt == 3; }

        /// <summary>
        /// The header is always 6 bytes, with the extended address included whatever the message
        /// type. Payload 3E 00 gives an 8-byte buffer: type, 4 id bytes, ext address, 3E, 00.
        /// </summary>
        public byte[] BuildSendBuffer(uint canId, byte[] payload, byte msgType)
        {
            var buf = new byte[6 + payload.Length];
            int k = 0;
            buf[k++] = msgType;                       // byte0: message type
            WriteCanId(buf, k, canId); k += 4;        // bytes1-4: CanId
            buf[k++] = _cfg.ExtAddress;               // byte5: extended address
            Array.Copy(payload, 0, buf, k, payload.Length);
            return buf;
        }

        /// <summary>
        /// Uses the current MsgType from the config.
        /// </summary>
        public void SendUdsTo(uint canId, byte[] uds) { SendUdsTo(canId, uds, _cfg.MsgType); }

        /// <summary>Send a raw UDS (or KWP) payload to an arbitrary CAN id with the given type.</summary>
        public void SendUdsTo(uint canId, byte[] uds, byte msgType)
        {
            byte[] buf = BuildSendBuffer(canId, uds, msgType);
            short rc = _dll.SendMessage(_clientId, buf, (short)buf.Length, 0, 1);
            // Throws on any non-zero rc, so callers such as AutoDetectMsgType catch it to move on.
            if (rc != 0) throw new Exception("SendMessage rc=" + rc + ": " + _dll.GetErrorMsg(rc));
            if (_cfg.RawLog) Log("  TXU mt=0x" + msgType.ToString("X2") + " id=0x" + canId.ToString("X8") + " data=" + BitConverter.ToString(uds));
        }

        /// <summary>Passive sniffer: dump every received message for <paramref name="ms"/> ms.</summary>
        public int Monitor(int ms, Action<string> onFrame)
        {
            // A sniffer that never sends: it counts and formats only real messages, skips
            // indications silently, and ignores the response-id filter so all CAN ids are shown.
            byte[] rb = new byte[_cfg.RcvBufferSize];
            int deadline = Environment.TickCount + ms;
            int count = 0;
            while (Environment.TickCount - deadline < 0)
            {
                short rc = _dll.ReadMessage(_clientId, rb, (short)rb.Length, 0);
                // Empty reads and driver errors both just pause for the poll interval until the
                // time is up.
                if (rc <= 0) { Thread.Sleep(_cfg.PollIntervalMs); continue; }
                if (IsActualMessage(rb, rc))
                {
                    count++;
                    if (onFrame != null) onFrame(DumpBuffer(rb, rc));
                }
            }
            return count;
        }

        /// <summary>
        /// Tries each candidate message type with a functional TesterPresent and keeps
        /// the first one the ECU answers (7E 00). Restores the configured type if none does.
        /// </summary>
        public bool AutoDetectMsgType(Action<byte[]> onEcuFrame)
        {
            // Connects first if needed; a connect failure throws out of this method.
            if (!IsConnected) Connect();
            byte original = _cfg.MsgType;
            // Candidates are tried in config order and the first one answered wins, so that order
            // decides the result when several would work.
            foreach (byte mt in _cfg.MsgTypeCandidates)
            {
                _cfg.MsgType = mt;
                // Flushing before each candidate keeps replies buffered during an earlier
                // candidate's window from counting for this one.
                Flush();
                try
                {
                    // Functional TesterPresent 3E 00; a positive UDS reply adds 0x40 to the
                    // service id, so 7E 00 is expected.
                    SendUdsTo(_cfg.FunctionalCanId, new byte[] { 0x3E, 0x00 }, mt);
                }
                catch (Exception ex) { Log("  auto-detect mt=0x" + mt.ToString("X2") + " send error: " + ex.Message); continue; }
                byte[] buf = new byte[_cfg.RcvBufferSize];
                // Each unanswered candidate costs a full 1.5 s, so three silent candidates take at
                // least 4.5 s.
                int deadline = Environment.TickCount + 1500;
                while (Environment.TickCount - deadline < 0)
                {
                    short rc = _dll.ReadMessage(_clientId, buf, (short)buf.Length, 0);
                    if (rc <= 0) { System.Threading.Thread.Sleep(_cfg.PollIntervalMs); continue; }
                    if (!IsActualMessage(buf, rc)) continue;
                    // ParseResponse applies the response-id filter, so with FilterResponseId on
                    // only replies from ResponseCanId count.
                    byte[] reply = ParseResponse(buf, rc, 0);
                    if (reply != null && reply.Length == 2 && reply[0] == 0x7E && reply[1] == 0x00)
                    {
                        if (onEcuFrame != null) onEcuFrame(reply);
                        Log("  auto-detect: MsgType=0x" + mt.ToString("X2") + " OK (ECU answered " + BitConverter.ToString(reply) + ")");
                        return true;
                    }
                }
                Log("  auto-detect: MsgType=0x" + mt.ToString("X2") + " -> no ECU reply");
            }
            // Reached only when no candidate was answered; on success the matching type stays in
            // the config.
            _cfg.MsgType = original;
            Log("  auto-detect: no matching TesterPresent reply; retaining configured message type.");
            return false;
        }

        /// <summary>
        /// Passively reads the bus for <paramref name="ms"/> ms, draining every frame, and
        /// returns true if a TesterPresent acknowledgement (7E 00) was seen. Nothing is
        /// transmitted.
        /// </summary>
        public bool WaitForEcuFrame(int ms)
        {
            // Always waits the full ms, even after an acknowledgement, so the whole burst of
            // functional replies is drained.
            int deadline = Environment.TickCount + ms;
            bool seen = false;
            // Drain every frame reported while we wait, so none stay buffered.
            while (Environment.TickCount - deadline < 0)
            {
                // A fresh buffer is made for every read.
                byte[] buf = new byte[_cfg.RcvBufferSize];
                short rc = _dll.ReadMessage(_clientId, buf, (short)buf.Length, 0);
                if (rc <= 0) { System.Threading.Thread.Sleep(_cfg.PollIntervalMs); continue; }
                if (!IsActualMessage(buf, rc)) continue;
                // Every real message counts toward EcuFramesSeen, whether or not the id filter
                // later drops it.
                EcuFramesSeen++;
                byte[] reply = ParseResponse(buf, rc, 0);
                if (reply != null && reply.Length == 2 && reply[0] == 0x7E && reply[1] == 0x00)
                    seen = true;   // TesterPresent ack = ECU alive, but keep draining
                if (_cfg.RawLog && rc > 0)
                    Log("  RXI rc=" + rc + " raw=" + BitConverter.ToString(buf, 0, Math.Min((int)rc, 24)) + (rc > 24 ? "..." : ""));
            }
            return seen;
        }

        /// <summary>
        /// Example with echo off: the message type is at offset 5, the CAN id at 6..9, the extended
        /// address at 10, and data from 11; a 14-byte message yields 3 data bytes.
        /// </summary>
        private byte[] ParseResponse(byte[] buf, int total, int dataLen)
        {
            // Returns the UDS payload of a received message, or null if it is an
            // indication/echo/filtered frame. Total minus the header gives the payload length.
            if (!IsActualMessage(buf, total)) return null;
            int p = 4;
            if (_cfg.EchoEnabled) p++;
            p++; // indication
            byte mt = buf[p++];          // message type
            // Guards the CAN id read against a message cut off inside the id.
            if (total < p + 4) return null;
            uint cid = ReadCanId(buf, p); p += 4;
            p++; // ext address
            // With filtering on, replies from any other id, such as other ECUs answering a
            // functional request, are dropped as null.
            if (_cfg.FilterResponseId && cid != _cfg.ResponseCanId)
            {
                if (_cfg.RawLog) Log("    (filtered: canid 0x" + cid.ToString("X8") + " != 0x" + _cfg.ResponseCanId.ToString("X8") + ")");
                return null;
            }
            int n = total - p;
            // A header-only message gives an empty array rather than null: Receive wraps it as a
            // zero-length frame, and SendRawUds skips it.
            if (n <= 0) return new byte[0];
            byte[] d = new byte[n];
            Array.Copy(buf, p, d, 0, n);
            return d;
        }

        /// <summary>
        /// Polls for one raw RP1210 message and returns a copy of the bytes read
        /// (<paramref name="len"/> = count read), or null on timeout.
        /// </summary>
        public byte[] ReadRaw(int timeoutMs, out int len)
        {
            // len stays 0 on timeout. The copy includes the timestamp and header and is not
            // checked for indications.
            len = 0;
            int deadline = Environment.TickCount + timeoutMs;
            byte[] rb = new byte[_cfg.RcvBufferSize];
            while (Environment.TickCount - deadline < 0)
            {
                short rc = _dll.ReadMessage(_clientId, rb, (short)rb.Length, 0);
                if (rc <= 0) { System.Threading.Thread.Sleep(_cfg.PollIntervalMs); continue; }
                int total = rc;
                len = total;
                byte[] data = new byte[total];
                Array.Copy(rb, data, total);
                return data;
            }
            return null;
        }

        /// <summary>
        /// Sends one UDS request to the physical request id and waits for its reply:
        ///  - negative responses 0x7F xx 0x78 (response pending) are skipped;
        ///  - positive replies for a different DID (stale buffered reads) are skipped.
        /// Returns the matching positive or negative (0x7F SID xx) reply, or null.
        /// </summary>
        public byte[] SendRawUds(byte[] uds, int timeoutMs)
        {
            // Sent to the physical request id with the current MsgType. uds must be non-empty, and
            // a 0x22 request needs at least three bytes for the DID check below.
            SendUdsTo(_cfg.RequestCanId, uds);
            int deadline = Environment.TickCount + timeoutMs;
            byte[] rb = new byte[_cfg.RcvBufferSize];
            while (Environment.TickCount - deadline < 0)
            {
                short rc = _dll.ReadMessage(_clientId, rb, (short)rb.Length, 0);
                if (rc <= 0) { System.Threading.Thread.Sleep(_cfg.PollIntervalMs); continue; }
                int total = rc;
                if (IsActualMessage(rb, total)) EcuFramesSeen++;
                if (_cfg.RawLog) Log("  RXR rc=" + total + " raw=" + BitConverter.ToString(rb, 0, Math.Min(total, 24)) + (total > 24 ? "..." : ""));
                byte[] p = ParseResponse(rb, total, ComputeDataLen(total, rb));
                if (p == null || p.Length == 0)
                {
                    if (_cfg.RawLog) Log("    (discarded by ParseResponse)");
                    continue;
                }
                // A negative response is 7F, then the echoed service id, then a code. Code 0x78
                // (response pending) keeps the loop reading, but the original deadline still
                // applies.
                if (p[0] == 0x7F && p.Length >= 3 && p[1] == uds[0])
                {
                    if (p[2] == 0x78) continue;   // response pending, keep reading
                    return p;                     // real negative response
                }
                // A positive reply has the service id plus 0x40, e.g. 22 becomes 62. For 0x22,
                // request 22 12 34 accepts only 62 12 34 …, and any other DID is skipped as stale.
                if (p[0] == (byte)(uds[0] + 0x40))
                {
                    // stale reply for a different DID sitting in the buffer
                    if (uds[0] == 0x22 && (p.Length < 3 || p[1] != uds[1] || p[2] != uds[2])) continue;
                    return p;
                }
                // Replies for other services are ignored, and the loop keeps reading until the
                // deadline.
                if (_cfg.RawLog) Log("    (discarded by ParseResponse)");
            }
            return null;
        }

        /// <summary>
        /// Identification read in the order the OEM tool uses: prepare the ECU with
        /// PrepareTechToolRead, then send ReadDataByIdentifier for the DID.
        /// </summary>
        public byte[] ReadDidLikeTechTool(ushort did, int timeoutMs)
        {
            // Preparation alone takes at least about 2.6 s (4×32 + 1500 + 800 + 10 + 200 ms)
            // before the request is sent.
            PrepareTechToolRead();
            return SendRawUds(BuildIdentificationRequest(did), timeoutMs);
        }

        /// <summary>ReadDataByIdentifier (0x22) request bytes for a DID.</summary>
        public static byte[] BuildIdentificationRequest(ushort did)
        {
            // The DID goes in big-endian order: 0x1234 gives 22 12 34.
            return new byte[] { 0x22, (byte)(did >> 8), (byte)did };
        }

        /// <summary>
        /// Brings the ECU to the state the OEM tool leaves it in before identification
        /// reads: four functional 10 83 requests, a functional TesterPresent, the physical
        /// address pair, then a TesterPresent with suppressed response, and a flush.
        /// </summary>
        public void PrepareTechToolRead()
        {
            // Four functional 10 83 requests, 32 ms apart, then a 1.5 s settle. Under UDS, bit 7
            // of the sub-function (0x80) asks the ECU not to send a positive reply, as with 3E 80
            // below.
            for (int i = 0; i < 4; i++) { SendUdsTo(_cfg.FunctionalCanId, new byte[] { 0x10, 0x83 }); Thread.Sleep(32); }
            Thread.Sleep(1500);
            SendUdsTo(_cfg.FunctionalCanId, new byte[] { 0x3E, 0x00 });
            // The wait result is only logged; identification continues either way, and any frames
            // seen are counted in EcuFramesSeen.
            if (WaitForEcuFrame(800)) Log("  ECU alive: functional TesterPresent answered (7e 00)");
            else Log("  (no TesterPresent reply within 800ms; continuing with physical identification)");
            // The address pair is set after the functional wake-up and before physical requests;
            // this throws if both layouts are rejected.
            SendPhysicalAddrPair();
            Thread.Sleep(10);
            // TesterPresent with the suppress bit set, so normally no reply is expected.
            SendUdsTo(_cfg.FunctionalCanId, new byte[] { 0x3E, 0x80 });
            Thread.Sleep(200);
            // Clears anything left from the wake-up, so SendRawUds sees replies to its own
            // request.
            Flush();
        }
    }

    /// <summary>
    /// Pairs an RP1210 DLL path with a device id and a description; ToString shows the DLL file
    /// name without extension, the id and the description.
    /// </summary>
    public sealed class Rp1210Interface
    {
        public string DllPath;
        public short DeviceId;
        public string Description;
        public override string ToString() { return Path.GetFileNameWithoutExtension(DllPath) + " / " + DeviceId + " / " + Description; }
    }

    /// <summary>
    /// Looks for a matching USB adapter through SetupAPI, without opening the device or the RP1210
    /// driver.
    /// </summary>
    internal static class VocomUsb
    {
        /// <summary>
        /// Must match SetupAPI's SP_DEVINFO_DATA layout; cbSize is set from Marshal.SizeOf before
        /// each enumeration call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }
        /// <summary>
        /// The Unicode (W) entry points are bound explicitly, so every StringBuilder is read as
        /// UTF-16.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwnd, int flags);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA d);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref SP_DEVINFO_DATA d, System.Text.StringBuilder id, int size, out int need);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA d, int property, out int type, System.Text.StringBuilder value, int size, out int need);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        /// <summary>
        /// Matched as case-insensitive substrings of the device instance id.
        /// </summary>
        private static readonly string[] Ids = { "VID_178E&", "VID_103A&PID_0017", "VID_103A&PID_0018" };

        public static bool IsVocom(string deviceId)
        {
            // A null id never matches.
            if (deviceId == null) return false;
            foreach (string token in Ids)
                if (deviceId.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Detect the VOCOM by enumerating present USB devices: by device instance id,
        /// or by "vocom" in the hardware id or device description.
        /// </summary>
        public static bool Present()
        {
            IntPtr set = IntPtr.Zero;
            try
            {
                // The "USB" enumerator limits the set to USB devices; 0x2 | 0x4 are DIGCF_PRESENT
                // and DIGCF_ALLCLASSES, so only connected devices of any class are listed.
                set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, 0x00000002 | 0x00000004); // present | all classes
                // Both a zero handle and INVALID_HANDLE_VALUE (-1) mean that no device set was
                // created.
                if (set == IntPtr.Zero || set == new IntPtr(-1)) return false;
                var sb = new System.Text.StringBuilder(512);
                // Stops when enumeration fails at the end of the list, or after 1024 devices.
                for (int i = 0; i < 1024; i++)
                {
                    var d = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                    if (!SetupDiEnumDeviceInfo(set, i, ref d)) break;
                    sb.Length = 0;
                    int need;
                    // The cheaper instance-id check comes first; the hardware id and description
                    // are read only when it does not match.
                    if (SetupDiGetDeviceInstanceId(set, ref d, sb, sb.Capacity, out need) && IsVocom(sb.ToString())) return true;
                    foreach (int prop in new[] { 0x00000001 /*SPDRP_HARDWAREID*/, 0x00000000 /*SPDRP_DEVICEDESC*/ })
                    {
                        sb.Length = 0; int t, need2;
                        // The size is given in bytes, two per UTF-16 character, with one character
                        // left for the terminator.
                        if (SetupDiGetDeviceRegistryProperty(set, ref d, prop, out t, sb, 2 * (sb.Capacity - 1), out need2) && sb.ToString().IndexOf("vocom", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
                }
            }
            catch (Exception) { }
            finally { if (set != IntPtr.Zero && set != new IntPtr(-1)) { try { SetupDiDestroyDeviceInfoList(set); } catch (Exception) { } } }
            // Also reached when any SetupAPI call threw; the finally block has already destroyed
            // the device list.
            return false;
        }
    }
}
