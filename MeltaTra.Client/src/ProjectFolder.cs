/*
 * Represents a version folder in the project tree: a ProjectItem that can hold projects and
 * further folders.
 */
namespace MeltaTra.Client
{
    public class ProjectFolder : ProjectItem
    {
        private Repository m_oRepos;
        
        /// <summary>
        /// Top-level folder with no parent item, whose repository is given directly.
        /// </summary>
        internal ProjectFolder(SDK.TStreamType tFolder, Repository oRepos)
            : base(tFolder, null, null, null)
        {
            m_oRepos = oRepos;
        }

        /// <summary>
        /// Nested folder whose repository is taken from the parent item.
        /// </summary>
        internal ProjectFolder(SDK.TStreamType tFolder, ProjectItem oParent)
            : base(tFolder, null, null, oParent)
        {
            m_oRepos = oParent.GetRepository;
        }

        public Projects Projects
        {
            get
            {
                return new Projects(this);
            }
        }

        public ProjectFolders ProjectFolders
        {
            get
            {
                return new ProjectFolders(this);
            }
        }

        public override Repository GetRepository
        {
            get
            {
                return m_oRepos;
            }
        }

        /// <summary>
        /// A folder belongs to no project, so this is always null.
        /// </summary>
        public override Project GetProject
        {
            get
            {
                return null;
            }
        }
    }
}
