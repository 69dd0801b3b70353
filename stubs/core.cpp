// Stand-in for the native MeltaTra client SDK and server (not the product): the shared state,
// handles, errors, system events, and the connection and repository list functions.
#include "standin.h"

#include <cerrno>
#include <chrono>
#include <cstdarg>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fnmatch.h>
#include <sys/stat.h>
#include <unistd.h>

State* g = nullptr;
std::recursive_mutex g_mutex;
std::condition_variable_any g_eventsChanged;
std::vector<Session> g_sessions;
std::vector<PluginRec> g_plugins;
unsigned g_nPluginPwd = 0;

static std::set<Handle*> s_live;
static std::set<Conn*> s_conns;
thread_local static std::string t_strError;
thread_local static bool t_bError = false;

Handle::Handle()
{
    s_live.insert(this);
}

Handle::~Handle()
{
    s_live.erase(this);
}

bool isLive(void* p)
{
    return p != nullptr && s_live.count(static_cast<Handle*>(p)) > 0;
}

void ensureLoaded()
{
    if (g == nullptr)
    {
        const char* pszSeed = getenv("MELTATRA_STUB_DATA");
        if (!loadSeed(pszSeed ? pszSeed : ""))
        {
            loadSeed("");
        }
    }
}

// ---- Helpers ----

std::string text(const char* psz)
{
    return psz ? psz : "";
}

char* dup(const std::string& str)
{
    char* psz = static_cast<char*>(malloc(str.size() + 1));
    memcpy(psz, str.c_str(), str.size() + 1);
    return psz;
}

TDateTime toDate(time_t t)
{
    struct tm oTm;
    localtime_r(&t, &oTm);
    TDateTime tDate = { oTm.tm_year + 1900, oTm.tm_mon + 1, oTm.tm_mday, oTm.tm_hour, oTm.tm_min, oTm.tm_sec };
    return tDate;
}

time_t fromDate(const TDateTime& t)
{
    struct tm oTm = {};
    oTm.tm_year = t.nYear - 1900;
    oTm.tm_mon = t.nMonth - 1;
    oTm.tm_mday = t.nDay;
    oTm.tm_hour = t.nHour;
    oTm.tm_min = t.nMinute;
    oTm.tm_sec = t.nSecond;
    oTm.tm_isdst = -1;
    return mktime(&oTm);
}

unsigned nextId()
{
    return g->nNextId++;
}

std::vector<std::string> split(const std::string& str, char cSep)
{
    std::vector<std::string> arrParts;
    size_t nStart = 0;
    for (;;)
    {
        size_t nEnd = str.find(cSep, nStart);
        arrParts.push_back(str.substr(nStart, nEnd == std::string::npos ? std::string::npos : nEnd - nStart));
        if (nEnd == std::string::npos)
            return arrParts;
        nStart = nEnd + 1;
    }
}

std::vector<unsigned> splitIds(const std::string& str)
{
    std::vector<unsigned> arrIds;
    for (const std::string& strId : split(str, ','))
    {
        if (!strId.empty())
            arrIds.push_back(static_cast<unsigned>(strtoul(strId.c_str(), nullptr, 10)));
    }
    return arrIds;
}

TPCMReturnCode fail(const std::string& strMessage, TPCMReturnCode tRet)
{
    t_strError = strMessage;
    t_bError = true;
    return tRet;
}

Conn* needConn(void* hConnection)
{
    Conn* pConn = as<Conn>(hConnection);
    if (pConn == nullptr)
    {
        fail("Invalid connection handle");
        return nullptr;
    }
    if (!pConn->bConnected)
    {
        fail("Not connected to the server");
        return nullptr;
    }
    return pConn;
}

Repos* needRepos(void* hConnection, unsigned nReposId)
{
    if (needConn(hConnection) == nullptr)
        return nullptr;
    Repos* pRepos = findRepos(nReposId);
    if (pRepos == nullptr)
        fail("No repository with id " + std::to_string(nReposId));
    return pRepos;
}

void makeFolders(const std::string& strPath)
{
    for (size_t nPos = 1; nPos <= strPath.size(); nPos++)
    {
        if (nPos == strPath.size() || strPath[nPos] == '/')
            mkdir(strPath.substr(0, nPos).c_str(), 0777);
    }
}

Repos* findRepos(unsigned nReposId)
{
    for (auto& pRepos : g->repos)
        if (pRepos->nId == nReposId)
            return pRepos.get();
    return nullptr;
}

Repos* findRepos(const std::string& strName)
{
    for (auto& pRepos : g->repos)
        if (pRepos->strName == strName)
            return pRepos.get();
    return nullptr;
}

Stream* findStream(Repos& oRepos, unsigned nStreamId)
{
    for (auto& pStream : oRepos.streams)
        if (pStream->nId == nStreamId)
            return pStream.get();
    return nullptr;
}

User* findUser(unsigned nId)
{
    for (User& oUser : g->users)
        if (oUser.nId == nId)
            return &oUser;
    return nullptr;
}

User* findUser(const std::string& strName)
{
    for (User& oUser : g->users)
        if (oUser.strName == strName)
            return &oUser;
    return nullptr;
}

Group* findGroup(unsigned nId)
{
    for (Group& oGroup : g->groups)
        if (oGroup.nId == nId)
            return &oGroup;
    return nullptr;
}

Group* findGroup(const std::string& strName)
{
    for (Group& oGroup : g->groups)
        if (oGroup.strName == strName)
            return &oGroup;
    return nullptr;
}

std::string userName(unsigned nUserId)
{
    User* pUser = findUser(nUserId);
    return pUser ? pUser->strName : std::string();
}

std::string clientName()
{
    return program_invocation_short_name;
}

static std::string hostName()
{
    char szHost[256] = "";
    gethostname(szHost, sizeof(szHost) - 1);
    return szHost;
}

void postSysEvent(SysEvent oEvent)
{
    if (oEvent.tTime == 0)
        oEvent.tTime = time(nullptr);
    for (Conn* pConn : s_conns)
    {
        if (pConn->bConnected)
            pConn->events.push_back(oEvent);
    }
    g_eventsChanged.notify_all();
}

void audit(Conn* pConn, const std::string& strType, const std::string& strTitle, const std::string& strDesc, const std::string& strRepos)
{
    AuditRec oRec;
    oRec.nId = nextId();
    oRec.tTime = time(nullptr);
    oRec.strUser = pConn ? pConn->strUser : std::string();
    oRec.strTitle = strTitle;
    oRec.strType = strType;
    oRec.strClient = clientName();
    oRec.strDesc = strDesc;
    oRec.strRepos = strRepos;
    g->audit.push_back(oRec);

    SysEvent oEvent;
    oEvent.tType = eventEventCreated;
    oEvent.nEventID = oRec.nId;
    oEvent.strRepos = strRepos;
    oEvent.strUser = oRec.strUser;
    postSysEvent(oEvent);
}

void serverLog(const std::string& strLevel, const std::string& strMessage)
{
    FILE* pFile = g->strServerLog.empty() ? nullptr : fopen(g->strServerLog.c_str(), "a");
    FILE* pOut = pFile ? pFile : stderr;
    TDateTime t = toDate(time(nullptr));
    fprintf(pOut, "%04d-%02d-%02d %02d:%02d:%02d %s: %s\n", t.nYear, t.nMonth, t.nDay, t.nHour, t.nMinute, t.nSecond,
        strLevel.c_str(), strMessage.c_str());
    if (pFile)
        fclose(pFile);
}

std::string fileTypeFor(unsigned nReposId, const std::string& strPath)
{
    std::string strName = strPath.substr(strPath.rfind('/') == std::string::npos ? 0 : strPath.rfind('/') + 1);
    for (unsigned nScope : { nReposId, 0u })
    {
        for (const FileTypeRec& oType : g->fileTypes)
        {
            if (oType.nReposId != nScope)
                continue;
            for (const std::string& strFilter : split(oType.strFilters, ';'))
            {
                if (!strFilter.empty() && fnmatch(strFilter.c_str(), strName.c_str(), 0) == 0)
                    return oType.strType;
            }
        }
    }
    return std::string();
}

void placeItem(Repos& oRepos, StreamTypeRec& oItem)
{
    for (const StreamTypeRec& oParent : oRepos.items)
    {
        if (oParent.nId == oItem.nParentId)
        {
            oItem.nProjectId = oParent.tType == pcmStreamTypeProject ? oParent.nId : oParent.nProjectId;
            oItem.nVersionId = oParent.tType == pcmStreamTypeVersion ? oParent.nId : oParent.nVersionId;
        }
    }
    if (oItem.tType == pcmStreamTypeProject)
        oItem.nProjectId = 0;
}

const Revision* headRev(const StreamFileRec& oFile)
{
    if (oFile.revs.empty() || oFile.revs.back().bDeleted)
        return nullptr;
    return &oFile.revs.back();
}

Change& submitToStream(Repos& oRepos, Stream& oStream, const std::vector<Pending>& arrItems,
    const std::string& strDesc, const std::string& strUser, const std::string& strClient, time_t tTime, bool bCreation)
{
    Change oChange;
    oChange.nId = nextId();
    oChange.strId = "C" + std::to_string(oChange.nId);
    oChange.nStreamId = oStream.nId;
    oChange.nMappingId = bCreation ? 0 : oStream.nId;
    oChange.tTime = tTime;
    oChange.strDesc = strDesc;
    oChange.strUser = strUser;
    oChange.strClient = strClient;

    for (const Pending& oPending : arrItems)
    {
        ItemRec oItem;
        oItem.nItem = static_cast<unsigned>(oChange.items.size() + 1);
        oItem.nType = oPending.nType;
        oItem.strPath = oPending.strPath;
        oItem.strRenamePath = oPending.strRenamePath;
        oItem.tTime = tTime;
        if (oPending.nType == pcmAddFolder || oPending.nType == pcmDeleteFolder)
        {
            oItem.bFile = false;
            if (oPending.nType == pcmAddFolder)
                oStream.folders.insert(oPending.strPath);
            else
                oStream.folders.erase(oPending.strPath);
            oChange.items.push_back(oItem);
            continue;
        }

        auto itFile = oStream.files.find(oPending.strPath);
        if (itFile == oStream.files.end())
        {
            StreamFileRec oFile;
            oFile.nId = nextId();
            oFile.strPath = oPending.strPath;
            itFile = oStream.files.emplace(oPending.strPath, oFile).first;
        }
        StreamFileRec& oFile = itFile->second;
        unsigned nBaseRev = headRev(oFile) ? headRev(oFile)->nRev : 0;   // read before revs grows

        Revision oRev;
        oRev.nRev = oFile.revs.empty() ? 1 : oFile.revs.back().nRev + 1;
        oRev.strContent = oPending.strContent;
        oRev.nChangeId = oChange.nId;
        oRev.tTime = tTime;
        oRev.strFileType = fileTypeFor(oRepos.nId, oPending.strRenamePath.empty() ? oPending.strPath : oPending.strRenamePath);
        oRev.strClient = strClient;
        oRev.nItemType = oPending.nType;
        oRev.bDeleted = oPending.nType == pcmDelete;
        oFile.revs.push_back(oRev);

        oItem.nFileId = oFile.nId;
        oItem.nServerBase = nBaseRev;
        oItem.nServerNew = oPending.nType == pcmDelete ? 0 : oRev.nRev;
        oItem.strMIME = oRev.strFileType;

        if (!oPending.strRenamePath.empty() && oPending.nType != pcmDelete)
        {
            // The file moves with its history.
            StreamFileRec oMoved = oFile;
            oMoved.strPath = oPending.strRenamePath;
            oStream.files.erase(itFile);
            oStream.files[oMoved.strPath] = oMoved;
        }
        oChange.items.push_back(oItem);
    }
    oRepos.changes.push_back(oChange);

    SysEvent oEvent;
    oEvent.tType = eventChangeSubmitted;
    oEvent.strRepos = oRepos.strName;
    oEvent.strStream = oStream.strName;
    oEvent.strUser = strUser;
    oEvent.strClient = strClient;
    oEvent.strChangeID = oChange.strId;
    oEvent.tTime = tTime;
    postSysEvent(oEvent);
    return oRepos.changes.back();
}

Stream& createStream(Repos& oRepos, unsigned nParentId, const std::string& strName, const std::string& strDesc,
    unsigned nCopyFrom, const std::string& strUser)
{
    std::unique_ptr<Stream> pStream(new Stream());
    pStream->nId = nextId();
    pStream->nParentId = nParentId;
    pStream->strName = strName;
    pStream->strDesc = strDesc;
    Stream& oStream = *pStream;
    oRepos.streams.push_back(std::move(pStream));

    SysEvent oEvent;
    oEvent.tType = eventStreamCreated;
    oEvent.strRepos = oRepos.strName;
    oEvent.strStream = strName;
    oEvent.strUser = strUser;
    postSysEvent(oEvent);

    Stream* pFrom = nCopyFrom ? findStream(oRepos, nCopyFrom) : nullptr;
    if (pFrom != nullptr)
    {
        std::vector<Pending> arrItems;
        for (const std::string& strFolder : pFrom->folders)
            arrItems.push_back(Pending { pcmAddFolder, strFolder, std::string(), std::string() });
        for (auto& oEntry : pFrom->files)
        {
            const Revision* pHead = headRev(oEntry.second);
            if (pHead)
                arrItems.push_back(Pending { pcmAdd, oEntry.first, std::string(), pHead->strContent });
        }
        submitToStream(oRepos, oStream, arrItems, "Created stream " + strName, strUser, clientName(), time(nullptr), true);
    }
    return oStream;
}

// ---- Connections ----

EXPORT TPCMReturnCode PCM_GetFirstConnection(unsigned* pnConnectionID)
{
    API_LOCK;
    if (g->saved.empty())
        return pcmNoMore;
    *pnConnectionID = g->saved.front().nId;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetNextConnection(unsigned* pnConnectionID)
{
    API_LOCK;
    for (size_t n = 0; n + 1 < g->saved.size(); n++)
    {
        if (g->saved[n].nId == *pnConnectionID)
        {
            *pnConnectionID = g->saved[n + 1].nId;
            return pcmSuccess;
        }
    }
    return pcmNoMore;
}

static Conn* newConn(const std::string& strServer, unsigned nPort, int tAuth, const std::string& strUser, const std::string& strPassword)
{
    Conn* pConn = new Conn();
    pConn->strServer = strServer;
    pConn->nPort = nPort;
    pConn->tAuth = tAuth;
    pConn->strUser = strUser;
    pConn->strPassword = strPassword;
    s_conns.insert(pConn);
    return pConn;
}

EXPORT void* PCM_CreateConnection(const char* pszServer, int nPortNo, int tAuthType, const char* pszUsername,
    const char* pszPassword, unsigned)
{
    API_LOCK;
    return static_cast<Handle*>(newConn(pszServer ? pszServer : "", static_cast<unsigned>(nPortNo), tAuthType,
        pszUsername ? pszUsername : "", pszPassword ? pszPassword : ""));
}

EXPORT void* PCM_CreateConnectionByID(unsigned nConnectionID, unsigned)
{
    API_LOCK;
    for (const Saved& oSaved : g->saved)
    {
        if (oSaved.nId == nConnectionID)
        {
            Conn* pConn = newConn(oSaved.strServer, oSaved.nPort, 0, oSaved.strUser, oSaved.strPassword);
            pConn->nSavedId = oSaved.nId;
            pConn->bDefault = oSaved.bDefault;
            return static_cast<Handle*>(pConn);
        }
    }
    fail("No saved connection with id " + std::to_string(nConnectionID));
    return nullptr;
}

EXPORT TPCMReturnCode PCM_GetConnectionDetails(void* hConnection, TPCMConnection* ptDetails)
{
    API_LOCK;
    Conn* pConn = as<Conn>(hConnection);
    if (pConn == nullptr)
        return fail("Invalid connection handle");
    ptDetails->nID = pConn->nSavedId;
    ptDetails->strServer = dup(pConn->strServer);
    ptDetails->strUsername = dup(pConn->strUser);
    ptDetails->nPortNo = pConn->nPort;
    ptDetails->tAuthType = pConn->tAuth;
    ptDetails->bIsDefault = pConn->bDefault;
    return pcmSuccess;
}

static void disconnect(Conn* pConn)
{
    if (!pConn->bConnected)
        return;
    pConn->bConnected = false;
    pConn->events.clear();
    if (pConn->nSession < g_sessions.size())
        g_sessions[pConn->nSession].tDisc = time(nullptr);

    SysEvent oEvent;
    oEvent.tType = eventUserDisconnected;
    oEvent.strUser = pConn->strUser;
    oEvent.strClient = clientName();
    oEvent.strAddress = hostName();
    postSysEvent(oEvent);
}

EXPORT TPCMReturnCode PCM_ConnectToServer(void* hConnection, unsigned* pnPermissions)
{
    API_LOCK;
    Conn* pConn = as<Conn>(hConnection);
    if (pConn == nullptr)
        return fail("Invalid connection handle");
    if (pConn->bConnected)
        return pcmSuccess;
    if (pConn->strServer != g->strServer || pConn->nPort != g->nPort)
        return pcmFailedToConnect;

    // A plug-in logs in as plugin_<id> with the password the server gave its plug-in manager.
    User* pUser = findUser(pConn->strUser);
    bool bPlugin = false;
    for (const PluginRec& oPlugin : g_plugins)
        bPlugin = bPlugin || pConn->strUser == "plugin_" + std::to_string(oPlugin.nId);
    if (bPlugin)
    {
        if (g_nPluginPwd == 0 || pConn->strPassword != std::to_string(g_nPluginPwd))
            return pcmFailedToConnect;
    }
    else if (pUser == nullptr || pUser->bLocked || pUser->strPassword != pConn->strPassword)
    {
        return pcmFailedToConnect;
    }

    pConn->bConnected = true;
    pConn->nUserId = pUser ? pUser->nId : 0;
    *pnPermissions = 0;

    int nConnCount = 1;
    for (const Session& oSession : g_sessions)
        if (oSession.strUser == pConn->strUser)
            nConnCount++;
    Session oSession;
    oSession.strUser = pConn->strUser;
    oSession.strClient = clientName();
    oSession.strAddress = hostName();
    oSession.nConnCount = nConnCount;
    pConn->nSession = g_sessions.size();
    g_sessions.push_back(oSession);

    SysEvent oEvent;
    oEvent.tType = eventUserConnected;
    oEvent.strUser = pConn->strUser;
    oEvent.strClient = oSession.strClient;
    oEvent.strAddress = oSession.strAddress;
    postSysEvent(oEvent);
    return pcmSuccess;
}

EXPORT void PCM_DisconnectFromServer(void* hConnection)
{
    API_LOCK;
    Conn* pConn = as<Conn>(hConnection);
    if (pConn == nullptr)
    {
        fail("Invalid connection handle");
        return;
    }
    disconnect(pConn);
}

EXPORT void PCM_DestroyConnection(void* hConnection)
{
    API_LOCK;
    Conn* pConn = as<Conn>(hConnection);
    if (pConn == nullptr)
        return;
    disconnect(pConn);
    s_conns.erase(pConn);
    delete pConn;
}

EXPORT TPCMReturnCode PCM_GetErrorStatus(void*, TExceptionInfo* ptInfo)
{
    if (!t_bError)
    {
        ptInfo->tType = pcmExceptNone;
        ptInfo->strMessage = dup("");
        return pcmSuccess;
    }
    t_bError = false;
    ptInfo->tType = pcmExceptOther;
    ptInfo->strMessage = dup(t_strError);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_RefreshConnection(void* hConnection)
{
    API_LOCK;
    return needConn(hConnection) ? pcmSuccess : pcmFailure;
}

// ---- Repository list ----

static TPCMReturnCode reposAt(size_t nIndex, void** pnPos, TRepository* ptRepos)
{
    if (nIndex >= g->repos.size())
        return pcmNoMore;
    Repos& oRepos = *g->repos[nIndex];
    *pnPos = reinterpret_cast<void*>(nIndex + 1);
    ptRepos->nId = oRepos.nId;
    ptRepos->tHandle = static_cast<Handle*>(&oRepos);
    ptRepos->strName = dup(oRepos.strName);
    ptRepos->nPermissions = oRepos.nPermissions;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstRepos(void* hConnection, void** pnPos, TRepository* ptRepos)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    return reposAt(0, pnPos, ptRepos);
}

EXPORT TPCMReturnCode PCM_GetNextRepos(void* hConnection, void** pnPos, TRepository* ptRepos)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    return reposAt(reinterpret_cast<size_t>(*pnPos), pnPos, ptRepos);
}

// ---- System events ----

static void fillSysEvent(const SysEvent& oEvent, TSysEvent* pt)
{
    pt->tType = oEvent.tType;
    pt->strRepos = dup(oEvent.strRepos);
    pt->strStream = dup(oEvent.strStream);
    pt->strUser = dup(oEvent.strUser);
    pt->strClient = dup(oEvent.strClient);
    pt->strAddress = dup(oEvent.strAddress);
    pt->oTimestamp = toDate(oEvent.tTime);
    pt->strChangeID = dup(oEvent.strChangeID);
    pt->strPreChangeID = dup(oEvent.strPreChangeID);
    pt->strIssueRef = dup(oEvent.strIssueRef);
    pt->strIssueType = dup(oEvent.strIssueType);
    pt->strIssueAction = dup(oEvent.strIssueAction);
    pt->nEventID = oEvent.nEventID;
    pt->strCustomAction = dup(oEvent.strCustomAction);
    pt->nCustomActionID = oEvent.nCustomActionID;
    pt->strMergeStream = dup(oEvent.strMergeStream);
    pt->nProjectID = oEvent.nProjectID;
    pt->nVersionID = oEvent.nVersionID;
    pt->nProjectItemID = oEvent.nProjectItemID;
    pt->nOldID = oEvent.nOldID;
    pt->nNewID = oEvent.nNewID;
}

EXPORT TPCMReturnCode PCM_WaitForSysEvent(void* hConnection, TSysEvent* ptEvent)
{
    std::unique_lock<std::recursive_mutex> oLock(g_mutex);
    ensureLoaded();
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    // About a second at most, so that a plug-in thread also sees its requests.
    g_eventsChanged.wait_for(oLock, std::chrono::seconds(1), [&]
    {
        return s_conns.count(pConn) == 0 || !pConn->events.empty() || !pConn->bConnected;
    });
    if (s_conns.count(pConn) == 0 || !pConn->bConnected || pConn->events.empty())
        return pcmNoMore;
    fillSysEvent(pConn->events.front(), ptEvent);
    pConn->events.pop_front();
    return pcmSuccess;
}

// Forgets the connections' state when the seed is reloaded: each is disconnected.
void resetConnections()
{
    for (Conn* pConn : s_conns)
    {
        pConn->bConnected = false;
        pConn->events.clear();
    }
    g_sessions.clear();
    g_eventsChanged.notify_all();
}
