// Stand-in for the native MeltaTra client SDK and server (not the product): project items
// (stream types) and the stream clobber that completes a feature.
#include "standin.h"

// TStreamDataGetOption bits
enum
{
    getTasks = 1 << 0, getFeatures = 1 << 1, getFolders = 1 << 2, getReleases = 1 << 3, getVersions = 1 << 4,
    getProjects = 1 << 5, getCreated = 1 << 6, getOpen = 1 << 7, getAssigned = 1 << 8, getWorking = 1 << 9,
    getFixed = 1 << 10, getClosed = 1 << 11, getRejected = 1 << 12, getOwnerMe = 1 << 13,
    getOwnerMyGroup = 1 << 14, getVersionFolders = 1 << 15,
    getTypes = getTasks | getFeatures | getFolders | getReleases | getVersions | getProjects | getVersionFolders,
    getActive = getCreated | getOpen | getAssigned | getWorking,
    getStates = getActive | getFixed | getClosed | getRejected,
    getOwners = getOwnerMe | getOwnerMyGroup
};

static unsigned typeBits(const StreamTypeRec& oItem)
{
    switch (oItem.tType)
    {
        case pcmStreamTypeProject: return getProjects;
        case pcmStreamTypeVersion: return getVersions;
        case pcmStreamTypeTask: return getTasks;
        case pcmStreamTypeRelease: return getReleases;
        case pcmStreamTypeVersionFolder: return getVersionFolders;
        case pcmStreamTypeFeature:
            // A feature with no stream of its own is a task folder.
            return (oItem.nStreamId == 0 && !oItem.bCreateNewStream) ? (getFeatures | getFolders) : getFeatures;
    }
    return 0;
}

static unsigned stateBits(const StreamTypeRec& oItem)
{
    switch (oItem.tState)
    {
        case stateOpen: return getActive;
        case stateCompleted: return getFixed;
        case stateClosed: return getClosed;
        case stateRejected: return getRejected;
    }
    return 0;
}

// An option word selects by type, state and owner; a group of bits left empty selects all.
static bool matches(const StreamTypeRec& oItem, unsigned nOptions, const Conn& oConn)
{
    if ((nOptions & getTypes) && !(nOptions & typeBits(oItem)))
        return false;
    if ((nOptions & getStates) && !(nOptions & stateBits(oItem)))
        return false;
    if (nOptions & getOwners)
    {
        bool bMine = (nOptions & getOwnerMe) && oItem.nOwnerId == oConn.nUserId && oConn.nUserId != 0;
        User* pUser = findUser(oConn.nUserId);
        if ((nOptions & getOwnerMyGroup) && pUser)
        {
            for (unsigned nGroup : pUser->groups)
                bMine = bMine || oItem.nOwnerId == nGroup;
        }
        if (!bMine)
            return false;
    }
    return true;
}

// The children of nParentId that the options select, and the descendants of those children that
// the recursive options select to walk through.
static void collect(const Repos& oRepos, unsigned nParentId, unsigned nOptions, unsigned nRecursive, const Conn& oConn,
    std::vector<StreamTypeRec>& arrRows)
{
    for (const StreamTypeRec& oItem : oRepos.items)
    {
        if (oItem.nParentId != nParentId)
            continue;
        if (matches(oItem, nOptions, oConn))
            arrRows.push_back(oItem);
        if (nRecursive != 0 && matches(oItem, nRecursive, oConn))
            collect(oRepos, oItem.nId, nOptions, nRecursive, oConn, arrRows);
    }
}

static StreamTypeRec* findItem(Repos& oRepos, unsigned nId)
{
    for (StreamTypeRec& oItem : oRepos.items)
        if (oItem.nId == nId)
            return &oItem;
    return nullptr;
}

static void fill(const StreamTypeRec& oItem, TStreamType* pt)
{
    pt->nId = oItem.nId;
    pt->nParentId = oItem.nParentId;
    pt->nProjectId = oItem.nProjectId;
    pt->nVersionId = oItem.nVersionId;
    pt->tType = oItem.tType;
    pt->tState = oItem.tState;
    pt->pszName = dup(oItem.strName);
    pt->pszDescription = dup(oItem.strDesc);
    pt->bInheritOwnerFromParent = oItem.bInheritOwner;
    pt->nOwnerId = oItem.nOwnerId;
    pt->nStreamId = oItem.nStreamId;
    pt->bCreateNewStream = oItem.bCreateNewStream;
    pt->nStreamParentId = oItem.nStreamParentId;
    pt->nUnits = oItem.nUnits;
    pt->nPriority = oItem.nPriority;
    pt->bIsActive = oItem.bIsActive;
    pt->strUrl = dup(oItem.strUrl);
}

typedef Query<StreamTypeRec> ItemQuery;

static Repos* reposFor(void* hConnection, unsigned nReposId, Conn** ppConn)
{
    *ppConn = as<Conn>(hConnection);
    return needRepos(hConnection, nReposId);
}

EXPORT void* PCM_CreateChildStreamTypesHandle(void* hConnection, unsigned nReposId, unsigned nParentId,
    unsigned nOptions, unsigned nRecursiveOptions)
{
    API_LOCK;
    Conn* pConn;
    Repos* pRepos = reposFor(hConnection, nReposId, &pConn);
    if (pRepos == nullptr)
        return nullptr;
    ItemQuery* pQuery = new ItemQuery();
    pQuery->nReposId = nReposId;
    pQuery->nParentId = nParentId;
    collect(*pRepos, nParentId, nOptions, nRecursiveOptions, *pConn, pQuery->rows);
    return static_cast<Handle*>(pQuery);
}

EXPORT void* PCM_CreateChangesetStreamTypesHandle(void* hConnection, unsigned nReposId, unsigned nChangeRef)
{
    API_LOCK;
    Conn* pConn;
    Repos* pRepos = reposFor(hConnection, nReposId, &pConn);
    if (pRepos == nullptr)
        return nullptr;
    ItemQuery* pQuery = new ItemQuery();
    pQuery->nReposId = nReposId;
    for (const Change& oChange : pRepos->changes)
    {
        if (oChange.nId != nChangeRef)
            continue;
        for (const StreamTypeRec& oItem : pRepos->items)
            if (oItem.nStreamId == oChange.nStreamId)
                pQuery->rows.push_back(oItem);
    }
    return static_cast<Handle*>(pQuery);
}

EXPORT void PCM_DestroyStreamTypesHandle(void* hQuery)
{
    API_LOCK;
    delete as<ItemQuery>(hQuery);
}

EXPORT void* PCM_CopyStreamTypesHandle(void* hQuery)
{
    API_LOCK;
    ItemQuery* pQuery = as<ItemQuery>(hQuery);
    if (pQuery == nullptr)
    {
        fail("Invalid project item query handle");
        return nullptr;
    }
    ItemQuery* pCopy = new ItemQuery();
    pCopy->rows = pQuery->rows;
    pCopy->nReposId = pQuery->nReposId;
    pCopy->nParentId = pQuery->nParentId;
    return static_cast<Handle*>(pCopy);
}

EXPORT TPCMReturnCode PCM_GetStreamTypeByID(void* hConnection, unsigned nReposId, unsigned nStreamTypeId, TStreamType* ptItem)
{
    API_LOCK;
    Conn* pConn;
    Repos* pRepos = reposFor(hConnection, nReposId, &pConn);
    if (pRepos == nullptr)
        return pcmFailure;
    StreamTypeRec* pItem = findItem(*pRepos, nStreamTypeId);
    if (pItem == nullptr)
        return pcmFailure;
    fill(*pItem, ptItem);
    return pcmSuccess;
}

static TPCMReturnCode rowAt(void* hConnection, void* hQuery, bool bFirst, TStreamType* ptItem)
{
    ItemQuery* pQuery = as<ItemQuery>(hQuery);
    if (needConn(hConnection) == nullptr)
        return pcmFailure;
    if (pQuery == nullptr)
        return fail("Invalid project item query handle");
    if (bFirst)
        pQuery->nPos = 0;
    if (pQuery->nPos >= pQuery->rows.size())
        return pcmNoMore;
    fill(pQuery->rows[pQuery->nPos++], ptItem);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstStreamType(void* hConnection, void* hQuery, TStreamType* ptItem)
{
    API_LOCK;
    return rowAt(hConnection, hQuery, true, ptItem);
}

EXPORT TPCMReturnCode PCM_GetNextStreamType(void* hConnection, void* hQuery, TStreamType* ptItem)
{
    API_LOCK;
    return rowAt(hConnection, hQuery, false, ptItem);
}

// Adds the item under the query's repository; the new ids are written back into the record.
EXPORT TPCMReturnCode PCM_CreateStreamType(void* hConnection, void* hQuery, TStreamType* ptItem)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    ItemQuery* pQuery = as<ItemQuery>(hQuery);
    if (pConn == nullptr)
        return pcmFailure;
    if (pQuery == nullptr)
        return fail("Invalid project item query handle");
    Repos* pRepos = findRepos(pQuery->nReposId);
    if (pRepos == nullptr)
        return fail("Unknown repository " + std::to_string(pQuery->nReposId));
    StreamTypeRec* pParent = findItem(*pRepos, ptItem->nParentId);
    if ((ptItem->nParentId != 0 && pParent == nullptr) || ptItem->pszName == nullptr || *ptItem->pszName == '\0')
        return pcmFailure;

    StreamTypeRec oItem;
    oItem.nId = nextId();
    oItem.nParentId = ptItem->nParentId;
    oItem.tType = ptItem->tType;
    oItem.tState = ptItem->tState;
    oItem.strName = ptItem->pszName;
    oItem.strDesc = ptItem->pszDescription ? ptItem->pszDescription : "";
    oItem.bInheritOwner = ptItem->bInheritOwnerFromParent;
    oItem.nOwnerId = (oItem.bInheritOwner && pParent) ? pParent->nOwnerId : ptItem->nOwnerId;
    oItem.bCreateNewStream = ptItem->bCreateNewStream;
    oItem.nStreamParentId = ptItem->nStreamParentId;
    oItem.nUnits = ptItem->nUnits;
    oItem.nPriority = ptItem->nPriority;
    oItem.bIsActive = ptItem->bIsActive;
    oItem.strUrl = ptItem->strUrl ? ptItem->strUrl : "";
    placeItem(*pRepos, oItem);
    if (oItem.bCreateNewStream)
    {
        // A new stream under the parent item's stream, holding the files of the item that
        // nStreamParentId names, or else those of the parent item's stream.
        StreamTypeRec* pCloneFrom = oItem.nStreamParentId ? findItem(*pRepos, oItem.nStreamParentId) : pParent;
        oItem.nStreamId = createStream(*pRepos, pParent ? pParent->nStreamId : 0, oItem.strName, oItem.strDesc,
            pCloneFrom ? pCloneFrom->nStreamId : 0, pConn->strUser).nId;
    }
    pRepos->items.push_back(oItem);

    ptItem->nId = oItem.nId;
    ptItem->nProjectId = oItem.nProjectId;
    ptItem->nVersionId = oItem.nVersionId;
    ptItem->nOwnerId = oItem.nOwnerId;
    ptItem->nStreamId = oItem.nStreamId;
    return pcmSuccess;
}

// Makes the destination stream hold the source stream's head files, as one submitted change, and
// completes the task given.
EXPORT TPCMReturnCode PCM_StreamClobber(void* hConnection, unsigned nReposId, const char* pszDescription,
    unsigned nSrcStreamId, const char*, const char*, unsigned nDstStreamId, const char*, BOOL, unsigned nTaskId)
{
    API_LOCK;
    Conn* pConn;
    Repos* pRepos = reposFor(hConnection, nReposId, &pConn);
    if (pRepos == nullptr)
        return pcmFailure;
    Stream* pSrc = findStream(*pRepos, nSrcStreamId);
    Stream* pDst = findStream(*pRepos, nDstStreamId);
    if (pSrc == nullptr || pDst == nullptr || pSrc == pDst)
        return pcmFailure;

    std::vector<Pending> arrItems;
    for (const std::string& strFolder : pSrc->folders)
        if (!pDst->folders.count(strFolder))
            arrItems.push_back(Pending { pcmAddFolder, strFolder, std::string(), std::string() });
    for (auto& oEntry : pSrc->files)
    {
        const Revision* pFrom = headRev(oEntry.second);
        auto itTo = pDst->files.find(oEntry.first);
        const Revision* pTo = itTo == pDst->files.end() ? nullptr : headRev(itTo->second);
        if (pFrom && (!pTo || pTo->strContent != pFrom->strContent))
            arrItems.push_back(Pending { pTo ? pcmEdit : pcmAdd, oEntry.first, std::string(), pFrom->strContent });
    }
    for (auto& oEntry : pDst->files)
    {
        auto itFrom = pSrc->files.find(oEntry.first);
        if (headRev(oEntry.second) && (itFrom == pSrc->files.end() || !headRev(itFrom->second)))
            arrItems.push_back(Pending { pcmDelete, oEntry.first, std::string(), std::string() });
    }
    if (!arrItems.empty())
        submitToStream(*pRepos, *pDst, arrItems, pszDescription ? pszDescription : "", pConn->strUser, clientName(), time(nullptr));

    StreamTypeRec* pTask = findItem(*pRepos, nTaskId);
    if (pTask)
    {
        pTask->tState = stateCompleted;
        pTask->bIsActive = false;
    }
    return pcmSuccess;
}
