// Stand-in for the native MeltaTra client SDK and server (not the product): the smallest user and
// group lookups by id that the issue classes need; the full user and group functions replace them.
#include "standin.h"

EXPORT TPCMReturnCode PCM_GetUserById(void* hConnection, TUser* pt, unsigned nUserId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    User* pUser = findUser(nUserId);
    if (pUser == nullptr)
        return pcmFailure;
    pt->nId = pUser->nId;
    pt->strName = dup(pUser->strName);
    pt->strDesc = dup(pUser->strDesc);
    pt->strEmail = dup(pUser->strEmail);
    pt->strAuth = dup("");
    pt->bPasswordAuth = pUser->bPassAuth;
    pt->strCertCommonName = dup(pUser->strCertCommonName);
    pt->strNTCredentials = dup(pUser->strNTCredentials);
    pt->bLocked = pUser->bLocked;
    for (size_t n = 0; n < 16; n++)
        pt->anGroupId[n] = n < pUser->groups.size() ? pUser->groups[n] : 0;
    pt->tUserType = pcmuserReal;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetGroupById(void* hConnection, TGroup* pt, unsigned nGroupId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    Group* pGroup = findGroup(nGroupId);
    if (pGroup == nullptr)
        return pcmFailure;
    pt->nId = pGroup->nId;
    pt->strName = dup(pGroup->strName);
    pt->strDesc = dup(pGroup->strDesc);
    pt->tUserType = pGroup->tUserType;
    return pcmSuccess;
}
