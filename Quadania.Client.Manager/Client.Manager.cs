using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Services;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// The two halves of one 64-bit count, with the low word first. The full value is
    /// ((ulong)HighDateTime &lt;&lt; 32) | LowDateTime.
    /// </summary>
    internal struct FILETIME
    {
        public uint LowDateTime;

        public uint HighDateTime;
    }

    public interface IServiceControl
    {
        void Start(string[] args);

        void Stop();
    }

    internal enum MsiAdvertismentOptions : uint
    {
        None = 0,
        Instance = 1
    }

    internal enum MsiAssemblyInfo : uint
    {
        NetAssembly = 0,
        Win32Assembly
    }

    internal enum MsiColInfoType : int
    {
        Names = 0,
        Types
    }

    internal enum MsiCondition : int
    {
        False = 0,
        True = 1,
        None = 2,
        Error = 3,
    }

    /// <summary>
    /// Bits from 0x10000 upward are reused by control kind. 0x10000 is Transparent, MultiLine,
    /// Progress95, RemovableVolume, Sorted and ImageHandle at once. Read these bits only for the
    /// matching control.
    /// </summary>
    [Flags]
    internal enum MsiControlAttribute : int
    {
        Visible = 0x01,
        Enabled = 0x02,
        Sunken = 0x04,
        Indirect = 0x08,
        Integer = 0x10,
        RTLRO = 0x20,
        RightAligned = 0x40,
        LeftScroll = 0x80,
        /// <summary>
        /// 0x20 + 0x40 + 0x80 = 0xE0. Adding gives the same result as OR only because the three
        /// bits are distinct.
        /// </summary>
        BiDi = (RTLRO + RightAligned + LeftScroll),
        Transparent = 0x10000,
        NoPrefix = 0x20000,
        NoWrap = 0x40000,
        FormatSize = 0x80000,
        /// <summary>
        /// UsersLanguage and PasswordInput share their values with the volume and icon bits below.
        /// </summary>
        UsersLanguage = 0x00100000,
        MultiLine = 0x00010000,
        PasswordInput = 0x00200000,
        // Specialized flags
        // specialized progress indicator bits
        Progress95 = 0x00010000,
        // specialized volume cost list bits
        RemovableVolume = 0x00010000,
        FixedVolume = 0x00020000,
        RemoteVolume = 0x00040000,
        CDRomVolume = 0x00080000,
        RAMDiskVolume = 0x00100000,
        FloppyVolume = 0x00200000,
        ShowRollbackCost = 0x00400000,
        // specialized list/combo bits
        Sorted = 0x00010000,
        ComboList = 0x00020000,
        // specialized icon bits
        ImageHandle = 0x00010000,
        PushLike = 0x00020000,
        Bitmap = 0x00040000,
        Icon = 0x00080000,
        FixedSize = 0x00100000,
        IconSize16 = 0x00200000,
        IconSize32 = 0x00400000,
        /// <summary>
        /// 0x600000 is IconSize16 | IconSize32. Compare the masked value for equality, because
        /// HasFlag(IconSize16) is also true for 48.
        /// </summary>
        IconSize48 = 0x00600000,
        // specialized countries combo
        HasBorder = 0x01000000
    }

    internal enum MsiCostTree : int
    {
        SelfOnly = 0,
        Children = 1,
        Parents = 2,
        Reserved = 3,
    }

    /// <summary>
    /// The low three bits give the action kind (1 to 7), 0x10 to 0x30 give the source, and the
    /// higher bits are run options. For example, Dll | BinaryData | InScript | NoImpersonate =
    /// 0xC01. Rollback and Commit reuse the FirstSequence and OncePerProcess bits and mean
    /// themselves only together with InScript. ClientRepeat has both of those bits set.
    /// </summary>
    internal enum MsiCustomActionType : int
    {
        /// <summary>
        /// Target = entry point name
        /// </summary>
        Dll = (0x01),

        /// <summary>
        /// Target = command line args
        /// </summary>
        Exe = (0x02),

        /// <summary>
        /// Target = text string to be formatted and set into property
        /// </summary>
        TextData = (0x03),

        /// <summary>
        /// Target = entry point name, null if none to call
        /// </summary>
        JScript = (0x05),

        /// <summary>
        /// Target = entry point name, null if none to call
        /// </summary>
        VBScript = (0x06),

        /// <summary>
        /// Target = property list for nested engine initialization
        /// </summary>
        Install = (0x07),

        /// <summary>
        /// Source = Binary table stream
        /// </summary>
        BinaryData = (0x00),

        /// <summary>
        /// Source = File.File, file part of installation
        /// </summary>
        SourceFile = (0x10),

        /// <summary>
        /// Source = Directory.Directory
        /// </summary>
        Directory = (0x20),

        /// <summary>
        /// Source = Property.Property, Target = Formatted string set to Property.Property
        /// </summary>
        Property = (0x30),

        /// <summary>
        /// Ignore action return status, continue running
        /// </summary>
        Continue = (0x40),

        /// <summary>
        /// Run asynchronously
        /// </summary>
        Async = (0x80),

        /// <summary>
        /// Skip if UI sequence already run
        /// </summary>
        FirstSequence = (0x100),

        /// <summary>
        /// Skip if client already ran
        /// </summary>
        OncePerProcess = (0x200),

        /// <summary>
        /// Run on client only if UI already run on client
        /// </summary>
        ClientRepeat = (0x300),

        /// <summary>
        /// Queue for execution within script
        /// </summary>
        InScript = (0x400),

        /// <summary>
        /// Together with InScript, queue for rollback only
        /// </summary>
        Rollback = (0x100),

        /// <summary>
        /// Together with InScript, run on commit only
        /// </summary>
        Commit = (0x200),

        /// <summary>
        /// No impersonation, run in Local System context
        /// </summary>
        NoImpersonate = (0x0800),

        /// <summary>
        /// Impersonate for per-machine installs on terminal server machines
        /// </summary>
        TSAware = (0x4000),

        /// <summary>
        /// Script requires 64bit host process
        /// </summary>
        Type64BitScript = (0x1000),

        /// <summary>
        /// Target should not be written to the log
        /// </summary>
        HideTarget = 0x2000
    }

    /// <summary>
    /// ReadOnly to CreateDirect run from 0 to 4. PatchFile stands apart at 8.
    /// </summary>
    internal enum MsiDbPersistMode
    {
        ReadOnly = 0,
        Transact,
        Direct,
        Create,
        CreateDirect,
        PatchFile = 8
    }

    /// <summary>
    /// Error is -1, so a negative state means failure rather than an access mode.
    /// </summary>
    internal enum MsiDbState : int
    {
        Error = -1,
        Read = 0,
        Write,
    }

    /// <summary>
    /// Each state is a separate bit, so several states can be tested in one mask. The lowest value
    /// is 2.
    /// </summary>
    [Flags]
    internal enum MsiFeatureInstallState : int
    {
        Advertised = 2,
        Absent = 4,
        Local = 8,
        Source = 16,
        Default = 32,
    }

    [Flags]
    internal enum MsiInstallFeatureAttribute : int
    {
        FavorLocal = 1,
        FavorSource = 2,
        FollowParent = 4,

        /// <summary>
        /// The feature is advertised by default.
        /// </summary>
        FavorAdvertise = 8,

        /// <summary>
        /// The feature cannot be advertised.
        /// </summary>
        DisallowAdvertise = 16,

        /// <summary>
        /// The feature is not advertised where the system does not support advertisement.
        /// </summary>
        NounSupportedAdvertise = 32,

        /// <summary>
        /// All is 1 | 2 | 4 | 8 | 16 = 31 and leaves out NounSupportedAdvertise (32).
        /// </summary>
        All = (FavorLocal | FavorSource | FollowParent | FavorAdvertise | DisallowAdvertise)
    }

    internal enum MsiInstallLevel : int
    {
        Default = 0,
        Minimum = 1,
        /// <summary>
        /// 0xFFFF is 65535.
        /// </summary>
        Maximum = 0xFFFF
    }

    /// <summary>
    /// Some bits carry two names: 1 &lt;&lt; 10 is both PropertyDump and Progress, 1 &lt;&lt; 12 is
    /// both Verbose and Initialize, and 1 &lt;&lt; 13 is both ExtraDebug and Terminate.
    /// </summary>
    [Flags]
    internal enum MsiInstallLogMode : uint
    {
        None = 0,
        FatalExit = (1 << 0),
        Error = (1 << 1),
        Warning = (1 << 2),
        User = (1 << 3),
        Info = (1 << 4),
        ResolveSource = (1 << 6),
        OutOfDiskSpace = (1 << 7),
        ActionStart = (1 << 8),
        ActionData = (1 << 9),
        CommonData = (1 << 11),

        PropertyDump = (1 << 10), // Log the property dump. This log mode is available only with the MSILOGMODE property

        Verbose = (1 << 12), // Verbose output
        ExtraDebug = (1 << 13), // Log extra debugging information. Windows Installer 3.0 and later.

        Progress = (1 << 10),
        Initialize = (1 << 12),
        Terminate = (1 << 13),
        ShowDialog = (1 << 14),


        /// <summary>
        /// PropertyDump and Progress add the same bit, so the mask is 0x4F0F. Info and Verbose are
        /// not part of it.
        /// </summary>
        ExternalUI = (FatalExit |
                       Error |
                       Warning |
                       User |
                       ActionStart |
                       ActionData |
                       Progress |
                       CommonData |
                       PropertyDump |
                       ShowDialog)
    }

    /// <summary>
    /// Each kind differs only in the top byte, so compare after masking with 0xFF000000. The enum
    /// is long, while MsiInstallUIHandler receives a uint, so cast before comparing.
    /// </summary>
    internal enum MsiInstallMessage : long
    {
        FatalExit = 0x00000000L, // premature termination, possibly fatal OOM
        Fatal = FatalExit,
        Error = 0x01000000L, // formatted error message
        Warning = 0x02000000L, // formatted warning message
        User = 0x03000000L, // user request message
        Info = 0x04000000L, // informative message for log
        FilesInUse = 0x05000000L, // list of files in use that need to be replaced
        ResolveSource = 0x06000000L, // request to determine a valid source location
        OutOfDiskSpace = 0x07000000L, // insufficient disk space message
        ActionStart = 0x08000000L, // start of action: action name & description
        ActionData = 0x09000000L, // data associated with an individual action item
        Progress = 0x0A000000L, // progress gauge info: units so far, total
        CommonData = 0x0B000000L, // product info for dialog: language Id, dialog caption
        Initialize = 0x0C000000L, // sent prior to UI initialization, no string data
        Terminate = 0x0D000000L, // sent after UI termination, no string data
        ShowDialog = 0x0E000000L, // sent prior to display or authored dialog or wizard
    }

    internal enum MsiInstallMode : int
    {
        NoSourceResolution = -3,
        NoDetection = -2,
        Existing = -1,
        Default = 0,
    }

    internal enum MsiInstallType : int
    {
        Default = 0,
        NetworkImage = 1,
        SingleInstance = 2
    }

    /// <summary>
    /// Native code calls back through this delegate. Keep a reference to it for as long as it is
    /// registered, or the collector may reclaim it.
    /// </summary>
    internal delegate int MsiInstallUIHandler(IntPtr context, uint messageType, [MarshalAs(UnmanagedType.LPTStr)] string message);

    /// <summary>
    /// Values 1 to 5 are exclusive levels, not bits. Combine one level with the flags from 0x20 up,
    /// e.g. Basic | ProgressOnly = 0x43.
    /// </summary>
    [Flags]
    internal enum MsiInstallUILevel : uint
    {
        NoChange = 0,	// UI level is unchanged
        Default = 1,	// default UI is used
        None = 2,	// completely silent installation
        Basic = 3,	// simple progress and error handling
        Reduced = 4,	// authored UI, wizard dialogs suppressed
        Full = 5,	// authored UI with wizards, progress, errors
        HideCancel = 0x20, // UI will not show a Cancel button for cancelling the installation (v2.0 only).
        ProgressOnly = 0x40, // UI will show only progress dialogs. By default, this option is combined with INSTALLUILEVEL_BASIC.
        EndDialog = 0x80, // UI will display a success/failure dialog at the end of the installation.
        SourceResOnly = 0x100 // Display UI when the installation is executed to resolve source, and install normally otherwise.    
    }

    /// <summary>
    /// Not marked Flags, but Append | FlushEachLine = 3 requests both.
    /// </summary>
    internal enum MsiLogAttribute : int
    {
        Append = 1,
        FlushEachLine = 2
    }

    internal enum MsiOpenPackageFlags : uint
    {
        None = 0,
        IgnoreMachineState = 1
    }

    /// <summary>
    /// Options combine, e.g. FileOlderVersion | MachineData | UserData | Shortcut = 4 + 128 + 256 +
    /// 512 = 900.
    /// </summary>
    [Flags]
    internal enum MsiReinstallMode : uint
    {
        Repair = 1,
        FileMissing = 2,
        FileOlderVersion = 4,
        FileEqualVersion = 8,
        FileExact = 16,
        FileVerify = 32,
        FileReplace = 64,
        MachineData = 128,
        UserData = 256,
        Shortcut = 512,
        Package = 1024
    }

    /// <summary>
    /// ViewTransform at 256 skips the bits from 64 to 128.
    /// </summary>
    [Flags]
    internal enum MsiTransformError : int
    {
        None = 0,
        AddExistingRow = 1,
        DelMissingRow = 2,
        AddExistingTable = 4,
        DelMissingTable = 8,
        UpdateMissingRow = 16,
        ChangeCodePage = 32,
        ViewTransform = 256
    }

    /// <summary>
    /// Current is 0, so HasFlag(Current) is always true. Test it for equality instead.
    /// </summary>
    [Flags]
    internal enum PlatformArchitecture : uint
    {
        /// <summary>
        /// Gets the architecture of the executing process.
        /// </summary>
        Current = 0,

        /// <summary>
        ///  Windows 32-bit operating systems
        /// </summary>
        X86 = 1,

        /// <summary>
        /// Itanium-based 64-bit operating systems
        /// </summary>
        IA64 = 2
    }
}
