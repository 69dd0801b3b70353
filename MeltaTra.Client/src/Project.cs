namespace MeltaTra.Client
{
    /// <summary>
    /// A project, at the top level of the repository or in a project folder.
    /// </summary>
    public class Project : ProjectItem
    {
        private Repository m_oRepos;

        internal Project(SDK.TStreamType tProject, ProjectFolder oFolder)
            : base(tProject, null, null, oFolder)
        {
            m_oRepos = oFolder.GetRepository;
        }

        internal Project(SDK.TStreamType tProject, Repository oRepos)
            : base(tProject, null, null, null)
        {
            m_oRepos = oRepos;
        }

        public override Repository GetRepository
        {
            get { return m_oRepos; }
        }

        public override Project GetProject
        {
            get { return this; }
        }
    }
}
