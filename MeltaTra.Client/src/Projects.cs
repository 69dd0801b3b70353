namespace MeltaTra.Client
{
    /// <summary>
    /// Projects of a repository or of a project folder.
    /// </summary>
    public class Projects : ProjectItems
    {
        protected internal Projects(Repository oRepos, uint nFlags, uint nRecurseFlags)
            : base(oRepos, nFlags, nRecurseFlags)
        {
        }

        protected internal Projects(ProjectFolder oFolder)
            : base(oFolder, 992u, SDK.StreamDataRecurseNone)
        {
        }
    }
}
