#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for VersionFolder.
	/// </summary>
	public class VersionFolder : MeltaTra.Client.ProjectItem
	{
		internal VersionFolder(SDK.TStreamType tFolder, ProjectItem oParent) 
			: base(tFolder, oParent.GetProject, null, oParent)
		{
		}
  }
}
