using System;
#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client 
{
	/// <summary>
	/// Summary description for Version.
	/// </summary>
	public class Version : MeltaTra.Client.ProjectItem
	{
		internal Version(SDK.TStreamType tVersion, ProjectItem oItem)
			: base(tVersion, oItem.Project, null, oItem)
		{
		}

    #region Class properties

    public override MeltaTra.Client.Version GetVersion
    {
	    get { return this; }
    }

    #endregion

	}
}
