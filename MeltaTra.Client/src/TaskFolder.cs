namespace MeltaTra.Client
{
    /// <summary>
    /// A feature with no stream of its own, which only groups tasks.
    /// </summary>
    public class TaskFolder : Feature
    {
        internal TaskFolder(SDK.TStreamType tFolder, ProjectItem oParent)
            : base(tFolder, oParent)
        {
        }
    }
}
