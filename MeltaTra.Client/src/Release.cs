namespace MeltaTra.Client
{
    /// <summary>
    /// A release of a project version.
    /// </summary>
    public class Release : ProjectItem
    {
        internal Release(SDK.TStreamType tRelease, ProjectItem oParent)
            : base(tRelease, oParent.Project, oParent.Version, oParent)
        {
        }
    }
}
