// Stand-in for the native MeltaTra client SDK and server (not the product): the seed file.
//
// One record a line, its fields separated by '|'; '#' starts a comment line. Lists of ids are
// separated by ','. In file contents "\n" stands for a new line. Records that refer to others
// come after them.
//
//   server|name|port                       the server that connections must name
//   pluginpath|folder                      where plug-ins keep their data
//   serverlog|file                         the server log (else standard error)
//   connection|id|server|port|user|password|default(0/1)
//   user|id|name|password|description|email|groupIds
//   group|id|name|description|everyone(0/1)
//   repos|id|name|permissions
//   filetype|reposId (0: global)|type|description|filters (;)|flags
//   property|reposId|streamId|name|value
//   licence|name|key|users|expires|expiryVersion|state
//   policyset|id|reposId|streamId|userId|path|name|description
//   policy|setId|name|description|default|defaultBool(0/1)
//   stream|reposId|id|parentId|name|description
//   file|reposId|streamId|path|content     the stream's creation change adds it
//   item|reposId|id|parentId|type|state|name|ownerId|streamId
//                                          type and state: TStreamDataType and TStreamDataState values
//   workspace|id|reposId|streamId|folder|friendlyName
//   issuetype|id|name|refFormat (%d: number)|creationAction|displayField|defaultSubmissionAction|xrc
//   field|id|typeId|name|label|default|valueType|maxChars|min|max|values (;)|multiLine(0/1)
//   state|id|typeId|name|label|image|active(0/1)|modifiableFieldIds|validActionIds|changeAccept(0/1)|activationAction
//   action|id|typeId|name|label|endState|endUserType|endUserIds|operatorIds|mandatoryFieldIds|notifiedIds|needsDescription(0/1)|requiresTime(0/1)
//   view|reposId|id|parentId|name|folder(0/1)|filterTypeIds
//   issue|reposId|id|ref|typeId|stateId|ownerId|fieldId=value;fieldId=value
#include "standin.h"

#include <cstdlib>
#include <fstream>

static std::string unescape(const std::string& str)
{
    std::string strOut;
    for (size_t n = 0; n < str.size(); n++)
    {
        if (str[n] == '\\' && n + 1 < str.size())
        {
            n++;
            strOut += str[n] == 'n' ? '\n' : str[n];
        }
        else
        {
            strOut += str[n];
        }
    }
    return strOut;
}

bool loadSeed(const std::string& strPath)
{
    std::unique_ptr<State> pState(new State());
    std::ifstream oFile(strPath);
    if (!strPath.empty() && !oFile)
        return false;

    State* pOld = g;
    g = pState.get();
    std::map<std::pair<unsigned, unsigned>, std::vector<Pending>> mapFiles;   // (repos, stream) -> files
    unsigned nMaxId = 0;
    std::string strLine;
    while (std::getline(oFile, strLine))
    {
        if (!strLine.empty() && strLine.back() == '\r')
            strLine.pop_back();
        if (strLine.empty() || strLine[0] == '#')
            continue;
        std::vector<std::string> f = split(strLine, '|');
        f.resize(16);
        auto n = [&](int i) { return static_cast<unsigned>(strtoul(f[i].c_str(), nullptr, 10)); };
        auto id = [&](int i) { unsigned nId = n(i); nMaxId = nId > nMaxId ? nId : nMaxId; return nId; };
        auto b = [&](int i) { return f[i] == "1"; };
        const std::string& strKind = f[0];

        if (strKind == "server")
        {
            g->strServer = f[1];
            g->nPort = n(2);
        }
        else if (strKind == "pluginpath")
            g->strPluginPath = f[1];
        else if (strKind == "serverlog")
            g->strServerLog = f[1];
        else if (strKind == "connection")
            g->saved.push_back(Saved { id(1), f[2], n(3), f[4], f[5], b(6) });
        else if (strKind == "user")
        {
            User oUser;
            oUser.nId = id(1);
            oUser.strName = f[2];
            oUser.strPassword = f[3];
            oUser.strDesc = f[4];
            oUser.strEmail = f[5];
            oUser.groups = splitIds(f[6]);
            g->users.push_back(oUser);
        }
        else if (strKind == "group")
            g->groups.push_back(Group { id(1), f[2], f[3], b(4) ? pcmuserEveryone : pcmuserReal });
        else if (strKind == "repos")
        {
            std::unique_ptr<Repos> pRepos(new Repos());
            pRepos->nId = id(1);
            pRepos->strName = f[2];
            pRepos->nPermissions = n(3);
            g->repos.push_back(std::move(pRepos));
        }
        else if (strKind == "filetype")
            g->fileTypes.push_back(FileTypeRec { n(1), f[2], f[3], f[4], f[5] });
        else if (strKind == "property")
            g->properties.push_back(PropertyRec { n(1), n(2), f[3], f[4] });
        else if (strKind == "licence")
            g->licences.push_back(LicenseRec { f[1], f[2], f[3], n(4), f[5], f[6] });
        else if (strKind == "policyset")
            g->policySets.push_back(PolicySetRec { id(1), n(2), n(3), n(4), f[5], f[6], f[7], {} });
        else if (strKind == "policy")
        {
            for (PolicySetRec& oSet : g->policySets)
                if (oSet.nId == n(1))
                    oSet.policies.push_back(PolicyRec { f[2], f[3], f[4], b(5) });
        }
        else if (strKind == "stream" && findRepos(n(1)))
        {
            std::unique_ptr<Stream> pStream(new Stream());
            pStream->nId = id(2);
            pStream->nParentId = n(3);
            pStream->strName = f[4];
            pStream->strDesc = f[5];
            findRepos(n(1))->streams.push_back(std::move(pStream));
        }
        else if (strKind == "file")
        {
            std::vector<Pending>& arrFiles = mapFiles[std::make_pair(n(1), n(2))];
            std::string strFolder = f[3].rfind('/') == std::string::npos ? std::string() : f[3].substr(0, f[3].rfind('/'));
            bool bKnown = strFolder.empty();
            for (const Pending& oPending : arrFiles)
                bKnown = bKnown || (oPending.nType == pcmAddFolder && oPending.strPath == strFolder);
            if (!bKnown)
                arrFiles.push_back(Pending { pcmAddFolder, strFolder, std::string(), std::string() });
            arrFiles.push_back(Pending { pcmAdd, f[3], std::string(), unescape(f[4]) });
        }
        else if (strKind == "item" && findRepos(n(1)))
        {
            StreamTypeRec oItem;
            oItem.nId = id(2);
            oItem.nParentId = n(3);
            oItem.tType = static_cast<int>(n(4));
            oItem.tState = static_cast<int>(n(5));
            oItem.strName = f[6];
            oItem.nOwnerId = n(7);
            oItem.nStreamId = n(8);
            oItem.bIsActive = oItem.tState == stateOpen;
            placeItem(*findRepos(n(1)), oItem);
            findRepos(n(1))->items.push_back(oItem);
        }
        else if (strKind == "workspace")
        {
            std::unique_ptr<Workspace> pWorkspace(new Workspace());
            pWorkspace->nId = id(1);
            pWorkspace->nReposId = n(2);
            pWorkspace->nStreamId = n(3);
            pWorkspace->strRoot = f[4];
            pWorkspace->strFriendly = f[5];
            makeFolders(f[4]);
            g->workspaces.push_back(std::move(pWorkspace));
        }
        else if (strKind == "issuetype")
            g->issueTypes.push_back(IssueTypeRec { id(1), f[2], f[3], n(4), n(5), n(6), unescape(f[7]) });
        else if (strKind == "field")
            g->fields.push_back(IssueFieldRec { id(1), n(2), f[3], f[4], f[5], static_cast<int>(n(6)), b(11), n(7),
                atoi(f[8].c_str()), atoi(f[9].c_str()), f[10] });
        else if (strKind == "state")
            g->states.push_back(IssueStateRec { id(1), n(2), f[3], f[4], static_cast<int>(n(5)), b(6), b(9), n(10),
                splitIds(f[7]), splitIds(f[8]) });
        else if (strKind == "action")
            g->actions.push_back(IssueActionRec { id(1), n(2), f[3], f[4], n(5), static_cast<int>(n(6)),
                splitIds(f[7]), splitIds(f[8]), splitIds(f[9]), splitIds(f[10]), b(11), false, false, b(12) });
        else if (strKind == "view" && findRepos(n(1)))
            findRepos(n(1))->views.push_back(IssueViewRec { id(2), n(3), f[4], b(5) ? pcmIssueviewFolder : pcmIssueviewView,
                splitIds(f[6]), 0 });
        else if (strKind == "issue" && findRepos(n(1)))
        {
            IssueRec oIssue { id(2), f[3], n(4), n(5), n(6), 0, {} };
            for (const std::string& strValue : split(f[7], ';'))
            {
                size_t nEquals = strValue.find('=');
                if (nEquals != std::string::npos)
                    oIssue.values[static_cast<unsigned>(atoi(strValue.substr(0, nEquals).c_str()))] = unescape(strValue.substr(nEquals + 1));
            }
            findRepos(n(1))->issues.push_back(oIssue);
        }
    }
    g->nNextId = nMaxId + 1;

    // Each seeded stream's files come from its creation change.
    for (auto& oEntry : mapFiles)
    {
        Repos* pRepos = findRepos(oEntry.first.first);
        Stream* pStream = pRepos ? findStream(*pRepos, oEntry.first.second) : nullptr;
        if (pStream)
            submitToStream(*pRepos, *pStream, oEntry.second, "Created stream " + pStream->strName, std::string(),
                std::string(), time(nullptr), true);
    }

    resetConnections();
    delete pOld;
    pState.release();
    return true;
}

// Loads the state from a seed file (null: the file MELTATRA_STUB_DATA names); each test starts
// from a known state this way.
EXPORT int STUB_LoadSeed(const char* pszPath)
{
    std::lock_guard<std::recursive_mutex> oLock(g_mutex);
    const char* pszSeed = pszPath ? pszPath : getenv("MELTATRA_STUB_DATA");
    return loadSeed(pszSeed ? pszSeed : "") ? 1 : 0;
}
