namespace MeltaTra.Client
{
    /// <summary>
    /// A task of a feature, task folder or version.
    /// </summary>
    public class Task : ProjectItem
    {
        internal Task(SDK.TStreamType tTask, ProjectItem oParent)
            : base(tTask, oParent.Project, oParent.Version, oParent)
        {
        }
    }
}
