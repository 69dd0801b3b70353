/*
 * Stream changeset. The change type it passes is not used, because Items takes the branch without
 * a workspace.
 */
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class SubmittedChangeset : Changeset
	{
    //
    // Constructors
    //
    internal SubmittedChangeset(SDK.TChangeset tChange, Stream oStream)
      : base(tChange, oStream, null, SDK.TPCMWSChangesType.pcmWSLocalChanges)
		{
		}
	}
}
