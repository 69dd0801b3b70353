// Stand-in for the native MeltaTra client SDK and server (not the product): the server's side of the plug-ins, custom action replies and posted system events.
#include "standin.h"

#include <cstdlib>
#include <random>

// The kinds in TSysEventType order, each named without its "event" prefix.
static const char* const s_apszKinds[] =
{
    "UserConnected", "UserDisconnected", "ReposCreated", "ReposDeleted", "StreamCreated", "StreamDeleted",
    "ChangeSubmitted", "ReviewAssigned", "ReviewAccepted", "ReviewRejected", "ReviewFailed", "IssueAction",
    "EventCreated", "CustomAction", "AutoMergeFailed", "ProjectItemCreated", "ProjectItemAssigned",
    "ProjectItemChangedState", "ProjectItemMoved", "ProjectItemUpdated"
};

static unsigned s_nNextPlugin = 1;                // plug-in ids, counted over the whole process

// Posts a system event that no SDK call causes (a review, a custom action, an automatic merge that
// failed, a deletion, a project item change) to every connected connection, stamped with the
// current time. The text is "Kind|key=value|key=value...": Kind is the TSysEventType name without
// "event" (ReviewAssigned, CustomAction, AutoMergeFailed, ProjectItemMoved...), each key a TSysEvent
// field name without its type prefix: repos, stream, user, client, address, changeid, prechangeid,
// issueref, issuetype, issueaction, eventid, customaction, customactionid, mergestream, projectid,
// versionid, projectitemid, oldid, newid. Keys left out stay empty or 0.
// Example: "CustomAction|repos=Main|stream=main|customaction=Deploy|customactionid=7".
// Returns 1 when posted, 0 for an unknown kind or key.
EXPORT int STUB_PostSysEvent(const char* pszEvent)
{
    API_LOCK;
    std::vector<std::string> arrParts = split(pszEvent ? pszEvent : "", '|');
    SysEvent oEvent;
    oEvent.tType = -1;
    for (int nKind = eventUserConnected; nKind <= eventProjectItemUpdated; nKind++)
    {
        if (arrParts[0] == s_apszKinds[nKind])
            oEvent.tType = nKind;
    }
    if (oEvent.tType < 0)
        return 0;

    std::map<std::string, std::string*> mapText = {
        { "repos", &oEvent.strRepos }, { "stream", &oEvent.strStream }, { "user", &oEvent.strUser },
        { "client", &oEvent.strClient }, { "address", &oEvent.strAddress }, { "changeid", &oEvent.strChangeID },
        { "prechangeid", &oEvent.strPreChangeID }, { "issueref", &oEvent.strIssueRef },
        { "issuetype", &oEvent.strIssueType }, { "issueaction", &oEvent.strIssueAction },
        { "customaction", &oEvent.strCustomAction }, { "mergestream", &oEvent.strMergeStream } };
    std::map<std::string, unsigned*> mapIds = {
        { "eventid", &oEvent.nEventID }, { "projectid", &oEvent.nProjectID }, { "versionid", &oEvent.nVersionID },
        { "projectitemid", &oEvent.nProjectItemID }, { "oldid", &oEvent.nOldID }, { "newid", &oEvent.nNewID } };
    for (size_t n = 1; n < arrParts.size(); n++)
    {
        size_t nEquals = arrParts[n].find('=');
        std::string strKey = arrParts[n].substr(0, nEquals);
        std::string strValue = nEquals == std::string::npos ? std::string() : arrParts[n].substr(nEquals + 1);
        unsigned nValue = static_cast<unsigned>(strtoul(strValue.c_str(), nullptr, 10));
        if (mapText.count(strKey))
            *mapText[strKey] = strValue;
        else if (mapIds.count(strKey))
            *mapIds[strKey] = nValue;
        else if (strKey == "customactionid")
            oEvent.nCustomActionID = static_cast<unsigned short>(nValue);
        else
            return 0;
    }
    postSysEvent(oEvent);
    return 1;
}

// The answer of a connection's handlers to a custom action goes to the server log.
EXPORT TPCMReturnCode PCM_CustomActionReply(void* hConnection, BOOL bHandled, BOOL bSuccess, const char* pszMessage,
    unsigned nCustomActionID)
{
    API_LOCK;
    Conn* pConn = needConn(hConnection);
    if (pConn == nullptr)
        return pcmFailure;
    serverLog("INFO", "Custom action " + std::to_string(nCustomActionID) + " answered by " + pConn->strUser +
        ": handled " + (bHandled ? "yes" : "no") + ", success " + (bSuccess ? "yes" : "no") + ", message '" +
        (pszMessage ? pszMessage : "") + "'");
    return pcmSuccess;
}

// ---- Plug-in instances ----
// The server's functions answer through their return code only: the plug-in manager reads no
// error status after them, so an unknown id records no error that a later client call would raise.

static PluginRec* findPlugin(unsigned nPluginID)
{
    for (PluginRec& oPlugin : g_plugins)
        if (oPlugin.nId == nPluginID)
            return &oPlugin;
    return nullptr;
}

// Registers an instance: stopped, with a Start request, so that it starts if its config enables it.
EXPORT TPCMReturnCode PCMSERVER_AddPlugin(const char* pszAssembly, const char* pszClass, const char* pszInstance,
    unsigned* pnID)
{
    API_LOCK;
    PluginRec oPlugin { s_nNextPlugin++, pszAssembly ? pszAssembly : "", pszClass ? pszClass : "",
        pszInstance ? pszInstance : "", pluginRequestStart, pluginStatusStopped };
    g_plugins.push_back(oPlugin);
    *pnID = oPlugin.nId;
    serverLog("INFO", "Plug-in " + oPlugin.strAssembly + "." + oPlugin.strClass + " instance " + oPlugin.strInstance +
        " registered as " + std::to_string(oPlugin.nId));
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCMSERVER_GetPluginRequest(unsigned nPluginID, int* ptRequest)
{
    API_LOCK;
    PluginRec* pPlugin = findPlugin(nPluginID);
    if (pPlugin == nullptr)
        return pcmFailure;
    *ptRequest = pPlugin->tRequest;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCMSERVER_SetPluginRequest(unsigned nPluginID, int tRequest)
{
    API_LOCK;
    PluginRec* pPlugin = findPlugin(nPluginID);
    if (pPlugin == nullptr)
        return pcmFailure;
    pPlugin->tRequest = tRequest;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCMSERVER_GetPluginStatus(unsigned nPluginID, int* ptStatus)
{
    API_LOCK;
    PluginRec* pPlugin = findPlugin(nPluginID);
    if (pPlugin == nullptr)
        return pcmFailure;
    *ptStatus = pPlugin->tStatus;
    return pcmSuccess;
}

EXPORT TPCMReturnCode PCMSERVER_SetPluginStatus(unsigned nPluginID, int tStatus)
{
    API_LOCK;
    PluginRec* pPlugin = findPlugin(nPluginID);
    if (pPlugin == nullptr)
        return pcmFailure;
    pPlugin->tStatus = tStatus;
    return pcmSuccess;
}

EXPORT void PCMSERVER_LogWarning(const char* pszMessage)
{
    API_LOCK;
    serverLog("WARNING", pszMessage ? pszMessage : "");
}

EXPORT void PCMSERVER_LogError(const char* pszMessage)
{
    API_LOCK;
    serverLog("ERROR", pszMessage ? pszMessage : "");
}

EXPORT unsigned short PCMSERVER_GetPortNo()
{
    API_LOCK;
    return static_cast<unsigned short>(g->nPort);
}

// Made at random on first use and kept for the process; PCM_ConnectToServer accepts it from plugin_<id>.
EXPORT unsigned PCMSERVER_GetPluginPwd()
{
    API_LOCK;
    while (g_nPluginPwd == 0)
        g_nPluginPwd = std::random_device()();
    return g_nPluginPwd;
}

// The folder in which plug-ins keep their data; the old string that comes in is the caller's.
EXPORT void PCMSERVER_GetPluginPath(void* hConnection, char** ppszPath)
{
    API_LOCK;
    if (needConn(hConnection) == nullptr)
        return;
    *ppszPath = dup(g->strPluginPath);
}
