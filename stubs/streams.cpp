// Stand-in for the native MeltaTra client SDK and server (not the product): streams, stream files and their revisions, changeset and change item queries.
#include "standin.h"

// A revision row of a stream file query, with the id string of the change that made it.
struct RevRow { Revision oRev; unsigned nFileId; std::string strChangeId; };

static Stream* needStream(Repos& oRepos, unsigned nStreamId)
{
    Stream* pStream = findStream(oRepos, nStreamId);
    if (pStream == nullptr)
        fail("No stream with id " + std::to_string(nStreamId) + " in repository " + oRepos.strName);
    return pStream;
}

ChangesetRow changesetRow(const Change& oChange)
{
    ChangesetRow oRow;
    oRow.nId = oChange.nId;
    oRow.strId = oChange.strId;
    oRow.nRefNo = oChange.nId;
    oRow.nStreamId = oChange.nStreamId;
    oRow.nMappingId = oChange.nMappingId;
    oRow.tTime = oChange.tTime;
    oRow.strDesc = oChange.strDesc;
    oRow.strClient = oChange.strClient;
    oRow.nItemCount = static_cast<unsigned>(oChange.items.size());
    return oRow;
}

std::vector<ChangeItemRow> changeItemRows(unsigned nChangeId, const std::string& strChangeId, const std::vector<ItemRec>& arrItems)
{
    std::vector<ChangeItemRow> arrRows;
    for (const ItemRec& oItem : arrItems)
    {
        arrRows.push_back(ChangeItemRow { nChangeId, strChangeId, oItem });
        arrRows.back().oItem.nItem = static_cast<unsigned>(arrRows.size());
    }
    return arrRows;
}

void fill(const ChangesetRow& o, TChangeset* pt)
{
    pt->nId = o.nId;
    pt->strId = dup(o.strId);
    pt->nClientId = o.nClientId;
    pt->nRefNo = o.nRefNo;
    pt->nServerRefNo = o.bPending ? 0 : o.nId;
    pt->nStreamId = o.nStreamId;
    pt->nMappingId = o.nMappingId;
    pt->oTimestamp = toDate(o.tTime);
    pt->strDescription = dup(o.strDesc);
    pt->strBriefDescription = dup(o.strDesc.substr(0, o.strDesc.find('\n')));
    pt->strClientName = dup(o.strClient);
    pt->nItemCount = o.nItemCount;
    pt->bDirtyChangeIntegs = 0;
    pt->bPending = o.bPending;
    pt->bHasConflicts = 0;
    pt->bIsOurChange = o.bOurs;
    pt->bIsMergeChange = 0;
    pt->bIsDefault = o.bDefault;
}

static void fill(const ChangeItemRow& o, TChangeItem* pt)
{
    const ItemRec& i = o.oItem;
    pt->nChangeID = o.nChangeId;
    pt->strChangeID = dup(o.strChangeId);
    pt->nItem = i.nItem;
    pt->nType = i.nType;
    pt->tFolderID = 0;
    pt->tFileID = i.nFileId;
    pt->strPath = dup(i.strPath);
    pt->strRenamePath = dup(i.strRenamePath);
    pt->nServerBaseRevision = i.nServerBase;
    pt->nServerNewRevision = i.nServerNew;
    pt->nLocalBaseRevision = i.nLocalBase;
    pt->nLocalNewRevision = i.nLocalNew;
    pt->oTimestamp = toDate(i.tTime);
    pt->strMIMEType = dup(i.strMIME);
    pt->bReinstate = 0;
    pt->bMerge = 0;
    pt->dwLockFlags = 0;
    pt->bFileType = i.bFile;
}

static void fill(const RevRow& o, TPCMStreamFileRev* pt)
{
    pt->pszChangeID = dup(o.strChangeId);
    pt->nFileID = o.nFileId;
    pt->nRevision = o.oRev.nRev;
    pt->tModTime = toDate(o.oRev.tTime);
    pt->pszFileType = dup(o.oRev.strFileType);
    pt->pszClient = dup(o.oRev.strClient);
    pt->tChangeItemType = static_cast<unsigned short>(o.oRev.nItemType);
}

// GetFirst (bFirst) or GetNext on a query handle.
template <class T, class R> static TPCMReturnCode walk(void* hConnection, void* hQuery, bool bFirst, R* pt)
{
    if (!needConn(hConnection))
        return pcmFailure;
    Query<T>* pQuery = as<Query<T>>(hQuery);
    if (pQuery == nullptr)
        return fail("Invalid query handle");
    if (bFirst)
        pQuery->nPos = 0;
    if (pQuery->nPos >= pQuery->rows.size())
        return pcmNoMore;
    fill(pQuery->rows[pQuery->nPos++], pt);
    return pcmSuccess;
}

template <class T> static TPCMReturnCode count(void* hConnection, void* hQuery, unsigned* pnCount)
{
    if (!needConn(hConnection))
        return pcmFailure;
    Query<T>* pQuery = as<Query<T>>(hQuery);
    if (pQuery == nullptr)
        return fail("Invalid query handle");
    *pnCount = static_cast<unsigned>(pQuery->rows.size());
    return pcmSuccess;
}

template <class T> static void* copy(void* hQuery)
{
    Query<T>* pQuery = as<Query<T>>(hQuery);
    if (pQuery == nullptr)
    {
        fail("Invalid query handle");
        return nullptr;
    }
    Query<T>* pCopy = new Query<T>();
    pCopy->rows = pQuery->rows;
    pCopy->nReposId = pQuery->nReposId;
    pCopy->nParentId = pQuery->nParentId;
    return static_cast<Handle*>(pCopy);
}

template <class T> static void destroy(void* hQuery)
{
    release<Query<T>>(hQuery, "Invalid query handle");
}

// ---- Streams ----

static TPCMReturnCode streamAt(Repos& oRepos, size_t nIndex, void** pnPos, TStream* pt)
{
    if (nIndex >= oRepos.streams.size())
        return pcmNoMore;
    const Stream& oStream = *oRepos.streams[nIndex];
    *pnPos = reinterpret_cast<void*>(nIndex + 1);
    pt->nId = oStream.nId;
    pt->nParentId = oStream.nParentId;
    pt->strName = dup(oStream.strName);
    pt->strDescription = dup(oStream.strDesc);
    pt->nRootFolderId = 0;
    pt->bIsFolder = 0;
    pt->nLastParentRefNo = 0;
    pt->nLockUserId = 0;
    pt->strStreamPath = dup(oStream.strName);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstStream(void* hConnection, unsigned nReposId, void** pnPos, TStream* ptStream)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    return pRepos ? streamAt(*pRepos, 0, pnPos, ptStream) : pcmFailure;
}

EXPORT TPCMReturnCode PCM_GetNextStream(void* hConnection, unsigned nReposId, void** pnPos, TStream* ptStream)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    return pRepos ? streamAt(*pRepos, reinterpret_cast<size_t>(*pnPos), pnPos, ptStream) : pcmFailure;
}

// The stand-in keeps no client cache: the streams are always read from the state.
EXPORT TPCMReturnCode PCM_RefreshStreams(void* hConnection, unsigned nReposId)
{
    API_LOCK;
    return needRepos(hConnection, nReposId) ? pcmSuccess : pcmFailure;
}

EXPORT TPCMReturnCode PCM_GetStreamFile(void* hConnection, unsigned nReposId, unsigned nStreamId, const char* pszRelativePath,
    TPCMStreamFile* ptFile)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    Stream* pStream = pRepos ? needStream(*pRepos, nStreamId) : nullptr;
    if (pStream == nullptr)
        return pcmFailure;
    std::string strPath = pszRelativePath ? pszRelativePath : "";
    while (!strPath.empty() && strPath[0] == '/')
        strPath.erase(0, 1);
    auto itFile = pStream->files.find(strPath);
    const Revision* pHead = itFile == pStream->files.end() ? nullptr : headRev(itFile->second);
    if (pHead == nullptr)
        return pcmInvalidPath;
    ptFile->nId = itFile->second.nId;
    ptFile->pszName = dup(itFile->first.substr(itFile->first.rfind('/') == std::string::npos ? 0 : itFile->first.rfind('/') + 1));
    ptFile->nHeadRev = pHead->nRev;
    ptFile->nRevision = pHead->nRev;
    ptFile->tModTime = toDate(pHead->tTime);
    ptFile->nState = 0;
    ptFile->strLockedBy = dup("");
    ptFile->nConflictRev = 0;
    ptFile->strMIMEType = dup(pHead->strFileType);
    return pcmSuccess;
}

// ---- Stream file revisions ----

EXPORT void* PCM_CreateStreamFileRevQueryHandle(void* hConnection, unsigned nReposId, unsigned nStreamId, unsigned nFileId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    Stream* pStream = pRepos ? needStream(*pRepos, nStreamId) : nullptr;
    if (pStream == nullptr)
        return nullptr;
    for (auto& oEntry : pStream->files)
    {
        if (oEntry.second.nId != nFileId)
            continue;
        Query<RevRow>* pQuery = new Query<RevRow>();
        pQuery->nReposId = nReposId;
        pQuery->nParentId = nFileId;
        for (const Revision& oRev : oEntry.second.revs)
        {
            std::string strChangeId;
            for (const Change& oChange : pRepos->changes)
                if (oChange.nId == oRev.nChangeId)
                    strChangeId = oChange.strId;
            pQuery->rows.push_back(RevRow { oRev, nFileId, strChangeId });
        }
        return static_cast<Handle*>(pQuery);
    }
    fail("No file with id " + std::to_string(nFileId) + " in stream " + pStream->strName);
    return nullptr;
}

EXPORT TPCMReturnCode PCM_GetFirstStreamFileRev(void* hConnection, void* hQuery, TPCMStreamFileRev* ptRev)
{
    API_LOCK;
    return walk<RevRow>(hConnection, hQuery, true, ptRev);
}

EXPORT TPCMReturnCode PCM_GetNextStreamFileRev(void* hConnection, void* hQuery, TPCMStreamFileRev* ptRev)
{
    API_LOCK;
    return walk<RevRow>(hConnection, hQuery, false, ptRev);
}

EXPORT void PCM_DestroyStreamFileRevQueryHandle(void* hQuery)
{
    API_LOCK;
    destroy<RevRow>(hQuery);
}

// ---- Submitted changesets ----

// A query over the repository's submitted changes that pass the test.
template <class F> static void* changesQuery(void* hConnection, unsigned nReposId, F fnTake)
{
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return nullptr;
    Query<ChangesetRow>* pQuery = new Query<ChangesetRow>();
    pQuery->nReposId = nReposId;
    for (const Change& oChange : pRepos->changes)
        if (fnTake(oChange))
            pQuery->rows.push_back(changesetRow(oChange));
    return static_cast<Handle*>(pQuery);
}

EXPORT void* PCM_CreateChangesetsQueryHandle(void* hConnection, unsigned nReposId, unsigned nStreamId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr || needStream(*pRepos, nStreamId) == nullptr)
        return nullptr;
    return changesQuery(hConnection, nReposId, [&](const Change& oChange) { return oChange.nStreamId == nStreamId; });
}

EXPORT void* PCM_CreateChangesetQueryHandleForName(void* hConnection, unsigned nReposId, const char* pszChangeName)
{
    API_LOCK;
    std::string strName = pszChangeName ? pszChangeName : "";
    return changesQuery(hConnection, nReposId, [&](const Change& oChange) { return oChange.strId == strName; });
}

EXPORT void* PCM_CreateChangesetQueryHandleForId(void* hConnection, unsigned nReposId, unsigned nChangeId)
{
    API_LOCK;
    return changesQuery(hConnection, nReposId, [&](const Change& oChange) { return oChange.nId == nChangeId; });
}

EXPORT void* PCM_CopyChangesetsQueryHandle(void* hQuery)
{
    API_LOCK;
    return copy<ChangesetRow>(hQuery);
}

EXPORT void PCM_DestroyChangesetsQueryHandle(void* hQuery)
{
    API_LOCK;
    destroy<ChangesetRow>(hQuery);
}

EXPORT TPCMReturnCode PCM_GetFirstChangeset(void* hConnection, void* hQuery, TChangeset* ptChangeset)
{
    API_LOCK;
    return walk<ChangesetRow>(hConnection, hQuery, true, ptChangeset);
}

EXPORT TPCMReturnCode PCM_GetNextChangeset(void* hConnection, void* hQuery, TChangeset* ptChangeset)
{
    API_LOCK;
    return walk<ChangesetRow>(hConnection, hQuery, false, ptChangeset);
}

EXPORT TPCMReturnCode PCM_GetChangesetCount(void* hConnection, void* hQuery, unsigned* pnCount)
{
    API_LOCK;
    return count<ChangesetRow>(hConnection, hQuery, pnCount);
}

// ---- Change items ----

EXPORT void* PCM_CreateChangeQueryHandle(void* hConnection, unsigned nReposId, const char* pszChangeId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return nullptr;
    std::string strId = pszChangeId ? pszChangeId : "";
    for (const Change& oChange : pRepos->changes)
    {
        if (oChange.strId == strId)
        {
            Query<ChangeItemRow>* pQuery = new Query<ChangeItemRow>();
            pQuery->nReposId = nReposId;
            pQuery->nParentId = oChange.nId;
            pQuery->rows = changeItemRows(oChange.nId, oChange.strId, oChange.items);
            return static_cast<Handle*>(pQuery);
        }
    }
    fail("No change " + strId + " in repository " + pRepos->strName);
    return nullptr;
}

EXPORT void* PCM_CopyChangeQueryHandle(void* hQuery)
{
    API_LOCK;
    return copy<ChangeItemRow>(hQuery);
}

EXPORT void PCM_DestroyChangeQueryHandle(void* hQuery)
{
    API_LOCK;
    destroy<ChangeItemRow>(hQuery);
}

EXPORT TPCMReturnCode PCM_GetFirstChangeItem(void* hConnection, void* hQuery, TChangeItem* ptItem)
{
    API_LOCK;
    return walk<ChangeItemRow>(hConnection, hQuery, true, ptItem);
}

EXPORT TPCMReturnCode PCM_GetNextChangeItem(void* hConnection, void* hQuery, TChangeItem* ptItem)
{
    API_LOCK;
    return walk<ChangeItemRow>(hConnection, hQuery, false, ptItem);
}

EXPORT TPCMReturnCode PCM_GetChangeItemCount(void* hConnection, void* hQuery, unsigned* pnCount)
{
    API_LOCK;
    return count<ChangeItemRow>(hConnection, hQuery, pnCount);
}
