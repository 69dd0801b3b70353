/*
 * Declares the managed side of a native version-control and issue-tracking library: enumerations
 * and records whose layouts must match the native ones, and internal P/Invoke entry points into
 * the shared library named by DLLNAME. The class holds no mutable state. Native objects live
 * behind IntPtr handles that Create, Start and Open calls return and later calls take back.
 * Records are filled through ref parameters. Listings come as GetFirst/GetNext pairs that share
 * either a cursor passed by ref or a query handle. GetWSFileStatus is the one public method, and
 * it forwards to its extern.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MeltaTra.Client
{
    /// <summary>
    /// Holds only nested types, constants and static members; it is not declared static, so an
    /// instance can be created but carries nothing. Every extern is internal, so outside this
    /// assembly GetWSFileStatus is the only member here that calls native code.
    /// </summary>
    public class SDK
    {
        /// <summary>
        /// Severity passed as the first argument of TMessageDelegate. Values rise with severity
        /// from 0 to 3, so a filter such as tType &gt;= pcmMsgError keeps errors and fatals (2 and
        /// 3) and drops info and warnings.
        /// </summary>
        public enum TMessageType : int
        {
            pcmMsgInfo = 0,
            pcmMsgWarning = 1,
            pcmMsgError = 2,
            pcmMsgFatal = 3
        }

        /// <summary>
        /// Marshalled as a plain 4-byte int. The runtime does no range check on enum returns, so a
        /// native code outside 0 to 12 arrives as a TPCMReturnCode holding that number, and a
        /// switch over this type needs a default branch for it.
        /// </summary>
        public enum TPCMReturnCode : int
        {
            pcmSuccess = 0,
            pcmNoMore = 1,
            pcmFailure = 2,
            /// <summary>
            /// Distinct from pcmSuccess: 3 != 0, so a test written as == pcmSuccess treats this
            /// result as not succeeded, and a caller that must accept a partly filled result has to
            /// test for this value too.
            /// </summary>
            pcmSuccessButArrayTooSmall = 3,
            pcmFailedToConnect = 4,
            pcmAlreadyCheckedOut = 5,
            pcmCheckedOutExclusive = 6,
            pcmNotControlled = 7,
            pcmUnderReview = 8,
            pcmAccessDenied = 9,
            pcmInvalidPath = 10,
            pcmHasConflicts = 11,
            pcmEmptyChangeset = 12
        };

        /// <summary>
        /// Status bits, each a power of two, so one status word can carry several: CheckedOut with
        /// Modified is 1 | 256 = 257, and (257 &amp; (int)pcmFileModified) != 0 detects the second.
        /// Values 4 and 8 have no name here. There is no [Flags] attribute, so ToString on a
        /// combined value prints the bare number. uint status values such as pnStatus need a cast
        /// before masking with these members.
        /// </summary>
        public enum TPCMFileStates : int
        {
            pcmFileCheckedOut = 1,
            pcmFileLockedByOthers = 2,

            pcmFileAdding = 1 << 4,
            pcmFileBeingChanged = 1 << 5,
            pcmFileLockedByMe = 1 << 6,
            pcmFileOutOfDate = 1 << 7,
            pcmFileModified = 1 << 8
        };

        /// <summary>
        /// Stored in TChangeItem.nType as a 4-byte int. The values are consecutive, not bits, so
        /// they can't be combined and tests use ==; folder operations have their own members (2 and
        /// 4) beside the file ones.
        /// </summary>
        public enum TPCMChangeItemType : int
        {
            pcmAdd = 0,
            pcmEdit = 1,
            pcmAddFolder = 2,
            pcmDelete = 3,
            pcmDeleteFolder = 4
        };

        /// <summary>
        /// Passed by value as tAuthType to PCM_CreateConnection and read back in
        /// TPCMConnection.tAuthType. The numbers are explicit and are exactly what the native side
        /// sees, so renumbering a member changes which scheme a connection asks for.
        /// </summary>
        public enum TPCMAuthType : int
        {
            pcmauthPassword = 0,
            pcmauthWindowsDomain = 1,
            pcmauthCertificate = 2,
            pcmauthUnixPassword = 3
        };

        /// <summary>
        /// Marshalled as an int in TIssueView.tViewType. A zero-filled TIssueView reads as
        /// pcmIssueviewFolder because that member is 0.
        /// </summary>
        public enum TPCMIssueViewType : int
        {
            pcmIssueviewFolder = 0,
            pcmIssueviewView = 1
        };

        /// <summary>
        /// Marshalled as an int in TIssueField.tValueType. pcmIssuevalueNone is 5, not 0, so a
        /// zero-filled or default TIssueField reports pcmIssuevalueString rather than None; code
        /// that must tell an unset field apart cannot rely on the default value.
        /// </summary>
        public enum TPCMIssueValueType : int
        {
            pcmIssuevalueString = 0,
            pcmIssuevalueInteger = 1,
            pcmIssuevalueBool = 2,
            pcmIssuevalueEnum = 3,
            pcmIssuevalueDate = 4,
            pcmIssuevalueNone = 5
        }

        /// <summary>
        /// Sixteen values in four sets of four, each set ordered Inactive, Active, Cleared,
        /// Rejected, so value = 4 × (set − 1) + kind with kind 0 to 3. Cleared3 is 4 × 2 + 2 = 10.
        /// Going back, set = value / 4 + 1 and kind = value % 4, so 13 is set 4, kind 1 (Active4).
        /// Stored as an int in TIssueState.tImage.
        /// </summary>
        public enum TPCMIssueImage : int
        {
            pcmIssueimgInactive1 = 0,
            pcmIssueimgActive1 = 1,
            pcmIssueimgCleared1 = 2,
            pcmIssueimgRejected1 = 3,
            pcmIssueimgInactive2 = 4,
            pcmIssueimgActive2 = 5,
            pcmIssueimgCleared2 = 6,
            pcmIssueimgRejected2 = 7,
            pcmIssueimgInactive3 = 8,
            pcmIssueimgActive3 = 9,
            pcmIssueimgCleared3 = 10,
            pcmIssueimgRejected3 = 11,
            pcmIssueimgInactive4 = 12,
            pcmIssueimgActive4 = 13,
            pcmIssueimgCleared4 = 14,
            pcmIssueimgRejected4 = 15
        };

        /// <summary>
        /// Held in TIssueAction.tEndUserType. The values 0 to 2 are exclusive, not bits;
        /// pcmEnduserAll is 0, so a zero-filled action reads as pcmEnduserAll.
        /// </summary>
        public enum TPCMIssueActionEndUserType : int
        {
            pcmEnduserAll = 0,
            pcmEnduserGroup = 1,
            pcmEnduserUser = 2
        };

        /// <summary>
        /// Shared by TUser.tUserType and TGroup.tUserType. pcmuserReal is 0, so a zero-filled
        /// record reads as Real; the other five values, 1 to 5, are the remaining kinds.
        /// </summary>
        public enum TPCMUserType : int
        {
            pcmuserReal = 0,
            pcmuserEveryone = 1,
            pcmuserSelf = 2,
            pcmuserOwner = 3,
            pcmuserNoone = 4,
            pcmuserCreation = 5
        };

        /// <summary>
        /// Read and written through PCMSERVER_GetPluginRequest and PCMSERVER_SetPluginRequest as a
        /// 4-byte int. Matching names do not share numbers across the two plugin enums: Halt is 2
        /// here but pluginStatusHalted is 3, so casting one enum to the other gives the wrong
        /// member.
        /// </summary>
        public enum TPCMPluginRequest : int
        {
            pluginRequestStop = 0,
            pluginRequestStart = 1,
            pluginRequestHalt = 2
        }

        /// <summary>
        /// Reported through PCMSERVER_GetPluginStatus as an out parameter, read back as the int the
        /// native side writes. pluginStatusError (2) has no counterpart in TPCMPluginRequest.
        /// </summary>
        public enum TPCMPluginStatus : int
        {
            pluginStatusStopped = 0,
            pluginStatusRunning = 1,
            pluginStatusError = 2,
            pluginStatusHalted = 3
        }

        /// <summary>
        /// Unsigned copies of two combinations below. They are typed uint so they pass straight
        /// into uint option parameters such as nRecursiveOptions of
        /// PCM_CreateChildStreamTypesHandle. StreamDataRecurseNone is 0. StreamDataRecurse is
        /// pcmRecurseActive, 33782. The cast loses nothing because every value in that enum is
        /// positive and below 2^16.
        /// </summary>
        public const uint StreamDataRecurseNone = (uint)TStreamDataGetOption.pcmRecurseNone;
        public const uint StreamDataRecurse = (uint)TStreamDataGetOption.pcmRecurseActive;

        /// <summary>
        /// Stored as an int in TStreamType.tType. Values run 0 to 5 and are not bits, and they use
        /// a different numbering from the pcmStreamGet* type bits: Task is 3 here but
        /// pcmStreamGetTasks is 1, so one can't be converted to the other by cast.
        /// </summary>
        public enum TStreamDataType : int
        {
            pcmStreamTypeProject = 0,
            pcmStreamTypeVersion = 1,
            pcmStreamTypeFeature = 2,
            pcmStreamTypeTask = 3,
            pcmStreamTypeRelease = 4,
            pcmStreamTypeVersionFolder = 5
        };

        /// <summary>
        /// No explicit values, so the compiler numbers them 0 to 4 in declaration order: Open 0,
        /// Completed 1, Closed 2, Rejected 3, Unknown 4. TStreamType.tState carries these numbers
        /// across the native boundary, so inserting or reordering a member silently changes what
        /// each number means.
        /// </summary>
        public enum TStreamDataState : int
        {
            Open,
            Completed,
            Closed,
            Rejected,
            Unknown
        }

        /// <summary>
        /// Layout of the option word: bits 0 to 5 pick record types, bits 6 to 12 pick states, bits
        /// 13 and 14 pick ownership, and bit 15 adds version folder rows. The named combinations
        /// after them are unions of those bits. For example, tasks in the active states is
        /// pcmStreamGetTasks | pcmStreamGetActive = 1 | 960 = 961.
        /// </summary>
        public enum TStreamDataGetOption : int
        {
            // Stream data types to get. NOTE bits are used for faster checking
            pcmStreamGetTasks = 1 << 0,
            pcmStreamGetFeatures = 1 << 1,
            pcmStreamGetFolders = 1 << 2,
            pcmStreamGetReleases = 1 << 3,
            pcmStreamGetVersions = 1 << 4,
            pcmStreamGetProjects = 1 << 5,

            // Stream data states to get
            pcmStreamGetCreated = 1 << 6,
            pcmStreamGetOpen = 1 << 7,
            pcmStreamGetAssigned = 1 << 8,
            pcmStreamGetWorking = 1 << 9,
            pcmStreamGetFixed = 1 << 10,
            pcmStreamGetClosed = 1 << 11,
            pcmStreamGetRejected = 1 << 12,

            // Stream data user permission to get
            pcmStreamGetOwnerMe = 1 << 13,
            pcmStreamGetOwnerMyGroup = 1 << 14,

            // Get version row for version folders
            pcmStreamGetVersionFolders = 1 << 15,

            /// <summary>
            /// Bits 6 to 9: 64 + 128 + 256 + 512 = 960.
            /// </summary>
            pcmStreamGetActive = pcmStreamGetCreated | pcmStreamGetOpen |
                  pcmStreamGetAssigned | pcmStreamGetWorking,

            /// <summary>
            /// Bits 10 to 12: 1024 + 2048 + 4096 = 7168. Active and Inactive share no bit and
            /// together cover every state bit, 960 + 7168 = 8128. pcmStreamGetAllTasks below is
            /// therefore pcmStreamGetTasks plus all states, 1 + 8128 = 8129.
            /// </summary>
            pcmStreamGetInactive = pcmStreamGetFixed | pcmStreamGetClosed | pcmStreamGetRejected,

            // Things that are not folders or releases
            pcmStreamGetAllTasks = pcmStreamGetTasks |
                pcmStreamGetCreated | pcmStreamGetOpen | pcmStreamGetAssigned | pcmStreamGetWorking |
                pcmStreamGetFixed | pcmStreamGetClosed | pcmStreamGetRejected,
            
            /// <summary>
            /// Features 2 + Folders 4 + Versions 16 + Projects 32 + VersionFolders 32768 = 32822.
            /// It holds no state bit, and neither Tasks (1) nor Releases (8).
            /// </summary>
            pcmStreamGetAllTypesWithChildren = pcmStreamGetFeatures | pcmStreamGetFolders | pcmStreamGetVersions | pcmStreamGetProjects | pcmStreamGetVersionFolders,

            // Common combinations
            pcmRecurseNone = 0,
            /// <summary>
            /// 960 + 32822 = 33782, the value StreamDataRecurse exposes; the two parts share no
            /// bit, so their OR equals their sum.
            /// </summary>
            pcmRecurseActive = pcmStreamGetActive | pcmStreamGetAllTypesWithChildren,
            /// <summary>
            /// 960 + 7168 + 32822 = 40950, which is RecurseActive plus every inactive state bit.
            /// None of the three combinations sets pcmStreamGetTasks, pcmStreamGetReleases or
            /// either owner bit, so adding any of them takes an explicit OR.
            /// </summary>
            pcmRecurseAll = pcmStreamGetActive | pcmStreamGetInactive | pcmStreamGetAllTypesWithChildren
        }

        // Constants are defined for correct bit manipulations with ULONG bit field
        internal const int PCM_CONNOPT_ALLOC_USING_COM = (1 << 0);
        /// <summary>
        /// Bit 1; both options together are 1 | 2 = 3. Both constants are int while the nOptions
        /// parameters of PCM_CreateConnection and PCM_CreateConnectionByID are uint, so a
        /// combination needs a (uint) cast, lossless for these small positive values.
        /// </summary>
        internal const int PCM_CONNOPT_USE_USERDB = (1 << 1);

        /// <summary>
        /// Shared by every DllImport below. The runtime loads the library on the first call to any
        /// of them, not when SDK is loaded. A missing library therefore shows up as
        /// DllNotFoundException at that first call. An entry point the library lacks shows up as
        /// EntryPointNotFoundException only when that one function is first called.
        /// </summary>
        private const string DLLNAME = "libpurecm-sdk.so";

        /// <summary>
        /// Connection IDs come back through a ref uint, the type PCM_CreateConnectionByID takes, so
        /// an ID found here can open a connection without server details. PCM_GetNextConnection has
        /// the same signature and takes the variable by ref, so it can read the previous ID and
        /// overwrite it.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstConnection(ref uint nConnectionID);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextConnection(ref uint nConnectionID);

        /// <summary>
        /// The four string arguments are marshalled as narrow char pointers. Best-fit mapping is
        /// off and ThrowOnUnmappableChar is on. A character with no ANSI equivalent therefore
        /// raises ArgumentException before the native call, instead of being swapped for a
        /// look-alike or '?', so no altered value is sent. The IntPtr result is the connection
        /// handle that the other PCM_* calls take as hConnection or ptConnection.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr PCM_CreateConnection([MarshalAs(UnmanagedType.LPStr)] String strServer,
          int nPortNo,
          TPCMAuthType tAuthType,
          [MarshalAs(UnmanagedType.LPStr)] String strUsername,
          [MarshalAs(UnmanagedType.LPStr)] String strPassword,
          uint nOptions);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateConnectionByID(uint nConnectionID, uint nOptions);

        /// <summary>
        /// pfnCallback is marshalled as a native function pointer that stays valid only while the
        /// delegate object is alive. The marshaller keeps it alive just for this call. The caller
        /// must therefore hold a reference to the delegate, for example in a field, for as long as
        /// the native side may call back; once the garbage collector reclaims it, a later callback
        /// lands on freed code. pvUserData is an opaque pointer that nothing here dereferences.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_SetMessageCB(IntPtr hConnection,
          TMessageDelegate pfnCallback,
          IntPtr pvUserData);

        /// <summary>
        /// Fills a TPCMConnection passed by ref: the marshaller copies the struct out, lets the
        /// native side write it, then copies every field back and turns string fields into new
        /// managed strings. The record therefore has to match the native one field for field,
        /// including the leading nID.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetConnectionDetails(IntPtr ptConnection,
          ref TPCMConnection ptConnDetails);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyConnection(IntPtr ptConnection);

        /// <summary>
        /// pnPermissions is written by the native side and read back after the call; it must be
        /// initialised first, since C# requires a ref argument to be definitely assigned.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_ConnectToServer(IntPtr ptConnection, ref uint pnPermissions);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DisconnectFromServer(IntPtr ptConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_IsConnected(IntPtr ptConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_BeginBackup(IntPtr ptConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_EndBackup(IntPtr ptConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_MakeSnapshots(IntPtr ptConnection);

        /// <summary>
        /// Repository listing keeps its cursor in an IntPtr, while workspaces, events, users,
        /// groups and licenses use a uint. Keep each cursor in its declared type: in a 64-bit
        /// process the IntPtr is 8 bytes and cannot round-trip through a uint. Both calls take the
        /// cursor by ref, so one variable goes to GetFirst and then to each GetNext.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstRepos(IntPtr hConnection,
          ref IntPtr pnPos, ref TRepository tRepository);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextRepos(IntPtr hConnection,
          ref IntPtr pnPos, ref TRepository tRepository);

        /// <summary>
        /// hRepos is an IntPtr, the same type as the TRepository.tHandle filled by the listing
        /// above, not the uint repository id most other calls take.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_RefreshRepos(IntPtr hConnection, IntPtr hRepos);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CreateRepository(IntPtr hConnection, string strPath);

        /// <summary>
        /// Workspaces are listed per repository handle rather than per repository id, with a uint
        /// cursor; each TWorkspace carries its own tHandle IntPtr.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstWorkspace(IntPtr hConnection, IntPtr hRepos,
          ref uint nPos, ref TWorkspace tWorkspace);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextWorkspace(IntPtr hConnection, IntPtr hRepos,
          ref uint nPos, ref TWorkspace tWorkspace);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_ReleaseWorkspace(IntPtr hWorkspace);

        /// <summary>
        /// strPath has no MarshalAs, so CharSet.Ansi marshals it as a narrow char pointer, the same
        /// as the explicit LPStr on PCM_CreateConnection. tPathType must be set: TPCMWSPathType has
        /// no member for 0.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetWSFolder(IntPtr ptWorkspace, String strPath,
          TPCMWSPathType tPathType,
          ref TWSFolderInfo ptFolder);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_ReleaseWSFolder(IntPtr ptFolder);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetWSFolderFile(IntPtr ptFolder, String strPath,
          ref TWSFileInfo ptFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_ReleaseWSFile(IntPtr ptFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetWSFileStatus(IntPtr ptFolder, String strPath,
          ref uint pnStatus);

        /// <summary>
        /// Public pass-through so code outside this assembly, which can't see the internal extern,
        /// can query a status word. It adds no checks: the return code and pnStatus are exactly
        /// what the native call produced, and a path with an unmappable character throws
        /// ArgumentException from the marshaller.
        /// </summary>
        static public TPCMReturnCode GetWSFileStatus(IntPtr ptFolder, String strPath,
          ref uint pnStatus)
        {
            return PCM_GetWSFileStatus(ptFolder, strPath, ref pnStatus);
        }

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_WSUpdateToLatest(IntPtr ptWorkspace);

        /// <summary>
        /// Unlike its neighbours, ThrowOnUnmappableChar is false here, so with best-fit mapping off
        /// a character of strChangeID that has no ANSI equivalent is sent as '?' instead of raising
        /// an exception.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = false)]
        internal static extern TPCMReturnCode PCM_WSSynchronise(IntPtr ptWorkspace, String strChangeID);

        /// <summary>
        /// Both bool parameters are marshalled by default as 4-byte BOOL values, 0 or 1, not single
        /// bytes; the same default applies to every bool parameter and bool struct field in this
        /// class.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_WSDelete(IntPtr ptWorkspace, bool bDeleteFiles, bool bDeleteParentFolders);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_SubmitChanges(IntPtr ptWorkspace,
                            String strChangeID,
                            String strDescription);

        /// <summary>
        /// tDateTime travels by value as 24 bytes of six ints. Its fields can be set only inside
        /// this assembly, so a populated value comes from the internal TDateTime(System.DateTime)
        /// constructor.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_SubmitImportChanges(IntPtr ptWorkspace,
            String strChangeID,
            String strDescription,
            String strUser,
            TDateTime tDateTime);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_StreamClobber(IntPtr ptConnection, uint nReposId, String strDescription,
            uint nSrcStreamId, String strSrcStreamPath, String strSrcChangeId,
            uint nDstStreamId, String strDstStreamPath, bool bForce, uint nTaskId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_DoesWSManagePath(IntPtr ptWorkspace, String strPath);

        /// <summary>
        /// Returns a transaction handle. The file and folder operations below take it as
        /// ptWSTransaction, and the commit, consistency-check and destroy calls take it as ptWSTxn.
        /// Nothing in these declarations enforces an order among them.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateWSTransaction(IntPtr ptWorkspace);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_DestroyWSTransaction(IntPtr ptWSTxn);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_CommitWSTransaction(IntPtr ptWSTxn);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_CheckConsistency(IntPtr ptWSTxn);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CheckoutFile(IntPtr ptWSTransaction,
          String strFilepath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_UndoCheckoutFile(IntPtr ptWSTransaction,
          String strFilepath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CheckinFile(IntPtr ptWSTransaction,
          String strFilepath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_AddFile(IntPtr ptWSTransaction,
          String strFilepath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_DeleteFile(IntPtr ptWSTransaction,
          String strFilepath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_RevertFile(IntPtr ptWSTransaction,
          String strFilepath);

        /// <summary>
        /// bMoveActualFile is a 4-byte BOOL; PCM_MoveFolder below has no such flag.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_MoveFile(IntPtr ptWSTransaction,
          String strFromPath, String strToPath, bool bMoveActualFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_AddFolder(IntPtr ptWSTransaction,
          String strFolderpath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_DeleteFolder(IntPtr ptWSTransaction,
          String strFolderpath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_MoveFolder(IntPtr ptWSTransaction,
          String strFromPath, String strToPath);

        /// <summary>
        /// Events, users, groups and licenses share this shape: GetFirst and GetNext with a ref
        /// uint cursor and a ref record, plus a Get*Count that writes a uint through ref.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstEvent(IntPtr hConnection,
          ref uint nPos, ref TEvent tEvent);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextEvent(IntPtr hConnection,
          ref uint nPos, ref TEvent tEvent);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetEventCount(IntPtr hConnection,
          ref uint nEventCount);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstUser(IntPtr hConnection,
          ref uint nPos, ref TUser tUser);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextUser(IntPtr hConnection,
          ref uint nPos, ref TUser tUser);

        /// <summary>
        /// Unlike the listing calls, the record comes before the id here, ref TUser then uint
        /// nUserId; the group, issue type and issue state lookups use the same order.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetUserById(IntPtr hConnection,
          ref TUser tUser, uint nUserId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetUserCount(IntPtr hConnection,
          ref uint nUserCount);

        /// <summary>
        /// Six strings followed by two 4-byte BOOLs, matched purely by position; swapping two
        /// adjacent strings still compiles and sends the values to the wrong parameters.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_AddUser(IntPtr ptConnection,
          String strName, String strPassword, String strDescription, String strEMail,
          String strNTCredentials, String strCertCommonName, bool bPassAuth,
          bool bUnixAuth);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_DeleteUser(IntPtr ptConnection,
          String strName);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_MapGroup(IntPtr ptConnection,
          String strUserName, String strGroupName, bool bRemove);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstGroup(IntPtr hConnection,
          ref uint nPos, ref TGroup tGroup);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextGroup(IntPtr hConnection,
          ref uint nPos, ref TGroup tGroup);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetGroupById(IntPtr hConnection,
          ref TGroup tGroup, uint nGroupId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetGroupCount(IntPtr hConnection,
          ref uint nGroupCount);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_AddGroup(IntPtr ptConnection,
          String strName, String strDescription);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_DeleteGroup(IntPtr ptConnection,
          String strName);

        /// <summary>
        /// No cursor parameter, unlike users and groups: the position GetNext continues from is not
        /// held by the caller.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstClientConnection(IntPtr hConnection,
          ref TClientConnection tClientConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextClientConnection(IntPtr hConnection,
          ref TClientConnection tClientConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetClientConnectionCount(IntPtr hConnection,
          ref uint nConnCount);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_RefreshConnection(IntPtr hConnection);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstLicense(IntPtr hConnection,
          ref uint nPos, ref TLicense tLicense);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextLicense(IntPtr hConnection,
          ref uint nPos, ref TLicense tLicense);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetLicenseCount(IntPtr hConnection,
          ref uint nLicenseCount);

        /// <summary>
        /// Issue types use an IntPtr cursor like repositories, while issue views and values further
        /// down use uint; each listing's cursor type is fixed by its own signature.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssueType(IntPtr hConnection,
          ref IntPtr nPos, ref TIssueType tIssueType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssueType(IntPtr hConnection,
          ref IntPtr nPos, ref TIssueType tIssueType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueTypeById(IntPtr hConnection,
          ref TIssueType tIssueType, uint nIssueTypeId);

        /// <summary>
        /// Fills TIssueXRC, a record with a single string field, for the given issue type id.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueTypeXRC(IntPtr hConnection,
          ref TIssueXRC ptXRC,
          uint nIssueTypeId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueTypeCount(IntPtr ptConnection,
          ref uint pnIssueTypeCount);

        /// <summary>
        /// Fields, states and actions are each listed within one issue type, with nIssueTypeId
        /// before the IntPtr cursor; their Count calls take the type id without a cursor.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssueField(IntPtr hConnection,
          uint nIssueTypeId, ref IntPtr nPos,
          ref TIssueField tIssueField);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssueField(IntPtr hConnection,
          uint nIssueTypeId, ref IntPtr nPos,
          ref TIssueField tIssueField);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueFieldCount(IntPtr ptConnection,
          uint nIssueType, ref uint nCount);

        /// <summary>
        /// The by-id lookups for fields, states and actions take only the record and the id, with
        /// no issue type id.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueFieldById(IntPtr hConnection,
          ref TIssueField tIssueField, uint nIssueFieldId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssueState(IntPtr hConnection,
          uint nIssueTypeId, ref IntPtr nPos,
          ref TIssueState tIssueState);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssueState(IntPtr hConnection,
          uint nIssueTypeId, ref IntPtr nPos,
          ref TIssueState tIssueState);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueStateCount(IntPtr ptConnection,
          uint nIssueType, ref uint nCount);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueStateById(IntPtr hConnection,
          ref TIssueState tIssueState, uint nStateId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssueAction(IntPtr hConnection,
          uint nIssueTypeId, ref IntPtr nPos,
          ref TIssueAction tIssueAction);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssueAction(IntPtr hConnection,
          uint nIssueTypeId, ref IntPtr nPos,
          ref TIssueAction tIssueAction);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueActionCount(IntPtr ptConnection,
          uint nIssueType, ref uint nCount);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueActionById(IntPtr hConnection,
          ref TIssueAction tIssueAction,
          uint nIssueActionId);

        /// <summary>
        /// Views are listed within a repository and a parent view, nParentId, with a uint cursor
        /// rather than the IntPtr the issue type listings use.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssueView(IntPtr ptConnection, uint nReposId,
          uint nParentId, ref uint pnPos, ref TIssueView ptIssueView);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssueView(IntPtr ptConnection, uint nReposId, uint nParentId,
                    ref uint pnPos, ref TIssueView ptIssueView);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueViewCount(IntPtr ptConnection, uint nReposId,
          uint nParentId, ref uint nCount);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueViewById(IntPtr ptConnection, uint nReposId,
         ref TIssueView ptIssueView,
         uint nIssueViewId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetIssueViewByName(IntPtr ptConnection, uint nReposId,
                    ref TIssueView ptIssueView,
                    String strName);

        /// <summary>
        /// Both issue query constructors return an IntPtr that PCM_GetFirstIssue, PCM_GetNextIssue
        /// and PCM_GetIssueCount take as ptIssueQueryHandle, next to the connection, and that
        /// PCM_DestroyIssueQueryHandle takes. This one narrows to a view id; the next takes only
        /// the repository.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateIssueQueryHandle(IntPtr ptConnection, uint nReposId, uint nIssueViewId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateAllIssuesQueryHandle(IntPtr ptConnection, uint nReposId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyIssueQueryHandle(IntPtr ptIssueQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssue(IntPtr ptConnection, IntPtr ptIssueQueryHandle,
                    ref TIssue ptIssue);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssue(IntPtr ptConnection, IntPtr ptIssueQueryHandle,
                    ref TIssue ptIssue);

        /// <summary>
        /// Lookup without a query handle: by numeric id here, by reference string in
        /// PCM_GetIssueByRef.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueById(IntPtr ptConnection,
         ref TIssue ptIssue,
         uint nReposId, uint nIssueId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetIssueByRef(IntPtr ptConnection,
         ref TIssue ptIssue,
         uint nReposId, String strIssueRef);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueCount(IntPtr ptConnection, IntPtr ptIssueQueryHandle,
                    ref uint pnIssueCount);

        /// <summary>
        /// Values belong to one issue in one repository, with a uint cursor; each TIssueValue pairs
        /// a field value id with its string.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstIssueValue(IntPtr ptConnection, uint nReposId,
          uint nIssueId, ref uint pnPos, ref TIssueValue ptIssueValue);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextIssueValue(IntPtr ptConnection, uint nReposId,
          uint nIssueId, ref uint pnPos, ref TIssueValue ptIssueValue);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueValueCount(IntPtr ptConnection, uint nReposId,
                    uint nIssueId, ref uint nCount);

        /// <summary>
        /// nIssueValueId is 16-bit while TIssueValue.nFieldValueId is uint. Passing that field
        /// needs an explicit cast, which keeps only the low 16 bits: 65537 becomes 1.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueValueById(IntPtr ptConnection, uint nReposId,
                    uint nIssueId, ref TIssueValue ptIssueValue, UInt16 nIssueValueId);

        /// <summary>
        /// Takes no arguments and returns a values handle. PCM_AddIssueValueForUpdate,
        /// PCM_UpdateIssueValues, PCM_CreateNewIssue and PCM_DestroyIssueValuesHandle all take it
        /// as poIssueValuesHandle.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_StartIssueSave();

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_AddIssueValueForUpdate(IntPtr poIssueValuesHandle,
          ref TIssueValue ptIssueValue);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_UpdateIssueValues(IntPtr ptConnection, uint nReposId,
          uint nIssueId, IntPtr poIssueValuesHandle);

        /// <summary>
        /// nNewIssueId is read back through ref after the call; nTime is a bare uint, not a
        /// TDateTime.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CreateNewIssue(IntPtr ptConnection, uint nReposId,
          uint nTypeId, IntPtr poIssueValuesHandle, uint nEndUserId, String strDescription, uint nTime,
         ref uint nNewIssueId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_PerformIssueAction(IntPtr ptConnection, uint nReposId,
          uint nIssueId, uint nActionId, uint nEndUserId, String strDescription, uint nTime);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetIssueChangeset(IntPtr ptConnection, uint nReposId,
          uint nIssueId, ref TChangeset tChange);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyIssueValuesHandle(IntPtr poIssueValuesHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_RefreshStreams(IntPtr ptConnection, uint nReposId);

        /// <summary>
        /// Streams are scoped by nReposId and use an IntPtr cursor; PCM_RefreshStreams above takes
        /// the same repository id.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstStream(IntPtr ptConnection, uint nReposId,
          ref IntPtr pnPos, ref TStream ptStream);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextStream(IntPtr ptConnection, uint nReposId,
          ref IntPtr pnPos, ref TStream ptStream);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetStreamById(IntPtr hConnection, uint nReposId,
          ref TStream tStream, uint nStreamId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetStreamByName(IntPtr hConnection, uint nReposId,
          ref TStream tStream, String strName);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CreateStream(IntPtr ptConnection, uint nReposId,
          uint nFolderID, String strName, String strDescription, uint nBaseStreamID, uint nBaseChangeRef);

        /// <summary>
        /// Returns a folder query handle for one relative path inside a stream.
        /// PCM_GetFirstStreamFolder and PCM_GetNextStreamFolder read it, and
        /// PCM_DestroyStreamFolderQueryHandle takes it. The file and file-revision handles below
        /// follow the same create, first, next, destroy shape, each with its own destroy function.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr PCM_CreateStreamFolderQueryHandle(IntPtr ptConnection, uint nReposId,
          uint nStreamId, String pszRelativePath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstStreamFolder(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TPCMStreamFolder ptStreamFolder);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextStreamFolder(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TPCMStreamFolder ptStreamFolder);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyStreamFolderQueryHandle(IntPtr ptQueryHandle);

        /// <summary>
        /// Single-file lookup without a handle, filling the same TPCMStreamFile record the file
        /// query fills.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetStreamFile(IntPtr ptConnection, uint nReposId,
          uint nStreamId, String pszRelativePath, ref TPCMStreamFile ptStreamFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr PCM_CreateStreamFileQueryHandle(IntPtr ptConnection, uint nReposId,
          uint nStreamId, String pszRelativePath);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstStreamFile(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TPCMStreamFile ptStreamFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextStreamFile(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TPCMStreamFile ptStreamFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyStreamFileQueryHandle(IntPtr ptQueryHandle);

        /// <summary>
        /// Revisions are queried by nFileId rather than by path, a uint of the same type as
        /// TPCMStreamFile.nId and TPCMStreamFileRev.nFileID.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateStreamFileRevQueryHandle(IntPtr ptConnection, uint nReposId,
          uint nStreamId, uint nFileId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstStreamFileRev(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TPCMStreamFileRev ptStreamFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextStreamFileRev(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TPCMStreamFileRev ptStreamFile);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyStreamFileRevQueryHandle(IntPtr ptQueryHandle);

        /// <summary>
        /// Returns a stream handle for one revision of one file; PCM_ReadFromStream and
        /// PCM_CloseStream take it.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_OpenStreamFileRev(IntPtr ptConnection, UInt32 nReposID, UInt32 nStreamID, UInt32 nFileID, UInt32 nRevision);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_CloseStream(IntPtr ptStream);

        /// <summary>
        /// pbyBuffer is a blittable byte array. The marshaller pins it and passes a pointer to
        /// element 0, so bytes the native side writes land directly in the managed array. No length
        /// travels with the pointer, so the only bound the native side sees is nSize. The UInt32
        /// result comes back as is, not as a TPCMReturnCode.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCM_ReadFromStream(IntPtr ptStream, [MarshalAs(UnmanagedType.LPArray)] byte[] pbyBuffer, UInt32 nOffset, UInt32 nSize);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CreateClientWorkspace(IntPtr ptConnection, uint nReposId,
          uint nStreamId, String pszStreamFolderPath, String pszOSRootPath, String pszFriendlyName);

        /// <summary>
        /// Four 4-byte BOOLs follow the strings in a fixed order: update, download all revisions,
        /// store database in home directory, make files read-only. They are positional, so swapping
        /// two of them compiles without error.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CreateClientWorkspaceAdvanced(IntPtr ptConnection, uint nReposId,
          uint nStreamId, String pszStreamFolderPath, String pszOSRootPath, string pszFriendlyName,
          bool bUpdate, bool bDownloadAllRevisions, bool bStoreDatabaseInHomeDir, bool bMakeFilesReadOnly);

        /// <summary>
        /// Changeset handles come from four constructors: per stream, by change name, by change id,
        /// or from a workspace with a TPCMWSChangesType. PCM_GetFirstChangeset,
        /// PCM_GetNextChangeset, PCM_GetChangesetCount and PCM_DestroyChangesetsQueryHandle take
        /// any of them as ptChangesetsQueryHandle.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateChangesetsQueryHandle(IntPtr ptConnection, uint nReposId, uint nStreamId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr PCM_CreateChangesetQueryHandleForName(IntPtr ptConnection, uint nReposId, String strChangeName);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateChangesetQueryHandleForId(IntPtr ptConnection, uint nReposId, uint nChangeId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateWSChangesetsQueryHandle(IntPtr ptConnection, IntPtr ptWorkspace, TPCMWSChangesType tType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyChangesetsQueryHandle(IntPtr ptChangesetsQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CopyChangesetsQueryHandle(IntPtr ptChangesetsQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstChangeset(IntPtr ptConnection, IntPtr ptChangesetsQueryHandle,
          ref TChangeset ptChangeset);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextChangeset(IntPtr ptConnection, IntPtr ptChangesetsQueryHandle,
          ref TChangeset ptChangeset);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetChangesetCount(IntPtr ptConnection, IntPtr ptChangesetsQueryHandle,
          ref uint pnChangesetCount);

        /// <summary>
        /// Change-item handles come by change id string, or from a workspace by changes type and
        /// numeric id. PCM_GetFirstChangeItem, PCM_GetNextChangeItem and PCM_GetChangeItemCount
        /// read them.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr PCM_CreateChangeQueryHandle(IntPtr ptConnection, uint nReposId, String strChangeId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateWSChangeQueryHandle(IntPtr ptConnection, IntPtr ptWorkspace, TPCMWSChangesType tType, uint nID);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyChangeQueryHandle(IntPtr ptChangeQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CopyChangeQueryHandle(IntPtr ptChangeQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstChangeItem(IntPtr ptConnection, IntPtr ptChangeQueryHandle,
          ref TChangeItem ptChangeItem);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextChangeItem(IntPtr ptConnection, IntPtr ptChangeQueryHandle,
          ref TChangeItem ptChangeItem);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetChangeItemCount(IntPtr ptConnection, IntPtr ptChangeQueryHandle,
          ref uint pnChangesetCount);

        /// <summary>
        /// Fills one TSysEvent per call through a ref record whose layout must match the native
        /// one; PCM_WakeUpSysEvents takes only the connection.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_WaitForSysEvent(IntPtr hConnection,
          ref TSysEvent tEvent);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_WakeUpSysEvents(IntPtr hConnection);

        /// <summary>
        /// Fills a TExceptionInfo: a TExceptionType code, read as an int, and a message string.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetErrorStatus(IntPtr hConnection,
          ref TExceptionInfo ptExceptionInfo);

        /// <summary>
        /// Custom properties are scoped by repository and stream and use a uint cursor.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstCustomProperty(IntPtr ptConnection,
          uint nReposId, uint nStreamId, ref uint nPos, ref TCustomProperty tProperty);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextCustomProperty(IntPtr ptConnection,
          uint nReposId, uint nStreamId, ref uint nPos, ref TCustomProperty tProperty);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetCustomPropertyCount(IntPtr ptConnection, uint nReposId,
          uint nStreamId, ref uint nCount);

        /// <summary>
        /// Looks a property up by name but still takes the uint cursor by ref, like the listing
        /// calls.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetCustomPropertyValueByName(IntPtr ptConnection, uint nReposId, uint nStreamId,
          ref uint nPos, String strName, ref TCustomProperty tProperty);

        /// <summary>
        /// nCustomActionID is uint while TSysEvent.nCustomActionID is UInt16, so passing the
        /// event's value widens it with no loss; bHandled and bSuccess are 4-byte BOOLs.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_CustomActionReply(IntPtr hConnection,
          bool bHandled, bool bSuccess, String strMessage, uint nCustomActionID);

        /// <summary>
        /// File types have no cursor parameter, only the repository id; PCM_GetFileType takes the
        /// type string after the record.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstFileType(IntPtr hConnection, uint nReposId,
          ref TFileType tFileType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextFileType(IntPtr hConnection, uint nReposId,
          ref TFileType tFileType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCM_GetFileType(IntPtr hConnection, uint nReposId,
          ref TFileType tFileType,
          String strFileType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFileTypeCount(IntPtr hConnection, uint nReposId,
          ref uint nFileTypeCount);

        /// <summary>
        /// Policy sets have no cursor parameter; GetNext takes only the connection and the record.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstPolicySet(IntPtr hConnection,
          ref TPolicySet tPolicySet);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextPolicySet(IntPtr hConnection,
          ref TPolicySet tPolicySet);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetPolicySet(IntPtr hConnection,
          ref TPolicySet tPolicySet, uint nPolicySetId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetPolicySetCount(IntPtr hConnection,
          ref uint nPolicySetCount);

        /// <summary>
        /// The cursor pnPos comes last here, after the record, whereas every other listing with a
        /// cursor puts it before the record.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstPolicy(IntPtr hConnection,
          uint nPolicySetId, ref TPolicy tPolicy,
          ref uint pnPos);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextPolicy(IntPtr hConnection,
          uint nPolicySetId, ref TPolicy tPolicy,
          ref uint pnPos);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetPolicyCount(IntPtr ptConnection,
          uint nPolicySetId, ref uint nCount);

        // STREAM TYPES
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateChildStreamTypesHandle(IntPtr ptConnection, uint nReposId,
          uint nParentId, uint nOptions, uint nRecursiveOptions);

        /// <summary>
        /// Each of the three Create*StreamTypesHandle calls returns an IntPtr.
        /// PCM_GetFirstStreamType, PCM_GetNextStreamType, PCM_GetStreamTypeCount and
        /// PCM_CreateStreamType take it as a query handle. The child-type version takes two uint
        /// option words, which the pcmStreamGet* bits and StreamDataRecurse fit.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateChangesetStreamTypesHandle(IntPtr ptConnection, uint nReposId,
          uint nChangeRef);

        /// <summary>
        /// tLastUpdateTime is a TDateTime passed by value, 24 bytes, with whole-second resolution
        /// since the struct has no millisecond field.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CreateUpdatedTasksStreamTypesHandle(IntPtr ptConnection, uint nReposId,
          uint nProjectId, TDateTime tLastUpdateTime);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCM_DestroyStreamTypesHandle(IntPtr ptQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern IntPtr PCM_CopyStreamTypesHandle(IntPtr ptQueryHandle);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetStreamTypeByID(IntPtr ptConnection, uint nReposID,
          uint nStreamTypeID, ref TStreamType tStreamType);

        /// <summary>
        /// Returns the id directly as UInt32 rather than a TPCMReturnCode, so there is no status
        /// code to check.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCM_GetStreamTypeIDFromStreamID(IntPtr ptConnection, uint nReposID, uint nStreamID);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetFirstStreamType(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TStreamType tStreamType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetNextStreamType(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TStreamType tStreamType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_GetStreamTypeCount(IntPtr hConnection, IntPtr ptQueryHandle,
          ref uint nCount);

        /// <summary>
        /// Creation passes a TStreamType by ref together with a query handle; update, stream
        /// creation and move take a repository id instead.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_CreateStreamType(IntPtr ptConnection, IntPtr ptQueryHandle,
          ref TStreamType tStreamType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_UpdateStreamType(IntPtr ptConnection, UInt32 nReposID,
          ref TStreamType tStreamType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_CreateStreamTypeStream(IntPtr ptConnection, UInt32 nReposID,
          ref TStreamType tStreamType);

        /// <summary>
        /// Two records by ref: the child first, then the parent.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_MoveStreamType(IntPtr ptConnection, UInt32 nReposID,
          ref TStreamType tChildStreamType, ref TStreamType tParentStreamType);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCM_AddTaskChangeset(IntPtr ptConnection, UInt32 nReposID,
          UInt32 nTaskID, UInt32 nChangeRef);

        /// <summary>
        /// The three id-mapping calls return UInt32 values directly and take nPluginType alongside
        /// the repository id.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCM_GetPluginIDFromPureCMID(IntPtr ptConnection, UInt32 nReposID,
          UInt32 nPluginType, UInt32 nPureCMID);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCM_GetPureCMIDFromPluginID(IntPtr ptConnection, UInt32 nReposID,
          UInt32 nPluginType, UInt32 nPluginID);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCM_SetPluginIDForPureCMID(IntPtr ptConnection, UInt32 nReposID,
          UInt32 nPluginType, UInt32 nPureCMID, UInt32 nPluginID);

        // TRACING
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCM_SetTraceMask(UInt32 nTraceMask);

        // SERVER LIBRARY
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern TPCMReturnCode PCMSERVER_AddPlugin(string strAssembly, string strClass, string strInstance, out uint pnID);

        /// <summary>
        /// The server-side plugin calls take a numeric plugin id, the kind PCMSERVER_AddPlugin
        /// writes to pnID. They use out parameters, which unlike ref need no initial value.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCMSERVER_GetPluginRequest(UInt32 nPluginID, out TPCMPluginRequest ptRequest);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCMSERVER_SetPluginRequest(UInt32 nPluginID, TPCMPluginRequest tRequest);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCMSERVER_GetPluginStatus(UInt32 nPluginID, out TPCMPluginStatus ptStatus);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCMSERVER_SetPluginStatus(UInt32 nPluginID, TPCMPluginStatus tStatus);

        /// <summary>
        /// Writes the plugin's connection handle through an out IntPtr, the type the hConnection
        /// and ptConnection parameters take.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern TPCMReturnCode PCMSERVER_GetPluginConnection(UInt32 nPluginID,
          out IntPtr hConnection);

        /// <summary>
        /// The log calls return nothing, so the only failure visible here is an ArgumentException
        /// from the marshaller for an unmappable character.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern void PCMSERVER_LogInfo(string strMessage);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern void PCMSERVER_LogWarning(string strMessage);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern void PCMSERVER_LogError(string strMessage);

        /// <summary>
        /// Port number as 16 bits, while PCM_CreateConnection takes nPortNo as an int; the widening
        /// is lossless.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt16 PCMSERVER_GetPortNo();

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern UInt32 PCMSERVER_GetPluginPwd();

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        internal static extern void PCMSERVER_GetPluginPath(IntPtr ptConnection, ref string strPath);

        /// <summary>
        /// Marshalled as a native function pointer. tType arrives as the int severity. strMsg is
        /// converted from a narrow native string to a new managed string on each call. pvUserData
        /// is handed back untouched. The callback runs on whatever thread the native side calls it
        /// from.
        /// </summary>
        public delegate void TMessageDelegate(TMessageType tType, string strMsg, IntPtr pvUserData);

        /// <summary>
        /// Six integer calendar fields with no milliseconds and no time zone. Public so callers can
        /// build one, but the fields are internal, so only this assembly, through the DateTime
        /// constructor below, can set them. It is passed by value to the native calls, so its field
        /// order and widths must match the native record exactly.
        /// </summary>
        public struct TDateTime
        {
            /// <summary>
            /// Six 4-byte ints, 24 bytes with no padding; nested in TChangeItem, TChangeset and the
            /// other records it is laid out inline, not through a pointer.
            /// </summary>
            internal int nYear;
            internal int nMonth;
            internal int nDay;
            internal int nHour;
            internal int nMinute;
            internal int nSecond;

            /// <summary>
            /// Copies the calendar fields exactly as System.DateTime reports them, with no
            /// time-zone conversion, and Kind is ignored. A UTC and a local value with the same
            /// wall-clock reading therefore produce identical records. Month runs 1 to 12 and Year
            /// is the full year. Millisecond is dropped: 750 ms past a second is lost, not rounded
            /// up.
            /// </summary>
            internal TDateTime(System.DateTime oDateTime)
            {
                this.nYear = oDateTime.Year;
                this.nMonth = oDateTime.Month;
                this.nDay = oDateTime.Day;
                this.nHour = oDateTime.Hour;
                this.nMinute = oDateTime.Minute;
                this.nSecond = oDateTime.Second;
            }
        }

        /// <summary>
        /// None of the records here has a StructLayout attribute. C# structs default to sequential
        /// layout, so fields map to native ones purely by declaration order and width. String
        /// fields marshal as narrow char pointers, and bool fields as 4-byte BOOLs, so each bool
        /// here takes 4 native bytes.
        /// </summary>
        internal struct TChangeItem
        {
            internal uint nChangeID;
            internal string strChangeID;
            internal uint nItem;
            internal TPCMChangeItemType nType;
            internal uint tFolderID;
            internal uint tFileID;
            internal string strPath;
            internal string strRenamePath;
            internal uint nServerBaseRevision;
            internal uint nServerNewRevision;
            internal uint nLocalBaseRevision;
            internal uint nLocalNewRevision;
            internal TDateTime oTimestamp;
            internal string strMIMEType;
            internal bool bReinstate;
            internal bool bMerge;
            internal uint dwLockFlags;
            internal bool bFileType;
        };

        /// <summary>
        /// Filled by the changeset listings and PCM_GetIssueChangeset; oTimestamp is nested inline,
        /// and the six bools at the end take 24 native bytes, not 6.
        /// </summary>
        internal struct TChangeset
        {
            internal uint nId;
            internal string strId;
            internal uint nClientId;
            internal uint nRefNo;
            internal uint nServerRefNo;
            internal uint nStreamId;
            internal uint nMappingId;
            internal TDateTime oTimestamp;
            internal string strDescription;
            internal string strBriefDescription;
            internal string strClientName;
            internal uint nItemCount;
            internal bool bDirtyChangeIntegs;
            internal bool bPending;
            internal bool bHasConflicts;
            internal bool bIsOurChange;
            internal bool bIsMergeChange;
            internal bool bIsDefault;
        };

        /// <summary>
        /// nConnCount is a signed int, unlike the uint counts elsewhere; tDiscTime is an inline
        /// TDateTime.
        /// </summary>
        internal struct TClientConnection
        {
            internal string strName;
            internal string strClient;
            internal string strIPAddress;
            internal TDateTime tDiscTime;
            internal int nConnCount;
        };

        /// <summary>
        /// Same fields as TPCMConnection without its leading nID, so the two layouts are not
        /// interchangeable: PCM_GetConnectionDetails takes TPCMConnection, and this record in its
        /// place would read every field one slot off.
        /// </summary>
        internal struct TConnection
        {
            internal string strServer;
            internal string strUsername;
            internal uint nPortNo;
            internal TPCMAuthType tAuthType;
            internal bool bIsDefault;
        }

        /// <summary>
        /// Name and value pair filled by the custom property calls, both as narrow strings.
        /// </summary>
        internal struct TCustomProperty
        {
            internal string strName;
            internal string strValue;
        };

        internal struct TEvent
        {
            internal string strId;
            internal TDateTime tDateTime;
            internal string strUser;
            internal string strTitle;
            internal string strType;
            internal string strClient;
            internal string strDescription;
            internal string strRepos;
        };

        internal struct TExceptionInfo
        {
            internal TExceptionType tType;
            internal string strMessage;
        };

        internal struct TFileType
        {
            internal string strType;
            internal string strDescription;
            internal string strFilters;
            internal string strFlags;
        }

        internal struct TGroup
        {
            internal uint nId;
            internal string strName;
            internal string strDesc;
            internal TPCMUserType tUserType;
        }

        /// <summary>
        /// Holds only ids and the reference string; field values are read separately as TIssueValue
        /// records.
        /// </summary>
        internal struct TIssue
        {
            internal uint nId;
            internal string strRef;
            internal uint nTypeId;
            internal uint nStateId;
            internal uint nUserId;
            internal uint nReviewChangeId;
        };

        /// <summary>
        /// The four ByValArray fields are laid out inline as 64 uints each, 4 × 64 × 4 = 1024 bytes
        /// between tEndUserType and bNeedsDescription. SizeConst is part of the native layout, so
        /// changing it moves every later field.
        /// </summary>
        internal struct TIssueAction
        {
            internal uint nId;
            internal uint nType;
            internal string strName;
            internal string strLabel;
            internal uint nEndState;
            internal TPCMIssueActionEndUserType tEndUserType;
            /// <summary>
            /// The native record reserves 64 slots whatever the list length, and the record has no
            /// count field alongside the array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal uint[] anValidEndUsers;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal uint[] anValidOperators;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal uint[] anMandatoryFields;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal uint[] anNotifiedUsers;
            internal bool bNeedsDescription;
            internal bool bRejectChanges;
            internal bool bRequiresChange;
            internal bool bRequiresTime;
        };

        internal struct TIssueField
        {
            internal uint nId;
            internal uint nType;
            internal string strName;
            internal string strLabel;
            internal string strDefault;
            internal TPCMIssueValueType tValueType;
            internal bool bMultiLine;
            internal uint nMaxChars;
            internal int nMinValue;
            internal int nMaxValue;
            internal string strValues;
        };

        /// <summary>
        /// anModifiableFields takes 64 slots and anValidActions 16, so 80 uints or 320 bytes sit
        /// inline after nActivationActionId.
        /// </summary>
        internal struct TIssueState
        {
            internal uint nId;
            internal uint nType;
            internal string strName;
            internal string strLabel;
            internal TPCMIssueImage tImage;
            internal bool bActive;
            internal bool bChangeAccept;
            internal uint nActivationActionId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal uint[] anModifiableFields;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            internal uint[] anValidActions;
        };

        internal struct TIssueType
        {
            internal uint nId;
            internal string strName;
            internal string strIssueRefFormat;
            internal uint nCreationAction;
            internal uint nDisplayField;
            internal uint nDefaultSubmissionAction;
        };

        /// <summary>
        /// Passed by ref to PCM_AddIssueValueForUpdate and filled by the value listings, so the
        /// same two-field layout serves both directions.
        /// </summary>
        internal struct TIssueValue
        {
            internal uint nFieldValueId;
            internal string strFieldValue;
        };

        /// <summary>
        /// anFilterTypes reserves 32 uints, 128 bytes inline, before nUserAccess.
        /// </summary>
        internal struct TIssueView
        {
            internal uint nId;
            internal uint nParentId;
            internal string strName;
            internal TPCMIssueViewType tViewType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            internal uint[] anFilterTypes;
            internal uint nUserAccess;
        };

        internal struct TIssueXRC
        {
            internal string strXRC;
        };

        /// <summary>
        /// nExpires is a bare uint, not a TDateTime.
        /// </summary>
        internal struct TLicense
        {
            internal string strName;
            internal string strKey;
            internal string strUsers;
            internal uint nExpires;
            internal string strExpiryVer;
            internal string strState;
        };

        /// <summary>
        /// Filled by PCM_GetConnectionDetails; nID is a uint, the same type PCM_GetFirstConnection
        /// yields and PCM_CreateConnectionByID takes.
        /// </summary>
        internal struct TPCMConnection
        {
            internal uint nID;
            internal string strServer;
            internal string strUsername;
            internal uint nPortNo;
            internal TPCMAuthType tAuthType;
            internal bool bIsDefault;
        }

        internal struct TPCMStreamFile
        {
            internal uint nId;
            internal string pszName;
            internal uint nHeadRev;
            internal uint nRevision;
            internal TDateTime tModTime;
            /// <summary>
            /// nState is 16-bit, and the next field is a pointer, so sequential layout pads after
            /// it to pointer alignment; changing its width changes where strLockedBy is read from.
            /// </summary>
            internal ushort nState;
            internal string strLockedBy;
            /// <summary>
            /// Not read here. The marshaller goes by position, not name, so removing the field
            /// would shift strMIMEType.
            /// </summary>
            internal uint nConflictRev;
            internal string strMIMEType;
        };

        /// <summary>
        /// tChangeItemType is stored in 16 bits, while TPCMChangeItemType is a 4-byte int enum, so
        /// reading it as that enum takes an explicit cast.
        /// </summary>
        internal struct TPCMStreamFileRev
        {
            internal string pszChangeID;
            internal uint nFileID;
            internal uint nRevision;
            internal TDateTime tModTime;
            internal string pszFileType;
            internal string pszClient;
            internal ushort tChangeItemType;
        };

        internal struct TPCMStreamFolder
        {
            internal uint nId;
            internal string pszName;
        };

        /// <summary>
        /// Passed by value as tType to PCM_CreateWSChangesetsQueryHandle and
        /// PCM_CreateWSChangeQueryHandle.
        /// </summary>
        internal enum TPCMWSChangesType : int
        {
            pcmWSLocalChanges = 0,
            pcmWSIntegChanges = 1
        };

        /// <summary>
        /// Starts at 1, so 0, the default of the type, names no member; default(TPCMWSPathType)
        /// passed to PCM_GetWSFolder is neither of the two values.
        /// </summary>
        public enum TPCMWSPathType : int
        {
            pcmPathTypeFolderOnly = 1,
            pcmPathTypeFullPath = 2
        };

        internal struct TPolicy
        {
            internal string strName;
            internal string strDescription;
            internal string strDefault;
            internal bool bDefault;
        }

        /// <summary>
        /// Filled by the policy set listings and PCM_GetPolicySet; nID is a uint like the
        /// nPolicySetId that the policy calls take.
        /// </summary>
        internal struct TPolicySet
        {
            internal uint nID;
            internal uint nReposID;
            internal uint nStreamID;
            internal uint nUserID;
            internal string strPath;
            internal string strName;
            internal string strDescription;
        }

        /// <summary>
        /// tHandle is an IntPtr matching the hRepos parameters of PCM_RefreshRepos and the
        /// workspace listings; nId is a uint like the nReposId parameters.
        /// </summary>
        internal struct TRepository
        {
            internal uint nId;
            internal IntPtr tHandle;
            internal string strName;
            internal uint nPermissions;
        }

        internal struct TStream
        {
            internal uint nId;
            internal uint nParentId;
            internal string strName;
            internal string strDescription;
            internal uint nRootFolderId;
            internal bool bIsFolder;
            internal uint nLastParentRefNo;
            internal uint nLockUserId;
            internal string strStreamPath;
        }

        /// <summary>
        /// Passed by ref to PCM_CreateStreamType, PCM_UpdateStreamType, PCM_CreateStreamTypeStream
        /// and PCM_MoveStreamType. nUnits and nPriority are two 16-bit fields that together fill 4
        /// bytes, so bIsActive follows without padding; widening either would move it and every
        /// later field.
        /// </summary>
        internal struct TStreamType
        {
            internal uint nId;
            internal uint nParentId;
            internal uint nProjectId;
            internal uint nVersionId;
            internal TStreamDataType tType;
            internal TStreamDataState tState;
            internal string pszName;
            internal string pszDescription;
            internal bool bInheritOwnerFromParent;
            internal uint nOwnerId;
            internal uint nStreamId;
            internal bool bCreateNewStream;
            internal uint nStreamParentId;
            internal UInt16 nUnits;
            internal UInt16 nPriority;
            internal bool bIsActive;
            internal string strUrl;
        };

        /// <summary>
        /// Filled by PCM_WaitForSysEvent: 21 fields in fixed order, tType first, shared by every
        /// TSysEventType.
        /// </summary>
        internal struct TSysEvent
        {
            internal TSysEventType tType;
            internal string strRepos;
            internal string strStream;
            internal string strUser;
            internal string strClient;
            internal string strAddress;
            internal TDateTime oTimestamp;
            internal string strChangeID;
            internal string strPreChangeID;
            internal string strIssueRef;
            internal string strIssueType;
            internal string strIssueAction;
            internal uint nEventID;
            internal string strCustomAction;
            /// <summary>
            /// A 16-bit field followed by a string pointer, so sequential layout pads after it to
            /// pointer alignment.
            /// </summary>
            internal UInt16 nCustomActionID;
            internal string strMergeStream;
            internal uint nProjectID;
            internal uint nVersionID;
            internal uint nProjectItemID;
            internal uint nOldID;
            internal uint nNewID;
        };

        /// <summary>
        /// anGroupId reserves 16 uints inline, 64 bytes, with no count field alongside.
        /// </summary>
        internal struct TUser
        {
            internal uint nId;
            internal string strName;
            internal string strDesc;
            internal string strEmail;
            internal string strAuth;
            internal bool bPasswordAuth;
            internal string strCertCommonName;
            internal string strNTCredentials;
            internal bool bLocked;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            internal uint[] anGroupId;
            internal TPCMUserType tUserType;
        }

        /// <summary>
        /// ptHandle is an IntPtr and nStatus a uint, the same type as the pnStatus of
        /// GetWSFileStatus.
        /// </summary>
        internal struct TWSFileInfo
        {
            internal IntPtr ptHandle;
            internal uint nHeadRev;
            internal uint nStatus;
        }

        internal struct TWSFolderInfo
        {
            internal IntPtr ptHandle;
        }

        internal struct TWorkspace
        {
            internal uint nId;
            internal IntPtr tHandle;
            internal string strPath;
            internal uint nStreamID;
            internal string strFriendlyPath;
        }

        internal enum TExceptionType : int
        {
            pcmExceptNone = 0,
            pcmExceptDisconnected = 1,
            pcmExceptOther = 2
        };

        /// <summary>
        /// Twenty consecutive values, 0 to 19, read from TSysEvent.tType; they are not bits, and a
        /// number outside the list still arrives unchanged, so a switch over them needs a default
        /// branch.
        /// </summary>
        internal enum TSysEventType : int
        {
            eventUserConnected = 0,
            eventUserDisconnected = 1,
            eventReposCreated = 2,
            eventReposDeleted = 3,
            eventStreamCreated = 4,
            eventStreamDeleted = 5,
            eventChangeSubmitted = 6,
            eventReviewAssigned = 7,
            eventReviewAccepted = 8,
            eventReviewRejected = 9,
            eventReviewFailed = 10,
            eventIssueAction = 11,
            eventEventCreated = 12,
            eventCustomAction = 13,
            eventAutoMergeFailed = 14,
            eventProjectItemCreated = 15,
            eventProjectItemAssigned = 16,
            eventProjectItemChangedState = 17,
            eventProjectItemMoved = 18,
            eventProjectItemUpdated = 19
        };
    }
}
