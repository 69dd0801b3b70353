// Stand-in for the native MeltaTra client SDK and server (not the product): users and groups.
#include "standin.h"

#include <algorithm>

static const size_t c_nGroupSlots = sizeof(TUser::anGroupId) / sizeof(unsigned);

static void fillUser(const User& oUser, TUser* pt)
{
    pt->nId = oUser.nId;
    pt->strName = dup(oUser.strName);
    pt->strDesc = dup(oUser.strDesc);
    pt->strEmail = dup(oUser.strEmail);
    pt->strAuth = dup("");
    pt->bPasswordAuth = oUser.bPassAuth;
    pt->strCertCommonName = dup(oUser.strCertCommonName);
    pt->strNTCredentials = dup(oUser.strNTCredentials);
    pt->bLocked = oUser.bLocked;
    // The slots after the last group hold 0.
    for (size_t n = 0; n < c_nGroupSlots; n++)
        pt->anGroupId[n] = n < oUser.groups.size() ? oUser.groups[n] : 0;
    pt->tUserType = pcmuserReal;
}

static void fillGroup(const Group& oGroup, TGroup* pt)
{
    pt->nId = oGroup.nId;
    pt->strName = dup(oGroup.strName);
    pt->strDesc = dup(oGroup.strDesc);
    pt->tUserType = oGroup.tUserType;
}

// ---- Users ----

static TPCMReturnCode userAt(void* hConnection, unsigned nIndex, unsigned* pnPos, TUser* ptUser)
{
    if (!needConn(hConnection))
        return pcmFailure;
    if (nIndex >= g->users.size())
        return pcmNoMore;
    *pnPos = nIndex + 1;
    fillUser(g->users[nIndex], ptUser);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstUser(void* hConnection, unsigned* pnPos, TUser* ptUser)
{
    API_LOCK;
    return userAt(hConnection, 0, pnPos, ptUser);
}

EXPORT TPCMReturnCode PCM_GetNextUser(void* hConnection, unsigned* pnPos, TUser* ptUser)
{
    API_LOCK;
    return userAt(hConnection, *pnPos, pnPos, ptUser);
}

EXPORT TPCMReturnCode PCM_GetUserById(void* hConnection, TUser* ptUser, unsigned nUserId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    User* pUser = findUser(nUserId);
    if (pUser == nullptr)
        return pcmFailure;                        // an unknown id is an answer, not an error
    fillUser(*pUser, ptUser);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetUserCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g->users.size());
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_AddUser(void* hConnection, const char* pszName, const char* pszPassword,
    const char* pszDescription, const char* pszEMail, const char* pszNTCredentials, const char* pszCertCommonName,
    BOOL bPassAuth, BOOL bUnixAuth)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    if (text(pszName).empty() || findUser(text(pszName)))
        return pcmFailure;                        // refused: the name is taken

    User oUser;
    oUser.nId = nextId();
    oUser.strName = text(pszName);
    oUser.strPassword = text(pszPassword);
    oUser.strDesc = text(pszDescription);
    oUser.strEmail = text(pszEMail);
    oUser.strNTCredentials = text(pszNTCredentials);
    oUser.strCertCommonName = text(pszCertCommonName);
    oUser.bPassAuth = bPassAuth != 0;
    oUser.bUnixAuth = bUnixAuth != 0;
    g->users.push_back(oUser);
    audit(pConn, "User", "User added", "Added user " + oUser.strName, std::string());
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_DeleteUser(void* hConnection, const char* pszName)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    for (auto it = g->users.begin(); it != g->users.end(); ++it)
    {
        if (it->strName == text(pszName))
        {
            g->users.erase(it);
            return pcmSuccess;
        }
    }
    return pcmFailure;
}

// ---- Groups ----

static TPCMReturnCode groupAt(void* hConnection, unsigned nIndex, unsigned* pnPos, TGroup* ptGroup)
{
    if (!needConn(hConnection))
        return pcmFailure;
    if (nIndex >= g->groups.size())
        return pcmNoMore;
    *pnPos = nIndex + 1;
    fillGroup(g->groups[nIndex], ptGroup);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstGroup(void* hConnection, unsigned* pnPos, TGroup* ptGroup)
{
    API_LOCK;
    return groupAt(hConnection, 0, pnPos, ptGroup);
}

EXPORT TPCMReturnCode PCM_GetNextGroup(void* hConnection, unsigned* pnPos, TGroup* ptGroup)
{
    API_LOCK;
    return groupAt(hConnection, *pnPos, pnPos, ptGroup);
}

EXPORT TPCMReturnCode PCM_GetGroupById(void* hConnection, TGroup* ptGroup, unsigned nGroupId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    Group* pGroup = findGroup(nGroupId);
    if (pGroup == nullptr)
        return pcmFailure;                        // an unknown id is an answer, not an error
    fillGroup(*pGroup, ptGroup);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetGroupCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g->groups.size());
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_AddGroup(void* hConnection, const char* pszName, const char* pszDescription)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    if (text(pszName).empty() || findGroup(text(pszName)))
        return pcmFailure;                        // refused: the name is taken

    g->groups.push_back(Group { nextId(), text(pszName), text(pszDescription), pcmuserReal });
    audit(pConn, "Group", "Group added", "Added group " + text(pszName), std::string());
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_DeleteGroup(void* hConnection, const char* pszName)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    Group* pGroup = findGroup(text(pszName));
    if (pGroup == nullptr)
        return pcmFailure;
    unsigned nId = pGroup->nId;
    for (User& oUser : g->users)
        oUser.groups.erase(std::remove(oUser.groups.begin(), oUser.groups.end(), nId), oUser.groups.end());
    g->groups.erase(g->groups.begin() + (pGroup - g->groups.data()));
    return pcmSuccess;
}

// Puts the group's id into the user's groups, or takes it out with bRemove. An unknown name, or a
// user whose group slots are all taken, is refused.
EXPORT TPCMReturnCode PCM_MapGroup(void* hConnection, const char* pszUserName, const char* pszGroupName, BOOL bRemove)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    User* pUser = findUser(text(pszUserName));
    Group* pGroup = findGroup(text(pszGroupName));
    if (pUser == nullptr || pGroup == nullptr)
        return pcmFailure;
    std::vector<unsigned>& arrGroups = pUser->groups;
    auto it = std::find(arrGroups.begin(), arrGroups.end(), pGroup->nId);
    if (bRemove)
    {
        if (it != arrGroups.end())
            arrGroups.erase(it);
    }
    else if (it == arrGroups.end())
    {
        if (arrGroups.size() >= c_nGroupSlots)
            return pcmFailure;
        arrGroups.push_back(pGroup->nId);
    }
    return pcmSuccess;
}
