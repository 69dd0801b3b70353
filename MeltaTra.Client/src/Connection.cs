using System;
using System.Collections.Generic;

namespace MeltaTra.Client
{
    /// <summary>
    /// A connection to a MeltaTra server: either one of the client's saved connections, listed by
    /// ConnectionFactory, or one made from a server, port and credentials.
    /// </summary>
    public class Connection : IDisposable
    {
        private uint m_nId;
        private IntPtr m_tHandle;
        private string m_strServer;
        private bool m_bIsDefault;
        /// <summary>
        /// A listed connection connects when it is first used; an explicit Connect or Disconnect
        /// clears this.
        /// </summary>
        private bool m_bConnectOnUse;
        private List<Repository> m_arrRepositories;
        private bool m_bLoadedRepositories;

        /// <summary>Opens the saved connection with this id; it connects on first use.</summary>
        internal Connection(uint nId)
        {
            m_tHandle = SDK.PCM_CreateConnectionByID(nId, 0);
            HandleExceptions();
            m_arrRepositories = new List<Repository>();
            LoadDetails();
            m_bConnectOnUse = true;
        }

        /// <summary>Creates a connection to a server; call Connect before using it.</summary>
        public Connection(string strServer, int nPortNo, SDK.TPCMAuthType tAuthType, string strUsername, string strPassword)
        {
            m_tHandle = SDK.PCM_CreateConnection(strServer, nPortNo, tAuthType, strUsername, strPassword, 0);
            HandleExceptions();
            m_arrRepositories = new List<Repository>();
            LoadDetails();
        }

        ~Connection()
        {
            Dispose(false);
        }

        #region Events

        /// <summary>Raised by WaitForSysEvent when a user connects.</summary>
        public event Action<UserConnectedEvent> UserConnected;
        /// <summary>Raised by WaitForSysEvent when a user disconnects.</summary>
        public event Action<UserDisconnectedEvent> UserDisconnected;
        /// <summary>Raised by WaitForSysEvent when a repository is created.</summary>
        public event Action<ReposCreatedEvent> ReposCreated;
        /// <summary>Raised by WaitForSysEvent when a repository is deleted.</summary>
        public event Action<ReposDeletedEvent> ReposDeleted;
        /// <summary>Raised by WaitForSysEvent when a stream is created.</summary>
        public event Action<StreamCreatedEvent> StreamCreated;
        /// <summary>Raised by WaitForSysEvent when a stream is deleted.</summary>
        public event Action<StreamDeletedEvent> StreamDeleted;
        /// <summary>Raised by WaitForSysEvent when a change is submitted.</summary>
        public event Action<ChangeSubmittedEvent> ChangeSubmitted;
        /// <summary>Raised by WaitForSysEvent when a review is assigned.</summary>
        public event Action<ReviewAssignedEvent> ReviewAssigned;
        /// <summary>Raised by WaitForSysEvent when a review is accepted.</summary>
        public event Action<ReviewAcceptedEvent> ReviewAccepted;
        /// <summary>Raised by WaitForSysEvent when a review is rejected.</summary>
        public event Action<ReviewRejectedEvent> ReviewRejected;
        /// <summary>Raised by WaitForSysEvent when a review fails.</summary>
        public event Action<ReviewFailedEvent> ReviewFailed;
        /// <summary>Raised by WaitForSysEvent when an issue action is performed.</summary>
        public event Action<IssueActionEvent> IssueAction;
        /// <summary>Raised by WaitForSysEvent when an audit event is recorded.</summary>
        public event Action<EventCreatedEvent> EventCreated;
        /// <summary>Raised by WaitForSysEvent for a custom action; its Handled, Success and Message go back to the server.</summary>
        public event Action<CustomActionEvent> CustomAction;
        /// <summary>Raised by WaitForSysEvent when an automatic merge fails.</summary>
        public event Action<MergeEvent> AutoMergeFailed;
        /// <summary>Raised by WaitForSysEvent when a project item is created.</summary>
        public event Action<ProjectItemEvent> ProjectItemCreated;
        /// <summary>Raised by WaitForSysEvent when a project item is assigned.</summary>
        public event Action<ProjectItemEvent> ProjectItemAssigned;
        /// <summary>Raised by WaitForSysEvent when a project item changes state.</summary>
        public event Action<ProjectItemEvent> ProjectItemChangedState;
        /// <summary>Raised by WaitForSysEvent when a project item is moved.</summary>
        public event Action<ProjectItemEvent> ProjectItemMoved;
        /// <summary>Raised by WaitForSysEvent when a project item is updated.</summary>
        public event Action<ProjectItemEvent> ProjectItemUpdated;

        #endregion

        #region Class properties

        /// <summary>Id of the saved connection, 0 for a connection made from a server name.</summary>
        public uint Id
        {
            get { return m_nId; }
        }

        /// <summary>Server name.</summary>
        public string Server
        {
            get { return m_strServer; }
        }

        /// <summary>True for the saved connection flagged as default.</summary>
        public bool IsDefault
        {
            get { return m_bIsDefault; }
        }

        /// <summary>Native connection handle; a listed connection connects here on first use.</summary>
        public IntPtr Handle
        {
            get
            {
                if (m_bConnectOnUse)
                {
                    Connect();
                }
                return m_tHandle;
            }
        }

        /// <summary>Collection of repositories.</summary>
        public Repositories Repositories
        {
            get { return new Repositories(this); }
        }

        /// <summary>Collection of users.</summary>
        public Users Users
        {
            get { return new Users(this); }
        }

        /// <summary>Collection of issue types.</summary>
        public IssueTypes IssueTypes
        {
            get { return new IssueTypes(this); }
        }

        /// <summary>Collection of the global file types.</summary>
        public FileTypes FileTypes
        {
            get { return new FileTypes(this, 0); }
        }

        /// <summary>Folder in which the server keeps the data of its plug-ins.</summary>
        public string PluginPath
        {
            get
            {
                string strPath = string.Empty;
                SDK.PCMSERVER_GetPluginPath(Handle, ref strPath);
                HandleExceptions();
                return strPath;
            }
        }

        /// <summary>Returns the internal list of repositories, read from the server on first use.</summary>
        protected internal List<Repository> RepositoryArray
        {
            get
            {
                LoadRepositories();
                return m_arrRepositories;
            }
        }

        #endregion

        #region Class methods

        /// <summary>Connects to the server; false when the server refuses.</summary>
        public bool Connect()
        {
            m_bConnectOnUse = false;
            uint nPermissions = 0;
            SDK.TPCMReturnCode nRet = SDK.PCM_ConnectToServer(m_tHandle, ref nPermissions);
            HandleExceptions();
            return nRet == SDK.TPCMReturnCode.pcmSuccess;
        }

        /// <summary>Disconnects from the server.</summary>
        public void Disconnect()
        {
            m_bConnectOnUse = false;
            SDK.PCM_DisconnectFromServer(m_tHandle);
            HandleExceptions();
        }

        /// <summary>Refreshes the server data and drops the cached repositories.</summary>
        public void RefreshConnection()
        {
            SDK.PCM_RefreshConnection(Handle);
            HandleExceptions();
            lock (m_arrRepositories)
            {
                m_arrRepositories.Clear();
                m_bLoadedRepositories = false;
            }
        }

        /// <summary>Throws the last SDK error, if any, as an EClientError.</summary>
        public void HandleExceptions()
        {
            SDK.TExceptionInfo tInfo = new SDK.TExceptionInfo();
            SDK.PCM_GetErrorStatus(m_tHandle, ref tInfo);
            if (tInfo.tType != SDK.TExceptionType.pcmExceptNone)
            {
                throw new EClientError(tInfo.strMessage);
            }
        }

        /// <summary>
        /// Waits for the next system event, about a second at most, and raises it to the handlers
        /// registered on this connection.
        /// </summary>
        public void WaitForSysEvent()
        {
            SDK.TSysEvent tEvent = new SDK.TSysEvent();
            SDK.TPCMReturnCode nRet = SDK.PCM_WaitForSysEvent(Handle, ref tEvent);
            HandleExceptions();
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                RaiseSysEvent(tEvent);
            }
        }

        /// <summary>Destroys the native connection.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (m_tHandle != IntPtr.Zero)
            {
                SDK.PCM_DestroyConnection(m_tHandle);
                m_tHandle = IntPtr.Zero;
            }
        }

        #endregion

        #region Private methods

        private void LoadDetails()
        {
            SDK.TPCMConnection tDetails = new SDK.TPCMConnection();
            SDK.PCM_GetConnectionDetails(m_tHandle, ref tDetails);
            HandleExceptions();
            m_nId = tDetails.nID;
            m_strServer = tDetails.strServer;
            m_bIsDefault = tDetails.bIsDefault;
        }

        private void LoadRepositories()
        {
            lock (m_arrRepositories)
            {
                if (m_bLoadedRepositories)
                {
                    return;
                }
                m_arrRepositories.Clear();
                SDK.TRepository tRepository = new SDK.TRepository();
                IntPtr nPos = IntPtr.Zero;
                SDK.TPCMReturnCode nRet = SDK.PCM_GetFirstRepos(Handle, ref nPos, ref tRepository);
                HandleExceptions();
                while (nRet == SDK.TPCMReturnCode.pcmSuccess)
                {
                    m_arrRepositories.Add(new Repository(tRepository.nId, tRepository.tHandle, tRepository.strName, tRepository.nPermissions, this));
                    nRet = SDK.PCM_GetNextRepos(Handle, ref nPos, ref tRepository);
                    HandleExceptions();
                }
                m_bLoadedRepositories = true;
            }
        }

        private static DateTime ToDateTime(SDK.TDateTime tTime)
        {
            return new DateTime(tTime.nYear, tTime.nMonth, tTime.nDay, tTime.nHour, tTime.nMinute, tTime.nSecond);
        }

        /// <summary>Fills the event class of the native event's kind and raises it.</summary>
        private void RaiseSysEvent(SDK.TSysEvent tEvent)
        {
            DateTime oTime = ToDateTime(tEvent.oTimestamp);
            switch (tEvent.tType)
            {
                case SDK.TSysEventType.eventUserConnected:
                    UserConnectedEvent oConnected = new UserConnectedEvent();
                    oConnected.Connection = this;
                    oConnected.UserName = tEvent.strUser;
                    oConnected.ClientName = tEvent.strClient;
                    oConnected.Address = tEvent.strAddress;
                    oConnected.DateAndTime = oTime;
                    if (UserConnected != null) UserConnected(oConnected);
                    break;
                case SDK.TSysEventType.eventUserDisconnected:
                    UserDisconnectedEvent oDisconnected = new UserDisconnectedEvent();
                    oDisconnected.Connection = this;
                    oDisconnected.UserName = tEvent.strUser;
                    oDisconnected.ClientName = tEvent.strClient;
                    oDisconnected.Address = tEvent.strAddress;
                    oDisconnected.DateAndTime = oTime;
                    if (UserDisconnected != null) UserDisconnected(oDisconnected);
                    break;
                case SDK.TSysEventType.eventReposCreated:
                    ReposCreatedEvent oReposCreated = new ReposCreatedEvent();
                    oReposCreated.Connection = this;
                    oReposCreated.RepositoryName = tEvent.strRepos;
                    oReposCreated.DateAndTime = oTime;
                    if (ReposCreated != null) ReposCreated(oReposCreated);
                    break;
                case SDK.TSysEventType.eventReposDeleted:
                    ReposDeletedEvent oReposDeleted = new ReposDeletedEvent();
                    oReposDeleted.Connection = this;
                    oReposDeleted.Repos = tEvent.strRepos;
                    oReposDeleted.DateAndTime = oTime;
                    if (ReposDeleted != null) ReposDeleted(oReposDeleted);
                    break;
                case SDK.TSysEventType.eventStreamCreated:
                    StreamCreatedEvent oStreamCreated = new StreamCreatedEvent();
                    oStreamCreated.Connection = this;
                    oStreamCreated.RepositoryName = tEvent.strRepos;
                    oStreamCreated.StreamName = tEvent.strStream;
                    oStreamCreated.DateAndTime = oTime;
                    if (StreamCreated != null) StreamCreated(oStreamCreated);
                    break;
                case SDK.TSysEventType.eventStreamDeleted:
                    StreamDeletedEvent oStreamDeleted = new StreamDeletedEvent();
                    oStreamDeleted.Connection = this;
                    oStreamDeleted.RepositoryName = tEvent.strRepos;
                    oStreamDeleted.StreamName = tEvent.strStream;
                    oStreamDeleted.DateAndTime = oTime;
                    if (StreamDeleted != null) StreamDeleted(oStreamDeleted);
                    break;
                case SDK.TSysEventType.eventChangeSubmitted:
                    ChangeSubmittedEvent oSubmitted = new ChangeSubmittedEvent();
                    oSubmitted.Connection = this;
                    oSubmitted.RepositoryName = tEvent.strRepos;
                    oSubmitted.StreamName = tEvent.strStream;
                    oSubmitted.ChangeID = tEvent.strChangeID;
                    oSubmitted.DateAndTime = oTime;
                    if (ChangeSubmitted != null) ChangeSubmitted(oSubmitted);
                    break;
                case SDK.TSysEventType.eventReviewAssigned:
                    ReviewAssignedEvent oAssigned = new ReviewAssignedEvent();
                    oAssigned.Connection = this;
                    oAssigned.RepositoryName = tEvent.strRepos;
                    oAssigned.PreChangeID = tEvent.strPreChangeID;
                    oAssigned.UserName = tEvent.strUser;
                    oAssigned.DateAndTime = oTime;
                    if (ReviewAssigned != null) ReviewAssigned(oAssigned);
                    break;
                case SDK.TSysEventType.eventReviewAccepted:
                    ReviewAcceptedEvent oAccepted = new ReviewAcceptedEvent();
                    oAccepted.Connection = this;
                    oAccepted.RepositoryName = tEvent.strRepos;
                    oAccepted.PreChangeID = tEvent.strPreChangeID;
                    oAccepted.UserName = tEvent.strUser;
                    oAccepted.DateAndTime = oTime;
                    if (ReviewAccepted != null) ReviewAccepted(oAccepted);
                    break;
                case SDK.TSysEventType.eventReviewRejected:
                    ReviewRejectedEvent oRejected = new ReviewRejectedEvent();
                    oRejected.Connection = this;
                    oRejected.RepositoryName = tEvent.strRepos;
                    oRejected.PreChangeID = tEvent.strPreChangeID;
                    oRejected.UserName = tEvent.strUser;
                    oRejected.DateAndTime = oTime;
                    if (ReviewRejected != null) ReviewRejected(oRejected);
                    break;
                case SDK.TSysEventType.eventReviewFailed:
                    ReviewFailedEvent oFailed = new ReviewFailedEvent();
                    oFailed.Connection = this;
                    oFailed.RepositoryName = tEvent.strRepos;
                    oFailed.PreChangeID = tEvent.strPreChangeID;
                    oFailed.UserName = tEvent.strUser;
                    oFailed.DateAndTime = oTime;
                    if (ReviewFailed != null) ReviewFailed(oFailed);
                    break;
                case SDK.TSysEventType.eventIssueAction:
                    IssueActionEvent oIssueAction = new IssueActionEvent();
                    oIssueAction.Connection = this;
                    oIssueAction.RepositoryName = tEvent.strRepos;
                    oIssueAction.IssueRef = tEvent.strIssueRef;
                    oIssueAction.IssueTypeName = tEvent.strIssueType;
                    oIssueAction.IssueActionName = tEvent.strIssueAction;
                    oIssueAction.UserName = tEvent.strUser;
                    oIssueAction.DateAndTime = oTime;
                    if (IssueAction != null) IssueAction(oIssueAction);
                    break;
                case SDK.TSysEventType.eventEventCreated:
                    EventCreatedEvent oEventCreated = new EventCreatedEvent();
                    oEventCreated.Connection = this;
                    oEventCreated.EventID = tEvent.nEventID;
                    if (EventCreated != null) EventCreated(oEventCreated);
                    break;
                case SDK.TSysEventType.eventCustomAction:
                    CustomActionEvent oCustom = new CustomActionEvent();
                    oCustom.Connection = this;
                    oCustom.RepositoryName = tEvent.strRepos;
                    oCustom.StreamName = tEvent.strStream;
                    oCustom.ChangeID = tEvent.strChangeID;
                    oCustom.Action = tEvent.strCustomAction;
                    oCustom.UserName = tEvent.strUser;
                    oCustom.CustomActionID = tEvent.nCustomActionID;
                    oCustom.DateAndTime = oTime;
                    if (CustomAction != null) CustomAction(oCustom);
                    // The handlers' answer goes back to the server.
                    SDK.PCM_CustomActionReply(Handle, oCustom.Handled, oCustom.Success, oCustom.Message, oCustom.CustomActionID);
                    HandleExceptions();
                    break;
                case SDK.TSysEventType.eventAutoMergeFailed:
                    MergeEvent oMerge = new MergeEvent();
                    oMerge.Connection = this;
                    oMerge.RepositoryName = tEvent.strRepos;
                    oMerge.StreamName = tEvent.strStream;
                    oMerge.MergeStreamName = tEvent.strMergeStream;
                    oMerge.ChangeID = tEvent.strChangeID;
                    oMerge.DateAndTime = oTime;
                    if (AutoMergeFailed != null) AutoMergeFailed(oMerge);
                    break;
                case SDK.TSysEventType.eventProjectItemCreated:
                    if (ProjectItemCreated != null) ProjectItemCreated(new ProjectItemEvent(this, tEvent));
                    break;
                case SDK.TSysEventType.eventProjectItemAssigned:
                    if (ProjectItemAssigned != null) ProjectItemAssigned(new ProjectItemEvent(this, tEvent));
                    break;
                case SDK.TSysEventType.eventProjectItemChangedState:
                    if (ProjectItemChangedState != null) ProjectItemChangedState(new ProjectItemEvent(this, tEvent));
                    break;
                case SDK.TSysEventType.eventProjectItemMoved:
                    if (ProjectItemMoved != null) ProjectItemMoved(new ProjectItemEvent(this, tEvent));
                    break;
                case SDK.TSysEventType.eventProjectItemUpdated:
                    if (ProjectItemUpdated != null) ProjectItemUpdated(new ProjectItemEvent(this, tEvent));
                    break;
            }
        }

        #endregion
    }
}
