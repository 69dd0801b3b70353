/*
 * Workspace changeset for integration changes, with no stream. Its Items query uses the reference
 * number.
 */
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class IntegChangeset : Changeset
	{
		//
		// Constructors
		//
		internal IntegChangeset(SDK.TChangeset tChange, Workspace oWorkspace)
			: base(tChange, null, oWorkspace, SDK.TPCMWSChangesType.pcmWSIntegChanges)
		{
		}
	}
}
