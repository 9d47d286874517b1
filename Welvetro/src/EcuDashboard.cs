/*
 * Holds the main window's state: theme colours, the controls for identifying, reading, writing and
 * bench-reading a unit, the adapter connection flags, header layout values and remembered results
 * such as stage, chassis and VIN. The parameterless constructor passes true to a bool-taking
 * overload.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welvetro
{
    /// <summary>
    /// The main window: a header, an "ECU information" table, the flash lamps and a
    /// section of action buttons.
    /// </summary>
    public sealed partial class EcuDashboard : Form
    {
        /// <summary>
        /// Being readonly, these colours can only be assigned in their declaration or a
        /// constructor.
        /// </summary>
        readonly Color background, surface, muted, accent;

        const string VocomMissing = "Connect the VOCOM to the computer (USB)";

        Button simulator;
        ComboBox ecuMode;
        EcuFamily family = EcuFamily.Unknown;
        Button getIdBtn, safeWriteBtn;
        Label headerTitle, headerSub;
        bool legacyIdentified, modernIdentified;
        readonly Timer adapterTimer;
        bool adapterConnecting;
        bool autoConnectEnabled;
        bool closePending;
        string lastAdapterProblem;

        TextBox address, length;
        /// <summary>
        /// These flags are volatile, so a write on one thread is seen by reads on another without
        /// per-thread caching.
        /// </summary>
        volatile bool adapterSeen, vocomHere;
        string lastStage;
        string lastChassis;
        DataGridView ecuInformation;
        Label status, capability, ecuType, stageLabel;
        LampBar lampBar;
        Button identify, read, write,
               benchRead, benchReadEeprom, benchReadMicro, stopReadBtn;
        BenchRead activeBenchRead;
        AccentProgressBar progress;
        IEcuTransport transport;
        bool busy;
        readonly ToolTip tip;
        readonly System.Collections.Generic.List<TileButton> allTiles;
        Panel gridClip;
        EagleEmblem eagle;

        int hdrMode = -1;
        int hdrDivider = -1;
        bool brandBackdrop;
        Rectangle hdrEmblem;
        Rectangle hdrWordmark;

        Button infoBtn, faultBtn;

        Button truckInfoBtn; TruckInfoCard truckCard;
        string lastVin;                       // best-known VIN of the targeted ECU (for the card)
        bool detected;
        int damagedAddress;
        /// <summary>
        /// Only the list reference is readonly; entries can still be added and removed.
        /// </summary>
        readonly System.Collections.Generic.List<int> damagedAreas;  // additional faulty areas

        LiveOperationWindow opWin;
        string lastSaveFolder;
        string lastSaveFolder24;

        /// <summary>
        /// All setup runs in the overload that receives true here.
        /// </summary>
        public EcuDashboard() : this(true) { }
    }
}
