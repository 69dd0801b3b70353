/*
 * Lists version folders below a repository or a parent folder on top of the ProjectItems query,
 * and creates new ones there.
 */
namespace MeltaTra.Client
{
    public class ProjectFolders : ProjectItems
    {
        private Repository m_oRepos;

        /// <summary>
        /// Uses the fixed flag value 33728u with SDK.StreamDataRecurseNone, as the folder-based
        /// constructor does; the other two constructors let callers choose both values.
        /// </summary>
        protected internal ProjectFolders(Repository oRepos)
            : base(oRepos, 33728u, SDK.StreamDataRecurseNone)
        {
            m_oRepos = oRepos;
        }

        protected internal ProjectFolders(Repository oRepos, uint nFlags, uint nRecurseFlags)
            : base(oRepos, nFlags, nRecurseFlags)
        {
            m_oRepos = oRepos;
        }

        protected internal ProjectFolders(ProjectFolder oFolder)
            : base(oFolder, 33728u, SDK.StreamDataRecurseNone)
        {
            m_oRepos = oFolder.GetRepository;
        }

        protected internal ProjectFolders(ProjectFolder oFolder, uint nFlags, uint nRecurseFlags)
            : base(oFolder, nFlags, nRecurseFlags)
        {
            m_oRepos = oFolder.GetRepository;
        }
        

        /// <summary>
        /// Builds an active version-folder record under ParentId that inherits its owner from its
        /// parent, and asks the SDK to create it with this collection's query handle. On success
        /// the new folder is nested under m_oParent when there is one, and otherwise sits at the
        /// top of the repository. Any other code returns null.
        /// </summary>
        public ProjectFolder AddFolder(string strName)
        {
            SDK.TStreamType tFolder;
            tFolder = new SDK.TStreamType();
            tFolder.pszName = strName;
            tFolder.nParentId = ParentId;
            tFolder.tType = SDK.TStreamDataType.pcmStreamTypeVersionFolder;
            tFolder.bIsActive = true;
            tFolder.bInheritOwnerFromParent = true;

            SDK.TPCMReturnCode nRet = SDK.PCM_CreateStreamType(Repository.Connection.Handle,
                GetQueryHandle(), ref tFolder);

            // Check for any errors
            Repository.Connection.HandleExceptions();

            // Did we manage to create the folder
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {

                if (m_oParent != null)
                    return new ProjectFolder(tFolder, m_oParent);
                else
                    return new ProjectFolder(tFolder, m_oRepos);
            }

            return null;
        }

        public override Repository Repository
        {
            get
            {
                return m_oRepos;
            }
        }

    }
}
