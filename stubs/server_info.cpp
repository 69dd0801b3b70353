// Stand-in for the native MeltaTra client SDK and server (not the product): repository creation,
// audit events, client connections, licences, policy sets, file types, custom properties and
// plug-in id mappings.
#include "standin.h"

// A repository id names a repository; with bGlobal, 0 stands for the server-wide records.
static bool knownRepos(unsigned nReposId, bool bGlobal)
{
    if ((bGlobal && nReposId == 0) || findRepos(nReposId))
        return true;
    fail("No repository with id " + std::to_string(nReposId));
    return false;
}

// ---- Repositories ----

EXPORT TPCMReturnCode PCM_CreateRepository(void* hConnection, const char* pszName)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    std::string strName = text(pszName);
    if (strName.empty() || findRepos(strName))
        return pcmFailure;                        // refused: the name is taken

    std::unique_ptr<Repos> pRepos(new Repos());
    pRepos->nId = nextId();
    pRepos->strName = strName;
    pRepos->nPermissions = ~0u;                   // its creator may do everything in it
    g->repos.push_back(std::move(pRepos));
    audit(pConn, "Repository", "Repository created", "Created repository " + strName, strName);

    SysEvent oEvent;
    oEvent.tType = eventReposCreated;
    oEvent.strRepos = strName;
    oEvent.strUser = pConn->strUser;
    postSysEvent(oEvent);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_RefreshRepos(void* hConnection, void* hRepos)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    if (as<Repos>(hRepos) == nullptr)
        return fail("Invalid repository handle");
    return pcmSuccess;
}

// ---- Audit events ----

static TPCMReturnCode eventAt(void* hConnection, unsigned nIndex, unsigned* pnPos, TEvent* pt)
{
    if (!needConn(hConnection))
        return pcmFailure;
    if (nIndex >= g->audit.size())
        return pcmNoMore;
    const AuditRec& oRec = g->audit[nIndex];
    *pnPos = nIndex + 1;
    pt->strId = dup(std::to_string(oRec.nId));
    pt->tDateTime = toDate(oRec.tTime);
    pt->strUser = dup(oRec.strUser);
    pt->strTitle = dup(oRec.strTitle);
    pt->strType = dup(oRec.strType);
    pt->strClient = dup(oRec.strClient);
    pt->strDescription = dup(oRec.strDesc);
    pt->strRepos = dup(oRec.strRepos);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstEvent(void* hConnection, unsigned* pnPos, TEvent* ptEvent)
{
    API_LOCK;
    return eventAt(hConnection, 0, pnPos, ptEvent);
}

EXPORT TPCMReturnCode PCM_GetNextEvent(void* hConnection, unsigned* pnPos, TEvent* ptEvent)
{
    API_LOCK;
    return eventAt(hConnection, *pnPos, pnPos, ptEvent);
}

EXPORT TPCMReturnCode PCM_GetEventCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g->audit.size());
    return pcmSuccess;
}

// ---- Client connections (the cursor lives on the connection) ----

static TPCMReturnCode sessionAt(Conn* pConn, TClientConnection* pt)
{
    if (pConn->nClientPos >= g_sessions.size())
        return pcmNoMore;
    const Session& oSession = g_sessions[pConn->nClientPos++];
    pt->strName = dup(oSession.strUser);
    pt->strClient = dup(oSession.strClient);
    pt->strIPAddress = dup(oSession.strAddress);
    // 1 January 1970 tells the caller that the session is still connected.
    pt->tDiscTime = oSession.tDisc == 0 ? TDateTime { 1970, 1, 1, 0, 0, 0 } : toDate(oSession.tDisc);
    pt->nConnCount = oSession.nConnCount;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstClientConnection(void* hConnection, TClientConnection* ptClient)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    pConn->nClientPos = 0;
    return sessionAt(pConn, ptClient);
}

EXPORT TPCMReturnCode PCM_GetNextClientConnection(void* hConnection, TClientConnection* ptClient)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    return sessionAt(pConn, ptClient);
}

EXPORT TPCMReturnCode PCM_GetClientConnectionCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g_sessions.size());
    return pcmSuccess;
}

// ---- Licences ----

static TPCMReturnCode licenceAt(void* hConnection, unsigned nIndex, unsigned* pnPos, TLicense* pt)
{
    if (!needConn(hConnection))
        return pcmFailure;
    if (nIndex >= g->licences.size())
        return pcmNoMore;
    const LicenseRec& oRec = g->licences[nIndex];
    *pnPos = nIndex + 1;
    pt->strName = dup(oRec.strName);
    pt->strKey = dup(oRec.strKey);
    pt->strUsers = dup(oRec.strUsers);
    pt->nExpires = oRec.nExpires;
    pt->strExpiryVer = dup(oRec.strExpiryVer);
    pt->strState = dup(oRec.strState);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstLicense(void* hConnection, unsigned* pnPos, TLicense* ptLicense)
{
    API_LOCK;
    return licenceAt(hConnection, 0, pnPos, ptLicense);
}

EXPORT TPCMReturnCode PCM_GetNextLicense(void* hConnection, unsigned* pnPos, TLicense* ptLicense)
{
    API_LOCK;
    return licenceAt(hConnection, *pnPos, pnPos, ptLicense);
}

EXPORT TPCMReturnCode PCM_GetLicenseCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g->licences.size());
    return pcmSuccess;
}

// ---- Policy sets and policies ----

static void fillPolicySet(const PolicySetRec& oSet, TPolicySet* pt)
{
    pt->nID = oSet.nId;
    pt->nReposID = oSet.nReposId;
    pt->nStreamID = oSet.nStreamId;
    pt->nUserID = oSet.nUserId;
    pt->strPath = dup(oSet.strPath);
    pt->strName = dup(oSet.strName);
    pt->strDescription = dup(oSet.strDesc);
}

static PolicySetRec* findPolicySet(unsigned nId)
{
    for (PolicySetRec& oSet : g->policySets)
        if (oSet.nId == nId)
            return &oSet;
    return nullptr;
}

EXPORT TPCMReturnCode PCM_GetFirstPolicySet(void* hConnection, TPolicySet* ptSet)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    if (g->policySets.empty())
        return pcmNoMore;
    fillPolicySet(g->policySets.front(), ptSet);
    return pcmSuccess;
}

// No cursor: the record that comes in is the set returned last, and the one after it goes out.
EXPORT TPCMReturnCode PCM_GetNextPolicySet(void* hConnection, TPolicySet* ptSet)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    for (size_t n = 0; n + 1 < g->policySets.size(); n++)
    {
        if (g->policySets[n].nId == ptSet->nID)
        {
            fillPolicySet(g->policySets[n + 1], ptSet);
            return pcmSuccess;
        }
    }
    return pcmNoMore;
}

EXPORT TPCMReturnCode PCM_GetPolicySet(void* hConnection, TPolicySet* ptSet, unsigned nPolicySetId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    PolicySetRec* pSet = findPolicySet(nPolicySetId);
    if (pSet == nullptr)
        return pcmFailure;                        // an unknown id is an answer, not an error
    fillPolicySet(*pSet, ptSet);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetPolicySetCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g->policySets.size());
    return pcmSuccess;
}

static PolicySetRec* needPolicySet(void* hConnection, unsigned nPolicySetId)
{
    if (!needConn(hConnection))
        return nullptr;
    PolicySetRec* pSet = findPolicySet(nPolicySetId);
    if (pSet == nullptr)
        fail("No policy set with id " + std::to_string(nPolicySetId));
    return pSet;
}

static TPCMReturnCode policyAt(void* hConnection, unsigned nPolicySetId, unsigned nIndex, TPolicy* pt, unsigned* pnPos)
{
    PolicySetRec* pSet = needPolicySet(hConnection, nPolicySetId);
    if (pSet == nullptr)
        return pcmFailure;
    if (nIndex >= pSet->policies.size())
        return pcmNoMore;
    const PolicyRec& oPolicy = pSet->policies[nIndex];
    *pnPos = nIndex + 1;
    pt->strName = dup(oPolicy.strName);
    pt->strDescription = dup(oPolicy.strDesc);
    pt->strDefault = dup(oPolicy.strDefault);
    pt->bDefault = oPolicy.bDefault;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstPolicy(void* hConnection, unsigned nPolicySetId, TPolicy* ptPolicy, unsigned* pnPos)
{
    API_LOCK;
    return policyAt(hConnection, nPolicySetId, 0, ptPolicy, pnPos);
}

EXPORT TPCMReturnCode PCM_GetNextPolicy(void* hConnection, unsigned nPolicySetId, TPolicy* ptPolicy, unsigned* pnPos)
{
    API_LOCK;
    return policyAt(hConnection, nPolicySetId, *pnPos, ptPolicy, pnPos);
}

EXPORT TPCMReturnCode PCM_GetPolicyCount(void* hConnection, unsigned nPolicySetId, unsigned* pnCount)
{
    API_LOCK;
    PolicySetRec* pSet = needPolicySet(hConnection, nPolicySetId);
    if (pSet == nullptr)
        return pcmFailure;
    *pnCount = static_cast<unsigned>(pSet->policies.size());
    return pcmSuccess;
}

// ---- File types (repository id 0: the global ones) ----

static std::vector<const FileTypeRec*> fileTypes(unsigned nReposId)
{
    std::vector<const FileTypeRec*> arrTypes;
    for (const FileTypeRec& oType : g->fileTypes)
        if (oType.nReposId == nReposId)
            arrTypes.push_back(&oType);
    return arrTypes;
}

static void fillFileType(const FileTypeRec& oType, TFileType* pt)
{
    pt->strType = dup(oType.strType);
    pt->strDescription = dup(oType.strDesc);
    pt->strFilters = dup(oType.strFilters);
    pt->strFlags = dup(oType.strFlags);
}

EXPORT TPCMReturnCode PCM_GetFirstFileType(void* hConnection, unsigned nReposId, TFileType* ptType)
{
    API_LOCK;
    if (!needConn(hConnection) || !knownRepos(nReposId, true))
        return pcmFailure;
    std::vector<const FileTypeRec*> arrTypes = fileTypes(nReposId);
    if (arrTypes.empty())
        return pcmNoMore;
    fillFileType(*arrTypes.front(), ptType);
    return pcmSuccess;
}

// The record that comes in names the type returned last; the one after it goes out.
EXPORT TPCMReturnCode PCM_GetNextFileType(void* hConnection, unsigned nReposId, TFileType* ptType)
{
    API_LOCK;
    if (!needConn(hConnection) || !knownRepos(nReposId, true))
        return pcmFailure;
    std::vector<const FileTypeRec*> arrTypes = fileTypes(nReposId);
    for (size_t n = 0; n + 1 < arrTypes.size(); n++)
    {
        if (arrTypes[n]->strType == text(ptType->strType))
        {
            fillFileType(*arrTypes[n + 1], ptType);
            return pcmSuccess;
        }
    }
    return pcmNoMore;
}

EXPORT TPCMReturnCode PCM_GetFileType(void* hConnection, unsigned nReposId, TFileType* ptType, const char* pszType)
{
    API_LOCK;
    if (!needConn(hConnection) || !knownRepos(nReposId, true))
        return pcmFailure;
    for (const FileTypeRec* pType : fileTypes(nReposId))
    {
        if (pType->strType == text(pszType))
        {
            fillFileType(*pType, ptType);
            return pcmSuccess;
        }
    }
    return pcmFailure;                            // an unknown type is an answer, not an error
}

EXPORT TPCMReturnCode PCM_GetFileTypeCount(void* hConnection, unsigned nReposId, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection) || !knownRepos(nReposId, true))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(fileTypes(nReposId).size());
    return pcmSuccess;
}

// ---- Custom properties of a repository (stream id 0) or of one of its streams ----

static std::vector<const PropertyRec*> properties(unsigned nReposId, unsigned nStreamId)
{
    std::vector<const PropertyRec*> arrProperties;
    for (const PropertyRec& oProperty : g->properties)
        if (oProperty.nReposId == nReposId && oProperty.nStreamId == nStreamId)
            arrProperties.push_back(&oProperty);
    return arrProperties;
}

static TPCMReturnCode propertyAt(void* hConnection, unsigned nReposId, unsigned nStreamId, unsigned nIndex,
    unsigned* pnPos, TCustomProperty* pt)
{
    if (!needConn(hConnection) || !knownRepos(nReposId, false))
        return pcmFailure;
    std::vector<const PropertyRec*> arrProperties = properties(nReposId, nStreamId);
    if (nIndex >= arrProperties.size())
        return pcmNoMore;
    *pnPos = nIndex + 1;
    pt->strName = dup(arrProperties[nIndex]->strName);
    pt->strValue = dup(arrProperties[nIndex]->strValue);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstCustomProperty(void* hConnection, unsigned nReposId, unsigned nStreamId,
    unsigned* pnPos, TCustomProperty* ptProperty)
{
    API_LOCK;
    return propertyAt(hConnection, nReposId, nStreamId, 0, pnPos, ptProperty);
}

EXPORT TPCMReturnCode PCM_GetNextCustomProperty(void* hConnection, unsigned nReposId, unsigned nStreamId,
    unsigned* pnPos, TCustomProperty* ptProperty)
{
    API_LOCK;
    return propertyAt(hConnection, nReposId, nStreamId, *pnPos, pnPos, ptProperty);
}

EXPORT TPCMReturnCode PCM_GetCustomPropertyCount(void* hConnection, unsigned nReposId, unsigned nStreamId, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection) || !knownRepos(nReposId, false))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(properties(nReposId, nStreamId).size());
    return pcmSuccess;
}

// ---- Plug-in id mappings: per repository and type, 0 for an unmapped id ----

EXPORT unsigned PCM_GetPluginIDFromPureCMID(void* hConnection, unsigned nReposId, unsigned nPluginType, unsigned nId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return 0;
    auto it = pRepos->pluginIds.find(std::make_pair(nPluginType, nId));
    return it == pRepos->pluginIds.end() ? 0 : it->second;
}

EXPORT unsigned PCM_GetPureCMIDFromPluginID(void* hConnection, unsigned nReposId, unsigned nPluginType, unsigned nPluginId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return 0;
    for (const auto& oEntry : pRepos->pluginIds)
        if (oEntry.first.first == nPluginType && oEntry.second == nPluginId)
            return oEntry.first.second;
    return 0;
}

// Gives the plug-in id now mapped (0 when the mapping was taken away or refused).
EXPORT unsigned PCM_SetPluginIDForPureCMID(void* hConnection, unsigned nReposId, unsigned nPluginType, unsigned nId,
    unsigned nPluginId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return 0;
    if (nPluginId == 0)
        pRepos->pluginIds.erase(std::make_pair(nPluginType, nId));
    else
        pRepos->pluginIds[std::make_pair(nPluginType, nId)] = nPluginId;
    return nPluginId;
}
