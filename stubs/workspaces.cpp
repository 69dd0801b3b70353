// Stand-in for the native MeltaTra client SDK and server (not the product): workspaces on real folders, their transactions, local and integrated changesets and submission.
#include "standin.h"

#include <algorithm>
#include <cstdio>
#include <fstream>
#include <functional>
#include <sstream>
#include <sys/stat.h>
#include <unistd.h>

// A folder or file of a workspace handed to the caller; the path is relative to the root.
struct WSFolderH : Handle { Workspace* pWs; std::string strPath; };
struct WSFileH : Handle { Workspace* pWs; std::string strPath; };

// A transaction works on a copy of the workspace's records and queues its disk actions; Commit
// applies both, destroying it without Commit discards them.
struct WSTxn : Handle
{
    Workspace* pWs;
    std::map<std::string, WSFileRec> files;
    std::set<std::string> folders;
    std::vector<ItemRec> pending;
    std::vector<std::function<void()>> actions;
};

// The user of the last connection that touched each workspace, by root folder: a submission gets
// no connection.
static std::map<std::string, std::string> s_users;

// ---- Files on disk ----

static std::string diskPath(const Workspace& oWs, const std::string& strRel)
{
    return strRel.empty() ? oWs.strRoot : oWs.strRoot + "/" + strRel;
}

static std::string parentOf(const std::string& strPath)
{
    size_t nSlash = strPath.rfind('/');
    return nSlash == std::string::npos ? std::string() : strPath.substr(0, nSlash);
}

static bool isDir(const std::string& strPath)
{
    struct stat oStat;
    return stat(strPath.c_str(), &oStat) == 0 && S_ISDIR(oStat.st_mode);
}

static bool readFile(const std::string& strPath, std::string& strContent)
{
    std::ifstream oFile(strPath, std::ios::binary);
    if (!oFile || isDir(strPath))
        return false;
    std::ostringstream oOut;
    oOut << oFile.rdbuf();
    strContent = oOut.str();
    return true;
}

static void writeFile(const std::string& strPath, const std::string& strContent)
{
    makeFolders(parentOf(strPath));
    std::ofstream(strPath, std::ios::binary | std::ios::trunc) << strContent;
}

static void moveOnDisk(const std::string& strFrom, const std::string& strTo)
{
    makeFolders(parentOf(strTo));
    rename(strFrom.c_str(), strTo.c_str());
}

// Removes the folders that are empty, deepest first.
static void removeFolders(const Workspace& oWs, const std::set<std::string>& setFolders)
{
    for (auto it = setFolders.rbegin(); it != setFolders.rend(); ++it)
        rmdir(diskPath(oWs, *it).c_str());
}

// ---- Workspace state ----

// The path relative to the workspace root, '/' separated; false when it lies outside the root.
static bool relPath(const Workspace& oWs, std::string strPath, std::string& strRel)
{
    while (strPath.size() > 1 && strPath.back() == '/')
        strPath.pop_back();
    if (!strPath.empty() && strPath[0] == '/')
    {
        if (strPath == oWs.strRoot)
            strPath.clear();
        else if (strPath.compare(0, oWs.strRoot.size() + 1, oWs.strRoot + "/") == 0)
            strPath = strPath.substr(oWs.strRoot.size() + 1);
        else
            return false;
    }
    for (const std::string& strPart : split(strPath, '/'))
    {
        if (strPart == "..")
            return false;
    }
    strRel = strPath;
    return true;
}

static bool under(const std::string& strPath, const std::string& strFolder)
{
    return strPath.compare(0, strFolder.size() + 1, strFolder + "/") == 0;
}

static Workspace* needWs(void* hWorkspace)
{
    Workspace* pWs = as<Workspace>(hWorkspace);
    if (pWs == nullptr || pWs->bDeleted)
    {
        fail(pWs ? "Invalid workspace" : "Invalid workspace handle");
        return nullptr;
    }
    return pWs;
}

static Stream* wsStream(const Workspace& oWs, Repos** ppRepos = nullptr)
{
    Repos* pRepos = findRepos(oWs.nReposId);
    Stream* pStream = pRepos ? findStream(*pRepos, oWs.nStreamId) : nullptr;
    if (pStream == nullptr)
        fail("The workspace's stream no longer exists");
    if (ppRepos)
        *ppRepos = pRepos;
    return pStream;
}

// The id of the stream's last change, 0 for none.
static unsigned lastChange(const Repos& oRepos, unsigned nStreamId)
{
    unsigned nLast = 0;
    for (const Change& oChange : oRepos.changes)
        if (oChange.nStreamId == nStreamId)
            nLast = oChange.nId;
    return nLast;
}

static std::string localId(Workspace& oWs)
{
    if (oWs.nLocalId == 0)
        oWs.nLocalId = nextId();
    return "L" + std::to_string(oWs.nLocalId);
}

// The pending item of a file: the path it now has in the workspace.
static ItemRec* itemFor(std::vector<ItemRec>& arrPending, const std::string& strPath)
{
    for (ItemRec& oItem : arrPending)
        if (oItem.bFile && (oItem.strRenamePath.empty() ? oItem.strPath : oItem.strRenamePath) == strPath)
            return &oItem;
    return nullptr;
}

static bool hasPending(const std::vector<ItemRec>& arrPending, const std::string& strPath)
{
    for (const ItemRec& oItem : arrPending)
        if (oItem.bFile && (oItem.strPath == strPath || oItem.strRenamePath == strPath))
            return true;
    return false;
}

// The path a stream file had once nTarget was submitted: later renames are walked back.
static std::string pathAt(const Repos& oRepos, const StreamFileRec& oFile, unsigned nTarget)
{
    std::string strPath = oFile.strPath;
    for (auto it = oRepos.changes.rbegin(); it != oRepos.changes.rend() && it->nId > nTarget; ++it)
    {
        for (const ItemRec& oItem : it->items)
            if (oItem.nFileId == oFile.nId && !oItem.strRenamePath.empty() && oItem.nType != pcmDelete)
                strPath = oItem.strPath;
    }
    return strPath;
}

// The stream file behind a workspace path (a pending move keeps where it came from).
static const StreamFileRec* streamFile(const Repos& oRepos, const Stream& oStream, const Workspace& oWs,
    const std::vector<ItemRec>& arrPending, const std::string& strPath)
{
    std::string strOrigin = strPath;
    for (const ItemRec& oItem : arrPending)
        if (oItem.bFile && oItem.strRenamePath == strPath)
            strOrigin = oItem.strPath;
    auto itFile = oStream.files.find(strOrigin);
    if (itFile != oStream.files.end())
        return &itFile->second;
    for (auto& oEntry : oStream.files)
        if (pathAt(oRepos, oEntry.second, oWs.nSyncChange) == strOrigin)
            return &oEntry.second;
    return nullptr;
}

static const Revision* baseRev(const StreamFileRec* pFile, unsigned nBaseRev)
{
    if (pFile != nullptr)
    {
        for (const Revision& oRev : pFile->revs)
            if (oRev.nRev == nBaseRev)
                return &oRev;
    }
    return nullptr;
}

// The TPCMFileStates flags of a controlled file, computed now.
static unsigned fileStatus(Workspace& oWs, const std::string& strPath, unsigned& nHeadRev)
{
    const WSFileRec& oRec = oWs.files[strPath];
    unsigned nStatus = (oRec.bCheckedOut ? pcmFileCheckedOut : 0) | (oRec.bAdding ? pcmFileAdding : 0);
    nHeadRev = 0;
    Repos* pRepos = nullptr;
    Stream* pStream = wsStream(oWs, &pRepos);
    const StreamFileRec* pFile = pStream ? streamFile(*pRepos, *pStream, oWs, oWs.pending, strPath) : nullptr;
    if (pFile == nullptr || oRec.bAdding)
        return nStatus;
    const Revision* pHead = headRev(*pFile);
    nHeadRev = pHead ? pHead->nRev : 0;
    if (!pFile->revs.empty() && pFile->revs.back().nRev > oRec.nBaseRev)
        nStatus |= pcmFileOutOfDate;
    const Revision* pBase = baseRev(pFile, oRec.nBaseRev);
    std::string strDisk;
    if (pBase && readFile(diskPath(oWs, strPath), strDisk) && strDisk != pBase->strContent)
        nStatus |= pcmFileModified;
    return nStatus;
}

// Brings the workspace's files and folders to the stream as it stood at change nTarget; files
// with local changes are left alone.
static void bringTo(Repos& oRepos, Workspace& oWs, Stream& oStream, unsigned nTarget)
{
    std::set<std::string> setAt;
    for (auto& oEntry : oStream.files)
    {
        const Revision* pRev = nullptr;
        for (const Revision& oRev : oEntry.second.revs)
            if (oRev.nChangeId <= nTarget)
                pRev = &oRev;
        std::string strPath = pathAt(oRepos, oEntry.second, nTarget);
        if (pRev == nullptr || pRev->bDeleted || hasPending(oWs.pending, strPath))
            continue;
        setAt.insert(strPath);
        WSFileRec& oRec = oWs.files[strPath];
        if (oRec.bAdding)
            continue;
        writeFile(diskPath(oWs, strPath), pRev->strContent);
        oRec.nBaseRev = pRev->nRev;
    }
    for (auto it = oWs.files.begin(); it != oWs.files.end();)
    {
        if (setAt.count(it->first) || it->second.bAdding || hasPending(oWs.pending, it->first))
        {
            ++it;
            continue;
        }
        remove(diskPath(oWs, it->first).c_str());
        it = oWs.files.erase(it);
    }

    std::set<std::string> setFolders;
    for (const Change& oChange : oRepos.changes)
    {
        if (oChange.nStreamId != oStream.nId || oChange.nId > nTarget)
            continue;
        for (const ItemRec& oItem : oChange.items)
        {
            if (oItem.nType == pcmAddFolder)
                setFolders.insert(oItem.strPath);
            else if (oItem.nType == pcmDeleteFolder)
                setFolders.erase(oItem.strPath);
        }
    }
    for (const ItemRec& oItem : oWs.pending)
        if (oItem.nType == pcmAddFolder)
            setFolders.insert(oItem.strPath);
    std::set<std::string> setGone;
    for (const std::string& strFolder : oWs.folders)
        if (!setFolders.count(strFolder))
            setGone.insert(strFolder);
    removeFolders(oWs, setGone);
    for (const std::string& strFolder : setFolders)
        makeFolders(diskPath(oWs, strFolder));
    oWs.folders = setFolders;

    for (auto it = oWs.integs.begin(); it != oWs.integs.end();)
        it = *it > nTarget ? oWs.integs.erase(it) : it + 1;
    for (const Change& oChange : oRepos.changes)
        if (oChange.nStreamId == oStream.nId && oChange.nId > oWs.nSyncChange && oChange.nId <= nTarget)
            oWs.integs.push_back(oChange.nId);
    oWs.nSyncChange = nTarget;
}

// Submits the pending items that fnPick takes as one change, reading their content from disk;
// afterwards the workspace's files are at the new revisions.
static TPCMReturnCode submitPending(Workspace& oWs, const std::function<bool(const ItemRec&)>& fnPick,
    const std::string& strDesc, const std::string& strUser, time_t tTime)
{
    Repos* pRepos = nullptr;
    Stream* pStream = wsStream(oWs, &pRepos);
    if (pStream == nullptr)
        return pcmFailure;
    std::vector<Pending> arrItems;
    std::vector<ItemRec> arrKept;
    for (const ItemRec& oItem : oWs.pending)
    {
        if (!fnPick(oItem))
        {
            arrKept.push_back(oItem);
            continue;
        }
        Pending oPending { oItem.nType, oItem.strPath, oItem.strRenamePath, std::string() };
        if (oItem.nType == pcmAdd || oItem.nType == pcmEdit)
            readFile(diskPath(oWs, oItem.strRenamePath.empty() ? oItem.strPath : oItem.strRenamePath), oPending.strContent);
        arrItems.push_back(oPending);
    }
    if (arrItems.empty())
        return pcmEmptyChangeset;

    bool bAtHead = lastChange(*pRepos, pStream->nId) == oWs.nSyncChange;
    const Change& oChange = submitToStream(*pRepos, *pStream, arrItems, strDesc, strUser, clientName(), tTime);
    for (const ItemRec& oItem : oChange.items)
    {
        if (!oItem.bFile)
            continue;
        if (oItem.nType == pcmDelete)
        {
            oWs.files.erase(oItem.strPath);
            continue;
        }
        WSFileRec& oRec = oWs.files[oItem.strRenamePath.empty() ? oItem.strPath : oItem.strRenamePath];
        oRec = WSFileRec();
        oRec.nBaseRev = oItem.nServerNew;
    }
    oWs.pending = arrKept;
    if (bAtHead)
        oWs.nSyncChange = oChange.nId;
    return pcmSuccess;
}

// ---- Workspaces ----

static TPCMReturnCode workspaceFrom(Conn& oConn, Repos& oRepos, size_t nFrom, unsigned* pnPos, TWorkspace* pt)
{
    for (size_t n = nFrom; n < g->workspaces.size(); n++)
    {
        Workspace& oWs = *g->workspaces[n];
        if (oWs.bDeleted || oWs.nReposId != oRepos.nId)
            continue;
        s_users[oWs.strRoot] = oConn.strUser;
        *pnPos = static_cast<unsigned>(n + 1);
        pt->nId = oWs.nId;
        pt->tHandle = static_cast<Handle*>(&oWs);
        pt->strPath = dup(oWs.strRoot);
        pt->nStreamID = oWs.nStreamId;
        pt->strFriendlyPath = dup(oWs.strFriendly);
        return pcmSuccess;
    }
    return pcmNoMore;
}

EXPORT TPCMReturnCode PCM_GetFirstWorkspace(void* hConnection, void* hRepos, unsigned* pnPos, TWorkspace* ptWorkspace)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    Repos* pRepos = as<Repos>(hRepos);
    if (pRepos == nullptr)
        return fail("Invalid repository handle");
    return workspaceFrom(*pConn, *pRepos, 0, pnPos, ptWorkspace);
}

EXPORT TPCMReturnCode PCM_GetNextWorkspace(void* hConnection, void* hRepos, unsigned* pnPos, TWorkspace* ptWorkspace)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    Repos* pRepos = as<Repos>(hRepos);
    if (pRepos == nullptr)
        return fail("Invalid repository handle");
    return workspaceFrom(*pConn, *pRepos, *pnPos, pnPos, ptWorkspace);
}

// The handle is the workspace itself, which lives in the state: nothing to free.
EXPORT TPCMReturnCode PCM_ReleaseWorkspace(void* hWorkspace)
{
    API_LOCK;
    return as<Workspace>(hWorkspace) ? pcmSuccess : fail("Invalid workspace handle");
}

EXPORT TPCMReturnCode PCM_GetWSFolder(void* hWorkspace, const char* pszPath, int tPathType, TWSFolderInfo* ptFolder)
{
    API_LOCK;
    Workspace* pWs = needWs(hWorkspace);
    if (pWs == nullptr)
        return pcmFailure;
    std::string strRel;
    if (!relPath(*pWs, pszPath ? pszPath : "", strRel))
        return pcmNotControlled;
    // A path that names no folder (a file's, as Workspace.File passes) gives its folder.
    auto isFolder = [&](const std::string& strPath) { return strPath.empty() || pWs->folders.count(strPath) || isDir(diskPath(*pWs, strPath)); };
    if (tPathType != pcmPathTypeFolderOnly || !isFolder(strRel))
        strRel = parentOf(strRel);
    if (!isFolder(strRel))
        return pcmNotControlled;
    WSFolderH* pFolder = new WSFolderH();
    pFolder->pWs = pWs;
    pFolder->strPath = strRel;
    ptFolder->ptHandle = static_cast<Handle*>(pFolder);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_ReleaseWSFolder(void* hFolder)
{
    API_LOCK;
    return release<WSFolderH>(hFolder, "Invalid workspace folder handle");
}

// The controlled file at a path: a bare name inside the folder, or a path relative to the root, or absolute.
static TPCMReturnCode folderFile(void* hFolder, const char* pszPath, Workspace*& pWs, std::string& strRel)
{
    WSFolderH* pFolder = as<WSFolderH>(hFolder);
    if (pFolder == nullptr)
        return fail("Invalid workspace folder handle");
    pWs = needWs(pFolder->pWs);
    if (pWs == nullptr)
        return pcmFailure;
    std::string strPath = pszPath ? pszPath : "";
    if (strPath.find('/') == std::string::npos && !pFolder->strPath.empty())
        strPath = pFolder->strPath + "/" + strPath;
    if (!relPath(*pWs, strPath, strRel) || !pWs->files.count(strRel))
        return pcmNotControlled;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetWSFolderFile(void* hFolder, const char* pszPath, TWSFileInfo* ptFile)
{
    API_LOCK;
    Workspace* pWs = nullptr;
    std::string strRel;
    TPCMReturnCode tRet = folderFile(hFolder, pszPath, pWs, strRel);
    if (tRet != pcmSuccess)
        return tRet;
    WSFileH* pFile = new WSFileH();
    pFile->pWs = pWs;
    pFile->strPath = strRel;
    ptFile->ptHandle = static_cast<Handle*>(pFile);
    ptFile->nStatus = fileStatus(*pWs, strRel, ptFile->nHeadRev);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_ReleaseWSFile(void* hFile)
{
    API_LOCK;
    return release<WSFileH>(hFile, "Invalid workspace file handle");
}

EXPORT TPCMReturnCode PCM_WSUpdateToLatest(void* hWorkspace)
{
    API_LOCK;
    Workspace* pWs = needWs(hWorkspace);
    Repos* pRepos = nullptr;
    Stream* pStream = pWs ? wsStream(*pWs, &pRepos) : nullptr;
    if (pStream == nullptr)
        return pcmFailure;
    bringTo(*pRepos, *pWs, *pStream, lastChange(*pRepos, pStream->nId));
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_WSSynchronise(void* hWorkspace, const char* pszChangeID)
{
    API_LOCK;
    Workspace* pWs = needWs(hWorkspace);
    Repos* pRepos = nullptr;
    Stream* pStream = pWs ? wsStream(*pWs, &pRepos) : nullptr;
    if (pStream == nullptr)
        return pcmFailure;
    std::string strId = pszChangeID ? pszChangeID : "";
    for (const Change& oChange : pRepos->changes)
    {
        if (oChange.strId == strId && oChange.nStreamId == pStream->nId)
        {
            bringTo(*pRepos, *pWs, *pStream, oChange.nId);
            return pcmSuccess;
        }
    }
    return fail("No change " + strId + " in stream " + pStream->strName);
}

// True unless a controlled file that is not checked out differs from its base revision or is missing.
EXPORT TPCMReturnCode PCM_CheckConsistency(void* hWorkspace)
{
    API_LOCK;
    Workspace* pWs = needWs(hWorkspace);
    Repos* pRepos = nullptr;
    Stream* pStream = pWs ? wsStream(*pWs, &pRepos) : nullptr;
    if (pStream == nullptr)
        return pcmFailure;
    for (auto& oEntry : pWs->files)
    {
        const WSFileRec& oRec = oEntry.second;
        if (oRec.bCheckedOut || oRec.bAdding || oRec.bDeleting)
            continue;
        const Revision* pBase = baseRev(streamFile(*pRepos, *pStream, *pWs, pWs->pending, oEntry.first), oRec.nBaseRev);
        std::string strDisk;
        if (pBase == nullptr || !readFile(diskPath(*pWs, oEntry.first), strDisk) || strDisk != pBase->strContent)
            return pcmFailure;
    }
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_WSDelete(void* hWorkspace, BOOL bDeleteFiles, BOOL bDeleteParentFolders)
{
    API_LOCK;
    Workspace* pWs = needWs(hWorkspace);
    if (pWs == nullptr)
        return pcmFailure;
    if (bDeleteFiles)
    {
        for (auto& oEntry : pWs->files)
            remove(diskPath(*pWs, oEntry.first).c_str());
        removeFolders(*pWs, pWs->folders);
        if (bDeleteParentFolders)
            rmdir(pWs->strRoot.c_str());
    }
    pWs->bDeleted = true;
    return pcmSuccess;
}

// A deleted workspace's handle stays known: it manages nothing, without an error.
EXPORT TPCMReturnCode PCM_DoesWSManagePath(void* hWorkspace, const char* pszPath)
{
    API_LOCK;
    Workspace* pWs = as<Workspace>(hWorkspace);
    if (pWs == nullptr)
        return fail("Invalid workspace handle");
    std::string strRel;
    if (pWs->bDeleted)
        return pcmFailure;
    return relPath(*pWs, pszPath ? pszPath : "", strRel) ? pcmSuccess : pcmNotControlled;
}

// ---- Transactions ----

EXPORT void* PCM_CreateWSTransaction(void* hWorkspace)
{
    API_LOCK;
    Workspace* pWs = needWs(hWorkspace);
    if (pWs == nullptr)
        return nullptr;
    WSTxn* pTxn = new WSTxn();
    pTxn->pWs = pWs;
    pTxn->files = pWs->files;
    pTxn->folders = pWs->folders;
    pTxn->pending = pWs->pending;
    return static_cast<Handle*>(pTxn);
}

EXPORT TPCMReturnCode PCM_DestroyWSTransaction(void* hTxn)
{
    API_LOCK;
    return release<WSTxn>(hTxn, "Invalid transaction handle");
}

EXPORT TPCMReturnCode PCM_CommitWSTransaction(void* hTxn)
{
    API_LOCK;
    WSTxn* pTxn = as<WSTxn>(hTxn);
    if (pTxn == nullptr)
        return fail("Invalid transaction handle");
    Workspace* pWs = needWs(pTxn->pWs);
    if (pWs == nullptr)
        return pcmFailure;
    pWs->files = pTxn->files;
    pWs->folders = pTxn->folders;
    pWs->pending = pTxn->pending;
    for (auto& fnAction : pTxn->actions)
        fnAction();
    pTxn->actions.clear();
    pTxn->files = pWs->files;
    pTxn->pending = pWs->pending;
    return pcmSuccess;
}

// The transaction and the path relative to its workspace's root; when it gives null, tRet is
// the code to return.
static WSTxn* txnPath(void* hTxn, const char* pszPath, std::string& strRel, TPCMReturnCode& tRet)
{
    WSTxn* pTxn = as<WSTxn>(hTxn);
    tRet = pcmNotControlled;
    if (pTxn == nullptr || needWs(pTxn->pWs) == nullptr)
        tRet = pTxn ? pcmFailure : fail("Invalid transaction handle");
    else if (relPath(*pTxn->pWs, pszPath ? pszPath : "", strRel) && !strRel.empty())
        return pTxn;
    return nullptr;
}

static ItemRec newItem(const Workspace& oWs, int nType, const std::string& strPath, unsigned nBaseRev)
{
    ItemRec oItem;
    oItem.nType = nType;
    oItem.strPath = strPath;
    oItem.nServerBase = nBaseRev;
    oItem.nLocalBase = nBaseRev;
    oItem.tTime = time(nullptr);
    oItem.bFile = nType != pcmAddFolder && nType != pcmDeleteFolder;
    oItem.strMIME = oItem.bFile ? fileTypeFor(oWs.nReposId, strPath) : std::string();
    return oItem;
}

static void dropItem(std::vector<ItemRec>& arrPending, const ItemRec* pItem)
{
    if (pItem != nullptr)
        arrPending.erase(arrPending.begin() + (pItem - arrPending.data()));
}

// The base revision content of a file of the transaction; empty when it has none.
static std::string baseContent(WSTxn& oTxn, const std::string& strPath)
{
    Repos* pRepos = nullptr;
    Stream* pStream = wsStream(*oTxn.pWs, &pRepos);
    const Revision* pBase = pStream ? baseRev(streamFile(*pRepos, *pStream, *oTxn.pWs, oTxn.pending, strPath),
        oTxn.files[strPath].nBaseRev) : nullptr;
    return pBase ? pBase->strContent : std::string();
}

EXPORT TPCMReturnCode PCM_CheckoutFile(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    auto itFile = pTxn->files.find(strRel);
    if (itFile == pTxn->files.end() || itFile->second.bDeleting)
        return pcmNotControlled;
    if (itFile->second.bCheckedOut || itFile->second.bAdding)
        return pcmAlreadyCheckedOut;
    itFile->second.bCheckedOut = true;
    if (itemFor(pTxn->pending, strRel) == nullptr)
        pTxn->pending.push_back(newItem(*pTxn->pWs, pcmEdit, strRel, itFile->second.nBaseRev));
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_UndoCheckoutFile(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    auto itFile = pTxn->files.find(strRel);
    if (itFile == pTxn->files.end() || itFile->second.bDeleting || itFile->second.bAdding)
        return pcmNotControlled;
    if (!itFile->second.bCheckedOut)
        return pcmFailure;
    itFile->second.bCheckedOut = false;
    ItemRec* pItem = itemFor(pTxn->pending, strRel);
    if (pItem != nullptr && pItem->strRenamePath.empty())
        dropItem(pTxn->pending, pItem);
    std::string strPath = diskPath(*pTxn->pWs, strRel), strContent = baseContent(*pTxn, strRel);
    pTxn->actions.push_back([strPath, strContent] { writeFile(strPath, strContent); });
    return pcmSuccess;
}

// Submits the checked-out file alone when the transaction is committed.
EXPORT TPCMReturnCode PCM_CheckinFile(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    auto itFile = pTxn->files.find(strRel);
    if (itFile == pTxn->files.end() || itFile->second.bDeleting || itFile->second.bAdding)
        return pcmNotControlled;
    if (!itFile->second.bCheckedOut)
        return pcmFailure;
    Workspace* pWs = pTxn->pWs;
    pTxn->actions.push_back([pWs, strRel]
    {
        submitPending(*pWs, [&](const ItemRec& oItem) { return oItem.bFile && (oItem.strRenamePath.empty() ? oItem.strPath : oItem.strRenamePath) == strRel; },
            "Checked in " + strRel, s_users[pWs->strRoot], time(nullptr));
    });
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_AddFile(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    if (pTxn->files.count(strRel))
        return pcmFailure;
    std::string strContent;
    if (!readFile(diskPath(*pTxn->pWs, strRel), strContent))
        return pcmInvalidPath;
    pTxn->files[strRel].bAdding = true;
    pTxn->pending.push_back(newItem(*pTxn->pWs, pcmAdd, strRel, 0));
    return pcmSuccess;
}

static void deleteFile(WSTxn& oTxn, const std::string& strRel)
{
    WSFileRec oRec = oTxn.files[strRel];
    ItemRec* pItem = itemFor(oTxn.pending, strRel);
    std::string strOrigin = pItem ? pItem->strPath : strRel;
    dropItem(oTxn.pending, pItem);
    oTxn.files.erase(strRel);
    if (!oRec.bAdding)
    {
        // The stream deletes the file where it came from.
        oRec.bCheckedOut = false;
        oRec.bDeleting = true;
        oTxn.files[strOrigin] = oRec;
        oTxn.pending.push_back(newItem(*oTxn.pWs, pcmDelete, strOrigin, oRec.nBaseRev));
    }
    std::string strPath = diskPath(*oTxn.pWs, strRel);
    oTxn.actions.push_back([strPath] { remove(strPath.c_str()); });
}

EXPORT TPCMReturnCode PCM_DeleteFile(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    auto itFile = pTxn->files.find(strRel);
    if (itFile == pTxn->files.end() || itFile->second.bDeleting)
        return pcmNotControlled;
    deleteFile(*pTxn, strRel);
    return pcmSuccess;
}

// Drops the file's pending change and puts its base revision back on disk where it came from;
// a file being added is left on disk, no longer controlled.
EXPORT TPCMReturnCode PCM_RevertFile(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    auto itFile = pTxn->files.find(strRel);
    if (itFile == pTxn->files.end())
        return pcmNotControlled;
    WSFileRec oRec = itFile->second;
    ItemRec* pItem = itemFor(pTxn->pending, strRel);
    std::string strOrigin = pItem ? pItem->strPath : strRel;
    std::string strContent = baseContent(*pTxn, strRel);
    dropItem(pTxn->pending, pItem);
    pTxn->files.erase(strRel);
    if (oRec.bAdding)
        return pcmSuccess;
    pTxn->files[strOrigin].nBaseRev = oRec.nBaseRev;
    std::string strFrom = diskPath(*pTxn->pWs, strRel), strTo = diskPath(*pTxn->pWs, strOrigin);
    pTxn->actions.push_back([strFrom, strTo, strContent]
    {
        if (strFrom != strTo)
            remove(strFrom.c_str());
        writeFile(strTo, strContent);
    });
    return pcmSuccess;
}

// Moves a file's record and pending change; false when the file cannot move there.
static TPCMReturnCode moveFile(WSTxn& oTxn, const std::string& strFrom, const std::string& strTo)
{
    auto itFile = oTxn.files.find(strFrom);
    if (itFile == oTxn.files.end() || itFile->second.bDeleting)
        return pcmNotControlled;
    if (oTxn.files.count(strTo))
        return pcmFailure;
    WSFileRec oRec = itFile->second;
    oTxn.files.erase(itFile);
    oTxn.files[strTo] = oRec;
    ItemRec* pItem = itemFor(oTxn.pending, strFrom);
    if (pItem == nullptr)
    {
        oTxn.pending.push_back(newItem(*oTxn.pWs, pcmEdit, strFrom, oRec.nBaseRev));
        pItem = &oTxn.pending.back();
    }
    if (pItem->nType == pcmAdd)
        pItem->strPath = strTo;
    else
        pItem->strRenamePath = pItem->strPath == strTo ? std::string() : strTo;
    pItem->strMIME = fileTypeFor(oTxn.pWs->nReposId, strTo);
    if (pItem->nType == pcmEdit && pItem->strRenamePath.empty() && !oRec.bCheckedOut)
        dropItem(oTxn.pending, pItem);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_MoveFile(void* hTxn, const char* pszFromPath, const char* pszToPath, BOOL bMoveActualFile)
{
    API_LOCK;
    std::string strFrom, strTo;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszFromPath, strFrom, tRet);
    if (pTxn == nullptr || txnPath(hTxn, pszToPath, strTo, tRet) == nullptr)
        return tRet;
    tRet = moveFile(*pTxn, strFrom, strTo);
    if (tRet == pcmSuccess && bMoveActualFile)
    {
        std::string strFromDisk = diskPath(*pTxn->pWs, strFrom), strToDisk = diskPath(*pTxn->pWs, strTo);
        pTxn->actions.push_back([strFromDisk, strToDisk] { moveOnDisk(strFromDisk, strToDisk); });
    }
    return tRet;
}

static void addFolder(WSTxn& oTxn, const std::string& strRel)
{
    oTxn.folders.insert(strRel);
    oTxn.pending.push_back(newItem(*oTxn.pWs, pcmAddFolder, strRel, 0));
}

// Forgets the folder and those under it; a folder the transaction's pending changes add is only dropped.
static void dropFolders(WSTxn& oTxn, const std::string& strRel)
{
    for (auto it = oTxn.folders.begin(); it != oTxn.folders.end();)
    {
        if (*it != strRel && !under(*it, strRel))
        {
            ++it;
            continue;
        }
        bool bAdded = false;
        for (size_t n = 0; n < oTxn.pending.size() && !bAdded; n++)
        {
            if (oTxn.pending[n].nType == pcmAddFolder && oTxn.pending[n].strPath == *it)
            {
                oTxn.pending.erase(oTxn.pending.begin() + n);
                bAdded = true;
            }
        }
        if (!bAdded)
            oTxn.pending.push_back(newItem(*oTxn.pWs, pcmDeleteFolder, *it, 0));
        it = oTxn.folders.erase(it);
    }
}

EXPORT TPCMReturnCode PCM_AddFolder(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    if (pTxn->folders.count(strRel) || pTxn->files.count(strRel))
        return pcmFailure;
    addFolder(*pTxn, strRel);
    std::string strPath = diskPath(*pTxn->pWs, strRel);
    pTxn->actions.push_back([strPath] { makeFolders(strPath); });
    return pcmSuccess;
}

// Deletes the folder's controlled files and the folders under it; the folders go from disk when empty.
EXPORT TPCMReturnCode PCM_DeleteFolder(void* hTxn, const char* pszPath)
{
    API_LOCK;
    std::string strRel;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszPath, strRel, tRet);
    if (pTxn == nullptr)
        return tRet;
    if (!pTxn->folders.count(strRel))
        return pcmNotControlled;
    std::vector<std::string> arrFiles;
    for (auto& oEntry : pTxn->files)
        if (under(oEntry.first, strRel) && !oEntry.second.bDeleting)
            arrFiles.push_back(oEntry.first);
    for (const std::string& strFile : arrFiles)
        deleteFile(*pTxn, strFile);
    std::set<std::string> setGone;
    for (const std::string& strFolder : pTxn->folders)
        if (strFolder == strRel || under(strFolder, strRel))
            setGone.insert(strFolder);
    dropFolders(*pTxn, strRel);
    Workspace* pWs = pTxn->pWs;
    pTxn->actions.push_back([pWs, setGone] { removeFolders(*pWs, setGone); });
    return pcmSuccess;
}

// Moves the folder on disk with everything in it; its controlled files and folders move with it.
EXPORT TPCMReturnCode PCM_MoveFolder(void* hTxn, const char* pszFromPath, const char* pszToPath)
{
    API_LOCK;
    std::string strFrom, strTo;
    TPCMReturnCode tRet;
    WSTxn* pTxn = txnPath(hTxn, pszFromPath, strFrom, tRet);
    if (pTxn == nullptr || txnPath(hTxn, pszToPath, strTo, tRet) == nullptr)
        return tRet;
    if (!pTxn->folders.count(strFrom))
        return pcmNotControlled;
    if (pTxn->folders.count(strTo) || pTxn->files.count(strTo) || under(strTo, strFrom))
        return pcmFailure;
    std::vector<std::string> arrFolders, arrFiles;
    for (const std::string& strFolder : pTxn->folders)
        if (strFolder == strFrom || under(strFolder, strFrom))
            arrFolders.push_back(strFolder);
    for (auto& oEntry : pTxn->files)
        if (under(oEntry.first, strFrom) && !oEntry.second.bDeleting)
            arrFiles.push_back(oEntry.first);
    for (const std::string& strFolder : arrFolders)
        addFolder(*pTxn, strTo + strFolder.substr(strFrom.size()));
    for (const std::string& strFile : arrFiles)
        moveFile(*pTxn, strFile, strTo + strFile.substr(strFrom.size()));
    dropFolders(*pTxn, strFrom);
    std::string strFromDisk = diskPath(*pTxn->pWs, strFrom), strToDisk = diskPath(*pTxn->pWs, strTo);
    pTxn->actions.push_back([strFromDisk, strToDisk] { moveOnDisk(strFromDisk, strToDisk); });
    return pcmSuccess;
}

// ---- Local and integrated changesets, submission ----

EXPORT void* PCM_CreateWSChangesetsQueryHandle(void* hConnection, void* hWorkspace, int tType)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    Workspace* pWs = pConn ? needWs(hWorkspace) : nullptr;
    Repos* pRepos = nullptr;
    if (pWs == nullptr || wsStream(*pWs, &pRepos) == nullptr)
        return nullptr;
    s_users[pWs->strRoot] = pConn->strUser;
    Query<ChangesetRow>* pQuery = new Query<ChangesetRow>();
    pQuery->nReposId = pWs->nReposId;
    if (tType == pcmWSLocalChanges)
    {
        // The workspace's one default local changeset, holding its pending items.
        ChangesetRow oRow;
        oRow.strId = localId(*pWs);
        oRow.nId = pWs->nLocalId;
        oRow.nClientId = pWs->nId;
        oRow.nStreamId = oRow.nMappingId = pWs->nStreamId;
        oRow.tTime = pWs->pending.empty() ? time(nullptr) : pWs->pending.back().tTime;
        oRow.strClient = clientName();
        oRow.nItemCount = static_cast<unsigned>(pWs->pending.size());
        oRow.bPending = oRow.bOurs = oRow.bDefault = true;
        pQuery->rows.push_back(oRow);
    }
    else
    {
        for (unsigned nChangeId : pWs->integs)
            for (const Change& oChange : pRepos->changes)
                if (oChange.nId == nChangeId)
                    pQuery->rows.push_back(changesetRow(oChange));
    }
    return static_cast<Handle*>(pQuery);
}

// nID is the local changeset's id, or the stream change's id (its RefNo) for an integrated one.
EXPORT void* PCM_CreateWSChangeQueryHandle(void* hConnection, void* hWorkspace, int tType, unsigned nID)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    Workspace* pWs = pConn ? needWs(hWorkspace) : nullptr;
    Repos* pRepos = nullptr;
    if (pWs == nullptr || wsStream(*pWs, &pRepos) == nullptr)
        return nullptr;
    s_users[pWs->strRoot] = pConn->strUser;
    std::vector<ChangeItemRow> arrRows;
    bool bFound = false;
    if (tType == pcmWSLocalChanges)
    {
        std::string strLocalId = localId(*pWs);
        bFound = nID == pWs->nLocalId;
        arrRows = changeItemRows(nID, strLocalId, pWs->pending);
    }
    else if (std::find(pWs->integs.begin(), pWs->integs.end(), nID) != pWs->integs.end())
    {
        for (const Change& oChange : pRepos->changes)
        {
            if (oChange.nId == nID)
            {
                bFound = true;
                arrRows = changeItemRows(nID, oChange.strId, oChange.items);
            }
        }
    }
    if (!bFound)
    {
        fail("No changeset " + std::to_string(nID) + " in the workspace");
        return nullptr;
    }
    Query<ChangeItemRow>* pQuery = new Query<ChangeItemRow>();
    pQuery->nReposId = pWs->nReposId;
    pQuery->nParentId = nID;
    pQuery->rows = arrRows;
    return static_cast<Handle*>(pQuery);
}

static TPCMReturnCode submit(void* hWorkspace, const char* pszChangeID, const char* pszDescription, const std::string* pUser, time_t tTime)
{
    Workspace* pWs = needWs(hWorkspace);
    if (pWs == nullptr)
        return pcmFailure;
    std::string strId = pszChangeID ? pszChangeID : "";
    if (strId != localId(*pWs))
        return fail("No local changeset " + strId + " in the workspace");
    return submitPending(*pWs, [](const ItemRec&) { return true; }, pszDescription ? pszDescription : "",
        pUser ? *pUser : s_users[pWs->strRoot], tTime);
}

EXPORT TPCMReturnCode PCM_SubmitChanges(void* hWorkspace, const char* pszChangeID, const char* pszDescription)
{
    API_LOCK;
    return submit(hWorkspace, pszChangeID, pszDescription, nullptr, time(nullptr));
}

EXPORT TPCMReturnCode PCM_SubmitImportChanges(void* hWorkspace, const char* pszChangeID, const char* pszDescription,
    const char* pszUser, TDateTime tDateTime)
{
    API_LOCK;
    std::string strUser = pszUser ? pszUser : "";
    return submit(hWorkspace, pszChangeID, pszDescription, &strUser, fromDate(tDateTime));
}
