// Stand-in for the native MeltaTra client SDK and the MeltaTra server: not the product.
// It lets the client library and the plug-in manager run without either. It keeps the server's
// state in memory, loaded from the plain text seed file that MELTATRA_STUB_DATA names (see
// seed.cpp for its records), and exports the SDK functions that the C# code calls with the
// signatures and record layouts that SDK.cs declares.
#pragma once

#include <condition_variable>
#include <ctime>
#include <deque>
#include <map>
#include <memory>
#include <mutex>
#include <set>
#include <string>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef int BOOL;   // C# bool marshals as a 4-byte int

// ---- SDK enumerations (values as SDK.cs declares them) ----

enum TPCMReturnCode
{
    pcmSuccess = 0, pcmNoMore = 1, pcmFailure = 2, pcmSuccessButArrayTooSmall = 3,
    pcmFailedToConnect = 4, pcmAlreadyCheckedOut = 5, pcmCheckedOutExclusive = 6,
    pcmNotControlled = 7, pcmUnderReview = 8, pcmAccessDenied = 9, pcmInvalidPath = 10,
    pcmHasConflicts = 11, pcmEmptyChangeset = 12
};
enum { pcmFileCheckedOut = 1, pcmFileLockedByOthers = 2, pcmFileAdding = 1 << 4, pcmFileBeingChanged = 1 << 5,
       pcmFileLockedByMe = 1 << 6, pcmFileOutOfDate = 1 << 7, pcmFileModified = 1 << 8 };
enum { pcmAdd = 0, pcmEdit = 1, pcmAddFolder = 2, pcmDelete = 3, pcmDeleteFolder = 4 };
enum { pcmuserReal = 0, pcmuserEveryone = 1 };
enum { pcmIssueviewFolder = 0, pcmIssueviewView = 1 };
enum { pluginRequestStop = 0, pluginRequestStart = 1, pluginRequestHalt = 2 };
enum { pluginStatusStopped = 0, pluginStatusRunning = 1, pluginStatusError = 2, pluginStatusHalted = 3 };
enum { pcmStreamTypeProject = 0, pcmStreamTypeVersion = 1, pcmStreamTypeFeature = 2, pcmStreamTypeTask = 3,
       pcmStreamTypeRelease = 4, pcmStreamTypeVersionFolder = 5 };
enum { stateOpen = 0, stateCompleted = 1, stateClosed = 2, stateRejected = 3, stateUnknown = 4 };
enum { pcmExceptNone = 0, pcmExceptDisconnected = 1, pcmExceptOther = 2 };
enum TSysEventType
{
    eventUserConnected = 0, eventUserDisconnected, eventReposCreated, eventReposDeleted, eventStreamCreated,
    eventStreamDeleted, eventChangeSubmitted, eventReviewAssigned, eventReviewAccepted, eventReviewRejected,
    eventReviewFailed, eventIssueAction, eventEventCreated, eventCustomAction, eventAutoMergeFailed,
    eventProjectItemCreated, eventProjectItemAssigned, eventProjectItemChangedState, eventProjectItemMoved,
    eventProjectItemUpdated
};

// ---- SDK records (field order and widths as SDK.cs declares them) ----

struct TDateTime { int nYear, nMonth, nDay, nHour, nMinute, nSecond; };

struct TChangeItem
{
    unsigned nChangeID; char* strChangeID; unsigned nItem; int nType; unsigned tFolderID; unsigned tFileID;
    char* strPath; char* strRenamePath; unsigned nServerBaseRevision; unsigned nServerNewRevision;
    unsigned nLocalBaseRevision; unsigned nLocalNewRevision; TDateTime oTimestamp; char* strMIMEType;
    BOOL bReinstate; BOOL bMerge; unsigned dwLockFlags; BOOL bFileType;
};
struct TChangeset
{
    unsigned nId; char* strId; unsigned nClientId; unsigned nRefNo; unsigned nServerRefNo; unsigned nStreamId;
    unsigned nMappingId; TDateTime oTimestamp; char* strDescription; char* strBriefDescription;
    char* strClientName; unsigned nItemCount; BOOL bDirtyChangeIntegs; BOOL bPending; BOOL bHasConflicts;
    BOOL bIsOurChange; BOOL bIsMergeChange; BOOL bIsDefault;
};
struct TClientConnection { char* strName; char* strClient; char* strIPAddress; TDateTime tDiscTime; int nConnCount; };
struct TCustomProperty { char* strName; char* strValue; };
struct TEvent
{
    char* strId; TDateTime tDateTime; char* strUser; char* strTitle; char* strType; char* strClient;
    char* strDescription; char* strRepos;
};
struct TExceptionInfo { int tType; char* strMessage; };
struct TFileType { char* strType; char* strDescription; char* strFilters; char* strFlags; };
struct TGroup { unsigned nId; char* strName; char* strDesc; int tUserType; };
struct TIssue { unsigned nId; char* strRef; unsigned nTypeId; unsigned nStateId; unsigned nUserId; unsigned nReviewChangeId; };
struct TIssueAction
{
    unsigned nId; unsigned nType; char* strName; char* strLabel; unsigned nEndState; int tEndUserType;
    unsigned anValidEndUsers[64]; unsigned anValidOperators[64]; unsigned anMandatoryFields[64];
    unsigned anNotifiedUsers[64]; BOOL bNeedsDescription; BOOL bRejectChanges; BOOL bRequiresChange;
    BOOL bRequiresTime;
};
struct TIssueField
{
    unsigned nId; unsigned nType; char* strName; char* strLabel; char* strDefault; int tValueType;
    BOOL bMultiLine; unsigned nMaxChars; int nMinValue; int nMaxValue; char* strValues;
};
struct TIssueState
{
    unsigned nId; unsigned nType; char* strName; char* strLabel; int tImage; BOOL bActive; BOOL bChangeAccept;
    unsigned nActivationActionId; unsigned anModifiableFields[64]; unsigned anValidActions[16];
};
struct TIssueType
{
    unsigned nId; char* strName; char* strIssueRefFormat; unsigned nCreationAction; unsigned nDisplayField;
    unsigned nDefaultSubmissionAction;
};
struct TIssueValue { unsigned nFieldValueId; char* strFieldValue; };
struct TIssueView { unsigned nId; unsigned nParentId; char* strName; int tViewType; unsigned anFilterTypes[32]; unsigned nUserAccess; };
struct TIssueXRC { char* strXRC; };
struct TLicense { char* strName; char* strKey; char* strUsers; unsigned nExpires; char* strExpiryVer; char* strState; };
struct TPCMConnection { unsigned nID; char* strServer; char* strUsername; unsigned nPortNo; int tAuthType; BOOL bIsDefault; };
struct TPCMStreamFile
{
    unsigned nId; char* pszName; unsigned nHeadRev; unsigned nRevision; TDateTime tModTime;
    unsigned short nState; char* strLockedBy; unsigned nConflictRev; char* strMIMEType;
};
struct TPCMStreamFileRev
{
    char* pszChangeID; unsigned nFileID; unsigned nRevision; TDateTime tModTime; char* pszFileType;
    char* pszClient; unsigned short tChangeItemType;
};
struct TPolicy { char* strName; char* strDescription; char* strDefault; BOOL bDefault; };
struct TPolicySet { unsigned nID; unsigned nReposID; unsigned nStreamID; unsigned nUserID; char* strPath; char* strName; char* strDescription; };
struct TRepository { unsigned nId; void* tHandle; char* strName; unsigned nPermissions; };
struct TStream
{
    unsigned nId; unsigned nParentId; char* strName; char* strDescription; unsigned nRootFolderId;
    BOOL bIsFolder; unsigned nLastParentRefNo; unsigned nLockUserId; char* strStreamPath;
};
struct TStreamType
{
    unsigned nId; unsigned nParentId; unsigned nProjectId; unsigned nVersionId; int tType; int tState;
    char* pszName; char* pszDescription; BOOL bInheritOwnerFromParent; unsigned nOwnerId; unsigned nStreamId;
    BOOL bCreateNewStream; unsigned nStreamParentId; unsigned short nUnits; unsigned short nPriority;
    BOOL bIsActive; char* strUrl;
};
struct TSysEvent
{
    int tType; char* strRepos; char* strStream; char* strUser; char* strClient; char* strAddress;
    TDateTime oTimestamp; char* strChangeID; char* strPreChangeID; char* strIssueRef; char* strIssueType;
    char* strIssueAction; unsigned nEventID; char* strCustomAction; unsigned short nCustomActionID;
    char* strMergeStream; unsigned nProjectID; unsigned nVersionID; unsigned nProjectItemID; unsigned nOldID;
    unsigned nNewID;
};
struct TUser
{
    unsigned nId; char* strName; char* strDesc; char* strEmail; char* strAuth; BOOL bPasswordAuth;
    char* strCertCommonName; char* strNTCredentials; BOOL bLocked; unsigned anGroupId[16]; int tUserType;
};
struct TWSFileInfo { void* ptHandle; unsigned nHeadRev; unsigned nStatus; };
struct TWSFolderInfo { void* ptHandle; };
struct TWorkspace { unsigned nId; void* tHandle; char* strPath; unsigned nStreamID; char* strFriendlyPath; };

// ---- The server's state ----

// Everything handed to the caller as a handle derives from Handle and is registered while it
// lives, so that a bad handle is refused instead of followed.
struct Handle
{
    Handle();
    virtual ~Handle();
};

struct SysEvent
{
    int tType = 0;
    std::string strRepos, strStream, strUser, strClient, strAddress;
    time_t tTime = 0;
    std::string strChangeID, strPreChangeID, strIssueRef, strIssueType, strIssueAction;
    unsigned nEventID = 0;
    std::string strCustomAction;
    unsigned short nCustomActionID = 0;
    std::string strMergeStream;
    unsigned nProjectID = 0, nVersionID = 0, nProjectItemID = 0, nOldID = 0, nNewID = 0;
};

// A client connection handle (PCM_CreateConnection / PCM_CreateConnectionByID).
struct Conn : Handle
{
    unsigned nSavedId = 0;
    std::string strServer, strUser, strPassword;
    unsigned nPort = 0;
    int tAuth = 0;
    bool bDefault = false;
    bool bConnected = false;
    unsigned nUserId = 0;                  // the connected user, 0 for a plug-in
    size_t nSession = 0;                   // index into g_sessions while connected
    std::deque<SysEvent> events;           // system events waiting for PCM_WaitForSysEvent
    size_t nClientPos = 0;                 // cursor of the client connection enumeration
};

struct Saved { unsigned nId; std::string strServer; unsigned nPort; std::string strUser, strPassword; bool bDefault; };
struct User
{
    unsigned nId; std::string strName, strPassword, strDesc, strEmail, strNTCredentials, strCertCommonName;
    bool bPassAuth = true, bUnixAuth = false, bLocked = false;
    std::vector<unsigned> groups;
};
struct Group { unsigned nId; std::string strName, strDesc; int tUserType = pcmuserReal; };
struct FileTypeRec { unsigned nReposId; std::string strType, strDesc, strFilters, strFlags; };
struct PropertyRec { unsigned nReposId, nStreamId; std::string strName, strValue; };
struct LicenseRec { std::string strName, strKey, strUsers; unsigned nExpires; std::string strExpiryVer, strState; };
struct PolicyRec { std::string strName, strDesc, strDefault; bool bDefault; };
struct PolicySetRec
{
    unsigned nId, nReposId, nStreamId, nUserId; std::string strPath, strName, strDesc;
    std::vector<PolicyRec> policies;
};
struct AuditRec { unsigned nId; time_t tTime; std::string strUser, strTitle, strType, strClient, strDesc, strRepos; };
struct Session { std::string strUser, strClient, strAddress; time_t tDisc = 0; int nConnCount = 1; };

// One revision of a stream file; a deleting revision marks the file deleted from then on.
struct Revision
{
    unsigned nRev; std::string strContent; unsigned nChangeId; time_t tTime; std::string strFileType;
    std::string strClient; int nItemType; bool bDeleted;
};
struct StreamFileRec { unsigned nId; std::string strPath; std::vector<Revision> revs; };
struct Stream
{
    unsigned nId, nParentId; std::string strName, strDesc;
    std::map<std::string, StreamFileRec> files;   // by path relative to the stream root, '/' separated
    std::set<std::string> folders;
};
struct ItemRec
{
    unsigned nItem = 0; int nType = pcmAdd; unsigned nFileId = 0; std::string strPath, strRenamePath;
    unsigned nServerBase = 0, nServerNew = 0, nLocalBase = 0, nLocalNew = 0; time_t tTime = 0;
    std::string strMIME; bool bFile = true;
};
// A submitted change; nMappingId 0 marks a stream's creation change.
struct Change
{
    unsigned nId; std::string strId; unsigned nStreamId; unsigned nMappingId; time_t tTime;
    std::string strDesc, strUser, strClient; std::vector<ItemRec> items;
};
// A project item (stream type): project, version, feature, task, release or version folder.
struct StreamTypeRec
{
    unsigned nId = 0, nParentId = 0, nProjectId = 0, nVersionId = 0; int tType = 0, tState = stateOpen;
    std::string strName, strDesc; bool bInheritOwner = false; unsigned nOwnerId = 0, nStreamId = 0;
    bool bCreateNewStream = false; unsigned nStreamParentId = 0; unsigned short nUnits = 0, nPriority = 0;
    bool bIsActive = true; std::string strUrl;
};
struct IssueTypeRec
{
    unsigned nId; std::string strName, strRefFormat; unsigned nCreationAction, nDisplayField,
    nDefaultSubmissionAction; std::string strXRC;
};
struct IssueFieldRec
{
    unsigned nId, nType; std::string strName, strLabel, strDefault; int tValueType; bool bMultiLine;
    unsigned nMaxChars; int nMin, nMax; std::string strValues;
};
struct IssueStateRec
{
    unsigned nId, nType; std::string strName, strLabel; int tImage; bool bActive, bChangeAccept;
    unsigned nActivationAction; std::vector<unsigned> modifiable, validActions;
};
struct IssueActionRec
{
    unsigned nId, nType; std::string strName, strLabel; unsigned nEndState; int tEndUserType;
    std::vector<unsigned> endUsers, operators, mandatory, notified;
    bool bNeedsDesc, bRejectChanges, bRequiresChange, bRequiresTime;
};
struct IssueViewRec { unsigned nId, nParentId; std::string strName; int tViewType; std::vector<unsigned> filterTypes; unsigned nUserAccess; };
struct IssueRec
{
    unsigned nId; std::string strRef; unsigned nTypeId, nStateId, nUserId, nReviewChangeId;
    std::map<unsigned, std::string> values;
};

struct Repos : Handle
{
    unsigned nId; std::string strName; unsigned nPermissions;
    std::vector<std::unique_ptr<Stream>> streams;
    std::vector<Change> changes;                  // submitted changes, oldest first
    std::vector<StreamTypeRec> items;             // project items, parents before children
    std::vector<IssueViewRec> views;
    std::vector<IssueRec> issues;
    std::map<std::pair<unsigned, unsigned>, unsigned> pluginIds;   // (type, MeltaTra id) -> plug-in id
};

// A workspace's record of one controlled file.
struct WSFileRec { unsigned nBaseRev = 0; bool bCheckedOut = false, bAdding = false, bDeleting = false; };
struct Workspace : Handle
{
    unsigned nId, nReposId, nStreamId; std::string strRoot, strFriendly;
    std::map<std::string, WSFileRec> files;       // by path relative to the root, '/' separated
    std::set<std::string> folders;
    unsigned nSyncChange = 0;                     // the last stream change brought in
    std::vector<ItemRec> pending;                 // the items of the default local changeset
    unsigned nLocalId = 0;                        // id of the default local changeset
    std::vector<unsigned> integs;                 // stream changes brought in by updates
    bool bDeleted = false;
};

struct State
{
    std::string strServer = "localhost"; unsigned nPort = 0;
    std::string strPluginPath, strServerLog;
    std::vector<Saved> saved;
    std::vector<User> users;
    std::vector<Group> groups;
    std::vector<FileTypeRec> fileTypes;           // nReposId 0: global
    std::vector<PropertyRec> properties;
    std::vector<LicenseRec> licences;
    std::vector<PolicySetRec> policySets;
    std::vector<AuditRec> audit;
    std::vector<std::unique_ptr<Repos>> repos;
    std::vector<std::unique_ptr<Workspace>> workspaces;
    std::vector<IssueTypeRec> issueTypes;
    std::vector<IssueFieldRec> fields;
    std::vector<IssueStateRec> states;
    std::vector<IssueActionRec> actions;
    unsigned nNextId = 1;                         // next id for anything made by a call
};

// Plug-in instances registered by the server's plug-in manager; they outlive seed reloads.
struct PluginRec { unsigned nId; std::string strAssembly, strClass, strInstance; int tRequest, tStatus; };

extern State* g;                                  // the current state
extern std::recursive_mutex g_mutex;              // every export holds it
extern std::condition_variable_any g_eventsChanged;
extern std::vector<Session> g_sessions;
extern std::vector<PluginRec> g_plugins;
extern unsigned g_nPluginPwd;
void resetConnections();                          // each connection is disconnected on a reload

// Takes the lock and loads the seed on first use: the first line of every export.
#define API_LOCK std::lock_guard<std::recursive_mutex> oApiLock(g_mutex); ensureLoaded()
void ensureLoaded();
bool loadSeed(const std::string& strPath);

// ---- Helpers (core.cpp) ----

std::string text(const char* psz);                   // "" for a null string
char* dup(const std::string& str);                // malloc'd copy: the marshaller frees it
TDateTime toDate(time_t t);
time_t fromDate(const TDateTime& t);
unsigned nextId();
std::vector<std::string> split(const std::string& str, char cSep);
std::vector<unsigned> splitIds(const std::string& str);
void makeFolders(const std::string& strPath);         // the folder and its parents

// Records an error that PCM_GetErrorStatus hands over once; returns tRet for convenience.
TPCMReturnCode fail(const std::string& strMessage, TPCMReturnCode tRet = pcmFailure);
bool isLive(void* p);
template <class T> T* as(void* p)
{
    return isLive(p) ? dynamic_cast<T*>(static_cast<Handle*>(p)) : nullptr;
}
// Deletes a handle of type T, or fails with strError when the handle is not one.
template <class T> TPCMReturnCode release(void* h, const char* strError)
{
    T* p = as<T>(h);
    if (p == nullptr)
        return fail(strError);
    delete p;
    return pcmSuccess;
}
// The connection behind a handle if it is connected; otherwise records the error and gives null.
Conn* needConn(void* hConnection);
// The repository with this id, on a connected connection; otherwise records the error and gives null.
Repos* needRepos(void* hConnection, unsigned nReposId);
Repos* findRepos(unsigned nReposId);
Repos* findRepos(const std::string& strName);
Stream* findStream(Repos& oRepos, unsigned nStreamId);
User* findUser(unsigned nId);
User* findUser(const std::string& strName);
Group* findGroup(unsigned nId);
Group* findGroup(const std::string& strName);
std::string userName(unsigned nUserId);           // "" for none
std::string clientName();                         // the program this library runs in

// Queues a system event to every connected connection.
void postSysEvent(SysEvent oEvent);
// Records an audit event and queues its EventCreated system event.
void audit(Conn* pConn, const std::string& strType, const std::string& strTitle, const std::string& strDesc, const std::string& strRepos);
// Appends a line to the server log.
void serverLog(const std::string& strLevel, const std::string& strMessage);

// The file type whose filters match the path's file name, repository types first; "" if none.
std::string fileTypeFor(unsigned nReposId, const std::string& strPath);

// A change to submit: adds and edits carry the new content, a rename its new path.
struct Pending { int nType; std::string strPath, strRenamePath, strContent; };
// Applies the pending items to the stream as a new submitted change and queues ChangeSubmitted.
Change& submitToStream(Repos& oRepos, Stream& oStream, const std::vector<Pending>& arrItems,
    const std::string& strDesc, const std::string& strUser, const std::string& strClient, time_t tTime,
    bool bCreation = false);
// A new stream in the repository, holding the head files of nCopyFrom's stream when that is set.
Stream& createStream(Repos& oRepos, unsigned nParentId, const std::string& strName, const std::string& strDesc,
    unsigned nCopyFrom, const std::string& strUser);
// Sets a project item's project and version from its parent, which stands before it.
void placeItem(Repos& oRepos, StreamTypeRec& oItem);
// The head revision of a stream file, or null when it is deleted.
const Revision* headRev(const StreamFileRec& oFile);

// A snapshot of rows behind a query handle; GetFirst/GetNext walk it, Copy clones it.
template <class T> struct Query : Handle
{
    std::vector<T> rows;
    size_t nPos = 0;
    unsigned nReposId = 0, nParentId = 0;
};

// ---- streams, workspaces and changesets ----

enum { pcmWSLocalChanges = 0, pcmWSIntegChanges = 1 };
enum { pcmPathTypeFolderOnly = 1, pcmPathTypeFullPath = 2 };

// A row of a changeset query: a submitted change, or a workspace's local or integrated changeset.
struct ChangesetRow
{
    unsigned nId = 0, nClientId = 0, nRefNo = 0, nStreamId = 0, nMappingId = 0; time_t tTime = 0;
    std::string strId, strDesc, strClient; unsigned nItemCount = 0;
    bool bPending = false, bOurs = false, bDefault = false;
};
// A row of a change item query: an item and the change that holds it.
struct ChangeItemRow { unsigned nChangeId; std::string strChangeId; ItemRec oItem; };
// The row of a submitted change (streams.cpp).
ChangesetRow changesetRow(const Change& oChange);
// Fills the changeset record from a row (streams.cpp).
void fill(const ChangesetRow& oRow, TChangeset* pt);
// The rows of a change's items, numbered from 1 (streams.cpp).
std::vector<ChangeItemRow> changeItemRows(unsigned nChangeId, const std::string& strChangeId, const std::vector<ItemRec>& arrItems);
