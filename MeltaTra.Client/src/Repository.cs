namespace MeltaTra.Client
{
   using System;
   using System.Collections.Generic;
   using MeltaTra.Client;

    /// <summary>Represents a repository.</summary>
    public class Repository
    {

        /// <summary>
        /// Bit flags matched against the permission mask the repository was created with.
        /// </summary>
        enum TReposAccess
        {
            reposaccessIssueUser = (1 << 1),
            reposaccessChangesetsViewArchived = (1 << 5),
            reposaccessChangesetsViewOther = (1 << 6),
            reposaccessChangesetsViewCurrent = (1 << 7),
            reposaccessAutoMerge = (1 << 8),
            reposaccessMIMEAdmin = (1 << 9),
            reposaccessMultipleCheckout = (1 << 10),
            reposaccessLocksAdmin = (1 << 11),
            reposaccessLocksView = (1 << 12),
            reposaccessScriptAdmin = (1 << 13),
            reposaccessSendAllChangeItemsToServer = (1 << 14),
            reposaccessMergePathAdmin = (1 << 15),
            reposaccessTaskBasedStreams = (1 << 16)
        };

        uint m_nId;
        IntPtr m_tHandle;
        string m_strName;
        Connection m_oConnection;
        uint m_nPermissions;
        List<Stream> m_arrStreams;
        bool m_bLoadedStreams;
        List<Workspace> m_arrWorkspaces;
        bool m_bLoadedWorkspaces;
        /// <summary>
        /// Built lazily on the first LookupFileType call; null until then.
        /// </summary>
        Dictionary<string, FileType> m_mapFileType;

        // internal constructor
        internal Repository(uint nId, IntPtr tHandle, string strName, uint nPermissions, Connection oConnection)
        {
            m_nId = nId;
            m_tHandle = tHandle;
            m_strName = strName;
            m_nPermissions = nPermissions;
            m_oConnection = oConnection;
            m_arrStreams = new List<Stream>();
            m_bLoadedStreams = false;
            m_arrWorkspaces = new List<Workspace>();
            m_bLoadedWorkspaces = false;
        }

        /// <summary>Id for this repository.</summary>
        public uint Id { 
            get { return m_nId; }
        }

        /// <summary>Name of this repository.</summary>
        public string Name { 
            get { return m_strName; }
        }

        /// <summary>Project children of a parent project item.</summary>
        /// <param name="oParent">Parent project item or Null if top level items are required.</param>
        /// <param name="nFilterFlags">Flags to filter the type of items returned.</param>
        /// <param name="nRecurseFlags">Flags to specify which items are part of the recursion.</param>
        /// <returns>Collection of project items.</returns>
        public ProjectItems ProjectChildren(ProjectItem oParent, uint nFilterFlags, uint nRecurseFlags)
        {
            if (oParent != null)
            {
                return oParent.Children(nFilterFlags, nRecurseFlags);
            }
            else
            {
                return new ProjectItems(this, nFilterFlags, nRecurseFlags);
            }
        }

        /// <summary>Top level project items assigned to the current user.</summary>
        /// <param name="bIncludeGroups">True to include items to assigned groups to which the current user belongs</param>
        /// <returns>Collection of project items.</returns>
        public ProjectItems MyTasks(bool bIncludeGroups)
        {
            // The base mask and the recursion flags 33782 are passed straight to ProjectItems;
            // including groups only adds bit 16384 to the filter, so with it the mask becomes
            // 25537.
            uint nFilterMask = 9153;
            if (bIncludeGroups)
            {
                nFilterMask |= (uint)SDK.TStreamDataGetOption.pcmStreamGetOwnerMyGroup;
            }
            return new ProjectItems(this, nFilterMask, SDK.StreamDataRecurse);
        }

        /// <summary>Look up a project item by its ID.</summary>
        /// <param name="nItemID">Stream or branch ID for the project item.</param>
        /// <returns>Project item or null.</returns>
        public ProjectItem ProjectItemById(uint nItemID)
        {
            SDK.TStreamType tStreamType = new SDK.TStreamType();
            SDK.TPCMReturnCode ret = SDK.PCM_GetStreamTypeByID(Connection.Handle, Id, nItemID, ref tStreamType);
            // HandleExceptions runs before the return code is checked, so an error it raises takes
            // precedence over the null return below.
            Connection.HandleExceptions();
            if (ret == SDK.TPCMReturnCode.pcmSuccess)
            {
                ProjectItem oParentItem = null;
                if (tStreamType.nProjectId > 0)
                {
                    oParentItem = ProjectsRecursive.ById(tStreamType.nProjectId);
                }
                if (tStreamType.nParentId > 0)
                {
                    if (tStreamType.nVersionId == tStreamType.nParentId)
                    {
                        // When the version ID equals the parent ID, the parent is resolved as a
                        // version of the project found above, so this branch needs a nonzero
                        // project ID or oParentItem is null here.
                        oParentItem = oParentItem.Versions.ById(tStreamType.nVersionId);
                    }
                    else
                    {
                        // Any other parent is resolved recursively by ID, walking up one level per
                        // call until an item has no parent.
                        oParentItem = ProjectItemById(tStreamType.nParentId);
                    }
                }

                switch (tStreamType.tType)
                {
                    case SDK.TStreamDataType.pcmStreamTypeProject:
                        if (oParentItem != null && oParentItem is ProjectFolder)
                        {
                            return new Project(tStreamType, (ProjectFolder)oParentItem);
                        }
                        else
                        {
                            return new Project(tStreamType, this);
                        }
                    case SDK.TStreamDataType.pcmStreamTypeVersionFolder:
                        // A version folder with no parent or a project-folder parent is itself a
                        // project folder; only a version folder or project parent makes it a
                        // version folder.
                        if (oParentItem == null || oParentItem is ProjectFolder)
                        {
                            return new ProjectFolder(tStreamType, this);
                        }
                        else if (oParentItem is VersionFolder || oParentItem is Project)
                        {
                            return new VersionFolder(tStreamType, oParentItem);
                        }
                        else
                        {
                            throw new Exception("Unexpected version folder parent.");
                        }
                    case SDK.TStreamDataType.pcmStreamTypeVersion:
                        return new Version(tStreamType, oParentItem);
                    case SDK.TStreamDataType.pcmStreamTypeFeature:
                        // A feature that neither creates a new stream nor has a stream of its own
                        // is returned as a task folder rather than a feature.
                        if (!tStreamType.bCreateNewStream && tStreamType.nStreamId == 0)
                        {
                            return new TaskFolder(tStreamType, oParentItem);
                        }
                        else
                        {
                            return new Feature(tStreamType, oParentItem);
                        }
                    case SDK.TStreamDataType.pcmStreamTypeTask:
                        return new Task(tStreamType, oParentItem);
                    case SDK.TStreamDataType.pcmStreamTypeRelease:
                        return new Release(tStreamType, oParentItem);
                     default:
                        throw new System.Exception("Unsupported project item type.");
                }
            }
            // Any return code other than OK gives null rather than an exception, unless
            // HandleExceptions has already thrown.
            return null;
        }

        /// <summary>Collection of issue views.</summary>
        public IssueViews IssueViews { 
            get { return new IssueViews(this, 0); }
        }

        /// <summary>Collection of issues.</summary>
        public Issues IssuesByView(uint nViewId)
        {
            return new Issues(this, nViewId);
        }

        /// <summary>Collection of all issues.</summary>
        public Issues Issues
        {
            get { return new Issues(this); }
        }

        /// <summary>True if the current user has permission to look at issues.</summary>
        public bool IsIssueUser { 
            // Only bit 1 of the permissions passed to the constructor is tested.
            get { return ((m_nPermissions & (uint)TReposAccess.reposaccessIssueUser) != 0); }
        }

        /// <summary>Collection of workspaces.</summary>
        public Workspaces Workspaces { 
            get 
            {
                LoadWorkspaces();
                return new Workspaces(this); 
            }
        }

        /// <summary>Collection of streams.</summary>
        public Streams Streams { 
            get { return new Streams(this); }
        }

        /// <summary>Collection of file types.</summary>
        public FileTypes FileTypes { 
            get { return new FileTypes(m_oConnection, m_nId); }
        }

        /// <summary>Collection of custom property definitions.</summary>
        public CustomProperties CustomProperties { 
            get { return new CustomProperties(m_oConnection, m_nId, 0); }
        }

        /// <summary>Collection of projects.</summary>
        public Projects Projects { 
            // Filter 992 with recursion 0 gives only top-level projects; ProjectsRecursive uses
            // the same filter with recursion 33782.
            get { return new Projects(this, 992, SDK.StreamDataRecurseNone); }
        }

        /// <summary>Collection of projects and their children.</summary>
        public Projects ProjectsRecursive { 
            get { return new Projects(this, 992, SDK.StreamDataRecurse); }
        }

        /// <summary>Collection of project folders.</summary>
        public ProjectFolders ProjectFolders
        {
            get { return new ProjectFolders(this); }
        }

        /// <summary>Returns the connection for this repository.</summary>
        public Connection Connection { 
            get { return m_oConnection; }
        }
	
        /// <summary>Returns a submitted changeset given a changeset name.</summary>
        public Changeset SubmittedChangeset(string strChangeName)
        {
            // A new collection is built for each lookup; nothing is cached between calls.
            Changesets oColl = new Changesets(this, strChangeName);	       
            if (oColl != null)
            {
                return oColl.ByName(strChangeName);     
            }			
            return null;
        }
		
        /// <summary>Returns a submitted changeset given the numeric changeset ID.</summary>
        public Changeset SubmittedChangeset(uint nChangeId)
        {
            Changesets oColl = new Changesets(this, nChangeId);
            if (oColl != null)
            {
                return oColl.ById(nChangeId);     
            }			
            return null;
        }

        /// <summary>Returns the pluginID for a given MeltaTra ID</summary>
        public uint GetPluginIDFromPureCMID(uint nType, uint nPureCMID)
        {
            uint nPluginID = SDK.PCM_GetPluginIDFromPureCMID(m_oConnection.Handle, m_nId, nType, nPureCMID);
            m_oConnection.HandleExceptions();
            return nPluginID;
        }

        /// <summary>Returns the MeltaTra ID for a given plugin ID</summary>
        public uint GetPureCMIDFromPluginID(uint nType, uint nPluginID)
        {
            uint nPureCMID = SDK.PCM_GetPureCMIDFromPluginID(m_oConnection.Handle, m_nId, nType, nPluginID);
            m_oConnection.HandleExceptions();
            return nPureCMID;
        }

        /// <summary>Sets the pluginID for a given type/MeltaTra ID</summary>
        public void SetMeltaTraPluginID(uint nType, uint nPureCMID, uint nPluginID)
        {
            // Plug-in ID mapping is per repository and per type.
            SDK.PCM_SetPluginIDForPureCMID(m_oConnection.Handle, m_nId, nType, nPureCMID, nPluginID);       
            m_oConnection.HandleExceptions();
        }

        /// <summary>Updates all cached data for this repository.</summary>
        public void Refresh()
        {
            SDK.PCM_RefreshRepos(m_oConnection.Handle, m_tHandle);
            m_oConnection.HandleExceptions();
            // Repository refresh also drops the cached workspaces; cached streams are left alone
            // and need RefreshStreams.
            RefreshWorkspaces();
        }

        /// <summary>Updates all cached streams for this repository.</summary>
        public void RefreshStreams()
        {
            // Locking the list keeps a concurrent LoadStreams from filling it while it is cleared
            // and the loaded flag reset.
            lock(m_arrStreams)
            {
                m_arrStreams.Clear();
                // The flag is cleared with the list, so the next StreamArray access reloads it,
                // even when the server refresh below reports an error.
                m_bLoadedStreams = false;
                SDK.PCM_RefreshStreams(m_oConnection.Handle, m_nId);
                m_oConnection.HandleExceptions();
            }
        }

        /// <summary>Returns the internal list of streams for this repository.</summary>
        protected internal List<Stream> StreamArray { 
            // Loading happens on first access, so the returned list is filled from the server at
            // most once until RefreshStreams.
            get { LoadStreams(); return m_arrStreams; }
        }

        /// <summary>Discards the cached list of workspaces so the next request for workspace info goes back to the server.</summary>
        public void RefreshWorkspaces()
        {
            lock(m_arrWorkspaces)
            {
                m_arrWorkspaces.Clear();
                m_bLoadedWorkspaces = false;
            }
        }

        /// <summary>Returns the list of workspaces</summary>
        protected internal List<Workspace> WorkspaceArray 
        {   
            // This does not trigger loading; the list stays empty until the Workspaces property
            // has been read.
            get { return m_arrWorkspaces; }
        }

        void LoadStreams()
        {
            lock(m_arrStreams)
            {
                if (m_bLoadedStreams)
                {
                    return;
                }
                m_arrStreams.Clear();
                SDK.TStream tStream = new SDK.TStream();
                SDK.TPCMReturnCode ret;
                IntPtr nPos = System.IntPtr.Zero;
                ret = SDK.PCM_GetFirstStream(m_oConnection.Handle, Id, ref nPos, ref tStream);
                m_oConnection.HandleExceptions();
                // Iteration ends on the first non-OK code, which also covers a repository with no
                // streams.
                while(ret == SDK.TPCMReturnCode.pcmSuccess)
                {
                    m_arrStreams.Add(new Stream(tStream.nId, tStream.nParentId, tStream.strName, tStream.strDescription, tStream.nRootFolderId, tStream.bIsFolder, tStream.nLastParentRefNo, tStream.nLockUserId, tStream.strStreamPath, this));
                    ret = SDK.PCM_GetNextStream(m_oConnection.Handle, Id, ref nPos, ref tStream);
                }
                // Errors from GetNextStream are only surfaced here, after the loop, unlike the
                // workspace loop which checks on each step.
                m_oConnection.HandleExceptions();
                // The flag is set even when the list is empty, so an empty result is not requested
                // again.
                m_bLoadedStreams = true;
            }
        }

        void LoadWorkspaces()
        {
            lock(m_arrWorkspaces)
            {
                if (m_bLoadedWorkspaces)
                {
                    return;
                }
                m_arrWorkspaces.Clear();
                SDK.TWorkspace tWorkspace = new SDK.TWorkspace();
                SDK.TPCMReturnCode ret;
                uint nIter = 0;			
                ret = SDK.PCM_GetFirstWorkspace(m_oConnection.Handle, m_tHandle, ref nIter, ref tWorkspace);
                m_oConnection.HandleExceptions();
                while(ret == SDK.TPCMReturnCode.pcmSuccess)
                {
                    m_arrWorkspaces.Add(new Workspace(this, tWorkspace));
                    ret = SDK.PCM_GetNextWorkspace(m_oConnection.Handle, m_tHandle, ref nIter, ref tWorkspace);
                    // Checked on every step so a failure mid-enumeration throws before a partial
                    // list is marked loaded.
                    m_oConnection.HandleExceptions();
                }
                m_oConnection.HandleExceptions();
                m_bLoadedWorkspaces = true;
            }
        }

        /// <summary>Looks up a FileType by the "type" and returns the global or repository record if found.</summary>
        public FileType LookupFileType(string strType)
        {
            // The map is built once and never rebuilt, so file types added later are not seen by
            // this instance.
            if(m_mapFileType == null)
            {
                m_mapFileType = new Dictionary<string, FileType>();
                foreach (FileType oType in this.Connection.FileTypes)
                {
                    // Add throws if the connection list holds two records with the same type
                    // string.
                    m_mapFileType.Add(oType.Type, oType);
                }
                foreach (FileType oType in this.FileTypes)
                {
                    // Repository records replace connection-wide records of the same type; Remove
                    // is a no-op when none exists.
                    m_mapFileType.Remove(oType.Type);
                    m_mapFileType.Add(oType.Type, oType);
                }
            }
            FileType oMatchType;
            if(m_mapFileType.TryGetValue(strType, out oMatchType))
            {
                return oMatchType;
            }
            return null;
        }
    }
}
