/*
 * Identifies an engine controller in two passes over an RP1210 adapter. Identify first requests
 * and decodes J1587 parameters on J1708, then listens on J1939, optionally after sending PGN 59904
 * requests, and keeps the J1708 result unless that result is empty. Decoded strings go into a
 * LegacyIdentification, which deduplicates fields by name and keeps the raw bytes behind each one.
 * InformationFields splits the model and software strings into part numbers with revisions and
 * module types, and EcuCatalog looks those numbers up in an indexed XML catalog to caption the
 * parts and the controller. Rp1210LegacyLink owns the native client and must be connected before
 * any send or receive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace Welvetro {
/// <summary>
/// Holds a loaded document and an index built from it. When loading fails both are emptied, so
/// every lookup falls through to null or the not-in-catalog text, and Status is the only sign of
/// the failure.
/// </summary>
public sealed class EcuCatalog {
public string Status { get; private set; }
private readonly XmlDocument document = new XmlDocument();
/// <summary>
/// The key is the part's number attribute, a slash and its moduleType attribute exactly as written,
/// e.g. "12345678/5". Several entries may share one key; they are kept in document order.
/// </summary>
private readonly Dictionary<string, List<XmlElement>> partIndex = new Dictionary<string, List<XmlElement>>(StringComparer.Ordinal);

public EcuCatalog(string path) {
document.XmlResolver = null;
// A missing file is not an error; the catalog stays empty and only Status records it.
if (!File.Exists(path)) { Status = "Local catalog missing"; return; }
try { using (var file = File.OpenRead(path)) Load(file, "Local catalog loaded"); }
catch (Exception ex) { Unavailable(ex); }
}

/// <summary>
/// Used only by LoadDefault for the embedded resource. The stream is disposed here whether loading
/// succeeds or fails.
/// </summary>
private EcuCatalog(Stream stream) {
document.XmlResolver = null;
if (stream == null) { Status = "Bundled catalog missing"; return; }
try { using (stream) Load(stream, "Bundled catalog loaded"); }
catch (Exception ex) { Unavailable(ex); }
}

private void Load(Stream stream, string status) {
// DTDs are prohibited and no resolver is set, so a catalog containing a DTD throws and ends in
// Unavailable instead of loading.
using (var reader = XmlReader.Create(stream, new XmlReaderSettings {
DtdProcessing = DtdProcessing.Prohibit,
XmlResolver = null
})) document.Load(reader);
// Any other root element rejects the whole file, even if it holds well-formed part elements.
if (document.DocumentElement == null || document.DocumentElement.Name != "ecuCatalog")
throw new FormatException("Invalid ECU catalog root");
foreach (XmlElement part in document.SelectNodes("/ecuCatalog/parts/part")) {
string key = part.GetAttribute("number") + "/" + part.GetAttribute("moduleType");
List<XmlElement> matches;
if (!partIndex.TryGetValue(key, out matches)) partIndex.Add(key, matches = new List<XmlElement>());
matches.Add(part);
}
// Status is set only after the index is complete; an exception before this point leaves Status for
// Unavailable to set.
Status = status;
}

private void Unavailable(Exception ex) {
// Clears whatever Load managed to read, so a half-built index never serves lookups.
document.RemoveAll();
partIndex.Clear();
Status = "Local catalog unavailable: " + ex.Message;
}

public static EcuCatalog LoadDefault() {
// A file at DefaultPath always takes precedence over the embedded copy, even if that file then
// fails to parse.
if (File.Exists(DefaultPath)) return new EcuCatalog(DefaultPath);
return new EcuCatalog(typeof(EcuCatalog).Assembly.GetManifestResourceStream("Welvetro.OfflineEcuCatalog"));
}

public static string DefaultPath {
// Goes two directory levels up from the profile path, so a profile at root\app\profile gives
// root\data\ecu-catalog.xml.
get { return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Rp1210Setup.ProfilePath)), "data", "ecu-catalog.xml"); }
}

/// <summary>
/// Requires an exact, case-sensitive match on both module type and value; an empty attribute
/// matches only a part whose value is empty.
/// </summary>
private static bool Has(IList<EcuInformationField> parts, byte type, string number) {
foreach (var part in parts) if (part.ModuleType == type && part.Value == number) return true;
return false;
}

/// <summary>
/// A whole-controller profile matches only when both its main hardware number (type 1) and its MSW
/// number (type 5) are present. The first matching profile in document order wins.
/// </summary>
public string DescribeEcu(IList<EcuInformationField> parts) {
foreach (XmlElement profile in document.SelectNodes("/ecuCatalog/profiles/ecu"))
if (Has(parts, 1, profile.GetAttribute("hardware")) && Has(parts, 5, profile.GetAttribute("msw")))
return profile.GetAttribute("caption");
// As a fallback, the first MSW part that has a part-caption entry names the controller.
foreach (var part in parts)
if (part.ModuleType == 5) {
var known = Lookup(part, parts);
if (known != null && known.Scope == "part-caption") return "MSW: " + known.Text;
}
return "ECU type not in local catalog";
}

/// <summary>
/// Returns null when no entry has this number and module type. The module type is formatted as a
/// plain decimal, so catalog moduleType attributes must use that form.
/// </summary>
public CatalogDescription Lookup(EcuInformationField part, IList<EcuInformationField> context) {
List<XmlElement> matches;
if (!partIndex.TryGetValue(part.Value + "/" + ((int)part.ModuleType).ToString(), out matches)) return null;
// Four passes set the priority: part-caption entries come before all others, and within each
// group, entries whose revision equals the part's come before entries without one. E.g. for
// revision P02, an entry with revision P02 beats a revision-less caption, and an entry with
// revision P01 is never used.
for (int phase = 0; phase < 2; phase++) for (int revisionPhase = 0; revisionPhase < 2; revisionPhase++)
foreach (XmlElement item in matches) {
if ((item.GetAttribute("scope") == "part-caption") != (phase == 0)) continue;
if (item.HasAttribute("revision") != (revisionPhase == 0)) continue;
if (item.HasAttribute("revision") && item.GetAttribute("revision") != part.Revision) continue;
// Any scope except ecu-association answers directly. Ecu-association entries apply only when the
// context also holds their hardware and MSW numbers.
if (item.GetAttribute("scope") != "ecu-association") return new CatalogDescription {
Text = item.GetAttribute("caption"), Source = item.GetAttribute("source"), Scope = item.GetAttribute("scope"),
AlternateText = item.GetAttribute("alternateCaption"), AlternateSource = item.GetAttribute("alternateSource")
};
if (Has(context, 1, item.GetAttribute("hardware")) && Has(context, 5, item.GetAttribute("msw")))
return new CatalogDescription { Text = item.GetAttribute("caption"), Source = item.GetAttribute("source"), Scope = item.GetAttribute("scope"),
AlternateText = item.GetAttribute("alternateCaption"), AlternateSource = item.GetAttribute("alternateSource") };
}
return null;
}

/// <summary>
/// Considers only entries indexed under module type 0 with architecture Tea2 and scope
/// part-caption; the first one in document order wins.
/// </summary>
public CatalogDescription LookupLegacy(string number) {
List<XmlElement> matches;
if (!partIndex.TryGetValue(number + "/0", out matches)) return null;
foreach (XmlElement item in matches) if (item.GetAttribute("architecture") == "Tea2" && item.GetAttribute("scope") == "part-caption")
return new CatalogDescription { Text = item.GetAttribute("caption"), Source = item.GetAttribute("source"), Scope = "part-caption" };
return null;
}
}
/// <summary>
/// The defaults give a listen-only J1939 pass, because J1939Request is false and no frames are
/// built. Setting RequestFormat to 1 adds an address claim before the requests.
/// </summary>
public sealed class LegacyEcuConfig {
public byte EngineMid = 128;
public byte EngineAddress = 0;
public int CanBaud = 250000;
public int TimeoutMs = 2500;
public bool RawLog = false;
public int CanChannel = 1;
public byte TesterAddress = 249;
public bool J1939Request = false;
public int RequestFormat = 0;
public bool J1708Only = false;

/// <summary>
/// With the default values this yields the same string as LegacyEcu.J1939Protocol.
/// </summary>
public string CanProtocol {
get { return "J1939:Baud=" + CanBaud + ",Channel=" + CanChannel + ",AllowMultipleNonDefaultParameterClients=1"; }
}
}
/// <summary>
/// Wraps one RP1210 client. client is -1 whenever no connection is open, and every I/O method
/// checks this first.
/// </summary>
public sealed class Rp1210LegacyLink : ILegacyLink, IDisposable {
private readonly Rp1210Config config;
private Rp1210Native native;
private short client = -1;
public Rp1210LegacyLink(Rp1210Config config) { this.config = config; }
public void Connect(string protocol) {
// Releasing any earlier client first lets Connect be called again to reconnect with another
// protocol.
Dispose();
try {
native = new Rp1210Native(config.DllPath);
short result = native.ClientConnect(config.DeviceId, protocol, 4096, 4096, 0);
// A client id must lie in 0..127; any other return value is treated as an error code.
if (result < 0 || result > 127) throw new Exception("Legacy adapter connection: " + native.GetErrorMsg(result));
client = result;
// All three client commands must succeed or Connect fails; the catch disposes the half-open client
// before rethrowing.
Command(16, new byte[] { 1 });
Command(3, new byte[0]);
Command(18, new byte[] { 1 });
} catch { Dispose(); throw; }
}
private void Command(short number, byte[] bytes) {
short result = native.SendCommand(number, client, bytes, (short)bytes.Length);
if (result != 0) throw new Exception("Legacy command " + number + ": " + native.GetErrorMsg(result));
}
/// <summary>
/// Returns the driver's code unchanged instead of throwing, so the caller decides what a non-zero
/// result means. The checked cast throws when the command is longer than short range.
/// </summary>
public short ProtectAddress(byte[] command) {
if (client < 0) throw new InvalidOperationException("Legacy adapter is disconnected.");
// RP1210D defines Protect_J1939_Address as ClientCommand 19.
return native.SendCommand(19, client, command, checked((short)command.Length));
}
public void Send(byte[] packet) {
if (client < 0) throw new InvalidOperationException("Legacy adapter is disconnected.");
short result = native.SendMessage(client, packet, checked((short)packet.Length), 0, 1);
if (result != 0) throw new Exception("Legacy send: " + native.GetErrorMsg(result));
}
/// <summary>
/// Polls without blocking every 5 ms until a message arrives or timeoutMs elapses, and returns null
/// on timeout. At least one read happens even when the timeout is zero.
/// </summary>
public byte[] Receive(int timeoutMs) {
if (client < 0) throw new InvalidOperationException("Legacy adapter is disconnected.");
var clock = Stopwatch.StartNew();
var buffer = new byte[4096];
do {
short size = native.ReadMessage(client, buffer, (short)buffer.Length, 0);
// A negative read result carries the error code negated, so it is flipped before the message
// lookup.
if (size < 0) throw new Exception("Legacy receive: " + native.GetErrorMsg((short)(-size)));
if (size > buffer.Length) throw new Exception("Invalid legacy receive size.");
if (size > 0) {
// The returned array is sized to the message, so callers can rely on its length.
var packet = new byte[size];
Buffer.BlockCopy(buffer, 0, packet, 0, size);
return packet;
}
System.Threading.Thread.Sleep(5);
} while (clock.ElapsedMilliseconds < timeoutMs);
return null;
}
/// <summary>
/// After the first call native is null, so later calls do nothing. Disconnect errors are swallowed
/// so that Dispose still reaches native.Dispose.
/// </summary>
public void Dispose() { if (native != null) {
if (client >= 0) { try { native.ClientDisconnect(client); } catch {} }
client = -1; native.Dispose(); native = null;
} }
}
/// <summary>
/// Holds one identification pass per bus. Fields keeps first-seen order, and Raw maps each field
/// name to the bytes of its latest value.
/// </summary>
public sealed class LegacyIdentification {
public string Protocol;
public readonly List<EcuInformationField> Fields = new List<EcuInformationField>();
public readonly Dictionary<string, string> Raw = new Dictionary<string, string>();
internal readonly Dictionary<int, LegacySections> Sections = new Dictionary<int, LegacySections>();
/// <summary>
/// Raw gains a key only when Set stores a non-empty value, so this becomes true once any field has
/// been decoded.
/// </summary>
public bool HasIdentity { get { return Raw.Count > 0; } }
public void Set(string name, string value, string raw) {
// Empty values are dropped, so an earlier good value is never overwritten by an empty one.
if (string.IsNullOrEmpty(value)) return;
var field = Fields.Find(f => f.Name == name);
if (field == null) Fields.Add(new EcuInformationField(name, value));
else field.Value = value;
Raw[name] = raw;
}
}
/// <summary>
/// Holds reassembly state for one multisection transfer. Last is the final section index, Next is
/// the index expected next, and Count is the declared total byte count.
/// </summary>
internal sealed class LegacySections {
internal int Last;
internal int Next;
internal int Count;
internal readonly List<byte> Data = new List<byte>();
}
public static class LegacyEcu {
public const string J1708Protocol = "J1708:Baud=9600,UseKeyOnSignal=0,AllowMultipleNonDefaultParameterClients=1";
public const string J1939Protocol = "J1939:Baud=250000,Channel=1,AllowMultipleNonDefaultParameterClients=1";
/// <summary>
/// Requested in this order, each once to the engine and once globally; this fixes the frame order
/// that BuildIdentityRequests returns.
/// </summary>
public static readonly int[] IdentityRequestPgns = { 0xFEEB, 0xFEDA, 0xFEEC };
public static IList<EcuInformationField> InformationFields(LegacyIdentification information) {
var result = new List<EcuInformationField>();
var brand = information.Fields.Find(f => f.Name == "Brand");
// The part splitting below applies only to J1708 results whose Brand field equals the literal
// brand string; all other results pass through unchanged.
bool volvoJ1708Part = brand != null && brand.Value == "VOLVO" && information.Protocol != null && information.Protocol.StartsWith("J1708");
foreach (var field in information.Fields) {
if (field.Name == "ECU model" && volvoJ1708Part) {
// Eight digits followed by P and two digits, e.g. "12345678P01", become main hardware 12345678
// with revision P01 and module type 1. Any other model value falls through and is kept as is.
Match part = Regex.Match(field.Value, "^(\\d{8})(P\\d{2})$");
if (part.Success) { result.Add(new EcuInformationField("Main hardware", part.Groups[1].Value) { Revision = part.Groups[2].Value, IsPartNumber = true, ModuleType = 1 }); continue; }
}
if (field.Name == "Software identification") {
// Fields are separated by '*'.
string[] fields = field.Value.Split('*');
// Role names apply only when there are exactly three fields and every one carries a P revision.
// Otherwise the fields are numbered Software 1, 2 and so on, with module type 0.
bool displayRoles = volvoJ1708Part && fields.Length == 3;
foreach (string value in fields) displayRoles &= Regex.IsMatch(value.Trim(), "^\\d{8}(P\\d{2})$");
for (int i = 0; i < fields.Length; i++) {
Match part = Regex.Match(fields[i].Trim(), "^(\\d{8})(P\\d{2})?$");
// E.g. "11111111P01*22222222P02*33333333P03" yields MSW 11111111 (type 5, revision P01), then
// Dataset 1 and Dataset 2 (type 7). A field that does not match the number pattern keeps its
// trimmed text, with IsPartNumber false.
result.Add(new EcuInformationField(displayRoles ? new[] { "MSW", "Dataset 1", "Dataset 2" }[i] : "Software " + (i + 1), part.Success ? part.Groups[1].Value : fields[i].Trim()) {
Revision = part.Success ? part.Groups[2].Value : "", IsPartNumber = part.Success, ModuleType = displayRoles ? (i == 0 ? (byte)5 : (byte)7) : (byte)0
});
}
} else result.Add(field);
}
return result.AsReadOnly();
}

/// <summary>
/// There are two request forms per PID: one that carries only the PID, and one that also names the
/// engine MID. Identify sends both.
/// </summary>
public static byte[] J1587Request(byte pid) { return new byte[] { 3, 182, 0, pid }; }
public static byte[] J1587DirectedRequest(byte pid, byte mid) { return new byte[] { 0x08, 0xAC, 0x80, pid, mid }; }
/// <summary>
/// Maps PID to data for one message from the engine MID. Bytes 0–3 are skipped, byte 4 must be
/// zero, byte 5 must equal engineMid, and parameters start at byte 6.
/// </summary>
public static Dictionary<int, byte[]> ParseJ1587(byte[] packet, byte engineMid) {
var result = new Dictionary<int, byte[]>();
if (packet == null || packet.Length < 7 || packet[4] != 0 || packet[5] != engineMid) return result;
int offset = 6;
while (offset < packet.Length) {
int id = packet[offset++];
// PID 255 is an escape: the next byte gives a page-two PID, numbered from 256 upward.
if (id == 255) {
if (offset >= packet.Length) return new Dictionary<int, byte[]>();
id = 256 + packet[offset++];
}
int low = id % 256;
// The data length comes from the PID within its page: below 128 it is one byte, below 192 two
// bytes, and otherwise a length byte follows. E.g. bytes F3 03 41 42 43 give PID 243 with data
// 41-42-43.
int length = low < 128 ? 1 : low < 192 ? 2 : -1;
if (length < 0) {
if (offset >= packet.Length) return new Dictionary<int, byte[]>();
length = packet[offset++];
}
// Any truncated parameter discards the whole message, including PIDs already parsed.
if (offset + length > packet.Length) return new Dictionary<int, byte[]>();
var data = new byte[length];
Buffer.BlockCopy(packet, offset, data, 0, length);
// If a PID repeats within one message, only its last data is kept.
result[id] = data;
offset += length;
}
return result;
}
/// <summary>
/// Null and 255 bytes are skipped, but any other non-printable byte makes the whole result empty,
/// which Set then ignores.
/// </summary>
private static string Text(byte[] data, int start) {
if (start >= data.Length) return "";
var text = new StringBuilder();
for (int i = start; i < data.Length; i++) {
byte ch = data[i];
if (ch == 0 || ch == 255) continue;
if (ch < 32 || ch > 126) return "";
text.Append((char)ch);
}
return text.ToString().Trim(' ', '*');
}
private static void Component(LegacyIdentification result, byte[] data, int start, string raw) {
// Volvo component records on J1587/J1939 can be Brand, ECU model, ECU serial,
// Unit ID with fields ending in '*'. Do not label a trailing binary block as
// hardware or software; identifying its internal format requires evidence.
int i = start; while (i < data.Length && data[i] >= 32 && data[i] <= 126) i++;
// i stops at the first byte outside printable ASCII, so only the leading text run is split into
// fields.
string text = Encoding.ASCII.GetString(data, start, i - start).Trim(' ', '*');
if (text.Length == 0) return;
string[] fields = text.Split('*');
string[] names = { "Brand", "ECU model", "ECU serial", "Unit ID" };
for (int j = 0; j < fields.Length && j < names.Length; j++) {
// When non-printable bytes follow the text, the third field onward is replaced by one hex dump.
// The dump starts just after the first two fields and their two separators, so "AB*CD*" followed
// by binary gives Brand AB, ECU model CD and the hex of everything from start+6.
if (j >= 2 && i < data.Length) { result.Set("Component serial / raw", BitConverter.ToString(data, start + fields[0].Length + fields[1].Length + 2), raw); break; }
result.Set(names[j], fields[j].Trim(), raw);
}
}
/// <summary>
/// PID 192 carries multisection transfers of PIDs 243, 234 and 237, which are reassembled in
/// result.Sections across calls. Every other PID is decoded directly.
/// </summary>
public static void DecodeJ1587(LegacyIdentification result, byte[] packet, byte engineMid) {
foreach (var item in ParseJ1587(packet, engineMid)) {
if (item.Key == 192) {
var data = item.Value;
if (data.Length < 3) continue;
int transportPid = data[0];
// The high nibble of the second byte is the last section index; the low nibble is this section's
// index.
int lastSection = data[1] >> 4;
int thisSection = data[1] & 15;
if (transportPid == 243 || transportPid == 234 || transportPid == 237) {
// Section 0 restarts the transfer. It must declare a total of 18 to 239 bytes and a non-zero last
// index, or the transfer is dropped.
if (thisSection == 0) {
result.Sections.Remove(transportPid);
if (lastSection == 0 || data.Length < 4 || data[2] <= 17 || data[2] > 239) continue;
var state = new LegacySections { Last = lastSection, Next = 0, Count = data[2] };
result.Sections[transportPid] = state;
}
LegacySections fragment;
if (!result.Sections.TryGetValue(transportPid, out fragment)) continue;
// Sections must arrive in order with an unchanged last index; any gap, repeat or change abandons
// the transfer.
if (lastSection != fragment.Last || thisSection != fragment.Next) { result.Sections.Remove(transportPid); continue; }
// Section 0 uses its third byte for the total count, so its payload starts one byte later than in
// later sections.
int offset = thisSection == 0 ? 3 : 2;
for (int bytePos = offset; bytePos < data.Length; bytePos++) fragment.Data.Add(data[bytePos]);
fragment.Next++;
if (fragment.Data.Count > fragment.Count) { result.Sections.Remove(transportPid); continue; }
// After the final section the state is removed either way, and the data is decoded only if its
// length equals the declared count. E.g. a 20-byte total sent as sections marked 0x10 then 0x11
// completes on the second section.
if (thisSection == lastSection) {
result.Sections.Remove(transportPid);
if (fragment.Data.Count == fragment.Count) DecodeParameter(result, transportPid, fragment.Data.ToArray(), engineMid);
}
}
} else DecodeParameter(result, item.Key, item.Value, engineMid);
}
}
private static void DecodeParameter(LegacyIdentification result, int pid, byte[] data, byte engineMid) {
string raw = "J1587 MID " + engineMid + " PID " + pid + " / " + BitConverter.ToString(data);
// For component records, a leading byte equal to the engine MID is skipped before the text.
if (pid == 243) Component(result, data, data.Length > 0 && data[0] == engineMid ? 1 : 0, raw);
else if (pid == 234) result.Set("Software identification", Text(data, 0), raw);
else if (pid == 237) result.Set("Vehicle / VIN", Text(data, 0), raw);
}
// J1939: this decodes broadcast/readily obtained data only; it never sends seed, key, program or write.
public static void DecodeJ1939(LegacyIdentification result, byte[] packet, byte engineAddress) {
// Accepts only messages from engineAddress. Byte 4 must be zero, bytes 5–7 are the PGN low byte
// first, byte 9 is the source address, and data starts at byte 11.
if (packet == null || packet.Length < 12 || packet[4] != 0 || packet[9] != engineAddress) return;
// E.g. bytes EB FE 00 give 0xFEEB = 65259; 65242 is 0xFEDA and 65260 is 0xFEEC, matching
// IdentityRequestPgns.
int pgn = packet[5] | packet[6] << 8 | packet[7] << 16;
var data = new byte[packet.Length - 11];
Buffer.BlockCopy(packet, 11, data, 0, data.Length);
string raw = "J1939 SA " + engineAddress + " PGN " + pgn + " / " + BitConverter.ToString(data);
// The software text skips the first data byte.
if (pgn == 65259) Component(result, data, 0, raw);
else if (pgn == 65242) result.Set("Software identification", Text(data, 1), raw);
else if (pgn == 65260) result.Set("Vehicle / VIN", Text(data, 0), raw);
}
// J1939-21 PGN 59904: sent normally to the addressed SA and globally as
// 255. PGN is three bytes: low=00, middle=EA, high=00.
public static byte[] BuildJ1939Request(int requestedPgn, byte sourceAddress, byte destAddress) {
// Byte 3 holds 6, bytes 4 and 5 hold the source and destination, and bytes 6–8 hold the requested
// PGN low byte first. E.g. 0xFEEB from F9 to 00 gives 00-EA-00-06-F9-00-EB-FE-00.
byte[] p = new byte[9];
p[1] = 0xEA; p[3] = 6; p[4] = sourceAddress; p[5] = destAddress;
p[6] = (byte)(requestedPgn & 255); p[7] = (byte)((requestedPgn >> 8) & 255); p[8] = (byte)((requestedPgn >> 16) & 255);
return p;
}
// RP1210D Protect_J1939_Address, ClientCommand 19: the address followed by
// the 64-bit NAME with only the arbitrary-address-capable bit set.
public static byte[] BuildAddressClaimCommand(byte address) {
// Ten bytes: the address, eight NAME bytes with 0x80 in the last of them, and a final zero byte.
return new byte[] { address, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80, 0x00 };
}
// Local, non-transmitting verification of the J1939 request builder.
// Catches any regression in framing parameters without touching hardware.
// Returns null when every frame matches, otherwise a diagnostic.
public static string RunRequestSelfCheck() {
// A default config must build nothing, which confirms the listen-only default.
var off = new LegacyEcuConfig();
if (BuildIdentityRequests(off).Count != 0) return "listen-only (--j1939req 0) still built request frame(s)";
var c = new LegacyEcuConfig { J1939Request = true, TesterAddress = 0xF9, EngineAddress = 0x00 };
string[] expected = {
"00-EA-00-06-F9-00-EB-FE-00", "00-EA-00-06-F9-FF-EB-FE-00",
"00-EA-00-06-F9-00-DA-FE-00", "00-EA-00-06-F9-FF-DA-FE-00",
"00-EA-00-06-F9-00-EC-FE-00", "00-EA-00-06-F9-FF-EC-FE-00"
};
// Frames must come in IdentityRequestPgns order, with each PGN sent to engine address 00 first and
// then to 255.
var frames = BuildIdentityRequests(c);
if (frames.Count != expected.Length) return "expected " + expected.Length + " request frames, built " + frames.Count;
for (int i = 0; i < expected.Length; i++) {
string got = BitConverter.ToString(frames[i]);
if (got != expected[i]) return "frame " + i + " = " + got + ", expected " + expected[i];
}
if (BitConverter.ToString(BuildJ1939Request(0xFEEB, 0xF9, 0x00)) != "00-EA-00-06-F9-00-EB-FE-00")
return "single-frame builder mismatch";
return null;
}
// J1939-21 PGN 59904 requests for Component ID (FEEB), Software ID (FEDA)
// and Vehicle ID (FEEC), each to the engine SA and to global 255.
public static List<byte[]> BuildIdentityRequests(LegacyEcuConfig config) {
var requests = new List<byte[]>();
// A null config, or J1939Request set to false, yields an empty list, so SendIdentityRequests then
// sends nothing.
if (config == null || !config.J1939Request) return requests;
foreach (int pgn in IdentityRequestPgns) {
requests.Add(BuildJ1939Request(pgn, config.TesterAddress, config.EngineAddress));
requests.Add(BuildJ1939Request(pgn, config.TesterAddress, 255));
}
return requests;
}

private static void SendIdentityRequests(ILegacyLink link, LegacyEcuConfig config, Action<string> log) {
// Only RequestFormat 1 claims an address; every other value goes straight to the requests.
if (config.RequestFormat == 1) {
// Claim the address before transmitting the request. Only the
// RP1210 link can do this; failures here are non-fatal, so never abort.
byte[] command = BuildAddressClaimCommand(config.TesterAddress);
log("J1939 address-claim (RP1210 SendCommand 19 Protect_J1939_Address, SA " + config.TesterAddress + ") " + BitConverter.ToString(command));
var rp1210 = link as Rp1210LegacyLink;
// Any other ILegacyLink implementation is skipped with a log line.
if (rp1210 == null) log("J1939 address-claim skipped: link is not an RP1210 adapter.");
else {
try {
short result = rp1210.ProtectAddress(command);
log("J1939 address-claim result code " + result + (result == 0 ? " (claimed)" : " (non-zero; check driver codes, continuing)."));
} catch (Exception ex) { log("J1939 address-claim failed: " + ex.Message + " (continuing with SA in the message)."); }
}
}
log("J1939 sending standard identity requests (PGN 59904) from SA " + config.TesterAddress + " to engine SA " + config.EngineAddress + " and global 255; reqfmt " + config.RequestFormat + ".");
int sent = 0, failed = 0;
// Requests go out in the order BuildIdentityRequests returns them; a failed frame is counted and
// the rest still go out.
foreach (byte[] request in BuildIdentityRequests(config)) {
log("J1939 TX " + BitConverter.ToString(request));
try { link.Send(request); sent++; }
catch (Exception ex) { // never let one request abort the passive receive window
failed++;
log("J1939 TX failed: " + ex.Message + " (continuing).");
}
}
log("J1939 sent " + sent + " identity request frame(s)" + (failed > 0 ? ", " + failed + " failed" : "") + ".");
}
/// <summary>
/// Errors on either bus are logged and swallowed, and only an empty result from both passes throws.
/// The J1708 result wins whenever it holds any field, so J1939 data serves only as a fallback even
/// though that pass still runs.
/// </summary>
public static LegacyIdentification Identify(Func<ILegacyLink> create, Action<string> log, int timeoutMs = 2500, LegacyEcuConfig config = null) {
if (config == null) config = new LegacyEcuConfig();
var result = new LegacyIdentification { Protocol = "J1708 / J1587" };
try { using (var j1708 = create()) {
j1708.Connect(LegacyEcu.J1708Protocol);
log("J1708 connected; requesting engine component, software and VIN.");
// For each of PIDs 243, 234 and 237 both request forms are sent, all before listening starts.
foreach (byte pid in new byte[] { 243, 234, 237 }) {
j1708.Send(J1587Request(pid));
j1708.Send(J1587DirectedRequest(pid, config.EngineMid));
}
var clock = Stopwatch.StartNew();
int received = 0;
// Each receive waits at most 100 ms or whatever remains of timeoutMs. Every packet inside the
// window is decoded, not just the first.
while (clock.ElapsedMilliseconds < timeoutMs) {
byte[] packet = j1708.Receive((int)Math.Min(100, timeoutMs - clock.ElapsedMilliseconds));
if (packet == null) continue;
received++;
if (config.RawLog) log("J1708 RX " + BitConverter.ToString(packet));
DecodeJ1587(result, packet, config.EngineMid);
}
log("J1708 received " + received + " packet(s).");
} } catch (Exception ex) { log("J1708 identification: " + ex.Message); }
// Kept separate from result, so J1939 values never mix with J1708 fields.
var j1939 = new LegacyIdentification { Protocol = "J1939 (broadcast information)" };
// --j1708-only: skip the J1939 step entirely (for vehicles with no CAN).
if (!config.J1708Only) try { using (var can = create()) {
can.Connect(config.CanProtocol);
log("J1939 connected at " + config.CanBaud + " baud, channel " + config.CanChannel + "; listening for engine information.");
// Requests go out after connecting and before the receive window, so replies fall inside it.
if (config.J1939Request) SendIdentityRequests(can, config, log);
var clock = Stopwatch.StartNew();
int received = 0;
while (clock.ElapsedMilliseconds < timeoutMs) {
byte[] packet = can.Receive((int)Math.Min(100, timeoutMs - clock.ElapsedMilliseconds));
if (packet == null) continue;
received++;
if (config.RawLog) log("J1939 RX " + BitConverter.ToString(packet));
DecodeJ1939(j1939, packet, config.EngineAddress);
}
log("J1939 received " + received + " packet(s).");
} } catch (Exception ex) { log("J1939 information: " + ex.Message); }
// Chooses one whole pass rather than merging fields from both.
if (!result.HasIdentity) result = j1939;
if (!result.HasIdentity) throw new Exception("No legacy engine identification received from J1587 MID " + config.EngineMid + " or J1939 SA " + config.EngineAddress + ". Check driver errors above, ECU power, J1708 wiring and CAN speed. Full flash is not implemented.");
// Every stored field has a Raw entry, because Set always writes both together.
foreach (var field in result.Fields) log(field.Name + " = " + field.Value + " (" + result.Raw[field.Name] + ")");
return result;
}
}
}
