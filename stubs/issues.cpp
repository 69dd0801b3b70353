// Stand-in for the native MeltaTra client SDK and server (not the product): issue types, fields,
// states, actions, views, issues, their values and actions.
#include "standin.h"

#include <algorithm>
#include <cctype>
#include <cstring>

namespace
{
// The issue ids of a query, taken when the handle is made.
struct IssueQuery : Query<unsigned> {};
// The values gathered for the next update or creation, in the order they were added.
struct IssueSave : Handle { std::vector<std::pair<unsigned, std::string>> values; };
}

static const unsigned NO_MORE_USERS = 2000;       // ends the user and group arrays of an action

// Writes the ids into a record's array, then nEnd when there is room; false when they do not fit.
static bool fillIds(unsigned* an, size_t nSize, const std::vector<unsigned>& arrIds, unsigned nEnd)
{
    std::fill(an, an + nSize, 0u);
    size_t nCount = std::min(nSize, arrIds.size());
    std::copy(arrIds.begin(), arrIds.begin() + nCount, an);
    if (nCount < nSize)
        an[nCount] = nEnd;
    return arrIds.size() <= nSize;
}

template <class T> static T* byId(std::vector<T>& arr, unsigned nId)
{
    for (T& oRec : arr)
        if (oRec.nId == nId)
            return &oRec;
    return nullptr;
}

// The next record from index *pnPos on that matches; *pnPos then holds the index after it.
template <class T, class F> static T* walk(std::vector<T>& arr, size_t nFrom, void** pnPos, F fnMatch)
{
    for (size_t n = nFrom; n < arr.size(); n++)
    {
        if (fnMatch(arr[n]))
        {
            *pnPos = reinterpret_cast<void*>(n + 1);
            return &arr[n];
        }
    }
    return nullptr;
}

static size_t after(void** pnPos)
{
    return reinterpret_cast<size_t>(*pnPos);
}

static IssueRec* needIssue(Repos& oRepos, unsigned nIssueId)
{
    IssueRec* pIssue = byId(oRepos.issues, nIssueId);
    if (pIssue == nullptr)
        fail("No issue with id " + std::to_string(nIssueId));
    return pIssue;
}

// ---- Records ----

static TPCMReturnCode fillType(const IssueTypeRec* p, TIssueType* pt)
{
    if (p == nullptr)
        return pcmNoMore;
    pt->nId = p->nId;
    pt->strName = dup(p->strName);
    pt->strIssueRefFormat = dup(p->strRefFormat);
    pt->nCreationAction = p->nCreationAction;
    pt->nDisplayField = p->nDisplayField;
    pt->nDefaultSubmissionAction = p->nDefaultSubmissionAction;
    return pcmSuccess;
}

static TPCMReturnCode fillField(const IssueFieldRec* p, TIssueField* pt)
{
    if (p == nullptr)
        return pcmNoMore;
    pt->nId = p->nId;
    pt->nType = p->nType;
    pt->strName = dup(p->strName);
    pt->strLabel = dup(p->strLabel);
    pt->strDefault = dup(p->strDefault);
    pt->tValueType = p->tValueType;
    pt->bMultiLine = p->bMultiLine;
    pt->nMaxChars = p->nMaxChars;
    pt->nMinValue = p->nMin;
    pt->nMaxValue = p->nMax;
    pt->strValues = dup(p->strValues);
    return pcmSuccess;
}

static TPCMReturnCode fillState(const IssueStateRec* p, TIssueState* pt)
{
    if (p == nullptr)
        return pcmNoMore;
    pt->nId = p->nId;
    pt->nType = p->nType;
    pt->strName = dup(p->strName);
    pt->strLabel = dup(p->strLabel);
    pt->tImage = p->tImage;
    pt->bActive = p->bActive;
    pt->bChangeAccept = p->bChangeAccept;
    pt->nActivationActionId = p->nActivationAction;
    bool bFits = fillIds(pt->anModifiableFields, 64, p->modifiable, 0);
    bFits = fillIds(pt->anValidActions, 16, p->validActions, 0) && bFits;
    return bFits ? pcmSuccess : pcmSuccessButArrayTooSmall;
}

static TPCMReturnCode fillAction(const IssueActionRec* p, TIssueAction* pt)
{
    if (p == nullptr)
        return pcmNoMore;
    pt->nId = p->nId;
    pt->nType = p->nType;
    pt->strName = dup(p->strName);
    pt->strLabel = dup(p->strLabel);
    pt->nEndState = p->nEndState;
    pt->tEndUserType = p->tEndUserType;
    bool bFits = fillIds(pt->anValidEndUsers, 64, p->endUsers, NO_MORE_USERS);
    bFits = fillIds(pt->anValidOperators, 64, p->operators, NO_MORE_USERS) && bFits;
    bFits = fillIds(pt->anMandatoryFields, 64, p->mandatory, 0) && bFits;
    bFits = fillIds(pt->anNotifiedUsers, 64, p->notified, NO_MORE_USERS) && bFits;
    pt->bNeedsDescription = p->bNeedsDesc;
    pt->bRejectChanges = p->bRejectChanges;
    pt->bRequiresChange = p->bRequiresChange;
    pt->bRequiresTime = p->bRequiresTime;
    return bFits ? pcmSuccess : pcmSuccessButArrayTooSmall;
}

static TPCMReturnCode fillView(const IssueViewRec* p, TIssueView* pt)
{
    if (p == nullptr)
        return pcmNoMore;
    pt->nId = p->nId;
    pt->nParentId = p->nParentId;
    pt->strName = dup(p->strName);
    pt->tViewType = p->tViewType;
    bool bFits = fillIds(pt->anFilterTypes, 32, p->filterTypes, 0);
    pt->nUserAccess = p->nUserAccess;
    return bFits ? pcmSuccess : pcmSuccessButArrayTooSmall;
}

static void fillIssue(const IssueRec& o, TIssue* pt)
{
    pt->nId = o.nId;
    pt->strRef = dup(o.strRef);
    pt->nTypeId = o.nTypeId;
    pt->nStateId = o.nStateId;
    pt->nUserId = o.nUserId;
    pt->nReviewChangeId = o.nReviewChangeId;
}

// ---- Issue types, fields, states and actions ----

EXPORT TPCMReturnCode PCM_GetFirstIssueType(void* hConnection, void** pnPos, TIssueType* pt)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    return fillType(walk(g->issueTypes, 0, pnPos, [](const IssueTypeRec&) { return true; }), pt);
}

EXPORT TPCMReturnCode PCM_GetNextIssueType(void* hConnection, void** pnPos, TIssueType* pt)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    return fillType(walk(g->issueTypes, after(pnPos), pnPos, [](const IssueTypeRec&) { return true; }), pt);
}

EXPORT TPCMReturnCode PCM_GetIssueTypeById(void* hConnection, TIssueType* pt, unsigned nId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    return fillType(byId(g->issueTypes, nId), pt) == pcmSuccess ? pcmSuccess : pcmFailure;
}

EXPORT TPCMReturnCode PCM_GetIssueTypeXRC(void* hConnection, TIssueXRC* pt, unsigned nId)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    IssueTypeRec* pType = byId(g->issueTypes, nId);
    if (pType == nullptr)
        return pcmFailure;
    pt->strXRC = dup(pType->strXRC);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetIssueTypeCount(void* hConnection, unsigned* pnCount)
{
    API_LOCK;
    if (!needConn(hConnection))
        return pcmFailure;
    *pnCount = static_cast<unsigned>(g->issueTypes.size());
    return pcmSuccess;
}

// First, Next, Count and ById of the records of one issue type.
#define OF_TYPE(Kind, Rec, arr, fill)                                                                  \
    EXPORT TPCMReturnCode PCM_GetFirstIssue##Kind(void* hConnection, unsigned nType, void** pnPos, Rec* pt) \
    {                                                                                                  \
        API_LOCK;                                                                                      \
        if (!needConn(hConnection))                                                                    \
            return pcmFailure;                                                                         \
        return fill(walk(g->arr, 0, pnPos, [&](const auto& o) { return o.nType == nType; }), pt);     \
    }                                                                                                  \
    EXPORT TPCMReturnCode PCM_GetNextIssue##Kind(void* hConnection, unsigned nType, void** pnPos, Rec* pt) \
    {                                                                                                  \
        API_LOCK;                                                                                      \
        if (!needConn(hConnection))                                                                    \
            return pcmFailure;                                                                         \
        return fill(walk(g->arr, after(pnPos), pnPos, [&](const auto& o) { return o.nType == nType; }), pt); \
    }                                                                                                  \
    EXPORT TPCMReturnCode PCM_GetIssue##Kind##Count(void* hConnection, unsigned nType, unsigned* pnCount) \
    {                                                                                                  \
        API_LOCK;                                                                                      \
        if (!needConn(hConnection))                                                                    \
            return pcmFailure;                                                                         \
        *pnCount = static_cast<unsigned>(std::count_if(g->arr.begin(), g->arr.end(),                   \
            [&](const auto& o) { return o.nType == nType; }));                                         \
        return pcmSuccess;                                                                             \
    }                                                                                                  \
    EXPORT TPCMReturnCode PCM_GetIssue##Kind##ById(void* hConnection, Rec* pt, unsigned nId)           \
    {                                                                                                  \
        API_LOCK;                                                                                      \
        if (!needConn(hConnection))                                                                    \
            return pcmFailure;                                                                         \
        TPCMReturnCode tRet = fill(byId(g->arr, nId), pt);                                            \
        return tRet == pcmNoMore ? pcmFailure : tRet;                                                  \
    }

OF_TYPE(Field, TIssueField, fields, fillField)
OF_TYPE(State, TIssueState, states, fillState)
OF_TYPE(Action, TIssueAction, actions, fillAction)

// ---- Views ----

static TPCMReturnCode viewFrom(Repos* pRepos, unsigned nParentId, size_t nFrom, unsigned* pnPos, TIssueView* pt)
{
    if (pRepos == nullptr)
        return pcmFailure;
    void* pPos = nullptr;
    IssueViewRec* pView = walk(pRepos->views, nFrom, &pPos, [&](const IssueViewRec& o) { return o.nParentId == nParentId; });
    *pnPos = static_cast<unsigned>(reinterpret_cast<size_t>(pPos));
    return fillView(pView, pt);
}

EXPORT TPCMReturnCode PCM_GetFirstIssueView(void* hConnection, unsigned nReposId, unsigned nParentId, unsigned* pnPos,
    TIssueView* pt)
{
    API_LOCK;
    return viewFrom(needRepos(hConnection, nReposId), nParentId, 0, pnPos, pt);
}

EXPORT TPCMReturnCode PCM_GetNextIssueView(void* hConnection, unsigned nReposId, unsigned nParentId, unsigned* pnPos,
    TIssueView* pt)
{
    API_LOCK;
    return viewFrom(needRepos(hConnection, nReposId), nParentId, *pnPos, pnPos, pt);
}

EXPORT TPCMReturnCode PCM_GetIssueViewCount(void* hConnection, unsigned nReposId, unsigned nParentId, unsigned* pnCount)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return pcmFailure;
    *pnCount = static_cast<unsigned>(std::count_if(pRepos->views.begin(), pRepos->views.end(),
        [&](const IssueViewRec& o) { return o.nParentId == nParentId; }));
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetIssueViewById(void* hConnection, unsigned nReposId, TIssueView* pt, unsigned nViewId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return pcmFailure;
    TPCMReturnCode tRet = fillView(byId(pRepos->views, nViewId), pt);
    return tRet == pcmNoMore ? pcmFailure : tRet;
}

EXPORT TPCMReturnCode PCM_GetIssueViewByName(void* hConnection, unsigned nReposId, TIssueView* pt, const char* pszName)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return pcmFailure;
    std::string strName = pszName ? pszName : "";
    void* pPos = nullptr;
    TPCMReturnCode tRet = fillView(walk(pRepos->views, 0, &pPos, [&](const IssueViewRec& o) { return o.strName == strName; }), pt);
    if (tRet != pcmNoMore)
        return tRet;
    // A name that no view has gives an empty record, id 0, which the caller reads as no such view.
    *pt = TIssueView();
    return pcmSuccess;
}

// ---- Issue queries ----

// A query over the repository's issues; a view shows the issues of its filter types.
static void* newQuery(unsigned nReposId, const IssueViewRec* pView)
{
    IssueQuery* pQuery = new IssueQuery();
    pQuery->nReposId = nReposId;
    for (const IssueRec& oIssue : findRepos(nReposId)->issues)
    {
        if (pView == nullptr || std::count(pView->filterTypes.begin(), pView->filterTypes.end(), oIssue.nTypeId))
            pQuery->rows.push_back(oIssue.nId);
    }
    return static_cast<Handle*>(pQuery);
}

EXPORT void* PCM_CreateAllIssuesQueryHandle(void* hConnection, unsigned nReposId)
{
    API_LOCK;
    return needRepos(hConnection, nReposId) ? newQuery(nReposId, nullptr) : nullptr;
}

EXPORT void* PCM_CreateIssueQueryHandle(void* hConnection, unsigned nReposId, unsigned nViewId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    if (pRepos == nullptr)
        return nullptr;
    IssueViewRec* pView = byId(pRepos->views, nViewId);
    if (pView == nullptr)
    {
        fail("No issue view with id " + std::to_string(nViewId));
        return nullptr;
    }
    return newQuery(nReposId, pView);
}

EXPORT void PCM_DestroyIssueQueryHandle(void* hQuery)
{
    API_LOCK;
    delete as<IssueQuery>(hQuery);
}

static IssueQuery* needQuery(void* hConnection, void* hQuery)
{
    if (!needConn(hConnection))
        return nullptr;
    IssueQuery* pQuery = as<IssueQuery>(hQuery);
    if (pQuery == nullptr)
        fail("Invalid issue query handle");
    return pQuery;
}

static TPCMReturnCode nextIssue(IssueQuery* pQuery, TIssue* pt)
{
    if (pQuery == nullptr)
        return pcmFailure;
    Repos* pRepos = findRepos(pQuery->nReposId);
    for (; pRepos && pQuery->nPos < pQuery->rows.size(); pQuery->nPos++)
    {
        IssueRec* pIssue = byId(pRepos->issues, pQuery->rows[pQuery->nPos]);
        if (pIssue)
        {
            pQuery->nPos++;
            fillIssue(*pIssue, pt);
            return pcmSuccess;
        }
    }
    return pcmNoMore;
}

EXPORT TPCMReturnCode PCM_GetFirstIssue(void* hConnection, void* hQuery, TIssue* pt)
{
    API_LOCK;
    IssueQuery* pQuery = needQuery(hConnection, hQuery);
    if (pQuery)
        pQuery->nPos = 0;
    return nextIssue(pQuery, pt);
}

EXPORT TPCMReturnCode PCM_GetNextIssue(void* hConnection, void* hQuery, TIssue* pt)
{
    API_LOCK;
    return nextIssue(needQuery(hConnection, hQuery), pt);
}

EXPORT TPCMReturnCode PCM_GetIssueCount(void* hConnection, void* hQuery, unsigned* pnCount)
{
    API_LOCK;
    IssueQuery* pQuery = needQuery(hConnection, hQuery);
    if (pQuery == nullptr)
        return pcmFailure;
    *pnCount = static_cast<unsigned>(pQuery->rows.size());
    return pcmSuccess;
}

// ---- Issues and their values ----

EXPORT TPCMReturnCode PCM_GetIssueById(void* hConnection, TIssue* pt, unsigned nReposId, unsigned nIssueId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? byId(pRepos->issues, nIssueId) : nullptr;
    if (pIssue == nullptr)
        return pcmFailure;
    fillIssue(*pIssue, pt);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetIssueByRef(void* hConnection, TIssue* pt, unsigned nReposId, const char* pszRef)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    for (size_t n = 0; pRepos && pszRef && n < pRepos->issues.size(); n++)
    {
        if (pRepos->issues[n].strRef == pszRef)
        {
            fillIssue(pRepos->issues[n], pt);
            return pcmSuccess;
        }
    }
    return pcmFailure;
}

static TPCMReturnCode valueAt(void* hConnection, unsigned nReposId, unsigned nIssueId, unsigned nIndex, unsigned* pnPos,
    TIssueValue* pt)
{
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? needIssue(*pRepos, nIssueId) : nullptr;
    if (pIssue == nullptr)
        return pcmFailure;
    if (nIndex >= pIssue->values.size())
        return pcmNoMore;
    auto itValue = std::next(pIssue->values.begin(), nIndex);
    *pnPos = nIndex + 1;
    pt->nFieldValueId = itValue->first;
    pt->strFieldValue = dup(itValue->second);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetFirstIssueValue(void* hConnection, unsigned nReposId, unsigned nIssueId, unsigned* pnPos,
    TIssueValue* pt)
{
    API_LOCK;
    return valueAt(hConnection, nReposId, nIssueId, 0, pnPos, pt);
}

EXPORT TPCMReturnCode PCM_GetNextIssueValue(void* hConnection, unsigned nReposId, unsigned nIssueId, unsigned* pnPos,
    TIssueValue* pt)
{
    API_LOCK;
    return valueAt(hConnection, nReposId, nIssueId, *pnPos, pnPos, pt);
}

EXPORT TPCMReturnCode PCM_GetIssueValueCount(void* hConnection, unsigned nReposId, unsigned nIssueId, unsigned* pnCount)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? needIssue(*pRepos, nIssueId) : nullptr;
    if (pIssue == nullptr)
        return pcmFailure;
    *pnCount = static_cast<unsigned>(pIssue->values.size());
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_GetIssueValueById(void* hConnection, unsigned nReposId, unsigned nIssueId, TIssueValue* pt,
    unsigned short nFieldId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? needIssue(*pRepos, nIssueId) : nullptr;
    if (pIssue == nullptr)
        return pcmFailure;
    auto itValue = pIssue->values.find(nFieldId);
    if (itValue == pIssue->values.end())
        return pcmFailure;
    pt->nFieldValueId = itValue->first;
    pt->strFieldValue = dup(itValue->second);
    return pcmSuccess;
}

// ---- Saving values, creating issues and performing actions ----

EXPORT void* PCM_StartIssueSave()
{
    API_LOCK;
    return static_cast<Handle*>(new IssueSave());
}

EXPORT TPCMReturnCode PCM_AddIssueValueForUpdate(void* hValues, TIssueValue* pt)
{
    API_LOCK;
    IssueSave* pSave = as<IssueSave>(hValues);
    if (pSave == nullptr)
        return fail("Invalid issue values handle");
    pSave->values.emplace_back(pt->nFieldValueId, pt->strFieldValue ? pt->strFieldValue : "");
    return pcmSuccess;
}

EXPORT void PCM_DestroyIssueValuesHandle(void* hValues)
{
    API_LOCK;
    delete as<IssueSave>(hValues);
}

static IssueSave* needSave(void* hValues)
{
    IssueSave* pSave = as<IssueSave>(hValues);
    if (pSave == nullptr)
        fail("Invalid issue values handle");
    return pSave;
}

EXPORT TPCMReturnCode PCM_UpdateIssueValues(void* hConnection, unsigned nReposId, unsigned nIssueId, void* hValues)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? needIssue(*pRepos, nIssueId) : nullptr;
    IssueSave* pSave = pIssue ? needSave(hValues) : nullptr;
    if (pSave == nullptr)
        return pcmFailure;
    for (const auto& oValue : pSave->values)
        pIssue->values[oValue.first] = oValue.second;
    return pcmSuccess;
}

static void postIssueAction(Conn* pConn, const Repos& oRepos, const IssueRec& oIssue, const IssueActionRec& oAction)
{
    SysEvent oEvent;
    oEvent.tType = eventIssueAction;
    oEvent.strRepos = oRepos.strName;
    oEvent.strIssueRef = oIssue.strRef;
    IssueTypeRec* pType = byId(g->issueTypes, oIssue.nTypeId);
    oEvent.strIssueType = pType ? pType->strName : std::string();
    oEvent.strIssueAction = oAction.strName;
    oEvent.strUser = pConn->strUser;
    postSysEvent(oEvent);
}

// The type's reference format with the first number that no issue of the repository uses.
static std::string newRef(const Repos& oRepos, const IssueTypeRec& oType)
{
    unsigned nNumber = 1;
    for (const IssueRec& oIssue : oRepos.issues)
        nNumber += oIssue.nTypeId == oType.nId ? 1 : 0;
    for (;;)
    {
        std::string strRef = oType.strRefFormat;
        size_t nAt = strRef.find("%d");
        if (nAt == std::string::npos)
            strRef += std::to_string(nNumber);
        else
            strRef.replace(nAt, 2, std::to_string(nNumber));
        if (std::none_of(oRepos.issues.begin(), oRepos.issues.end(), [&](const IssueRec& o) { return o.strRef == strRef; }))
            return strRef;
        nNumber++;
    }
}

EXPORT TPCMReturnCode PCM_CreateNewIssue(void* hConnection, unsigned nReposId, unsigned nTypeId, void* hValues,
    unsigned nEndUserId, const char*, unsigned, unsigned* pnNewIssueId)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueSave* pSave = pRepos ? needSave(hValues) : nullptr;
    if (pSave == nullptr)
        return pcmFailure;
    IssueTypeRec* pType = byId(g->issueTypes, nTypeId);
    if (pType == nullptr)
        return fail("No issue type with id " + std::to_string(nTypeId));
    IssueActionRec* pAction = byId(g->actions, pType->nCreationAction);
    if (pAction == nullptr)
        return fail("Issue type " + pType->strName + " has no creation action");
    for (unsigned nField : pAction->mandatory)
    {
        if (std::none_of(pSave->values.begin(), pSave->values.end(), [&](const auto& o) { return o.first == nField; }))
            return pcmFailure;
    }

    IssueRec oIssue { nextId(), newRef(*pRepos, *pType), nTypeId, pAction->nEndState, nEndUserId, 0, {} };
    for (const auto& oValue : pSave->values)
        oIssue.values[oValue.first] = oValue.second;
    pRepos->issues.push_back(oIssue);
    *pnNewIssueId = oIssue.nId;
    postIssueAction(as<Conn>(hConnection), *pRepos, oIssue, *pAction);
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCM_PerformIssueAction(void* hConnection, unsigned nReposId, unsigned nIssueId, unsigned nActionId,
    unsigned nEndUserId, const char*, unsigned)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? needIssue(*pRepos, nIssueId) : nullptr;
    if (pIssue == nullptr)
        return pcmFailure;
    IssueStateRec* pState = byId(g->states, pIssue->nStateId);
    IssueActionRec* pAction = byId(g->actions, nActionId);
    if (pState == nullptr || pAction == nullptr
        || std::count(pState->validActions.begin(), pState->validActions.end(), nActionId) == 0)
        return pcmFailure;
    pIssue->nStateId = pAction->nEndState;
    pIssue->nUserId = nEndUserId;
    postIssueAction(as<Conn>(hConnection), *pRepos, *pIssue, *pAction);
    return pcmSuccess;
}

// True when the text names the reference as a word of its own.
static bool names(const std::string& strText, const std::string& strRef)
{
    for (size_t nAt = strText.find(strRef); !strRef.empty() && nAt != std::string::npos; nAt = strText.find(strRef, nAt + 1))
    {
        size_t nEnd = nAt + strRef.size();
        if ((nAt == 0 || !isalnum(static_cast<unsigned char>(strText[nAt - 1])))
            && (nEnd == strText.size() || !isalnum(static_cast<unsigned char>(strText[nEnd]))))
            return true;
    }
    return false;
}

// The latest submitted change of the repository whose description names the issue.
EXPORT TPCMReturnCode PCM_GetIssueChangeset(void* hConnection, unsigned nReposId, unsigned nIssueId, TChangeset* pt)
{
    API_LOCK;
    Repos* pRepos = needRepos(hConnection, nReposId);
    IssueRec* pIssue = pRepos ? needIssue(*pRepos, nIssueId) : nullptr;
    if (pIssue == nullptr)
        return pcmFailure;
    for (auto itChange = pRepos->changes.rbegin(); itChange != pRepos->changes.rend(); ++itChange)
    {
        const Change& oChange = *itChange;
        if (!names(oChange.strDesc, pIssue->strRef))
            continue;
        ChangesetRow oRow = changesetRow(oChange);
        oRow.bOurs = oChange.strUser == as<Conn>(hConnection)->strUser;
        fill(oRow, pt);
        return pcmSuccess;
    }
    return pcmFailure;
}
