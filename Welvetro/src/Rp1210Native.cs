/*
 * Loads an adapter DLL by path, looks up its exported RP1210 functions and turns each into a
 * managed delegate. Thin wrappers pass arguments straight through and return the native short
 * result unchanged. The four mandatory exports must exist or construction throws. The four
 * optional ones may be absent, in which case their wrappers return -1 or a placeholder string
 * instead of calling. A second constructor wires the same delegates to an IRp1210Fake so tests can
 * run the wrappers without a DLL; a driver file that is a .NET assembly is bound the same way. The
 * module handle is the only native state: binding needs it set first, and Dispose frees it once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Welvetro
{
    /// <summary>
    /// RAW INTEROP — the direct port of VB modRP1210C.bas's Declare functions.
    /// This class is the ONLY place that references Win32 / RP1210 symbols.
    /// Everything above it speaks in frames and outcomes; nothing above it knows
    /// a "GV" from "ClientConnect". Swapping the runtime later means replacing
    /// this one class.
    /// Calling convention is UNMANAGED_STDCALL (RP1210A binary);
    /// CharSet.Ansi for the ByVal-String params.
    /// </summary>
    public sealed class Rp1210Native : IDisposable
    {
        // Delegates mirror the exact VB Declare signatures.
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate short ClientConnectFn(IntPtr hwndClient, short nDeviceID,
            string fpchProtocol, int lTxBufferSize, int lRcvBufferSize, short nIsAppPacketizingIncomingMsgs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short ClientDisconnectFn(short nClientID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short SendMessageFn(short nClientID, byte[] fpchClientMessage,
            short nMessageSize, short nNotifyStatusOnTx, short nBlockOnSend);

        /// <summary>
        /// The caller's byte array is handed to the native side as a pointer, so ReadMessage fills
        /// buf in place; nBufferSize tells the adapter how many bytes it may write.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short ReadMessageFn(short nClientID, byte[] fpchAPIMessage,
            short nBufferSize, short nBlockOnRead);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate short SendCommandFn(short nCommandNumber, short nClientID,
            byte[] fpchClientCommand, short nMessageSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate short GetErrorMsgFn(short nErrorCode, byte[] fpchDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate short GetLastErrorMsgFn(short nClientID, short nMaxLen, byte[] fpchDescription);

        // RP1210_ReadVersion(clientId, fpchDLLMajorVersion, fpchDLLMinorVersion,
        //                    fpchAPIMajorVersion, fpchAPIMinorVersion).
        // Strings are space-padded and null-terminated.
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate short ReadVersionFn(short nClientID, byte[] fpchDLLMajor,
            byte[] fpchDLLMinor, byte[] fpchAPIMajor, byte[] fpchAPIMinor);

        /// <summary>
        /// Module handle from LoadLibraryExW; IntPtr.Zero means fake mode or already freed, and
        /// Dispose relies on that to free the library at most once.
        /// </summary>
        IntPtr _h;
        ClientConnectFn _connect;
        ClientDisconnectFn _disconnect;
        SendMessageFn _send;
        ReadMessageFn _read;
        /// <summary>
        /// The optional delegates stay null when their export is absent, and each wrapper checks
        /// for null before calling.
        /// </summary>
        SendCommandFn _sendCmd;        // optional
        GetErrorMsgFn _getErr;         // optional
        GetLastErrorMsgFn _getLastErr; // optional — per-client last error
        ReadVersionFn _readVer;        // optional

        /// <summary>
        /// Holds the path that was actually loaded, taken after ResolveDll, or a marker text in
        /// fake mode.
        /// </summary>
        public string LoadedPath { get; private set; }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryExW(string lpFileName, IntPtr hFile, uint flags);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        public Rp1210Native(string dllPath)
        {
            // The path returned by Rp1210Setup.ResolveDll is the one that is loaded, reported in
            // the error text and stored in LoadedPath.
            dllPath = Rp1210Setup.ResolveDll(dllPath);
            // A driver that is a .NET assembly (the adapter stand-in in stubs/) is bound through
            // the fake path below instead of LoadLibrary.
            IRp1210Fake managed = ManagedDriver(dllPath);
            if (managed != null) { BindFake(managed); LoadedPath = dllPath; return; }
            // With a full path, this flag makes Windows look for the adapter DLL's own
            // dependencies in that DLL's folder.
            const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
            _h = LoadLibraryExW(dllPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
            // GetLastWin32Error is read right after the failed call, which SetLastError = true on
            // the import makes dependable.
            if (_h == IntPtr.Zero)
                throw new Exception("LoadLibrary failed for '" + dllPath + "' (win32=" +
                    Marshal.GetLastWin32Error() + ")");
            LoadedPath = dllPath;

            // Binding must come after the load because TryBind reads _h; a missing mandatory
            // export throws here.
            _connect = Bind<ClientConnectFn>("RP1210_ClientConnect");
            _disconnect = Bind<ClientDisconnectFn>("RP1210_ClientDisconnect");
            _send = Bind<SendMessageFn>("RP1210_SendMessage");
            _read = Bind<ReadMessageFn>("RP1210_ReadMessage");
            // Optional surface — some adapters have no SendCommand / GetErrorMsg /
            // GetLastErrorMsg / ReadVersion; mandatory-only adapters are supported
            // (SendCommand reports -1 when absent).
            _sendCmd = TryBind<SendCommandFn>("RP1210_SendCommand");
            _getErr = TryBind<GetErrorMsgFn>("RP1210_GetErrorMsg");
            _getLastErr = TryBind<GetLastErrorMsgFn>("RP1210_GetLastErrorMsg");
            _readVer = TryBind<ReadVersionFn>("RP1210_ReadVersion");
        }

        // ---- fake mode (tests) ------------------------------------------------
        // A Rp1210Native running over IRp1210Fake instead of a real RP1210 DLL.
        // The mandatory delegates and SendCommand are routed to the fake object;
        // the other optional bindings stay null.
        internal Rp1210Native(IRp1210Fake fake)
        {
            if (fake == null) throw new ArgumentNullException("fake");
            LoadedPath = "(fake adapter)";
            BindFake(fake);
        }

        // The IRp1210Fake type of a managed driver assembly, or null for a native DLL.
        static IRp1210Fake ManagedDriver(string path)
        {
            try { AssemblyName.GetAssemblyName(path); }
            catch (BadImageFormatException) { return null; }
            foreach (Type t in Assembly.LoadFrom(path).GetTypes())
                if (typeof(IRp1210Fake).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                    return (IRp1210Fake)Activator.CreateInstance(t, true);
            return null;
        }

        void BindFake(IRp1210Fake fake)
        {
            // Only the device id and protocol reach the fake; the window handle, buffer sizes and
            // packetizing flag are dropped.
            _connect = delegate(IntPtr hw, short dev, string proto, int tx, int rx, short pk)
                { return fake.ClientConnect(dev, proto); };
            _disconnect = delegate(short c) { return fake.ClientDisconnect(c); };
            // The notify and blocking flags are not forwarded in fake mode.
            _send = delegate(short c, byte[] m, short n, short notify, short block)
                { return fake.SendMessage(c, m, n); };
            _read = delegate(short c, byte[] b, short n, short block)
                { return fake.ReadMessage(c, b, n); };
            _sendCmd = delegate(short cmd, short c, byte[] d, short n)
                { return fake.SendCommand(cmd, c, d, n); };
        }

        /// <summary>
        /// Does the same lookup as TryBind, but a missing export becomes an exception that names
        /// it, e.g. "RP1210 export not found: RP1210_ReadMessage".
        /// </summary>
        T Bind<T>(string name) where T : class
        {
            T d = TryBind<T>(name);
            // Bind runs only in the constructor, so the loaded DLL is freed here: no object is
            // left for a caller to Dispose.
            if (d == null) { Dispose(); throw new Exception("RP1210 export not found: " + name); }
            return d;
        }

        T TryBind<T>(string name) where T : class
        {
            IntPtr p = GetProcAddress(_h, name);
            if (p == IntPtr.Zero) return null;
            // The detour through object is needed because C# allows no direct cast from Delegate
            // to the type parameter T.
            return (T)((object)Marshal.GetDelegateForFunctionPointer(p, typeof(T)));
        }

        // ---- the mandatory RP1210 functions -----------------------------------
        // HWND passed as IntPtr.Zero (no window needed here).

        public short ClientConnect(short deviceId, string protocol, int txBuf, int rcvBuf, short appPacketizing)
        {
            // The native result comes back as is, and the caller interprets it.
            return _connect(IntPtr.Zero, deviceId, protocol, txBuf, rcvBuf, appPacketizing);
        }
        public short ClientDisconnect(short clientId)
        {
            return _disconnect(clientId);
        }
        public short SendMessage(short clientId, byte[] msg, short size, short notify, short block)
        {
            return _send(clientId, msg, size, notify, block);
        }
        public short ReadMessage(short clientId, byte[] buf, short size, short block)
        {
            return _read(clientId, buf, size, block);
        }

        // ---- optional surface -------------------------------------------------

        public short SendCommand(short cmd, short clientId, byte[] data, short size)
        {
            // When the export is missing, -1 is returned without any native call.
            if (_sendCmd == null) return -1; // unavailable on this adapter
            return _sendCmd(cmd, clientId, data, size);
        }

        public string GetErrorMsg(short code)
        {
            // The placeholder texts keep callers working on mandatory-only adapters and in fake
            // mode, where this delegate is never set.
            if (_getErr == null) return "(GetErrorMsg unavailable)";
            byte[] b = new byte[80];
            // The native function gets no length argument. The text is read from the fixed 80-byte
            // buffer, and the return code is not used.
            _getErr(code, b);
            return CStr(b);
        }

        // Per-client last-error text.
        public string GetLastErrorMsg(short clientId)
        {
            if (_getLastErr == null) return "(GetLastErrorMsg unavailable)";
            byte[] b = new byte[80];
            // Here the buffer length, 80, is passed as the maximum, so the adapter knows how much
            // it may write.
            _getLastErr(clientId, (short)b.Length, b);
            return CStr(b);
        }

        // DLL and API version strings of the adapter.
        public string ReadVersion(short clientId)
        {
            if (_readVer == null) return "(ReadVersion unavailable)";
            // There are four separate buffers, one per version part, and each is read up to its
            // first null.
            byte[] maj = new byte[128], min = new byte[128], amaj = new byte[128], amin = new byte[128];
            _readVer(clientId, maj, min, amaj, amin);
            // For example, the parts "3", "1", "3" and "0" give "DLL 3.1 / API 3.0".
            return "DLL " + CStr(maj) + "." + CStr(min) + " / API " + CStr(amaj) + "." + CStr(amin);
        }

        // Strings are null-terminated AND space-padded — trim both.
        static string CStr(byte[] b)
        {
            // For the bytes '0','2',' ',' ',0 the null sits at index 4, so "02  " is decoded and
            // trimmed to "02"; with no null the whole array is decoded.
            int i = Array.IndexOf(b, (byte)0);
            if (i < 0) i = b.Length;
            return Encoding.ASCII.GetString(b, 0, i).Trim();
        }

        public void Dispose()
        {
            // Clearing the handle after FreeLibrary makes a second Dispose a no-op; in fake mode
            // the handle was never set, so nothing is freed.
            if (_h != IntPtr.Zero) { FreeLibrary(_h); _h = IntPtr.Zero; }
        }
    }
}
